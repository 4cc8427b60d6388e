namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>Önizleme sonuç tablosu: ad, kolon başlıkları ve satırlar; sonuç kırpıldıysa Kirpildi.</summary>
public sealed record SonucTablosu(string Ad, IReadOnlyList<string> Kolonlar, List<object[]> Satirlar, bool Kirpildi);
