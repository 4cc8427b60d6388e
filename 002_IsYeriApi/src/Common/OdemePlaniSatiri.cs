/*
 * Immutable record compared by value; MikroAnahtar, DurumDegistirenAdi and DurumZaman default to
 * null, so callers may omit them, unlike the nullable Banka, BorcluFirma and Aciklama.
 */
using System;

namespace IsYeriApi.Common;

public sealed record OdemePlaniSatiri(
    int Id,
    DateTime Vade,
    string Alacakli,
    string EvrakTuru,
    decimal Tutar,
    string DovizKodu,
    string? Banka,
    string BelgeNo,
    string? BorcluFirma,
    string? Aciklama,
    string Durum,
    string Kaynak,
    string? MikroAnahtar = null,
    string? DurumDegistirenAdi = null,
    DateTime? DurumZaman = null);
