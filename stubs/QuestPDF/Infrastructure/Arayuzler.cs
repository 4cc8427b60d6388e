// Stands in for QuestPDF (not served by the package registry here): the public interfaces and
// value types of QuestPDF.Infrastructure that part 002 calls.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>Bir öğenin yerleşeceği yuva; akıcı uzantılar yuvaya öğe koyar.</summary>
public interface IContainer { }

/// <summary>Tablo hücresi yuvası (sütun birleştirme taşır).</summary>
public interface ITableCellContainer : IContainer { }

/// <summary>PDF'e ya da görsele çevrilebilen belge.</summary>
public interface IDocument { }

/// <summary>Belge kurulurken sayfa takımlarının eklendiği yer.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public enum Unit { Point, Centimetre }

public enum HorizontalAlignment { Left, Center, Right }

public enum ImageFormat { Png }

public class DocumentSettings
{
    /// <summary>Görsellerin basılacağı en yüksek çözünürlük (nokta/inç); üstü küçültülür.</summary>
    public int ImageRasterDpi { get; set; } = 288;
}

public class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 288;
    public bool UseTransparentBackground { get; set; }
}

internal static class Birimler
{
    internal static float Nokta(float deger, Unit birim) => birim == Unit.Centimetre ? deger * 72f / 2.54f : deger;
}

/// <summary>Yazı biçimi; boş alanlar üstteki biçimden gelir. Her aile DejaVu Sans ile basılır.</summary>
public record TextStyle
{
    internal float? Boyut { get; init; }
    internal string? Renk { get; init; }
    internal bool? Kalin { get; init; }
    internal bool? Italik { get; init; }
    internal bool? AltCizgi { get; init; }
    internal bool? UstCizgi { get; init; }
    internal float? SatirYuksekligi { get; init; }
    internal float? HarfAraligi { get; init; }

    internal static TextStyle Default { get; } = new();

    public TextStyle FontFamily(string aile) => this;
    public TextStyle FontSize(float boyut) => this with { Boyut = boyut };
    public TextStyle FontColor(string renk) => this with { Renk = renk };
    public TextStyle LineHeight(float oran) => this with { SatirYuksekligi = oran };

    /// <summary>Bu biçimin üstüne <paramref name="ust"/>'in dolu alanlarını yazar.</summary>
    internal TextStyle Ustune(TextStyle? ust) => ust is null ? this : new TextStyle
    {
        Boyut = ust.Boyut ?? Boyut,
        Renk = ust.Renk ?? Renk,
        Kalin = ust.Kalin ?? Kalin,
        Italik = ust.Italik ?? Italik,
        AltCizgi = ust.AltCizgi ?? AltCizgi,
        UstCizgi = ust.UstCizgi ?? UstCizgi,
        SatirYuksekligi = ust.SatirYuksekligi ?? SatirYuksekligi,
        HarfAraligi = ust.HarfAraligi ?? HarfAraligi,
    };
}
