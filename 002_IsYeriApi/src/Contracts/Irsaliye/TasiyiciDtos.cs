namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>Taşıyıcı firma bilgileri.</summary>
public record TasiyiciDto
{
    /// <summary>FirmaKodu: taşıyıcının cari kodu.</summary>
    public string? FirmaKodu { get; init; }

    /// <summary>Unvan: tam unvan.</summary>
    public string? Unvan { get; init; }

    /// <summary>Vkn: taşıyıcı firmanın vergi kimlik no.</summary>
    public string? Vkn { get; init; }

    /// <summary>AracPlaka: araç plakası.</summary>
    public string? AracPlaka { get; init; }

    /// <summary>Sofor1: 1. şoför.</summary>
    public SoforDto? Sofor1 { get; init; }

    /// <summary>Sofor2: 2. şoför.</summary>
    public SoforDto? Sofor2 { get; init; }
}

/// <summary>Taşıyıcı firma şoförü.</summary>
public record SoforDto
{
    /// <summary>Ad.</summary>
    public string? Adi { get; init; }

    /// <summary>Soyad.</summary>
    public string? Soyadi { get; init; }

    /// <summary>TC kimlik no.</summary>
    public string? Tckn { get; init; }

    /// <summary>Pasaport no.</summary>
    public string? Pasaport { get; init; }

    /// <summary>Ad/Soyad/TCKN/Pasaport hepsi boş mu?</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Adi) && string.IsNullOrWhiteSpace(Soyadi) &&
        string.IsNullOrWhiteSpace(Tckn) && string.IsNullOrWhiteSpace(Pasaport);
}
