using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>
/// Bu isteğin hangi firma için Mikro API'ye konuşacağının ayarı. Tek firmalı kurulumda
/// kök ayar olduğu gibi kullanılır; çok firmalı kurulumda <see cref="Coz"/> belgenin
/// firmasına ait ayarı üretir ya da neden kullanılamadığını <see cref="Eksik"/>'te bildirir.
/// </summary>
public sealed record MikroApiFirmaAyari(MikroApiOptions Ayar, string? Eksik)
{
    /// <summary>Yapılandırılmamış firmada gösterilen standart neden.</summary>
    public const string VarsayilanMesaj = "Mikro API yapılandırılmamış (MikroApi bölümü).";

    /// <summary>
    /// Mikro firma veritabanı adının öneki; kalan kısım firma kodu olarak kullanılır
    /// (örn. <c>MikroDesktop_2026MUHA</c> → <c>2026MUHA</c>).
    /// </summary>
    public const string VeritabaniOneki = "MikroDesktop_";

    /// <summary>Eksik yoksa ve ayar yapılandırılmışsa kullanılabilir.</summary>
    public bool Kullanilabilir => Eksik is null && Ayar.YapilandirilmisMi();

    /// <summary>
    /// If the settings are unusable and no specific reason was recorded, the standard "not
    /// configured" message is shown.
    /// </summary>
    public string Mesaj => Eksik ?? VarsayilanMesaj;

    /// <summary>
    /// Bu isteğin hangi firma için konuşacağını çözer. <c>yapilandirma</c> null ya da
    /// tek firmalı kurulumda kök ayar olduğu gibi geçer. Çok firmalı kurulumda firmanın
    /// kendi MikroApi bölümü kök ayarın üzerine yazılır; firma kodu eksikse ya da
    /// veritabanıyla uyuşmuyorsa neden döner. Firmanın bölümü yoksa kök ayar yalnız
    /// firma kodu veritabanıyla uyuşuyorsa kabul edilir.
    /// </summary>
    public static MikroApiFirmaAyari Coz(
        MikroApiOptions kok, Microsoft.Extensions.Configuration.IConfiguration? yapilandirma,
        string? firmaKodu)
    {
        var firmalar = CalismaFirmalari.Coz(yapilandirma);
        // With zero or one company, or with no configuration, the root settings are used unchanged
        // and no reason is recorded.
        if (firmalar.Count <= 1 || yapilandirma is null)
        {
            return new MikroApiFirmaAyari(kok, null);
        }

        // The company is picked before any check runs, so every reason below refers to
        // secilen.Kod.
        var secilen = CalismaFirmalari.Sec(firmalar, firmaKodu);
        // This suffix is null when the database name lacks the prefix. In that case the mismatch
        // check is skipped.
        var soneki = VeritabaniSoneki(secilen.MikroVeritabani);
        // The row index is used only to name the configuration path in messages. It is -1 when the
        // row key is not numeric.
        var (satir, bolum) = FirmaBolumu(yapilandirma, secilen.Kod);

        var firmaMikro = bolum?.GetSection("MikroApi");
        if (firmaMikro is not null && firmaMikro.Exists())
        {
            var ayar = Birlestir(kok, firmaMikro);
            var yol = $"Kurulum:CalismaFirmalari:{satir}:MikroApi:FirmaKodu";
            // A company section without its own FirmaKodu is rejected, even when the root value
            // has one, after merging.
            if (string.IsNullOrWhiteSpace(ayar.FirmaKodu))
            {
                return new MikroApiFirmaAyari(ayar,
                    $"Mikro API '{secilen.Kod}' firması için yapılandırılmamış: {yol} yazılmalı.");
            }

            // Ayarın firma kodu ile firmanın veritabanı eki uyuşmalı; uyuşmuyorsa çağrı yapılmaz.
            if (soneki is not null && !Esit(ayar.FirmaKodu, soneki))
            {
                return new MikroApiFirmaAyari(ayar,
                    $"Mikro API ayarı '{secilen.Kod}' firmasının veritabanıyla uyuşmuyor " +
                    $"({yol} = {ayar.FirmaKodu!.Trim()}, veritabanı {secilen.MikroVeritabani}); " +
                    "belge başka bir firmanın kimliğiyle gönderilmesin diye çağrı yapılmadı.");
            }

            return new MikroApiFirmaAyari(ayar, null);
        }

        // Kök ayar yalnız firma kodu firmanın veritabanıyla uyuşuyorsa kabul edilir.
        if (soneki is not null && Esit(kok.FirmaKodu, soneki))
        {
            return new MikroApiFirmaAyari(kok, null);
        }

        // The root settings are still returned alongside the reason so callers have a value.
        // Kullanilabilir stays false.
        return new MikroApiFirmaAyari(kok,
            $"Mikro API '{secilen.Kod}' firması için yapılandırılmamış: çok firmalı kurulumda her firmanın " +
            $"kendi Mikro API ayarı olmalı (Kurulum:CalismaFirmalari altında bu firmanın satırına " +
            "MikroApi:FirmaKodu). Belge başka bir firmanın kimliğiyle gönderilmez.");
    }

    /// <summary>
    /// <c>MikroDesktop_2026MUHA</c> → <c>2026MUHA</c>; ad boşsa, önek taşımıyorsa ya da
    /// önekten sonrası boşsa null.
    /// </summary>
    internal static string? VeritabaniSoneki(string? veritabani)
    {
        var v = veritabani?.Trim();
        if (string.IsNullOrEmpty(v) || !v.StartsWith(VeritabaniOneki, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, "mikrodesktop_X1" gives "X1". The prefix check ignores case, and the suffix
        // keeps its original case.
        var soneki = v[VeritabaniOneki.Length..];
        return soneki.Length == 0 ? null : soneki;
    }

    /// <summary>
    /// Only a is trimmed. b is expected to be trimmed already, as VeritabaniSoneki's result is.
    /// </summary>
    private static bool Esit(string? a, string b)
        => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Firmanın kurulum satırının anahtarı (bulunamadıysa -1) ve bölümü.</summary>
    private static (int Satir, Microsoft.Extensions.Configuration.IConfigurationSection? Bolum)
        FirmaBolumu(
            Microsoft.Extensions.Configuration.IConfiguration yapilandirma, string kod)
    {
        var liste = yapilandirma
            .GetSection("Kurulum:CalismaFirmalari");
        foreach (var satir in liste.GetChildren())
        {
            // The first row whose Kod matches, ignoring case, is used. Later duplicate rows are
            // ignored.
            if (Esit(satir["Kod"], kod))
            {
                return (int.TryParse(satir.Key, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var os) ? os : -1, satir);
            }
        }

        return (-1, null);
    }

    /// <summary>
    /// Kök ayarın üzerine firmanın yalnız kendi verdiği alanları yazar; verilmeyen alan
    /// köke kalır.
    /// </summary>
    private static MikroApiOptions Birlestir(
        MikroApiOptions kok, Microsoft.Extensions.Configuration.IConfiguration kendi)
    {
        // The root values are flattened into configuration keys so the company's keys can override
        // them one by one. Numbers use the invariant culture so they can be bound back.
        var birlesik = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["Aktif"] = kok.Aktif.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["BaseUrl"] = kok.BaseUrl,
            ["ApiKey"] = kok.ApiKey,
            ["CalismaYili"] = kok.CalismaYili,
            ["KullaniciKodu"] = kok.KullaniciKodu,
            ["Sifre"] = kok.Sifre,
            ["HttpTimeoutSeconds"] = kok.HttpTimeoutSeconds
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["OnbellekKlasoru"] = kok.OnbellekKlasoru,
            ["OzetButcesiSaniye"] = kok.OzetButcesiSaniye
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ListeOnbellekSaniye"] = kok.ListeOnbellekSaniye
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // With relative paths, keys come out like "BaseUrl" and line up with the dictionary.
        // Section nodes have null values and are skipped so they do not erase root values.
        foreach (var cift in kendi.AsEnumerable(makePathsRelative: true))
        {
            if (cift.Value is not null)
            {
                birlesik[cift.Key] = cift.Value;
            }
        }

        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .AddInMemoryCollection(birlesik)
            .Build();
        // Binding goes through a temporary configuration, so only properties listed in the
        // dictionary or supplied by the company section are carried over. Any other
        // MikroApiOptions property takes its default value.
        return config.Get<MikroApiOptions>() ?? new MikroApiOptions();
    }
}
