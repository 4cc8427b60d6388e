// Stands in for QuestPDF (not served by the package registry here): an image element that keeps
// its aspect ratio, filling the width or, when asked to, fitting the whole area.
using QuestPDF.Infrastructure;

namespace QuestPDF.Yerlesim;

internal sealed class GorselOge : Oge
{
    internal Image? Resim;
    internal SvgImage? Svg;
    internal bool AlanaSigdir;

    private float Oran => Resim is not null
        ? (float)Resim.GenislikPx / Math.Max(1, Resim.YukseklikPx)
        : Svg!.Belge.En / Svg.Belge.Boy;

    private (float En, float Boy)? Boyut(float en, float boy)
    {
        var oran = Oran;
        if (!(oran > 0) || !float.IsFinite(oran)) return (0, 0);
        if (AlanaSigdir)
        {
            var w = Math.Min(en, boy * oran);
            return (w, w / oran);
        }
        return en / oran > boy + Plan.Pay ? null : (en, en / oran);
    }

    internal override Plan Olc(Baglam b, float en, float boy)
        => Boyut(en, boy) is { } o ? Plan.Tam(o.En, o.Boy) : Plan.Sigmaz;

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        if (b.Tuval is not { } t || Boyut(en, boy) is not { } o || o.En <= 0 || o.Boy <= 0) return;
        if (Resim is not null) t.Resim(Resim, x, y, o.En, o.Boy, b.Ayarlar.ImageRasterDpi);
        else Svg!.Belge.Ciz(t.G, x, y, o.En, o.Boy);
    }
}
