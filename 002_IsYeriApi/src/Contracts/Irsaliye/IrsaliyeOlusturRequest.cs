namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Uygulamadan kesilen (fiyatsız) satış irsaliyesi: cari, isteğe bağlı sorumluluk merkezi ve depo,
/// e-İrsaliye taşıyıcı aracının plakası ve kalemler. Düzenlemede aynı gövde kalemlerin yerini alır.
/// </summary>
public record IrsaliyeOlusturRequest
{
    public string CariKod { get; init; } = string.Empty;
    public string? SrmrkKodu { get; init; }
    /// <summary>Çıkış deposu; boşsa ayardaki ilk depo.</summary>
    public int? DepoNo { get; init; }
    public string? Aciklama { get; init; }
    public string? AracPlaka { get; init; }
    public List<IrsaliyeOlusturSatir> Satirlar { get; init; } = [];
}

public record IrsaliyeOlusturSatir
{
    public string StokKodu { get; init; } = string.Empty;
    public decimal Miktar { get; init; }
    public string? Aciklama { get; init; }
}

public record IrsaliyeOlusturResponse
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public int SatirSayisi { get; init; }
}

/// <summary>İrsaliyenin başlığı ve kalemleri.</summary>
public record IrsaliyeKalemlerResponseDto
{
    public IrsaliyeDto Baslik { get; init; } = null!;
    public IReadOnlyList<IrsaliyeSatirDto> Satirlar { get; init; } = [];
}
