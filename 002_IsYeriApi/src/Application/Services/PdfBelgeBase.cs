using System.IO;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;

namespace IsYeriApi.Application.Services;

/// <summary>Belge üreticilerinin ortak firma-damgası tabanı: üreticilerin ayrı ayrı çözdüğü
/// satıcı/yol alanları ve logo/kaşe çözümleri tek kökende (DRY). Alt sınıflar bu alanlara
/// sınıf-içi adla erişmeye devam eder.</summary>
public abstract class PdfBelgeBase
{
    protected readonly SaticiOptions _s;
    protected readonly string _root;
    protected readonly string _contentRoot;

    /// <summary>
    /// Alt sınıflar satıcı seçeneklerini, web kökünü ve içerik kökünü buradan alır; WebRootPath
    /// null ise web kökü içerik kökü altındaki "wwwroot" olarak kurulur.
    /// </summary>
    protected PdfBelgeBase(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
    {
        _s = saticiOpts.Value;
        _root = env.WebRootPath ?? Path.Combine(env.ContentRootPath, "wwwroot");
        _contentRoot = env.ContentRootPath;
    }

    /// <summary>Firma logosu — çizilebilir yola çevrilmiş hali.</summary>
    protected string? FirmaLogoYolu()
        => BelgeGorseli.CizilebilirYol(FirmaLogosu.Coz(Path.Combine(_root, "logo_firma"))?.TamYol);

    /// <summary>Çalışılan firmanın kaşesi, çizilebilir yola çevrilmiş hali.</summary>
    protected string? KaseYolu(KaseTuru tur)
        => BelgeGorseli.CizilebilirYol(
            FirmaKasesi.Coz(FirmaKasesi.KlasorYolu(_contentRoot), tur, CalismaFirmasiBaglami.CozulmusKod)?.TamYol);

    /// <summary>Görselin verilen genişlikteki yüksekliği; ölçü alınamazsa varsayılan.</summary>
    protected static float GorselYuksekligi(string? yol, float genislik, float varsayilan)
    {
        if (yol is null) return varsayilan;
        float en, boy;
        if (BelgeGorseli.SvgMi(yol))
        {
            var k = SvgGorsel.Olculer(yol);
            if (k is null) return varsayilan;
            en = k.En;
            boy = k.Boy;
        }
        else
        {
            var olcu = RasterGorsel.Olculer(yol);
            if (olcu is null) return varsayilan;
            en = olcu.Value.En;
            boy = olcu.Value.Boy;
        }
        // Kutu maksimum 1,5×genişlik ile sınırlanır.
        return System.Math.Min(genislik * boy / en, genislik * 1.5f);
    }

    /// <summary>Etiket sağ kolonu: QR kod + firma logosu — fatura/ekstre/makbuz/raporlar aynı
    /// tam bloğu kullanır (çift yazım yerine tek kaynak).</summary>
    protected static void QrLogoSagKolon(IContainer container, byte[] qrBytes, string? logoPath)
    {
        container.AlignRight().Column(c =>
        {
            c.Item().AlignRight().Width(80).Image(qrBytes);
            if (logoPath is not null)
                BelgeGorseli.GorselCiz(
                    BelgeGorseli.GorselKutusu(c.Item().AlignRight().PaddingTop(4), 130f), logoPath);
        });
    }

    /// <summary>Antetli-blanko: PNG kağıda beyaz zemin.</summary>
    protected static byte[] AlfayiBeyazaYassilastir(byte[] blob)
    {
        try
        {
            using var img = Image.Load<Rgba32>(blob);
            img.Mutate(x => x.BackgroundColor(Color.White));
            using var ms = new System.IO.MemoryStream();
            img.SaveAsPng(ms, new PngEncoder { ColorType = PngColorType.Rgb });
            return ms.ToArray();
        }
        catch { return blob; } // bozuk veri → ham veri
    }
}
