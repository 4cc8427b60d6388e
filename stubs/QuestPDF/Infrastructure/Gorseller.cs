// Stands in for QuestPDF (not served by the package registry here): raster and SVG images.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using Isg = SixLabors.ImageSharp.Image;

namespace QuestPDF.Infrastructure;

/// <summary>Çözülmüş raster görsel. JPEG olduğu gibi gömülür; diğer biçimler PNG'ye çevrilir.</summary>
public class Image : IDisposable
{
    /// <summary>PDFsharp'ın okuyabildiği tek PNG biçimi: 8 bit RGBA (kaynağın biçimi korunmaz).</summary>
    private static readonly PngEncoder Png = new() { ColorType = PngColorType.RgbWithAlpha, BitDepth = PngBitDepth.Bit8 };

    private readonly byte[] _veri;
    private readonly bool _jpeg;
    internal int GenislikPx { get; }
    internal int YukseklikPx { get; }

    private Image(byte[] veri, bool jpeg, int en, int boy)
    {
        _veri = veri;
        _jpeg = jpeg;
        GenislikPx = en;
        YukseklikPx = boy;
    }

    public static Image FromFile(string filePath) => FromBinaryData(File.ReadAllBytes(filePath));

    /// <summary>Veriyi tamamen çözer; bozuk ya da tanınmayan veri hata fırlatır.</summary>
    public static Image FromBinaryData(byte[] imageData)
    {
        using var img = Isg.Load(imageData, out var bicim);
        if (bicim.Name == "JPEG") return new Image(imageData, true, img.Width, img.Height);
        using var ms = new MemoryStream();
        img.SaveAsPng(ms, Png);
        return new Image(ms.ToArray(), false, img.Width, img.Height);
    }

    /// <summary>Görselin en çok <paramref name="genislikPx"/> piksel genişliğindeki baytları.</summary>
    internal byte[] Veri(int genislikPx)
    {
        if (genislikPx >= GenislikPx) return _veri;
        using var img = Isg.Load(_veri);
        img.Mutate(x => x.Resize(genislikPx, 0));
        using var ms = new MemoryStream();
        if (_jpeg) img.SaveAsJpeg(ms, new JpegEncoder { Quality = 90 });
        else img.SaveAsPng(ms, Png);
        return ms.ToArray();
    }

    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>Ayrıştırılmış SVG çizimi; vektör olarak çizilir.</summary>
public class SvgImage : IDisposable
{
    internal Svg.SvgBelge Belge { get; }

    private SvgImage(Svg.SvgBelge belge) => Belge = belge;

    public static SvgImage FromFile(string filePath) => FromText(File.ReadAllText(filePath));

    /// <summary>Metni ayrıştırır; SVG değilse ya da ölçüsü yoksa hata fırlatır.</summary>
    public static SvgImage FromText(string svg) => new(Svg.SvgBelge.Ayristir(svg));

    public void Dispose() => GC.SuppressFinalize(this);
}
