/*
 * Init-only record for one invoice's detail view: header fields, seller and buyer parts, totals,
 * bank accounts and rows, then a second header-and-items block for pending waybills. Every
 * collection and nested object starts non-null, so a partly filled instance can be read without
 * null checks on them.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Fatura;

public record FaturaDetayDto
{
    public string Ettn { get; init; }
    public string? FaturaNo { get; init; }
    public DateTime? FaturaTarihi { get; init; }
    /// <summary>
    /// Used when the mapper sets no scenario; IsEarsiv is a separate flag and does not change this
    /// value.
    /// </summary>
    public string Senaryo { get; init; } = "TICARIFATURA";
    public bool IsEarsiv { get; init; }
    public string? FaturaTipi { get; init; }
    public string? FaturaYonu { get; init; }
    public string? IrsaliyeNo { get; init; }
    public DateTime? IrsaliyeTarihi { get; init; }

    public string? IadeEdilenFaturaNo { get; init; }
    public DateTime? IadeEdilenFaturaTarihi { get; init; }

    public string? SiparisNo { get; init; }
    public DateTime? SiparisTarihi { get; init; }
    /// <summary>
    /// This list sits beside the single SiparisNo/SiparisTarihi pair, and each can be set without
    /// the other.
    /// </summary>
    public IReadOnlyList<SiparisRefDto> Siparisler { get; init; } = Array.Empty<SiparisRefDto>();
    public DateTime? VadeTarihi { get; init; }
    public string? SubeAdi { get; init; }
    public bool IrsaliyeYerineGecer { get; init; }

    public IReadOnlyList<string> TevkifatSebepleri { get; init; } = Array.Empty<string>();
    public string TevkifatEtiketi { get; init; } = "KDV Tevkifatı";

    public string ParaBirimi { get; init; } = "TRY";
    /// <summary>
    /// Defaults to 1 alongside the TRY currency default.
    /// </summary>
    public decimal DovizKuru { get; init; } = 1m;

    public string? YaziylatuTutar { get; init; }
    public string? QrKodIcerigi { get; init; }
    public string? Aciklama { get; init; }

    public bool EBelgeGonderildi { get; init; }

    /// <summary>
    /// Each record gets its own new nested instances unless a caller assigns shared ones.
    /// </summary>
    public SaticiDto Satici { get; init; } = new();
    public AliciDto Alici { get; init; } = new();
    public TutarlarDto Tutarlar { get; init; } = new();

    public IReadOnlyList<BankaHesabiDetayDto> BankaHesaplari { get; init; } = Array.Empty<BankaHesabiDetayDto>();
    public IReadOnlyList<FaturaSatirDto> Satirlar { get; init; } = Array.Empty<FaturaSatirDto>();

    // Bekleyen irsaliye başlığı ve kalemleri (FaturaRepository.GetDetayAsync).
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public string? BelgeNo { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? Plasiyer { get; init; }
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public decimal ToplamTutar { get; init; }
    public decimal IskontoTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal GenelToplam { get; init; }
    /// <summary>
    /// Unlike the other collections, this is a mutable List, so items can be added after
    /// construction even though the property itself is init-only.
    /// </summary>
    public List<FaturaKalemDto> Kalemler { get; init; } = new();
    public bool UygulamadanMi { get; init; }
}
