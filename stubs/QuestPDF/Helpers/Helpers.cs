// Stands in for QuestPDF (not served by the package registry here): page sizes and colours of
// QuestPDF.Helpers that part 002 calls.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public class PageSize
{
    internal float Width { get; }
    internal float Height { get; }

    public PageSize(float width, float height, Unit unit = Unit.Point)
    {
        Width = Birimler.Nokta(width, unit);
        Height = Birimler.Nokta(height, unit);
    }
}

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 => new(595.276f, 841.89f);
}

/// <summary>Renkler "#RRGGBB" ya da saydamlıklı "#AARRGGBB" metni olarak.</summary>
public static class Colors
{
    public const string Transparent = "#00FFFFFF";

    public static class Grey
    {
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }
}
