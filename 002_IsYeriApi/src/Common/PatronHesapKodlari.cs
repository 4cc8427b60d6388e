using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>
/// Patron'un "Hesap Bakiyeleri" panellerinin muhasebe hesap haritası ve SQL kapsam filtresi.
/// Her panel ayarlardaki <c>Onekler</c> ile tarif edilir; alt hesaplar önekin altında
/// kendiliğinden kapsama girer. Filtreler yalnız parametrelerle kurulur.
/// </summary>
public static partial class PatronHesapKodlari
{
    /// <summary>Panel anahtarı deseni; anahtarlarda keyfi SQL parçasına yer verilmez.</summary>
    [GeneratedRegex(@"^[a-z0-9_]{1,40}$")]
    private static partial Regex AnahtarDeseni();

    /// <summary>
    /// Codes allow letters, digits, hyphen and space in dot-separated segments; no quote, percent
    /// or underscore can reach a LIKE pattern, and empty segments like "120..1" are rejected.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z\- ]+(\.[0-9A-Za-z\- ]+)*$")]
    private static partial Regex KodDeseni();

    /// <summary>Panel anahtarı olarak kullanılamayan ayrılmış adlar.</summary>
    public static readonly IReadOnlySet<string> AyrilmisAnahtarlar = new HashSet<string>(StringComparer.Ordinal)
    {
        "cek_senet", "kredi_sozlesmeleri", "cari", "hepsi", "masraf", "proje", "stok",
        "nakit_akis"
    };

    /// <summary>
    /// Ayarları panel listesine çözer. Yapısı bozuk bir panel atlanır ve uyarı listesine yazılır.
    /// Ayarda panel yoksa varsayılan paneller kullanılır.
    /// </summary>
    public static IReadOnlyList<Panel> Coz(PatronOptions secenekler, List<string>? uyarilar = null)
    {
        // An empty or null HesapPanelleri array falls back to the defaults, not to no panels.
        var panelAyarlari = (secenekler.HesapPanelleri is { Length: > 0 } ? secenekler.HesapPanelleri : PatronOptions.VarsayilanHesapPanelleri);

        var paneller = new List<Panel>();
        var gorulen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ham in panelAyarlari)
        {
            // Keys are trimmed before validation, so " kasa " is accepted as "kasa".
            var anahtar = (ham.Anahtar ?? "").Trim();
            if (!AnahtarDeseni().IsMatch(anahtar) || AyrilmisAnahtarlar.Contains(anahtar))
            { uyarilar?.Add($"Geçersiz panel anahtarı atlandı: '{anahtar}'."); continue; }
            // Duplicate detection is case-sensitive, which is enough because the pattern only
            // admits lower case.
            if (!gorulen.Add(anahtar))
            { uyarilar?.Add($"'{anahtar}' paneli iki kez yazılmış; ikincisi atlandı."); continue; }

            // A panel whose prefixes are all invalid is dropped entirely rather than producing an
            // empty SQL filter "()".
            var onekler = Temizle(ham.Onekler);
            if (onekler.Count == 0)
            { uyarilar?.Add($"'{anahtar}' panelinin geçerli bir hesap öneki yok; atlandı."); continue; }

            // Haric may end up empty; the title falls back to the key when blank.
            paneller.Add(new Panel(anahtar, string.IsNullOrWhiteSpace(ham.Baslik) ? anahtar : ham.Baslik.Trim(), onekler, Temizle(ham.Haric), ham.Yon));
        }
        return paneller;
    }
    private static List<string> Temizle(string[] kodlar) => KodlariTemizle(kodlar);

    /// <summary>
    /// Panel öneki / <c>Haric</c> listesini SQL kaynağına güvenli bir küme olarak normalize eder: boşları
    /// ayıkla, baş-son boşluğu kırp, desene uymayanları ve yinelenenleri at.
    /// </summary>
    public static List<string> KodlariTemizle(string[] kodlar)
    {
        // A null array is treated as empty; codes over 25 characters are dropped because the SQL
        // parameter is NVarChar(25).
        return (kodlar ?? [])
            .Select(k => (k ?? "").Trim())
            .Where(k => k.Length > 0 && k.Length <= 25 && KodDeseni().IsMatch(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Kod önekin kendisi ya da onun altındaki (noktalı) bir alt hesap mı? <c>120</c> öneki
    /// <c>120.100</c>'ü kapsar, <c>1200</c>'ü kapsamaz.
    /// </summary>
    public static bool Kapsar(string onek, string kod) =>
        kod.Equals(onek, StringComparison.OrdinalIgnoreCase)
        || (kod.Length > onek.Length
            && kod.StartsWith(onek, StringComparison.OrdinalIgnoreCase)
            && kod[onek.Length] == '.');

    /// <summary>Bir hesap kodunun panelde olup olmadığı.</summary>
    public static bool PaneldeMi(Panel panel, string kod) =>
        panel.Onekler.Any(o => Kapsar(o, kod)) && !panel.Haric.Any(h => Kapsar(h, kod));

    /// <summary>
    /// <paramref name="kolon"/> (hesap kimliğini taşıyan ifade) için parametreli önek + hariç
    /// filtresi üretir ve parametreleri <paramref name="komut"/>'a bağlar. Alt hesaplar
    /// <c>LIKE 'onek.%'</c> ile nokta sınırından eşlenir.
    /// </summary>
    public static string Suzgec(Panel panel, string kolon, SqlCommand komut, string parametreOneki = "o")
    {
        // The generated shape is "(kolon = @o0 OR kolon LIKE @o0_alt OR ...) AND NOT (kolon = @oh0
        // OR kolon LIKE @oh0_alt)".
        var bigdiz = new System.Text.StringBuilder("(");
        for (var i = 0; i < panel.Onekler.Count; i++)
        {
            // The prefix and exclusion loops use distinct names (@o0 vs @oh0), and a second filter
            // on the same command needs another parametreOneki to avoid clashing.
            if (i > 0) bigdiz.Append(" OR ");
            Ekle(bigdiz, komut, kolon, $"@{parametreOneki}{i}", panel.Onekler[i]);
        }
        bigdiz.Append(')');
        // Each exclusion is ANDed separately, matching PaneldeMi, where any matching Haric entry
        // removes the code.
        for (var i = 0; i < panel.Haric.Count; i++)
        { bigdiz.Append(" AND NOT ("); Ekle(bigdiz, komut, kolon, $"@{parametreOneki}h{i}", panel.Haric[i]); bigdiz.Append(')'); }
        return bigdiz.ToString();
    }

    private static void Ekle(System.Text.StringBuilder sb, SqlCommand komut, string kolon, string ad, string kod)
    {
        // The "_alt" parameter holds kod + ".%", so prefix 120 matches 120.100 but not 1200,
        // mirroring Kapsar.
        sb.Append(kolon).Append(" = ").Append(ad).Append(" OR ").Append(kolon).Append(" LIKE ").Append(ad).Append("_alt");
        // When the name is already bound the existing value is kept, even if kod differs.
        if (komut.Parameters.Contains(ad)) return; // parametre zaten bağlıysa yeniden eklenmez
        komut.Parameters.Add(ad, SqlDbType.NVarChar, 25).Value = kod;
        // Size 30 leaves room for the two-character ".%" suffix on a 25-character code.
        komut.Parameters.Add(ad + "_alt", SqlDbType.NVarChar, 30).Value = kod + ".%";
    }

    /// <summary>
    /// Bir hesap kodunun <b>grup kodu</b>: ilk iki nokta segmenti (<c>153.435.101.031</c> →
    /// <c>153.435</c>). İkiden az segmentli kod (<c>100</c>, <c>120.100</c>) kendisine döner.
    /// </summary>
    public static string GrupKodu(string kod)
    {
        // A code without a dot is its own group.
        var ilk = kod.IndexOf('.');
        if (ilk < 0) return kod;
        var ikinci = kod.IndexOf('.', ilk + 1);
        // "153.435.101" yields "153.435"; a code with exactly one dot is returned whole.
        return ikinci < 0 ? kod : kod[..ikinci];
    }

    /// <summary>
    /// Bir panelin temsil modeli: panel anahtarı, etiket, kapsam (<c>Onekler</c>),
    /// <c>Haric</c> filtresi ve bakiye yönü.
    /// </summary>
    public sealed record Panel(string Anahtar, string Baslik, IReadOnlyList<string> Onekler, IReadOnlyList<string> Haric, PatronBakiyeYonu Yon);
}
