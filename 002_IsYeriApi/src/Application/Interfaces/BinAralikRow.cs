/*
 * Immutable row pairing integer bounds BinMin and BinMax with descriptive text fields; only
 * KartNoUzunluk may be null.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record BinAralikRow(
    int    BinMin,
    int    BinMax,
    string KartSemasi,
    string KartKategori,
    string KartSegment,
    int    BankaEftKod,
    string BankaAd,
    string Marka,
    byte?  KartNoUzunluk);
