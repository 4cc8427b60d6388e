/*
 * Checks a remotely sent JSON settings text against an allow-list and rewrites accepted text for
 * storage. Dogrula parses with strict options (no comments, no trailing commas, depth at most 8),
 * then requires a root object whose only members are a Patron object and, when kunyeli is true, a
 * _Uzak object. Yuru walks Patron against Izinli, whose keys are colon-joined paths, and
 * DegerDenetle checks each leaf through the type-specific helpers. Each check stops at the first
 * failure and returns its text inside UzakAyarSonucu. DosyaIcerigi re-parses the text and places a
 * _Uzak header carrying the given version and time ahead of Patron.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IsYeriApi.Common;

/// <summary>Uzaktan gönderilen ayar taşı denetiminin sonucu.</summary>
/// <param name="Gecerli">Kural geçildi mi</param>
/// <param name="Hata">Geçmezse hata metni; geçildiyse null</param>
public sealed record UzakAyarSonucu(bool Gecerli, string Hata);

/// <summary>
/// Uzaktan gelen <c>ayar</c> taşının sınırları. Denetim izinli listeden yapılır: bilinen bir ayarın
/// bilinen tipi dışında değer kabul edilmez, liste dışındaki anahtarlar reddedilir.
/// </summary>
public static class UzakAyarKurallari
{
    /// <summary>Ayar metninde en çok bu kadar karakter.</summary>
    public const int AzamiKarakter = 16_384;

    /// <summary>Bir dizide/sözlükte en çok bu kadar eleman.</summary>
    public const int AzamiEleman = 200;

    /// <summary>Bir metinde en çok bu kadar karakter.</summary>
    public const int AzamiMetin = 200;

    /// <summary>Tamsayı ayarlarının üst sınırı.</summary>
    public const int AzamiTamsayi = 1_000_000;

    /// <summary>Kökteki künye bölümünün adı.</summary>
    public const string KunyeAdi = "_Uzak";

    /// <summary>Ayar metninin SHA-256 özetinin ilk 16 hex karakteri.</summary>
    public static string Surum(string ayar) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ayar))).Substring(0, 16);

    /// <param name="kunyeli"><c>false</c> (varsayılan): kökte yalnız <c>Patron</c> kabul edilir.
    /// <c>true</c>: ayrıca <c>_Uzak</c> bölümü de (nesne olmak şartıyla) geçer.</param>
    public static UzakAyarSonucu Dogrula(string ayar, bool kunyeli = false)
    {
        // The length check is in UTF-16 characters and runs before parsing, so text over 16,384
        // characters never reaches the parser.
        if (string.IsNullOrWhiteSpace(ayar)) return Red("ayar boş");
        if (ayar.Length > AzamiKarakter) return Red($"ayar {AzamiKarakter} karakterden büyük");

        JsonDocument doc;
        // Comments, trailing commas and nesting deeper than 8 all fail the parse here as a
        // JsonException, and the message is cut to 80 characters.
        try { doc = JsonDocument.Parse(ayar, OkumaSecenekleri); }
        catch (JsonException ex) { return Red("JSON okunamadı: " + Kisalt(ex.Message)); }

        // The using block disposes the document's pooled buffers on every return path, including
        // the early rejections.
        using (doc)
        {
            var kok = doc.RootElement;
            if (kok.ValueKind != JsonValueKind.Object)
                return Red("kök bir JSON nesnesi olmalı");

            var patronVar = false;
            // Repeats are found ignoring case, so "Patron" followed by "patron" is a repeat, while
            // the Patron match below is case-sensitive, so a lone "patron" ends up at the final
            // rejection.
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bolum in kok.EnumerateObject())
            {
                if (!gorulen.Add(bolum.Name)) return Red($"'{bolum.Name}' tekrarlanıyor");

                if (bolum.Name == "Patron")
                {
                    patronVar = true;
                    if (bolum.Value.ValueKind != JsonValueKind.Object) return Red("Patron bir nesne olmalı");
                    // Yuru starts with an empty prefix, so first-level keys are looked up as bare
                    // names such as "PanoSirasi".
                    var h = Yuru(bolum.Value, "");
                    if (h != null) return Red(h);
                    continue;
                }

                // Only the kind of _Uzak is checked, not its contents; without kunyeli it falls
                // through to the rejection below.
                if (kunyeli && bolum.Name == KunyeAdi)
                {
                    if (bolum.Value.ValueKind != JsonValueKind.Object)
                        return Red($"{KunyeAdi} bir nesne olmalı");
                    continue;
                }

                return Red($"kökte yalnız 'Patron' kabul edilir ('{bolum.Name}' izinli değil)");
            }
            // An empty root object "{}" reaches this point with patronVar still false and is
            // rejected.
            return patronVar ? new UzakAyarSonucu(true, null) : Red("'Patron' bölümü yok");
        }
    }

    /// <summary>
    /// Nesnenin anahtarlarını izinli listeye göre dolaşır; izinli anahtarın değeri türüne göre denetlenir,
    /// ara düğümler içine inilerek denetlenir, liste dışı anahtar reddedilir.
    /// </summary>
    private static string Yuru(JsonElement nesne, string onek)
    {
        // Repeats are found ignoring case, but the Izinli lookup is ordinal, so "panoSirasi" is no
        // repeat of anything yet still misses the list and is rejected as not allowed.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var anahtar in nesne.EnumerateObject())
        {
            if (!gorulen.Add(anahtar.Name)) return $"'{Yol(onek, anahtar.Name)}' tekrarlanıyor";
            // With prefix "Ticari" and key "KasaHaric" the path is "Ticari:KasaHaric", an exact
            // entry typed MetinDizisi.
            var yol = Yol(onek, anahtar.Name);

            if (Izinli.TryGetValue(yol, out var tur))
            {
                var h = DegerDenetle(anahtar.Value, tur);
                if (h != null) return $"{yol}: {h}";
                continue;
            }
            // A path that is not a leaf but begins some entry is an intermediate node, e.g.
            // "Ticari" for "Ticari:KasaHaric"; the appended colon keeps "Tic" from matching. Every
            // key of Izinli is scanned for each such node.
            if (Izinli.Keys.Any(k => k.StartsWith(yol + ":", StringComparison.Ordinal)))
            {
                if (anahtar.Value.ValueKind != JsonValueKind.Object) return $"{yol}: nesne olmalı";
                var h = Yuru(anahtar.Value, yol);
                if (h != null) return h;
                continue;
            }
            // The path is reported with the Patron: prefix so it reads from the root.
            return $"'Patron:{yol}' uzaktan değiştirilemez (izinli listede yok)";
        }
        return null;
    }

    private static string Yol(string onek, string ad) => onek.Length == 0 ? ad : onek + ":" + ad;

    /// <summary>
    /// Composite kinds reuse the scalar checks as element callbacks: for MetinDizisiSozlugu,
    /// {"A":["x","y"]} is checked as an object by SozlukDenetle, each value as an array by
    /// DiziDenetle, and each element by MetinDenetle.
    /// </summary>
    private static string DegerDenetle(JsonElement v, UzakAyarTuru tur) => tur switch
    {
        UzakAyarTuru.Metin         => MetinDenetle(v),
        UzakAyarTuru.Mantik        => v.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : "true/false olmalı",
        UzakAyarTuru.Tamsayi       => TamsayiDenetle(v),
        UzakAyarTuru.MetinDizisi   => DiziDenetle(v, MetinDenetle),
        UzakAyarTuru.TamsayiDizisi => DiziDenetle(v, TamsayiDenetle),
        UzakAyarTuru.MetinSozlugu  => SozlukDenetle(v, MetinDenetle),
        UzakAyarTuru.MetinDizisiSozlugu => SozlukDenetle(v, d => DiziDenetle(d, MetinDenetle)),
        _ => "tanımsız tür",
    };

    private static string MetinDenetle(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.String) return "metin olmalı";
        var s = v.GetString() ?? "";
        // Length counts UTF-16 units, so a character outside the Basic Multilingual Plane uses two
        // of the 200.
        if (s.Length > AzamiMetin) return $"metin {AzamiMetin} karakterden uzun";
        // GetString returns unescaped text, so a newline written as \n in the JSON is still caught
        // here.
        return s.Any(char.IsControl) ? "metinde denetim karakteri var" : null;
    }

    private static string TamsayiDenetle(JsonElement v)
    {
        // Fractional values such as 1.5 and numbers beyond the int range fail TryGetInt32 and are
        // reported as not being integers.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n)) return "tamsayı olmalı";
        // The range is inclusive: 0 and 1,000,000 pass, while -1 and 1,000,001 fail.
        return n is < 0 or > AzamiTamsayi ? $"0–{AzamiTamsayi} aralığında olmalı" : null;
    }

    private static string DiziDenetle(JsonElement v, Func<JsonElement, string> eleman)
    {
        if (v.ValueKind != JsonValueKind.Array) return "dizi olmalı";
        // The length is checked before any element is visited; an empty array passes.
        if (v.GetArrayLength() > AzamiEleman) return $"dizi {AzamiEleman} elemandan uzun";
        foreach (var x in v.EnumerateArray())
        {
            // The first failing element's message is returned without its index.
            var h = eleman(x);
            if (h != null) return h;
        }
        return null;
    }

    private static string SozlukDenetle(JsonElement v, Func<JsonElement, string> deger)
    {
        if (v.ValueKind != JsonValueKind.Object) return "nesne olmalı";
        var anahtarlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in v.EnumerateObject())
        {
            // The count is tested before the key is added, so 200 keys pass and the 201st is
            // rejected.
            if (anahtarlar.Count >= AzamiEleman) return $"sözlük {AzamiEleman} elemandan uzun";
            // Anahtar boş, çok uzun, ':' içeren ya da denetim karakterli olamaz.
            if (e.Name.Length is > 200 or 0 || e.Name.Contains(':') || e.Name.Any(char.IsControl))
                return $"anahtar '{Kisalt(e.Name)}' geçersiz (boş, uzun, ':' ya da denetim karakteri)";
            // Anahtarlar büyük/küçük harf farkı gözetilmeden tekil olmalı.
            if (!anahtarlar.Add(e.Name))
                return $"anahtar '{Kisalt(e.Name)}' büyük/küçük harf farkıyla tekrarlanıyor";
            // The value's error is prefixed with the shortened key so the failing entry can be
            // found.
            if (deger(e.Value) is { } hata) return $"'{Kisalt(e.Name)}': {hata}";
        }
        return null;
    }

    private static UzakAyarSonucu Red(string hata) => new(false, hata);

    /// <summary>
    /// Text up to 80 characters is kept; longer text becomes its first 79 characters plus an
    /// ellipsis, 80 in all.
    /// </summary>
    private static string Kisalt(string s) => s.Length <= 80 ? s : s[..79] + "…";

    /// <summary>
    /// Dosyaya yazılacak hâl: ayrıştırılan ağaçtan yeniden biçimlendirilen metin. Kökte önce
    /// <see cref="KunyeAdi"/> bölümü (sürüm ve zaman), ardından <c>Patron</c> bölümü yer alır.
    /// </summary>
    public static string DosyaIcerigi(string ayar, string surum, DateTimeOffset zaman)
    {
        // The null-forgiving operator and AsObject mean a JSON null or non-object root throws
        // here; text that passed Dogrula meets both conditions.
        var kok = JsonNode.Parse(ayar, default, OkumaSecenekleri)!.AsObject();

        var patron = kok["Patron"];
        // A JsonNode can have only one parent, so Patron is detached before it is placed in the
        // new object; skipping this makes the assignment throw. Any _Uzak already in the input is
        // dropped, since only Patron is carried over.
        kok.Remove("Patron");

        // Initializer order sets the output order, so _Uzak is written before Patron. Zaman uses
        // the round-trip "O" format with the invariant culture.
        var yeni = new JsonObject
        {
            [KunyeAdi] = new JsonObject
            {
                ["Surum"] = surum,
                ["Zaman"] = zaman.ToString("O", CultureInfo.InvariantCulture),
            },
            ["Patron"] = patron,
        };
        // The result is indented, so its text generally differs from the input text passed to
        // Surum.
        return yeni.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            // Türkçe karakterler kaçışsız yazılır.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }

    /// <summary>Uzaktan değiştirilebilen ayarlar ve türleri (Ordinal karşılaştırma).</summary>
    public static readonly IReadOnlyDictionary<string, UzakAyarTuru> Izinli = new Dictionary<string, UzakAyarTuru>(StringComparer.Ordinal)
    {
        ["PanoSirasi"]               = UzakAyarTuru.MetinDizisi,
        ["AkisAySayisi"]             = UzakAyarTuru.Tamsayi,
        ["AcilisKapsami"]            = UzakAyarTuru.Metin,
        ["Ticari:MevduatGruplari"]   = UzakAyarTuru.TamsayiDizisi,
        ["Ticari:KasaHaric"]         = UzakAyarTuru.MetinDizisi,
        ["Ticari:BankaHaric"]        = UzakAyarTuru.MetinDizisi,
        ["Ticari:KrediBankaKartlari"] = UzakAyarTuru.MetinDizisi,
        ["Ticari:KrediCariOnekleri"] = UzakAyarTuru.MetinDizisi,
        ["Ticari:KrediKartiHaric"]   = UzakAyarTuru.MetinDizisi,
        ["Ticari:BankaAdEslemeleri"] = UzakAyarTuru.MetinSozlugu,
        ["Ticari:ProjeHaricCinsleri"] = UzakAyarTuru.TamsayiDizisi,
        ["Doviz:GbpCinsleri"]        = UzakAyarTuru.TamsayiDizisi,
        ["Grafik:BorcGruplari"]         = UzakAyarTuru.MetinDizisi,
        ["Grafik:HakedisGruplari"]      = UzakAyarTuru.MetinDizisi,
        ["Grafik:BorcCariOnekleri"]     = UzakAyarTuru.MetinDizisi,
        ["Grafik:AlacakGruplari"]       = UzakAyarTuru.MetinDizisi,
        ["Grafik:AlacakCariOnekleri"]   = UzakAyarTuru.MetinDizisi,
        ["Konsolide:SirketlerArasiCariOnekleri"] = UzakAyarTuru.MetinDizisi,
        ["Konsolide:SirketlerArasiCariHaric"]    = UzakAyarTuru.MetinDizisi,
        ["CekSenet:GecikmisPencereGun"] = UzakAyarTuru.Tamsayi,
        ["CekSenet:TakvimAySayisi"]     = UzakAyarTuru.Tamsayi,
        ["Cari:EnBuyukSayisi"]          = UzakAyarTuru.Tamsayi,
        ["Cari:OrtakCariOnekleri"]      = UzakAyarTuru.MetinDizisi,
        ["Cari:MatrisSatirSiniri"]      = UzakAyarTuru.Tamsayi,
        ["Kredi:TakvimAySayisi"]        = UzakAyarTuru.Tamsayi,
        ["Kredi:GecikmisPencereGun"]    = UzakAyarTuru.Tamsayi,
        ["Masraf:PanoAySayisi"]       = UzakAyarTuru.Tamsayi,
        ["Masraf:SatirSiniri"]        = UzakAyarTuru.Tamsayi,
        ["Masraf:VarsayilanKirilim"]  = UzakAyarTuru.Metin,
        ["Masraf:KartKapsami"]        = UzakAyarTuru.Metin,
        ["Proje:GelirOnekleri"]       = UzakAyarTuru.MetinDizisi,
        ["Proje:GiderOnekleri"]       = UzakAyarTuru.MetinDizisi,
        ["Proje:PanoAySayisi"]        = UzakAyarTuru.Tamsayi,
        ["Proje:SatirSiniri"]         = UzakAyarTuru.Tamsayi,
        ["Proje:GrupSiniflari"]       = UzakAyarTuru.MetinDizisiSozlugu,
        ["Proje:KartKapsami"]         = UzakAyarTuru.Metin,
        ["Proje:NetFormulu"]          = UzakAyarTuru.Metin,
        ["Stok:Depolar"]              = UzakAyarTuru.TamsayiDizisi,
        ["Stok:VarsayilanKirilim"]    = UzakAyarTuru.Metin,
        ["Stok:GrupSiniri"]           = UzakAyarTuru.Tamsayi,
        ["Stok:KarKaynagi"]           = UzakAyarTuru.Metin,
        ["Stok:GrupAdlari"]           = UzakAyarTuru.Mantik,
        ["NakitAkis:IleriGun"]        = UzakAyarTuru.Tamsayi,
        ["NakitAkis:GeriGun"]         = UzakAyarTuru.Tamsayi,
        ["NakitAkis:VarsayilanKirilim"] = UzakAyarTuru.Metin,
        ["NakitAkis:AcilisPanelleri"] = UzakAyarTuru.MetinDizisi,
        ["NakitAkis:DovizliTlCevir"]  = UzakAyarTuru.Mantik,
        ["NakitAkis:KartOdemeGunuFarki"] = UzakAyarTuru.Tamsayi,
        ["NakitAkis:KartKapsami"]     = UzakAyarTuru.Metin,
        ["NakitAkis:KartBasligi"]     = UzakAyarTuru.Metin,
    };

    /// <summary>JSON okuma seçenekleri: sondaki virgül ve yorum kabul edilmez, derinlik en çok 8.</summary>
    private static readonly JsonDocumentOptions OkumaSecenekleri = new JsonDocumentOptions
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 8,
    };
}
