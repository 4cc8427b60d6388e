using System.Linq;
using System.Threading;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>PDF ve görsel üretimini tek bir ortak kilitle sıraya alır.</summary>
internal static class PdfUretimi
{
    private static readonly Lock Kilit = new();
    public static byte[] SiraliPdfUret(this IDocument belge)
    { using (Kilit.EnterScope()) return belge.GeneratePdf(); }
    /// <summary>Aynı kilitle ilk sayfanın PNG görüntüsü.</summary>
    public static byte[] SiraliPngUret(this IDocument belge, int dpi)
    {
        var s = new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = dpi, UseTransparentBackground = true };
        // Tüm sayfalar yine kilit içinde üretilir ama yalnız ilkinin baytları döner; sayfasız
        // belgede First hata fırlatır.
        using (Kilit.EnterScope()) return belge.GenerateImages(s).First(); // ilk sayfa
    }
}
