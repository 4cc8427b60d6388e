/*
 * Downloads the panel logo (light or dark variant) into a local folder and stores it under a name
 * built from a version stamp the server supplies. An empty stamp clears the existing files. A
 * malformed stamp is logged and skipped. A stamp already on disk ends the call without
 * downloading. Otherwise the payload is downloaded, base64-decoded, validated and written as
 * lisans.stamp.extension. Most outcomes end in a log entry and a return; cancellation during the
 * write block is not caught there.
 */
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

public static class FirmaLogoSenkron
{
    /// <summary>
    /// Base name shared by the file name built below and by the cleanup and write helpers, which
    /// receive it to find this logo's files.
    /// </summary>
    private const string LogoTabani = "lisans";

    /// Yerel dosya {lisans.surum.uzanti} adında saklanır. Damga panelden gelir; yerelde hesaplanan
    /// damga yalnız karşılaştırma için kullanılır.
    public static async Task UygulaAsync(string klasorYolu, string? sunucuSurumu, LisansIstemcisi istemci,
        ILogger logger, bool koyu = false, CancellationToken ct = default)
    {
        var klasor = FirmaLogosu.VaryantKlasoru(klasorYolu, koyu);
        var ad = koyu ? "Panel koyu tema logosu" : "Panel logosu";

        // A null or whitespace-only stamp trims to empty and is treated as the logo having been
        // removed on the panel.
        var surum = sunucuSurumu?.Trim();
        if (string.IsNullOrEmpty(surum))
        {
            var silinen = await FirmaLogosu.TemizleKilitliAsync(klasor, LogoTabani, ct);
            if (silinen > 0) logger.LogInformation("{Ad} kaldırılmış — {Silinen} dosya silindi", ad, silinen);
            return;
        }

        // The stamp goes into a file name, so it is checked first; the log reports only its
        // length, not its content.
        if (!FirmaLogosu.SurumGecerliMi(surum))
        {
            logger.LogError("{Ad} sürüm damgası sözleşmeye uymuyor ({Uzunluk} hane; SEKİZ onaltılık hane bekleniyor) — " +
                "dosya adına girmez, atlandı", ad, surum.Length);
            return;
        }
        // Lowercased so the up-to-date check, the comparison below and the file name all use one
        // spelling of the same stamp.
        surum = surum.ToLowerInvariant();

        if (FirmaLogosu.LisansLogosuGuncelMi(klasor, surum)) return;

        var sonuc = await istemci.LogoIndirAsync(koyu, ct);
        // When HataOzeti is null, the failed download returns without any log entry.
        if (!sonuc.Basarili || sonuc.Yanit is null)
        {
            var ozet = sonuc.HataOzeti;
            if (ozet is not null) logger.LogWarning("{Ad} indirilemedi ({Surum}) — {Hata}", ad, surum, GunlukMetni.Guvenli(ozet, 200));
            return;
        }

        var yanit = sonuc.Yanit;
        if (string.IsNullOrWhiteSpace(yanit.Veri) || string.IsNullOrWhiteSpace(yanit.Uzanti))
        {
            logger.LogWarning("{Ad} boş geldi ({Surum}) — atlandı", ad, surum);
            return;
        }

        byte[] veri;
        try { veri = Convert.FromBase64String(yanit.Veri); }
        catch (FormatException) { logger.LogWarning("{Ad} base64 çözülemedi ({Surum}) — atlandı", ad, surum); return; }

        // Normalises the extension; for example " .PNG" becomes "png".
        var uzanti = yanit.Uzanti.Trim().TrimStart('.').ToLowerInvariant();
        if (!FirmaLogosu.Dogrula(veri, uzanti, out var hata))
        {
            logger.LogError("{Ad} bu kurulumda kabul edilmedi ({Surum}, {Uzanti}) — {Hata}",
                ad, surum, GunlukMetni.Guvenli(uzanti, 40), GunlukMetni.Guvenli(hata!, 200));
            return;
        }

        // Damgayı panel belirler; dosya panelin verdiği damgayla saklanır.
        var yerelSurum = FirmaLogosu.Surum(veri);
        // A mismatch only warns: the file is still written under the panel's stamp, not the
        // locally computed one.
        if (!string.Equals(yerelSurum, surum, StringComparison.OrdinalIgnoreCase))
            logger.LogWarning("{Ad} damgası tutmadı — panel {Panel}, hesaplanan {Hesaplanan}. " +
                "Dosya panelin damgasıyla saklandı; damga hesabı iki tarafta ayrışmış olabilir.",
                ad, surum, yerelSurum);

        try
        {
            Directory.CreateDirectory(klasor);
            // For example, stamp "0a1b2c3d" and extension "png" give "lisans.0a1b2c3d.png".
            var dosyaAdi = $"{LogoTabani}.{surum}.{uzanti}";
            await FirmaLogosu.YazAsync(klasor, LogoTabani, dosyaAdi, veri, ct);
            // The size uses integer division, so 1500 bytes logs as 1 KB.
            logger.LogInformation("{Ad} indirildi — {Uzanti}, {Kb} KB, sürüm {Surum}", ad, uzanti, veri.Length / 1024, surum);
            // Uyarı yalnız açık tema logosu için üretilir.
            if (!koyu)
            {
                var uyari = FirmaLogosu.Uyari(veri, uzanti);
                if (uyari is not null) logger.LogWarning("Panel logosu uyarısı — {Uyari}", uyari);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "{Ad} diske yazılamadı ({Surum})", ad, surum);
        }
    }
}
