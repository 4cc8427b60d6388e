/*
 * Turns raw Patron:Ticari settings into a validated, immutable set of choices and can produce an
 * order-independent signature of them. Coz sends each raw field through a helper for its kind:
 * number lists, code sets, bank name pairs, plus the external cleaner for credit account prefixes.
 * Each helper drops invalid entries and, when a warning list is given, records a warning for each
 * one. Number fields fall back to their defaults when nothing usable remains.
 */
using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>
/// Patron raporunun işletmeye özel Ticari sınıflandırma seçimleri (<c>Patron:Ticari</c> ayarları).
/// <see cref="Coz"/> ham ayarları doğrular; geçersiz maddeler atlanır ve verilmişse uyarı listesine yazılır.
/// </summary>
public sealed record PatronTicariSecenekleri(
    IReadOnlyList<int> MevduatGruplari,
    IReadOnlySet<string> KasaHaric,
    IReadOnlySet<string> BankaHaric,
    IReadOnlySet<string> KrediBankaKartlari,
    IReadOnlyList<string> KrediCariOnekleri,
    IReadOnlySet<string> KrediKartiHaric,
    IReadOnlySet<int> ProjeHaricCinsleri)
{
    /// <summary>
    /// Prefix for warning messages; only Eslemeler uses it, while the other helpers write the same
    /// text inline.
    /// </summary>
    private const string Bolum = "Patron:Ticari:";

    /// <summary>
    /// Starts as an empty case-insensitive dictionary, so the property is never null when no init
    /// value is set. An init value replaces it with whatever dictionary is passed, including its
    /// comparer.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> bankaAdEslemeleri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> BankaAdEslemeleri { get => bankaAdEslemeleri; init => bankaAdEslemeleri = value; }

    /// <summary>Ham ayarları doğrulanmış seçeneklere çevirir; atlanan her madde <paramref name="uyarilar"/>'a eklenir.</summary>
    public static PatronTicariSecenekleri Coz(PatronTicariOptions? o, List<string>? uyarilar = null)
    {
        // Dropped prefixes are found by comparing each raw entry with the cleaned result.
        var KrediCariOnekleri = PatronHesapKodlari.KodlariTemizle(o?.KrediCariOnekleri);
        foreach (var ham in o?.KrediCariOnekleri ?? Array.Empty<string>())
        {
            var temiz = ham?.Trim() ?? "";
            // An entry is reported when its trimmed form is missing from the cleaned list under a
            // case-insensitive comparison, for example when the cleaner rejected or changed it.
            if (!KrediCariOnekleri.Contains(temiz, StringComparer.OrdinalIgnoreCase))
                uyarilar?.Add($"Patron:Ticari:KrediCariOnekleri: '{ham}' geçerli bir cari kod öneki değil (boş, çok uzun ya da joker/desen dışı karakter); atlandı.");
        }
        return new PatronTicariSecenekleri(
            MevduatGruplari: Sayilar(o?.MevduatGruplari, PatronTicariOptions.VarsayilanMevduatGruplari, nameof(PatronTicariOptions.MevduatGruplari), uyarilar),
            KasaHaric: Kodlar(o?.KasaHaric, nameof(PatronTicariOptions.KasaHaric), uyarilar),
            BankaHaric: Kodlar(o?.BankaHaric, nameof(PatronTicariOptions.BankaHaric), uyarilar),
            KrediBankaKartlari: Kodlar(o?.KrediBankaKartlari, nameof(PatronTicariOptions.KrediBankaKartlari), uyarilar),
            KrediCariOnekleri: KrediCariOnekleri,
            KrediKartiHaric: Kodlar(o?.KrediKartiHaric, nameof(PatronTicariOptions.KrediKartiHaric), uyarilar),
            ProjeHaricCinsleri: Sayilar(o?.ProjeHaricCinsleri, PatronTicariOptions.VarsayilanProjeHaricCinsleri, nameof(PatronTicariOptions.ProjeHaricCinsleri), uyarilar).ToHashSet())
        {
            // Set through the init accessor because it is not a positional record parameter.
            BankaAdEslemeleri = Eslemeler(o?.BankaAdEslemeleri, uyarilar)
        };
    }

    /// <summary>Banka adı eşlemeleri için — anahtar ya da değer boşsa veya 60 karakterden uzunsa madde atlanır.</summary>
    private static Dictionary<string, string> Eslemeler(Dictionary<string, string>? yazilan, List<string>? uyarilar)
    {
        var kullanilabilir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hamAnahtar, hamDeger) in yazilan ?? new Dictionary<string, string>())
        {
            var anahtar = (hamAnahtar ?? "").Trim();
            var deger = (hamDeger ?? "").Trim();
            // Both key and value are checked after trimming, so whitespace-only text counts as
            // empty. Exactly 60 characters passes; 61 is skipped.
            if (anahtar.Length is 0 or > 60 || deger.Length is 0 or > 60) { uyarilar?.Add($"{Bolum}BankaAdEslemeleri: '{hamAnahtar}' → '{hamDeger}' geçersiz (boş ya da 60 karakterden uzun); atlandı."); continue; }
            // Indexer assignment means a later key that matches an earlier one after trimming and
            // ignoring case overwrites it. For "A"→"x" then " a "→"y", only A→y remains.
            kullanilabilir[anahtar] = deger;
        }
        return kullanilabilir;
    }

    /// <summary>Seçimlerin sıradan bağımsız imzası.</summary>
    public string Imza() => string.Concat(
        $"g={string.Join(',', MevduatGruplari.Order())}|kh={Sirali(KasaHaric)}|bh={Sirali(BankaHaric)}|kb={Sirali(KrediBankaKartlari)}|kc={Sirali(KrediCariOnekleri)}|kk={Sirali(KrediKartiHaric)}",
        BankaAdEslemeleri.Count == 0 ? "" : "|be=" + string.Join(',', BankaAdEslemeleri.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).Select(e => e.Key.ToUpperInvariant() + ">" + e.Value)));

    /// <summary>
    /// Uppercasing before the ordinal sort makes the output independent of input order and letter
    /// case: {"b","A"} gives "A,B".
    /// </summary>
    private static string Sirali(IEnumerable<string> kodlar) => string.Join(',', kodlar.Select(k => k.ToUpperInvariant()).Order(StringComparer.Ordinal));

    /// <summary>Sayı alanı için — 0-255 dışındaki madde atlanır; liste boşsa ya da hiç geçerli madde kalmazsa varsayılana düşer.</summary>
    private static List<int> Sayilar(int[]? yazilan, int[] varsayilan, string ad, List<string>? uyarilar)
    {
        // Returns a copy, so callers never hold the shared default array.
        if (yazilan is null || yazilan.Length == 0) return varsayilan.ToList();
        var kullanilabilir = new List<int>();
        foreach (var n in yazilan)
        {
            if (n is < 0 or > 255) { uyarilar?.Add($"Patron:Ticari:{ad}: {n} geçersiz (0-255 dışında); atlandı."); continue; }
            // Duplicates are dropped but first-seen order is kept: [3, 300, 3] warns about 300 and
            // yields [3].
            if (!kullanilabilir.Contains(n)) kullanilabilir.Add(n);
        }
        // Reached only when every entry was out of range, for example [-1]; that case adds two
        // warnings and returns the default.
        if (kullanilabilir.Count > 0) return kullanilabilir;
        uyarilar?.Add($"Patron:Ticari:{ad}: geçerli değer kalmadı; varsayılan ({string.Join(", ", varsayilan)}) kullanılıyor.");
        return varsayilan.ToList();
    }

    /// <summary>Cari/kasa kodu alanı için — boş ya da 25 karakterden uzun madde atlanır.</summary>
    private static HashSet<string> Kodlar(string[]? yazilan, string ad, List<string>? uyarilar)
    {
        var kullanilabilir = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ham in yazilan ?? Array.Empty<string>())
        {
            var temiz = ham?.Trim() ?? "";
            // Length is checked after trimming; 25 characters is kept and 26 is skipped. Entries
            // that differ only in case collapse into one through the set's comparer, without a
            // warning.
            if (temiz.Length is 0 or > 25) { uyarilar?.Add($"Patron:Ticari:{ad}: '{ham}' geçersiz (boş ya da 25 karakterden uzun); atlandı."); continue; }
            kullanilabilir.Add(temiz);
        }
        return kullanilabilir;
    }
}
