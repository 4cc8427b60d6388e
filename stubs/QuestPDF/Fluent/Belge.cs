// Stands in for QuestPDF (not served by the package registry here): documents, pages and their
// generation into PDF (through PDFsharp) and into page images (through Docnet/PDFium).
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Yerlesim;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace QuestPDF.Fluent;

public class Document : IDocument
{
    internal readonly List<PageDescriptor> Sayfalar = new();
    internal DocumentSettings Ayarlar { get; private set; } = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var belge = new Document();
        handler(new Kurucu(belge));
        return belge;
    }

    public Document WithSettings(DocumentSettings settings)
    {
        Ayarlar = settings;
        return this;
    }

    private sealed class Kurucu(Document belge) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var sayfa = new PageDescriptor();
            handler(sayfa);
            belge.Sayfalar.Add(sayfa);
        }
    }

    /// <summary>Sayfaları dizer: ilk geçişte yalnız sayfa sayılır, ikincide <paramref name="pdf"/>'e çizilir.</summary>
    private void Yerlestir(Baglam b, PdfDocument? pdf)
    {
        var resimler = new Dictionary<(Infrastructure.Image, int), XImage>();
        foreach (var s in Sayfalar)
        {
            b.SayfaStili = s.Stil;
            var en = s.Boyut.Width - s.Sol - s.Sag;
            var boy = s.Boyut.Height - s.Ust - s.Alt;
            while (true)
            {
                if (++b.SayfaNo > 10_000) throw new InvalidOperationException("Belge 10.000 sayfayı aştı; yerleşim ilerlemiyor.");
                XGraphics? g = null;
                if (pdf is not null)
                {
                    var sayfa = pdf.AddPage();
                    sayfa.Width = XUnit.FromPoint(s.Boyut.Width);
                    sayfa.Height = XUnit.FromPoint(s.Boyut.Height);
                    g = XGraphics.FromPdfPage(sayfa);
                }
                b.Tuval = g is null ? null : new Tuval(g, resimler);
                try
                {
                    b.Tuval?.Dikdortgen(0, 0, s.Boyut.Width, s.Boyut.Height, s.Zemin);
                    var ust = s.Ust_.Olc(b, en, boy);
                    var alt = s.Alt_.Olc(b, en, boy - ust.Boy);
                    var icerikBoy = boy - ust.Boy - alt.Boy;
                    var icerik = s.Icerik.Olc(b, en, icerikBoy);
                    if (ust.Tur == PlanTuru.Sigmaz || alt.Tur == PlanTuru.Sigmaz || icerik.Tur == PlanTuru.Sigmaz)
                        throw new InvalidOperationException($"Sayfa {b.SayfaNo}: öğe boş sayfaya da sığmıyor.");
                    s.Ust_.Ciz(b, s.Sol, s.Ust, en, ust.Boy);
                    s.Icerik.Ciz(b, s.Sol, s.Ust + ust.Boy, en, icerikBoy);
                    s.Alt_.Ciz(b, s.Sol, s.Ust + boy - alt.Boy, en, alt.Boy);
                    if (icerik.Tur == PlanTuru.Tam) break;
                }
                finally { g?.Dispose(); }
            }
        }
        b.Tuval = null;
    }

    internal byte[] Pdf()
    {
        using var olcum = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var b = new Baglam(olcum, Ayarlar);
        Yerlestir(b, null);
        b.ToplamSayfa = b.SayfaNo;
        b.SayfaNo = 0;
        using var pdf = new PdfDocument();
        Yerlestir(b, pdf);
        using var ms = new MemoryStream();
        pdf.Save(ms, false);
        return ms.ToArray();
    }

    internal IEnumerable<byte[]> Gorseller(ImageGenerationSettings ayar)
    {
        var pdf = Pdf();
        var sonuc = new List<byte[]>();
        using var okuyucu = DocLib.Instance.GetDocReader(pdf, new PageDimensions(ayar.RasterDpi / 72d));
        for (var i = 0; i < okuyucu.GetPageCount(); i++)
        {
            using var sayfa = okuyucu.GetPageReader(i);
            using var img = SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(sayfa.GetImage(), sayfa.GetPageWidth(), sayfa.GetPageHeight());
            if (!ayar.UseTransparentBackground) img.Mutate(x => x.BackgroundColor(Color.White));
            using var ms = new MemoryStream();
            img.SaveAsPng(ms);
            sonuc.Add(ms.ToArray());
        }
        return sonuc;
    }
}

public static class GenerateExtensions
{
    /// <summary>
    /// This cast accepts only documents from Document.Create; QuestPDF also generates a caller's
    /// own IDocument implementation.
    /// </summary>
    public static byte[] GeneratePdf(this IDocument document) => ((Document)document).Pdf();

    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        => ((Document)document).Gorseller(settings);
}

public class PageDescriptor
{
    internal PageSize Boyut = PageSizes.A4;
    internal float Sol, Ust, Sag, Alt;
    internal TextStyle Stil = TextStyle.Default;
    internal string Zemin = Colors.Transparent;
    internal readonly Kap Ust_ = new(), Icerik = new(), Alt_ = new();

    public void Size(PageSize pageSize) => Boyut = pageSize;

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginHorizontal(value, unit);
        MarginVertical(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point) => Sol = Sag = Birimler.Nokta(value, unit);
    public void MarginVertical(float value, Unit unit = Unit.Point) => Ust = Alt = Birimler.Nokta(value, unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Stil = handler(Stil);
    public void PageColor(string color) => Zemin = color;
    public IContainer Header() => Ust_;
    public IContainer Content() => Icerik;
    public IContainer Footer() => Alt_;
}
