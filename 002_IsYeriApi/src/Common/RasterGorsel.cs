using IsYeriApi.Application.Services;
using SixLabors.ImageSharp;

namespace IsYeriApi.Common;

/// <summary>Logo ve kaşe gibi raster görsellerin (PNG, JPEG, WebP) ölçüsü ve doğrulanması.</summary>
public static class RasterGorsel
{
    /// <summary>Görselin piksel ölçüsü; tanınmayan ya da okunamayan veride null.</summary>
    public static (int En, int Boy)? Olculer(ReadOnlySpan<byte> veri)
    {
        try
        {
            var bilgi = Image.Identify(veri.ToArray());
            return bilgi is null || bilgi.Width <= 0 || bilgi.Height <= 0 ? null : (bilgi.Width, bilgi.Height);
        }
        catch (Exception ex) when (ex is ImageFormatException or NotSupportedException or InvalidOperationException) { return null; }
    }

    /// <summary>Dosyadaki görselin piksel ölçüsü; dosya okunamazsa null.</summary>
    public static (int En, int Boy)? Olculer(string tamYol)
    {
        try { return Olculer(File.ReadAllBytes(tamYol)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Veri, uzantısının biçiminde gerçekten çözülebiliyor mu? Ölçü sınırları çözmeden önce
    /// başlıktan denetlenir (kenar ve toplam piksel dahil sınırdır); sonra görsel tamamen çözülür.
    /// </summary>
    public static bool Cozulebilir(ReadOnlySpan<byte> veri, string uzanti, int azamiKenarPiksel, int azamiPiksel, out string? hata)
    {
        hata = null;
        var bayt = veri.ToArray();
        try
        {
            var bilgi = Image.Identify(bayt, out var bicim);
            if (bilgi is null || bicim is null) { hata = "Görsel tanınamadı."; return false; }
            var beklenen = uzanti switch { "png" => "PNG", "jpg" or "jpeg" => "JPEG", "webp" => "Webp", _ => uzanti };
            if (!string.Equals(bicim.Name, beklenen, StringComparison.OrdinalIgnoreCase))
            {
                hata = $"Dosya içeriği uzantısıyla uyuşmuyor ({bicim.Name}, beklenen {uzanti.ToUpperInvariant()}).";
                return false;
            }
            if (bilgi.Width > azamiKenarPiksel || bilgi.Height > azamiKenarPiksel || (long)bilgi.Width * bilgi.Height > azamiPiksel)
            {
                hata = $"Görsel çok büyük ({bilgi.Width}x{bilgi.Height}; en fazla {azamiKenarPiksel} kenar, {azamiPiksel / 1_000_000} megapiksel).";
                return false;
            }
            using var _ = Image.Load(bayt);
            return true;
        }
        catch (Exception ex) when (ex is ImageFormatException or NotSupportedException or InvalidOperationException)
        {
            hata = "Görsel çözülemedi; dosya bozuk ya da kesik olabilir.";
            return false;
        }
    }

    /// <summary>
    /// Belgede görsel kutusu genişliği bağlar, yükseklik genişliğin <see cref="BelgeGorseli.BoyTavaniOrani"/>
    /// katıyla sınırlanır; daha uzun bir görsel küçülerek basılacağı için uyarılır. Sorun yoksa null.
    /// </summary>
    public static string? OranUyarisi(float en, float boy)
    {
        if (!(en > 0) || !(boy > 0) || boy / en <= BelgeGorseli.BoyTavaniOrani) return null;
        return $"Görsel çok dikey ({en:0}x{boy:0}): belgelerde yüksekliği genişliğinin {BelgeGorseli.BoyTavaniOrani:0.#} katıyla sınırlanır ve küçülerek basılır. Daha yatay bir görsel yükleyin.";
    }
}
