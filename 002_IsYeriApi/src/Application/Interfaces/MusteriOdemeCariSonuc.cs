/*
 * Pairs a cari lookup status with the matched DTO; only Bulundu carries a DTO.
 */
using IsYeriApi.Contracts.Musteri;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Müşteri ödeme portalı — VKN'ye göre Mikro cari eşleme sonucu.
/// </summary>
public record MusteriOdemeCariSonuc(MusteriOdemeCariDurum Durum, MusteriOdemeCariDto? Cari)
{
    public static MusteriOdemeCariSonuc Bulundu(MusteriOdemeCariDto cari)
        => new(MusteriOdemeCariDurum.Bulundu, cari);

    /// <summary>
    /// Non-match outcomes are shared singleton instances with a null Cari, so callers must check
    /// Durum before reading Cari.
    /// </summary>
    public static readonly MusteriOdemeCariSonuc Yok = new(MusteriOdemeCariDurum.Yok, null);
    public static readonly MusteriOdemeCariSonuc Belirsiz = new(MusteriOdemeCariDurum.Belirsiz, null);
    public static readonly MusteriOdemeCariSonuc SecimGecersiz = new(MusteriOdemeCariDurum.SecimGecersiz, null);
}
