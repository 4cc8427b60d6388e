/*
 * Checks a Mikro database schema against what the enabled modules need. `Nesneler` tags each
 * database object with the modules that use it. `Denetle` merges those tags with
 * `SemaKatalogu.MikroYetkileri`, keeping only modules that `SemaKatalogu.ModulAcikMi` reports
 * open. It reports objects that are missing, then missing columns, but only in tables that exist.
 * `AcikKirikKapilar` turns a report's broken write surfaces into warnings when their config switch
 * is on. `MikroYetkiYoklamasi` builds T-SQL expressions for permission and existence checks; each
 * name is resolved through `sys.synonyms` first.
 */
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;


public static class MikroSemaKatalogu
{

    const string Cekirdek = "Cekirdek";
    /// <summary>
    /// Each entry pairs an object name with the modules that depend on it. An object is only
    /// checked when at least one of its modules is open. Names are merged case-insensitively with
    /// the permission table names in `Denetle` and `TumNesneler`.
    /// </summary>
    public static readonly IReadOnlyList<MikroNesnesi> Nesneler =
    [
        new("CARI_HESAPLAR", [Cekirdek]),
        new("CARI_HESAP_HAREKETLERI", [Cekirdek]),
        new("SORUMLULUK_MERKEZLERI", [Cekirdek]),
        new("FIRMALAR", [Cekirdek]),
        new("SUBELER", [Cekirdek, "Fatura"]),
        new("KULLANICILAR_VIEW", [Cekirdek, "Fiyatlama", "Siparis"]),
        new("CARI_HESAP_ADRESLERI", ["Cari", "Fatura", "Teklif", "Siparis", "Fiyatlama", "Portal"]),
        new("MUHASEBE_HESAP_PLANI", ["Cari", "CekSenet", "Patron", "Makbuz"]),
        new("mye_TextData", ["Cari", "Fiyatlama", "Makbuz"]),
        new("STOKLAR", ["Stok", "Teklif", "Siparis", "Irsaliye", "Fatura", "Fiyatlama", "Raporlar", "Portal", "Patron"]),
        new("STOK_HAREKETLERI", ["Stok", "Irsaliye", "Fiyatlama", "Fatura", "Raporlar", "Cari", "Portal", "Gelistirici", "Patron"]),
        new("DEPOLAR", ["Stok"]),
        new("SATIS_SARTLARI", ["Stok"]),
        new("STOK_CARI_ISKONTO_TANIMLARI", ["Stok"]),
        new("STOK_MUHASEBE_GRUPLARI", ["Stok"]),
        new("VERGI_MUHASEBE_KODLARI", ["Fatura", "Fiyatlama"]),
        new("STOK_SATIS_FIYAT_LISTELERI", ["Stok"]),
        new("STOK_SATIS_FIYAT_LISTE_TANIMLARI", ["Stok"]),
        new("mye_ImageData", ["Stok", "Teklif", "Fatura"]),

        new("SIPARISLER", ["Siparis", "Teklif", "Irsaliye", "Fatura", "Fiyatlama", "Portal"]),
        new("EVRAK_ACIKLAMALARI", ["Teklif", "Irsaliye", "Fatura", "Fiyatlama"]),
        new("ODEME_PLANLARI", [Cekirdek, "Teklif", "Fatura", "Fiyatlama"]),
        new("E_IRSALIYE_DETAYLARI", ["Irsaliye", "Fatura", "Raporlar", "Gelistirici"]),

        new("E_FATURA_ISLEMLERI", ["Fatura", "Fiyatlama"]),
        new("E_FATURA_DETAYLARI", ["Fatura"]),
        new("EBELGE_EVRAK_HAREKETLERI", ["Fatura", "Fiyatlama"]),
        new("MASRAF_HESAPLARI", ["Fatura", "Fiyatlama", "Patron"]),
        new("DEMIRBASLAR", ["Fatura", "Fiyatlama"]),
        new("MUHASEBE_FISLERI", ["Fatura", "Makbuz", "Pos", "Patron"]),
        new("ODEME_EMIRLERI", ["CekSenet", "Makbuz", "Pos", "Cari", "Patron"]),
        new("BANKALAR", ["Pos", "Fatura", "Patron"]),
        new("KASALAR", ["Patron"]),
        new("CARI_HESAP_HAREKETLERI_OZET", ["Patron"]),
        new("KREDI_SOZLESMESI_TANIMLARI", ["Patron"]),
        new("KREDI_SOZLESMESI_TAKSIT_TANIMLARI", ["Patron"]),
        new("FIRMA_KREDI_KARTI_TANIMLARI", ["Patron"]),
        new("PROJELER", ["Patron"]),
        new("CARI_HESAP_GRUPLARI", ["Patron"]),
        new("STOK_ANA_GRUPLARI", ["Patron"]),
        new("STOK_ALT_GRUPLARI", ["Patron"]),
        new("STOK_KATEGORILERI", ["Patron"]),
        new("HIZMET_MASRAF_GRUPLARI", ["Patron"]),
        new("HIZMET_MASRAF_SINIFLARI", ["Patron"]),
        new("CARI_HAREKET_ODEME_VADELERI", ["Patron"]),
        new("CARI_HAREKET_BORC_ALACAK_ESLEME", ["Patron"]),
    ];

    /// <summary>
    /// Each tuple holds an object, the label used in warning text and the configuration key that
    /// switches that write form on. Two tuples share the key `Cari:AcmaAcik`.
    /// </summary>
    public static readonly IReadOnlyList<(string Nesne, string Kayit, string Tus)> YazmaYuzeyleri =
    [
        ("CARI_HESAPLAR", "Cari açma", "Cari:AcmaAcik"),
        ("CARI_HESAP_ADRESLERI", "Cari açma", "Cari:AcmaAcik"),
        ("STOKLAR", "Stok açma", "Stok:AcmaAcik"),
    ];

    /// <summary>
    /// Warns only when the key's value, trimmed, equals "true" ignoring case. A missing key or a
    /// null configuration produces no warning. The message tells the operator to turn the switch
    /// off.
    /// </summary>
    public static IReadOnlyList<string> AcikKirikKapilar(MikroSemaRaporu rapor, Microsoft.Extensions.Configuration.IConfiguration yapilandirma) =>
        [.. rapor.KirikYazmaYuzeyleri
            .Where(y => string.Equals(yapilandirma?[y.Tus]?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            .Select(y => $"⚠ {y.Kayit} kapısı (`{y.Tus}`) AÇIK ama bu Mikro şeması onu " +
                         "DESTEKLEMİYOR — KAPATIN, yoksa kullanıcı formu doldurup onaydan sonra hata alır.")];

    /// <summary>
    /// Duplicate names that differ only in case collapse to the first spelling seen. The result is
    /// sorted ordinally so the listing is stable.
    /// </summary>
    public static IReadOnlyList<string> TumNesneler() =>
        [.. Nesneler.Select(n => n.Ad)
                   .Concat(SemaKatalogu.MikroYetkileri.Select(y => y.Tablo))
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .OrderBy(a => a, StringComparer.Ordinal)];
    /// <summary>
    /// Extracts the column list of the first INSERT INTO statement. For example, `INSERT INTO dbo.T
    /// ([a], b) VALUES (1, 2)` finds the first '(' after INSERT INTO, matches it to its ')', splits
    /// "[a], b" and returns "a" and "b". It returns empty for blank input, no INSERT INTO, no '('
    /// or unbalanced parentheses.
    /// </summary>
    public static IReadOnlyList<string> InsertKolonlari(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return Array.Empty<string>();
        int i = sql.IndexOf("INSERT INTO", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return Array.Empty<string>();
        int b = sql.IndexOf('(', i);
        if (b < 0) return Array.Empty<string>();
        int v = sql.IndexOf("VALUES", i, StringComparison.OrdinalIgnoreCase);
        // VALUES appearing before the first '(' means the statement has no column list, so there
        // is nothing to return.
        if (v >= 0 && v < b) return Array.Empty<string>();
        // Depth counting keeps a nested '(' inside the list from ending the scan early; `son`
        // stays -1 if the list never closes.
        int derinlik = 0, son = -1;
        for (int j = b; j < sql.Length; j++)
        {
            if (sql[j] == '(') derinlik++;
            else if (sql[j] == ')') { if (--derinlik == 0) { son = j; break; } }
        }
        if (son < 0) return Array.Empty<string>();
        // Brackets and whitespace are stripped, and tokens that are not plain identifiers (such as
        // expressions) are dropped. `char.IsLetter` accepts non-ASCII letters, which is wider than
        // the `Ad` regex.
        return [.. sql[(b + 1)..son]
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Select(k => k.Trim('[', ']', '\r', '\n', ' ', '\t'))
                     .Where(k => k.Length > 0
                                 && (char.IsLetter(k[0]) || k[0] == '_')
                                 && k.All(c => char.IsLetterOrDigit(c) || c == '_'))];
    }
    /// <summary>
    /// Works in two passes. Objects are checked first, then columns. A table already reported
    /// missing gets no column entries. Module lists on each entry are sorted and deduplicated.
    /// </summary>
    public static MikroSemaRaporu Denetle(
            IReadOnlySet<string> acikModuller,
            IReadOnlySet<string> mevcutNesneler,
            IReadOnlyDictionary<string, IReadOnlySet<string>> mevcutKolonlar,
            IReadOnlyDictionary<string, IReadOnlyList<string>>? ekYazmaKolonlari = null)
    {
        var eksikler = new List<MikroEksigi>();
        var nesneModulleri = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        var yetkiNesneleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Objects whose modules are all closed never enter the map, so they are neither checked
        // nor counted.
        foreach (var n in Nesneler)
            foreach (var m in n.Moduller.Where(m => SemaKatalogu.ModulAcikMi(m, acikModuller)))
                Ekle(nesneModulleri, n.Ad, m);

        // Marking permission-backed tables sets the fourth `MikroEksigi` argument for missing
        // objects.
        foreach (var y in SemaKatalogu.MikroYetkileri.Where(y => SemaKatalogu.ModulAcikMi(y.Modul, acikModuller)))
        {
            Ekle(nesneModulleri, y.Tablo, y.Modul);
            yetkiNesneleri.Add(y.Tablo);
        }

        int denetlenen = nesneModulleri.Count;
        var nesneEksik = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordinal key order keeps the report order deterministic. The lookup uses whatever
        // comparer the caller gave `mevcutNesneler`.
        foreach (var (ad, mods) in nesneModulleri.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (mevcutNesneler.Contains(ad)) continue;
            nesneEksik.Add(ad);
            eksikler.Add(new MikroEksigi(ad, null, [.. mods], yetkiNesneleri.Contains(ad)));
        }

        // The tuple key uses default string equality, so it is case-sensitive, unlike the object
        // map above.
        var kolonModulleri = new Dictionary<(string Tablo, string Kolon), SortedSet<string>>();
        foreach (var y in SemaKatalogu.MikroYetkileri)
        {
            if (y.Kolonlar is null || !SemaKatalogu.ModulAcikMi(y.Modul, acikModuller)) continue;
            foreach (var kol in y.Kolonlar)
                Ekle(kolonModulleri, (y.Tablo, kol), y.Modul);
        }
        // Extra write columns are attributed to every open module holding INSERT on that table.
        // Tables with no such module are skipped entirely.
        foreach (var (tablo, kolonlar) in ekYazmaKolonlari ?? new Dictionary<string, IReadOnlyList<string>>())
        {
            var insertModul = SemaKatalogu.MikroYetkileri
                .Where(y => y.Yetki.Equals("INSERT", StringComparison.OrdinalIgnoreCase)
                            && y.Tablo.Equals(tablo, StringComparison.OrdinalIgnoreCase)
                            && SemaKatalogu.ModulAcikMi(y.Modul, acikModuller))
                .Select(y => y.Modul).ToArray();
            if (insertModul.Length == 0) continue;
            foreach (var kol in kolonlar)
                foreach (var md in insertModul)
                    Ekle(kolonModulleri, (tablo, kol), md);
        }
        int kolonlarDenetlenen = 0;
        foreach (var ((tablo, kolon), mods) in kolonModulleri
                     .OrderBy(p => p.Key.Tablo, StringComparer.Ordinal)
                     .ThenBy(p => p.Key.Kolon, StringComparer.Ordinal))
        {
            if (nesneEksik.Contains(tablo)) continue;
            // Tables missing from `mevcutKolonlar` are skipped and not counted in
            // `kolonlarDenetlenen`.
            if (!mevcutKolonlar.TryGetValue(tablo, out var bulunanlar)) continue;
            kolonlarDenetlenen++;
            if (!bulunanlar.Contains(kolon))
                eksikler.Add(new MikroEksigi(tablo, kolon, [.. mods], true));
        }

        // Affected modules are the ordinal-sorted union of every missing entry's modules.
        var etkilenen = eksikler
            .SelectMany(e => e.Moduller)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(m => m, StringComparer.Ordinal)
            .ToArray();

        return new MikroSemaRaporu(eksikler, etkilenen, denetlenen, kolonlarDenetlenen);
    }

    /// <summary>
    /// Creates the ordinal `SortedSet` on first use for a key, so repeated modules collapse and
    /// stay sorted.
    /// </summary>
    static void Ekle<TAnahtar>(Dictionary<TAnahtar, SortedSet<string>> harita, TAnahtar anahtar, string modul)
        where TAnahtar : notnull
    {
        if (!harita.TryGetValue(anahtar, out var x))
            harita[anahtar] = x = new SortedSet<string>(StringComparer.Ordinal);
        x.Add(modul);
    }
}
/// <summary>
/// The returned fragments embed names directly in SQL text. The regex checks are what stop a name
/// from breaking out of its `N'...'` literal.
/// </summary>
public static class MikroYetkiYoklamasi
{
    static readonly Regex Ad = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts uppercase words separated by single spaces, e.g. "SELECT" or "VIEW DEFINITION". A
    /// null permission fails the match and throws.
    /// </summary>
    static readonly Regex Yetki = new("^[A-Z]+( [A-Z]+)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Without a column this emits the object-level `HAS_PERMS_BY_NAME` call; with one it emits the
    /// column-level form.
    /// </summary>
    public static string Ifade(string tablo, string yetki, string? kolon = null)
    {
        if (!Yetki.IsMatch(yetki ?? ""))
            throw new ArgumentException($"Geçersiz yetki: '{yetki}'", nameof(yetki));
        if (kolon != null && !Ad.IsMatch(kolon))
            throw new ArgumentException($"Geçersiz kolon adı: '{kolon}'", nameof(kolon));
        var nesne = GercekAd(tablo);
        return kolon == null
            ? $"HAS_PERMS_BY_NAME({nesne}, N'OBJECT', N'{yetki}')"
            : $"HAS_PERMS_BY_NAME({nesne}, N'OBJECT', N'{yetki}', N'{kolon}', N'COLUMN')";
    }
    /// <summary>
    /// `PARSENAME` part 3 is the database part of the resolved name. For a two-part name such as
    /// `dbo.X`, it falls back to the current database.
    /// </summary>
    public static string Veritabani(string tablo) =>
        $"ISNULL(PARSENAME({GercekAd(tablo)}, 3), DB_NAME())";
    /// <summary>
    /// Yields 1 when `OBJECT_ID` (or `COL_LENGTH` for a column) is non-null, and 0 otherwise.
    /// </summary>
    public static string VarMi(string tablo, string? kolon = null)
    {
        if (kolon != null && !Ad.IsMatch(kolon))
            throw new ArgumentException($"Geçersiz kolon adı: '{kolon}'", nameof(kolon));
        var nesne = GercekAd(tablo);
        return kolon == null
            ? $"CASE WHEN OBJECT_ID({nesne}) IS NULL THEN 0 ELSE 1 END"
            : $"CASE WHEN COL_LENGTH({nesne}, N'{kolon}') IS NULL THEN 0 ELSE 1 END";
    }
    /// <summary>
    /// Always uses schema dbo. If `dbo.&lt;tablo&gt;` is a synonym, its `base_object_name` replaces
    /// it, so the checks target the real object. The result is a SQL expression, not a resolved
    /// value.
    /// </summary>
    internal static string GercekAd(string? tablo)
    {
        if (!Ad.IsMatch(tablo ?? ""))
            throw new ArgumentException($"Geçersiz tablo adı: '{tablo}'", nameof(tablo));
        var obje = $"N'dbo.{tablo}'";
        return $"ISNULL((SELECT syn.base_object_name FROM sys.synonyms syn WHERE syn.object_id = OBJECT_ID({obje})), {obje})";
    }
}
