using System.Globalization;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Portal kullanıcı adı kuralları: ünvandan ad üretimi, elle girilen adın normalize edilmesi ve
/// denetimi, boş ad aranırken denenecek adaylar ve veritabanının harf/aksan duyarsız eşlemesine
/// (<c>Latin1_General_CI_AI</c>) karşılık gelen karşılaştırma anahtarı.
/// </summary>
public static class PortalKullaniciAdi
{
    public const int EnKisa = 3;
    public const int EnUzun = 40;

    /// <summary>Üretilen taban adın azami uzunluğu; adaylara ek için yer kalır.</summary>
    private const int TabanUzunlugu = 20;

    /// <summary>Ünvandan ad üretilirken atlanan şirket türü ve bağlaç sözcükleri.</summary>
    private static readonly HashSet<string> SirketEkleri = new(StringComparer.Ordinal)
    {
        "ltd", "sti", "ltdsti", "limited", "sirketi", "as", "anonim", "san", "tic", "ve", "ith", "ihr",
    };

    /// <summary>Personel ya da sistem adı gibi görünen, müşteriye verilmeyen adlar.</summary>
    private static readonly HashSet<string> Kullanilamayanlar = new(StringComparer.Ordinal)
    {
        "admin", "administrator", "root", "sistem", "system", "yonetici", "destek", "test", "portal", "musteri",
    };

    /// <summary>
    /// Türkçe harfleri ASCII karşılığına çevirir, küçültür; harf, rakam, nokta, alt çizgi ve tire
    /// dışındakileri atar. Baştaki/sondaki noktalama da atılır; hiçbir şey kalmazsa null.
    /// </summary>
    public static string? Normalize(string? ad)
    {
        var sb = new StringBuilder();
        foreach (var c in Ascii(ad ?? string.Empty))
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-')
                sb.Append(c);
        }
        var sonuc = sb.ToString().Trim('.', '_', '-');
        return sonuc.Length == 0 ? null : sonuc;
    }

    /// <summary>3–40 karakter, harf ya da rakamla başlayan ve kullanılamayanlardan olmayan ad.</summary>
    public static bool Gecerli(string? ad) =>
        ad is { Length: >= EnKisa and <= EnUzun }
        && char.IsAsciiLetterOrDigit(ad[0])
        && Normalize(ad) == ad
        && !Kullanilamayanlar.Contains(ad);

    /// <summary>
    /// Ünvanın ilk iki anlamlı sözcüğünden taban ad ("ÖZTÜRK YAPI SAN. TİC. LTD. ŞTİ." →
    /// "ozturkyapi"); ünvandan geçerli ad çıkmazsa cari kodundan.
    /// </summary>
    public static string Uret(string? gorunenAd, string cariKod)
    {
        var taban = string.Concat(Sozcukler(gorunenAd).Take(2));
        if (taban.Length > TabanUzunlugu) taban = taban[..TabanUzunlugu];
        if (Gecerli(taban)) return taban;
        return Normalize(cariKod) is { } kod && Gecerli(kod) ? kod : "m" + Rakamlar(cariKod);
    }

    /// <summary>
    /// Elle girilen ad, ünvanın ilk anlamlı sözcüğünün ilk dört harfini (kısa sözcükte tamamını)
    /// içermeli; ünvanda anlamlı sözcük yoksa her ad uyumludur.
    /// </summary>
    public static bool UnvanlaUyumlu(string ad, string? gorunenAd)
    {
        var ilk = Sozcukler(gorunenAd).FirstOrDefault();
        if (ilk is null) return true;
        var harfler = new string(Ascii(ad).Where(char.IsAsciiLetterOrDigit).ToArray());
        return harfler.Contains(ilk[..Math.Min(ilk.Length, 4)], StringComparison.Ordinal);
    }

    /// <summary>
    /// Sırayla denenecek adlar: taban, taban2 … taban9 ve en ayırt edici olarak sonda
    /// "taban.&lt;cari kodunun rakamları&gt;". Her aday en çok 40 karakterdir.
    /// </summary>
    public static IEnumerable<string> Adaylar(string taban, string cariKod)
    {
        var goruldu = new HashSet<string>(StringComparer.Ordinal);
        var ekler = Enumerable.Range(2, 8).Select(i => i.ToString(CultureInfo.InvariantCulture)).Prepend(string.Empty)
            .Append("." + Rakamlar(cariKod));
        foreach (var ek in ekler)
        {
            var govde = taban.Length + ek.Length > EnUzun ? taban[..Math.Max(0, EnUzun - ek.Length)] : taban;
            var aday = govde + ek;
            if (aday.Length > 0 && goruldu.Add(aday))
                yield return aday;
        }
    }

    /// <summary>
    /// Veritabanının harf ve aksan duyarsız eşlemesinin karşılığı: kırpılmış, küçük harfli ve
    /// aksansız ad. "Öztürk" ile "ozturk" aynı anahtarı verir.
    /// </summary>
    public static string KarsilastirmaAnahtari(string? ad) => Ascii((ad ?? string.Empty).Trim());

    private static IEnumerable<string> Sozcukler(string? metin) =>
        Ascii(metin ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => new string(s.Where(char.IsAsciiLetterOrDigit).ToArray()))
            .Where(s => s.Length > 0 && !SirketEkleri.Contains(s));

    private static string Rakamlar(string? metin) => new((metin ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>Küçük harf ve aksansız biçim; Türkçe ı/İ da i olur.</summary>
    private static string Ascii(string metin)
    {
        var ayrik = metin.Replace('ı', 'i').Replace('İ', 'i').ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(ayrik.Length);
        foreach (var c in ayrik)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
