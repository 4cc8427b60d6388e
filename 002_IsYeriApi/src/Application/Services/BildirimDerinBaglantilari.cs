namespace IsYeriApi.Application.Services;

/// <summary>
/// Bildirim payload'unda taşınan derin bağlantı URI'leri.
/// Şema: <c>minedor://ekran</c>.
/// </summary>
public static class BildirimDerinBaglantilari
{
    private const string Onek = "minedor://ekran";

    /// <summary>Fatura fiyatlandırma ekranı.</summary>
    public const string FaturaFiyatlandir = $"{Onek}/fatura-fiyatlandir";

    /// <summary>Teklif detayı; seri boşsa bağlantı üretilmez.</summary>
    public static string? Teklif(string? seri, int sira) =>
        string.IsNullOrWhiteSpace(seri)
            ? null
            : $"{Onek}/teklif/{Uri.EscapeDataString(seri.Trim())}/{sira}";

    /// <summary>Tahsilat/ödeme makbuzu PDF'i. Seri varsa query olarak eklenir.</summary>
    public static string MakbuzPdf(string cariKod, int evrakTip, int sira, string? seri)
    {
        // cariKod is escaped but not trimmed or null-checked, unlike the series.
        var temel = $"{Onek}/makbuz/{Uri.EscapeDataString(cariKod)}/{evrakTip}/{sira}";
        return string.IsNullOrWhiteSpace(seri)
            ? temel
            : $"{temel}?seri={Uri.EscapeDataString(seri.Trim())}";
    }
}
