/*
 * Holds one document header as an immutable positional record, so two instances are equal when
 * every field matches.
 */
using System;

namespace IsYeriApi.Common;

/// <summary>
/// Only TevkifatSifirlandi has a default; callers who omit it get false, and every other parameter
/// must be given.
/// </summary>
public sealed record FisBacagi(
    Guid ChaGuid, string EvrakSeri, int EvrakSira, string BelgeNo,
    DateTime Tarih, int EvrakTip, int Cinsi, int NormalIade,
    int CariCins, int DovizCinsi, string CariKod, string CariMuhKod,
    string CariUnvan1, string CariUnvan2, string CariVergiNo,
    bool EBelgeGonderildi, decimal Meblag, decimal Aratoplam,
    decimal KdvToplam, decimal TevkifatToplam, decimal OtvOivTutari,
    string SorumlulukMerkezi, string ProjeKodu, int SubeNo,
    bool TevkifatSifirlandi = false);
