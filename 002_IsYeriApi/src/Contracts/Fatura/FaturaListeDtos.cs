namespace IsYeriApi.Contracts.Fatura;

/// <summary>Carinin fatura listesinde bir belge (stok ya da hizmet/masraf faturası).</summary>
public record FaturaSummaryDto
{
    public string? FaturaGuid { get; init; }
    public string? Ettn { get; init; }
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public object? Tarih { get; init; }
    public int? EvrakTip { get; init; }
    public string EvrakTipAdi { get; init; } = string.Empty;
    public string? BelgeNo { get; init; }
    public string? Aciklama { get; init; }
    public decimal ToplamTutar { get; init; }
    public decimal IskontoTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal GenelToplam { get; init; }
    public int SatirSayisi { get; init; }
}

/// <summary>Detaylı ekstre: carinin tarih aralığındaki fatura kalemleri, belge belge.</summary>
public record CariFaturaKalemleriResponseDto
{
    public int BelgeSayisi { get; init; }
    public int SatirSayisi { get; init; }
    public IReadOnlyList<CariFaturaKalemGrubuDto> Belgeler { get; init; } = Array.Empty<CariFaturaKalemGrubuDto>();
}

/// <summary>Detaylı ekstrede bir belge ve kalemleri.</summary>
public record CariFaturaKalemGrubuDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public string? FaturaGuid { get; init; }
    public IReadOnlyList<FaturaSatirDto> Satirlar { get; init; } = Array.Empty<FaturaSatirDto>();
}

/// <summary>e-Belge listesinde bir belge; Yon SATIS ya da DALREZA, BelgeTuru EFATURA ya da EARSIV.</summary>
public record EBelgeSatirDto
{
    public string Uuid { get; init; } = string.Empty;
    public string? BelgeNo { get; init; }
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    public decimal Tutar { get; init; }
    public string Yon { get; init; } = "SATIS";
    public string BelgeTuru { get; init; } = "EFATURA";
}

/// <summary>Kesilip henüz faturalaşmamış irsaliye ya da faturası kesilmemiş satış iadesi.</summary>
public record BekleyenIrsaliyeDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public string? BelgeNo { get; init; }
    public string? Aciklama { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? Plasiyer { get; init; }
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public decimal ToplamTutar { get; init; }
    public decimal IskontoTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal GenelToplam { get; init; }
    public int SatirSayisi { get; init; }
    /// <summary>Uygulamadan kesilmiş (APP_IRSALIYE'de AKTIF) irsaliye.</summary>
    public bool UygulamadanMi { get; init; }
    public bool IadeMi { get; init; }
}

/// <summary>Bekleyen irsaliyenin bir kalemi (Miktar2 barkod tanımındaki birim çarpanıyla).</summary>
public record FaturaKalemDto
{
    public string? StokKodu { get; init; }
    public string? StokAdi { get; init; }
    public decimal Miktar { get; init; }
    public int Birim { get; init; }
    public decimal Miktar2 { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal Tutar { get; init; }
}
