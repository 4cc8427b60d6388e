using System.Collections.Generic;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Makbuz fiş üretme parametreleri.
/// </summary>
public sealed record MakbuzOlusturParam(
    string CariKod,
    string CariUnvan,
    string SrmrkKodu,
    int KullaniciId,
    string KullaniciAdi,
    string Seri,
    bool YevmiyeYaz,
    IReadOnlyList<MakbuzKalemParam> Kalemler);

/// <summary>Makbuz kaleminin tipine göre tahsilat detayları.</summary>
public sealed record MakbuzKalemParam(
    int Tip,
    decimal Tutar,
    string? Aciklama,
    System.DateTime? Vade,
    string? CekSenetNo,
    string? Banka,
    string? Sube,
    string? Borclu,
    string? Kesideyeri,
    string? VergiDairesi,
    string? Sehir,
    string? KasaKod,
    string? KasaAd);

/// <summary>Tahsilat makbuzu listeleme filtresi.</summary>
public sealed record TahsilatMakbuzFiltre(
    IReadOnlyList<int>? Tipler = null,
    IReadOnlyList<string>? TeslimDurumlari = null,
    string? Durum = null,
    string? CariKod = null,
    System.DateTime? Baslangic = null,
    System.DateTime? Bitis = null,
    int? OlusturanId = null,
    string? SaticiKodlari = null);
