namespace IsYeriApi.Application.Services;

/// <summary>
/// Şema kurulumunun sonucu.
/// Uygulanan = uygulanan SQL deyimleri. Atlanan = atlanan deyim sayısı.
/// Uyarilar = kurulum sırasında toplanan uyarılar. Sure = toplam iş süresi.
/// </summary>
public sealed record SemaKurulumSonucu(
    IReadOnlyList<string> Uygulanan,
    int Atlanan,
    IReadOnlyList<string> Uyarilar,
    TimeSpan Sure);
