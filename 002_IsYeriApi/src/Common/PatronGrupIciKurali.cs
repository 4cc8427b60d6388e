/*
 * Builds a per-company rule that decides which account codes count as intercompany, from
 * configured prefix and exclusion lists. Coz parses both lists, collects warnings and returns the
 * rule. Onekler and Haricler merge the general entries with the company's own entries, and Kapsar,
 * Imza and Panel build on those merged lists. PatronCekEslesmesi keeps per-company sets, running
 * totals and notes, and FirmaEkle must run for a company before any other internal call for it.
 */
using IsYeriApi.Application.Options;
namespace IsYeriApi.Common;
public sealed class PatronGrupIciKurali
{
    const string Bolum = "Patron:Konsolide:";
    const string OnekAdi = "SirketlerArasiCariOnekleri", HaricAdi = "SirketlerArasiCariHaric";
    readonly List<string> _genelOnek, _genelHaric;
    readonly Dictionary<string, List<string>> _firmaOnek, _firmaHaric;
    /// <summary>
    /// The dictionaries are copied into case-insensitive ones so company lookups ignore case, but
    /// the inner lists are shared with the caller rather than copied.
    /// </summary>
    PatronGrupIciKurali(List<string> genelOnek, List<string> genelHaric,
        Dictionary<string, List<string>> firmaOnek, Dictionary<string, List<string>> firmaHaric)
    {
        _genelOnek = genelOnek; _genelHaric = genelHaric;
        _firmaOnek = new(firmaOnek, StringComparer.OrdinalIgnoreCase);
        _firmaHaric = new(firmaHaric, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only prefixes are checked, so a rule that has exclusions but no prefixes still counts as
    /// empty.
    /// </summary>
    public bool Bos => _genelOnek.Count == 0 && _firmaOnek.Values.All(l => l.Count == 0);
    public IReadOnlyList<string> Onekler(string firmaKod) => Birlesim(_genelOnek, _firmaOnek, firmaKod);
    public IReadOnlyList<string> Haricler(string firmaKod) => Birlesim(_genelHaric, _firmaHaric, firmaKod);
    /// <summary>
    /// A code qualifies only when some merged prefix covers it and no merged exclusion does, so an
    /// exclusion always wins. A blank code never qualifies.
    /// </summary>
    public bool Kapsar(string firmaKod, string kod)
    {
        if (string.IsNullOrWhiteSpace(kod)) return false;
        var k = kod.Trim();
        return Onekler(firmaKod).Any(o => PatronHesapKodlari.Kapsar(o, k))
            && !Haricler(firmaKod).Any(h => PatronHesapKodlari.Kapsar(h, k));
    }
    /// <summary>
    /// Upper-casing and ordinal sorting make the signature ignore order and case. For example,
    /// prefixes ["b","A"] with no exclusions give "o=A,B|h=".
    /// </summary>
    public string Imza(string firmaKod) => $"o={Sirali(Onekler(firmaKod))}|h={Sirali(Haricler(firmaKod))}";
    /// <summary>
    /// Returns no panel when the company has no prefix, even if exclusions exist for it.
    /// </summary>
    public PatronHesapKodlari.Panel? Panel(string firmaKod)
    {
        var onekler = Onekler(firmaKod);
        return onekler.Count == 0 ? null
            : new PatronHesapKodlari.Panel("grup_ici", "Şirketler arası", onekler,
                Haricler(firmaKod), PatronBakiyeYonu.Borc);
    }
    public IReadOnlyList<string> Gorunum() => OnekGirdileri().Select(g => g.Goruntu).ToList();
    /// <summary>
    /// General entries come first and show the bare prefix with a null company. Company entries
    /// follow and show as "firma:onek".
    /// </summary>
    public IReadOnlyList<(string Goruntu, string? Firma, string Onek)> OnekGirdileri()
    {
        var liste = _genelOnek.Select(o => (o, (string?)null, o)).ToList();
        foreach (var (firma, onekler) in _firmaOnek)
            liste.AddRange(onekler.Select(o => ($"{firma}:{o}", firma, o)));
        return liste;
    }
    /// <summary>
    /// Warnings are added only when a list is passed in. The rule is returned whatever warnings
    /// were raised.
    /// </summary>
    public static PatronGrupIciKurali Coz(PatronKonsolideOptions o,
        IReadOnlyList<CalismaFirmasi> firmalar, PatronTicariSecenekleri ticari, List<string>? uyarilar = null)
    {
        var firmaKodlari = firmalar.Select(f => f.Kod).ToList();
        var (onek, onekFirma, onekGirdi) = Ayikla(o?.SirketlerArasiCariOnekleri, OnekAdi, firmaKodlari, uyarilar);
        var (haric, haricFirma, haricGirdi) = Ayikla(o?.SirketlerArasiCariHaric, HaricAdi, firmaKodlari, uyarilar);
        var kural = new PatronGrupIciKurali(onek, haric, onekFirma, haricFirma);
        foreach (var (etiket, firma, kod) in haricGirdi)
        {
            // A general exclusion is checked against every company, and a company exclusion only
            // against its own company. Only companies that have at least one prefix stay in scope.
            var kapsamdaki = (firma is null ? firmaKodlari : [firma])
                .Where(f => kural.Onekler(f).Count > 0).ToList();
            if (kapsamdaki.Count == 0)
                uyarilar?.Add(
                    $"{Bolum}{HaricAdi}: '{etiket}': {(firma is null ? "hiçbir firmada" : "bu firmada")} " +
                    "etkin şirketler arası önek yok; etkisiz.");
            else if (!kapsamdaki.Any(f => kural.Onekler(f).Any(on => PatronHesapKodlari.Kapsar(on, kod))))
                uyarilar?.Add(
                    $"{Bolum}{HaricAdi}: '{etiket}' hiçbir etkin şirketler arası öneğin altında değil; etkisiz.");
        }
        // Overlap is tested in both directions, so a credit prefix that encloses an intercompany
        // prefix is flagged, and so is one enclosed by it.
        foreach (var kredi in ticari.KrediCariOnekleri)
            foreach (var (goruntu, _, onekKodu) in onekGirdi)
                if (PatronHesapKodlari.Kapsar(kredi, onekKodu) || PatronHesapKodlari.Kapsar(onekKodu, kredi))
                    uyarilar?.Add(
                        $"{Bolum}{OnekAdi}: '{goruntu}' hem kredi carisi (Patron:Ticari:KrediCariOnekleri '{kredi}') " +
                        "hem şirketler arası yazılmış; aynı cari iki yerde sayılır. " +
                        "KrediCariOnekleri'nden çıkarın (25.09.2026 bayi: 301 şirketler arası).");
        return kural;
    }
    /// <summary>
    /// Each entry is split at its first colon into company and prefix, and entries with no colon
    /// are general. For example, "X01: 320" gives company "X01" and prefix "320". Blank,
    /// half-written, invalid or unknown-company entries are skipped with a warning.
    /// </summary>
    static (List<string> Genel, Dictionary<string, List<string>> Firmaya,
        List<(string Goruntu, string? Firma, string Onek)> Girdiler) Ayikla(
        string[]? degerler, string ad, IReadOnlyList<string> firmaKodlari, List<string>? uyarilar)
    {
        var genel = new List<string>();
        var firmaya = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var girdiler = new List<(string, string?, string)>();
        foreach (var ham in degerler ?? [])
        {
            var deger = (ham ?? "").Trim();
            if (deger.Length == 0) { uyarilar?.Add($"{Bolum}{ad}: boş değer atlandı."); continue; }
            string? firma = null;
            var onek = deger;
            var kolon = deger.IndexOf(':');
            if (kolon >= 0)
            {
                firma = deger[..kolon].Trim();
                onek = deger[(kolon + 1)..].Trim();
                if (firma.Length == 0 || onek.Length == 0)
                { uyarilar?.Add($"{Bolum}{ad}: '{deger}' yarım yazılmış ('firma:kod' biçiminde iki yan da dolu olmalı); atlandı."); continue; }
            }
            if (PatronHesapKodlari.KodlariTemizle([onek]).Count == 0)
            { uyarilar?.Add($"{Bolum}{ad}: '{deger}' geçerli bir cari kod öneki değil (25 karakterden uzun ya da joker/desen dışı karakter); atlandı."); continue; }
            if (firma is not null)
            {
                var eslesen = firmaKodlari.FirstOrDefault(f => f.Equals(firma, StringComparison.OrdinalIgnoreCase));
                if (eslesen is null)
                { uyarilar?.Add($"{Bolum}{ad}: '{deger}': '{firma}' çalışma firması değil; atlandı."); continue; }
                // Swapping in the configured spelling keeps dictionary keys and display labels
                // consistent with the company list.
                firma = eslesen;
            }
            // This warning is advisory only, and the entry is still kept.
            if (onek.Any(char.IsLetter))
                uyarilar?.Add($"{Bolum}{ad}: '{deger}': SQL'de (Türkçe harmanlama) I/i farklı eşleşir; kodu Mikro'daki yazımıyla birebir yazın.");
            var hedef = firma is null ? genel
                : firmaya.TryGetValue(firma, out var m) ? m : firmaya[firma] = new();
            // A case-insensitive duplicate is dropped silently and left out of girdiler, so later
            // checks do not warn about it twice.
            if (!hedef.Contains(onek, StringComparer.OrdinalIgnoreCase))
            { hedef.Add(onek); girdiler.Add((firma is null ? onek : firma + ":" + onek, firma, onek)); }
        }
        return (genel, firmaya, girdiler);
    }
    /// <summary>
    /// When the company has no entries, the shared general list itself is returned. Otherwise the
    /// result is a copy with the company entries appended, skipping duplicates. For example,
    /// general ["320"] with company ["320","329"] gives ["320","329"].
    /// </summary>
    static List<string> Birlesim(List<string> genel, Dictionary<string, List<string>> firmaya, string firmaKod)
    {
        if (!firmaya.TryGetValue(firmaKod, out var bu) || bu.Count == 0) return genel;
        var liste = new List<string>(genel);
        foreach (var k in bu)
            if (!liste.Contains(k, StringComparer.OrdinalIgnoreCase)) liste.Add(k);
        return liste;
    }
    static string Sirali(IEnumerable<string> kodlar) => string.Join(',',
        kodlar.Select(k => k.ToUpperInvariant()).Order(StringComparer.Ordinal));
    /// <summary>
    /// An empty rule: Bos is true, Panel returns null and Kapsar is false for any code.
    /// </summary>
    public static PatronGrupIciKurali Yok { get; } = new([], [], [], []);
}
/// <summary>
/// All state is keyed by company code with case-insensitive lookup.
/// </summary>
public sealed class PatronCekEslesmesi
{
    readonly Dictionary<string, HashSet<string>> _elenen = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, decimal> _fark = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> _notlar = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Calling this again resets that company's set, total and notes. Ele, FarkEkle and NotEkle
    /// index the dictionaries directly, so they throw for a company that was never added.
    /// </summary>
    internal void FirmaEkle(string firmaKod)
    { _elenen[firmaKod] = new(StringComparer.OrdinalIgnoreCase); _fark[firmaKod] = 0; _notlar[firmaKod] = []; }
    /// <summary>
    /// GUIDs are trimmed, and the set ignores case, so variants that differ only in spacing or case
    /// are stored once.
    /// </summary>
    internal void Ele(string firmaKod, string guid) => _elenen[firmaKod].Add(guid.Trim());
    internal void FarkEkle(string firmaKod, decimal tutar) => _fark[firmaKod] += tutar;
    internal void NotEkle(string firmaKod, string not) => _notlar[firmaKod].Add(not);
    public IReadOnlySet<string>? Elenen(string firmaKod) => _elenen.GetValueOrDefault(firmaKod);
    /// <summary>
    /// Null marks a company that was never added, which keeps it apart from an added company whose
    /// total is zero. The stored total is rounded only when read.
    /// </summary>
    public decimal? Fark(string firmaKod) => _fark.TryGetValue(firmaKod, out var f) ? PatronHesapHesabi.Yuvarla(f) : null;
    /// <summary>
    /// An unknown company yields an empty list instead of null.
    /// </summary>
    public IReadOnlyList<string> Notlar(string firmaKod) => _notlar.GetValueOrDefault(firmaKod) ?? [];
}
