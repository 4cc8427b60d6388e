namespace IsYeriApi.Common;

/// <summary>
/// Kurulumda tanımlı bir çalışma firması: kodu, görünen adı, Mikro
/// veritabanı ve uygulama veritabanı.
/// </summary>
public sealed record CalismaFirmasi(
    string Kod,
    string Ad,
    string MikroVeritabani,
    string UygulamaVeritabani);

public static class CalismaFirmalari
{
    /// <summary>
    /// appsettings'te ilk öğe varsayılandır; kod bilinmiyorsa bu firma seçilir.
    /// </summary>
    public const string Anahtar = "Kurulum:CalismaFirmalari";

    public const string VarsayilanKod = "varsayilan";

    /// <summary>
    /// Firma kaydı olmayan kurulumlarda Kurulum:MikroVeritabani tek firma
    /// sayılır.
    /// </summary>
    public static IReadOnlyList<CalismaFirmasi> Coz(Microsoft.Extensions.Configuration.IConfiguration yapilandirma)
    {
        var liste = new List<CalismaFirmasi>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A missing section yields no children, and a null configuration is treated the same way.
        foreach (var kayit in yapilandirma?.GetSection(Anahtar).GetChildren() ?? [])
        {
            var kod = kayit["Kod"]?.Trim();
            var mikro = kayit["MikroVeritabani"]?.Trim();
            // Entries without a code or a Mikro database are skipped silently.
            if (string.IsNullOrWhiteSpace(kod) || string.IsNullOrWhiteSpace(mikro)) continue;
            // Codes are compared ignoring case; only the first entry for a code is kept.
            if (!gorulen.Add(kod)) continue;

            liste.Add(new CalismaFirmasi(kod, GorunenAd(kod, kayit["Ad"], mikro),
                mikro, kayit["UygulamaVeritabani"]?.Trim() ?? ""));
        }
        // The fallback below always returns a single firm, even when the Mikro database name is
        // empty.
        if (liste.Count > 0) return liste;

        var mikroVeritabani = yapilandirma?["Kurulum:MikroVeritabani"]?.Trim() ?? "";
        return [new CalismaFirmasi(VarsayilanKod, GorunenAd(VarsayilanKod,
            yapilandirma?["Kurulum:Unvan"], mikroVeritabani), mikroVeritabani,
            yapilandirma?["Kurulum:UygulamaVeritabani"]?.Trim() ?? "")];
    }

    /// <summary>
    /// Gerekiyorsa ad firmanın kayıtlı unvanından okunur; bulunamazsa yazılı
    /// ad, o da boşsa kod kullanılır.
    /// </summary>
    private static string GorunenAd(string kod, string? yazili, string mikroVeritabani)
    {
        var y = yazili?.Trim() ?? "";
        if (FirmaUnvani.YedekGerekir(kod, y, mikroVeritabani))
        {
            var canli = FirmaUnvani.Oku(kod);
            if (canli is not null) return canli;
        }
        // With no registered title, the written name is used, and the code when that is empty too.
        return y.Length > 0 ? y : kod;
    }

    public static bool CokFirmaliMi(Microsoft.Extensions.Configuration.IConfiguration yapilandirma) =>
        Coz(yapilandirma).Count > 1;

    /// <summary>
    /// Kod boşsa ya da listede yoksa ilk firma döner.
    /// </summary>
    public static CalismaFirmasi Sec(IReadOnlyList<CalismaFirmasi> firmalar, string? kod)
    {
        if (firmalar.Count == 0)
            throw new ArgumentException("Firma listesi boş olamaz", nameof(firmalar));
        if (string.IsNullOrWhiteSpace(kod)) return firmalar[0];
        // An unknown code falls back to the first firm silently, so callers cannot tell it was not
        // found.
        return firmalar.FirstOrDefault(f =>
            f.Kod.Equals(kod.Trim(), StringComparison.OrdinalIgnoreCase)) ?? firmalar[0];
    }

    /// <returns>Kayıt edilmeden önce tek tek gösterilecek ret gerekçeleri; boşsa geçerli.</returns>
    public static IReadOnlyList<string> Dogrula(IEnumerable<(string Kod, string Mikro)> satirlar)
    {
        var sorunlar = new List<string>();
        // Keyed by the cleaned code, so distinct raw codes that clean to the same database name
        // collide.
        var gorulen = new Dictionary<string, string>(StringComparer.Ordinal);
        // The row counter gives one-based numbers for the messages.
        var n = 0;
        foreach (var (kod, mikro) in satirlar)
        {
            n++;
            if (string.IsNullOrWhiteSpace(kod))
            {
                sorunlar.Add($"{n}. satırda firma kodu boş.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(mikro))
            {
                sorunlar.Add($"'{kod}' için Mikro veritabanı seçilmedi.");
                continue;
            }
            // Farklı kodlar temizlendikten sonra aynı veritabanı adına düşebilir
            var kimlik = VeritabaniKimligi.KodTemizle(kod);
            if (gorulen.TryGetValue(kimlik, out var onceki))
            {
                // Same raw code (ignoring case) is reported as a duplicate; otherwise as a
                // database-name clash.
                sorunlar.Add(onceki.Equals(kod.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? $"'{kod}' kodu birden çok satırda; kodlar tekil olmalı."
                    : $"'{onceki}' ve '{kod}' aynı veritabanı adına düşüyor ({kimlik}); kodları ayırın.");
                continue;
            }
            gorulen[kimlik] = kod.Trim();
        }
        // An empty input is itself a rejection reason.
        if (n == 0) sorunlar.Add("En az bir firma seçilmeli.");
        return sorunlar;
    }

    /// <summary>
    /// Firmaya yazılmış uygulama veritabanı yoksa ad, ortak veritabanı ve
    /// firma kodundan türetilir.
    /// </summary>
    public static string UygulamaVeritabaniAdi(CalismaFirmasi firma, string ortakVeritabani) =>
        !string.IsNullOrWhiteSpace(firma.UygulamaVeritabani)
            ? firma.UygulamaVeritabani
            : VeritabaniKimligi.FirmaVeritabaniAdi(ortakVeritabani, firma.Kod);
}
