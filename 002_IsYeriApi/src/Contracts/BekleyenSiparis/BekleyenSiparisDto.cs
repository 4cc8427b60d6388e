/*
 * Immutable record with init-only properties and value equality, holding one pending order line
 * per instance; it computes nothing, so every amount is stored exactly as set.
 */
namespace IsYeriApi.Contracts.BekleyenSiparis;
/// <summary>
/// Bekleyen Sipariþ listesi satýrý. Açýk (teslim edilmemiþ/iptal edilmemiþ)
/// cari sipariþleri için belge + satýr bilgilerini taþýyan lightweight DTO.
/// </summary>
public record BekleyenSiparisDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public int SatirNo { get; init; }
    /// <summary>
    /// Uid and Tarih stay null when unset, while the int and decimal fields fall back to 0.
    /// </summary>
    public Guid? Uid { get; init; }
    public DateTime? Tarih { get; init; }
    public string? BelgeNo { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? Il { get; init; }
    public string? Ilce { get; init; }
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public string? Plasiyer { get; init; }
    public string? StokKodu { get; init; }
    public string? StokIsim { get; init; }
    public string? BirimAdi { get; init; }
    /// <summary>
    /// AcikMiktar and AcikTutar are plain stored values, not computed here from Miktar,
    /// TeslimMiktar or BirimFiyat, so whoever fills the record must keep them consistent.
    /// </summary>
    public decimal Miktar { get; init; }
    public decimal TeslimMiktar { get; init; }
    public decimal AcikMiktar { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal Iskonto1Oran { get; init; }
    public decimal Iskonto2Oran { get; init; }
    public decimal Iskonto3Oran { get; init; }
    public decimal Iskonto4Oran { get; init; }
    public decimal KdvOrani { get; init; }
    public decimal AcikTutar { get; init; }
    public string? Aciklama { get; init; }
    public bool EvrakSevkli { get; init; }
    public string? SonAksiyon { get; init; }
    public string? SonAksiyonKullanici { get; init; }
    public DateTime? SonAksiyonTarih { get; init; }
    /// <summary>
    /// Unlike the other quantities this one is nullable, so a missing value stays distinct from 0.
    /// </summary>
    public decimal? SonAksiyonKapatilanMiktar { get; init; }
}
