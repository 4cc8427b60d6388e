namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Makbuz kalemi düzeltme parametreleri.
/// </summary>
public sealed record MakbuzKalemDuzeltParam(
    DateTime Vade,
    decimal Tutar,
    string Aciklama,
    string CekSenetNo,
    string Banka,
    string Sube,
    string Borclu,
    string Kesideyeri,
    string KasaAd);
