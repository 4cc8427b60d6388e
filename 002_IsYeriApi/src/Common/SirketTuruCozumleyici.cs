using System.Globalization;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Cari şirket türü çözümleyicisi — şirket türü ünvan kalıbından (cari_unvan1) TÜRETİLİR.
/// Özgüllük sırası KASITLIDIR (önce en özel): kurumsal → anonim → limited → şahıs.
/// </summary>
public static class SirketTuruCozumleyici
{
    // Şirket türü kodları: 1=Şahıs, 6=Limited, 7=Anonim.
    public const byte Sahis = 1;
    /// <summary>
    /// Code 6 means limited, despite the name. Coz returns it for LTD, ŞTİ and similar tokens.
    /// </summary>
    public const byte TuzelKisi = 6;
    public const byte AnonimSirket = 7;
    /// <summary>0 = belirtilmemiş (kurumsal dahil).</summary>
    public const byte Belirtilmemis = 0;

    /// <summary>
    /// Ünvanı türe yorumlar: 0=Belirtilmemiş (boş ya da kurumsal), 1=Şahıs, 6=Limited, 7=Anonim.
    /// </summary>
    public static byte Coz(string? unvan)
    {
        // Null, empty and whitespace-only titles all resolve to 0, not to a sole proprietor.
        string ham = (unvan ?? string.Empty).Trim();
        if (ham.Length == 0) return Belirtilmemis;

        // Tokens are uppercase ASCII letters, digits and nothing else. For example, "Örnek
        // Ltd.Şti." becomes "ORNEK", "LTD", "STI".
        string[] tokenlar = Tokenlar(ham);
        // A title made only of punctuation or unmapped characters yields no tokens. Without this
        // check, tokenlar[^1] in AnonimMi would throw.
        if (tokenlar.Length == 0) return Belirtilmemis;

        // ── 0) Kurumsal ──
        if (tokenlar.Any(KurumsalTokenlar.Contains))
            return Belirtilmemis;

        // ── 1) Anonim ──
        if (AnonimMi(tokenlar)) return AnonimSirket;

        // ── 2) Limited ──
        if (tokenlar.Any(LimitedTokenlar.Contains)) return TuzelKisi;

        // ── 3) Varsayılan: ünvan VAR = şahıs ──
        return Sahis;
    }

    /// <summary>Ünvan şahıs türüne mi çözülüyor.</summary>
    public static bool SahisMi(string? unvan) => Coz(unvan) == Sahis;

    /// <summary>
    /// Called only with at least one token. The corporate check runs first, so "... KOOPERATIFI
    /// A.Ş." returns 0, not 7.
    /// </summary>
    private static bool AnonimMi(string[] tokenlar)
    {
        // Ünvanda "ANONIM" token'ı
        if (tokenlar.Any(AnonimTokenlar.Contains)) return true;
        // Sonda "A.Ş." kısaltması (bitişik AS ya da ayrık A + S)
        if (tokenlar[^1] == "AS") return true;
        // "A.Ş." splits into "A" and "S". Only a trailing pair counts, so an "A S" in the middle
        // of the title is not taken as joint-stock.
        return tokenlar.Length >= 2 && tokenlar[^2] == "A" && tokenlar[^1] == "S";
    }

    /// <summary>TR Mikro ünvanlarının türe özel normalizasyonu (büyük harf, Ç→C Ö→O Ş→S Ü→U Ğ→G, noktalama→boşluk).</summary>
    private static string[] Tokenlar(string ham)
    {
        // Upper-casing with the Turkish culture maps 'i' to 'İ' and 'ı' to 'I'. Both then fold to
        // 'I', so "Şirketi" and "ŞİRKETİ" give the same token.
        string buyuk = ham.ToUpper(Tr); // tr-TR: i→İ, ı→I
        var sb = new StringBuilder(buyuk.Length);
        // Any character not listed, including lowercase letters left after upper-casing and
        // non-Latin letters, becomes a space and so splits tokens.
        foreach (char c in buyuk) sb.Append(AsciiKarsiligi(c));
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Only ASCII A–Z, digits and space pass through unchanged. The token sets below rely on this
    /// and hold ASCII spellings only.
    /// </summary>
    private static char AsciiKarsiligi(char c) => c switch
    {
        'Ç' => 'C', 'Ğ' => 'G', 'İ' => 'I', 'Ö' => 'O', 'Ş' => 'S', 'Ü' => 'U', 'Â' => 'A', 'Î' => 'I', 'Û' => 'U',
        >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ' => c,
        _ => ' '
    };

    /// <summary>
    /// Only read when Coz runs, so its position after the methods is harmless.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Ordinal comparison is enough, because tokens are already uppercased and folded to ASCII.
    /// </summary>
    private static readonly HashSet<string> AnonimTokenlar = new(StringComparer.Ordinal) { "ANONIM" };
    /// <summary>
    /// Matching any of these tokens anywhere gives code 6, once the corporate and joint-stock
    /// checks have not matched.
    /// </summary>
    private static readonly HashSet<string> LimitedTokenlar = new(StringComparer.Ordinal) { "LTD", "LIMITED", "STI", "SIRKETI", "SIRKET" };
    /// <summary>
    /// Checked before everything else. Associations, cooperatives, public bodies, and also KOMANDIT
    /// and KOLLEKTIF titles, resolve to 0.
    /// </summary>
    private static readonly HashSet<string> KurumsalTokenlar = new(StringComparer.Ordinal)
    {
        "ORTAKLIGI", "DERNEGI", "DERNEK", "MUDURLUGU", "MUDURLUK", "KOOPERATIFI", "KOOPERATIF",
        "VAKFI", "VAKIF", "BELEDIYESI", "BAKANLIGI", "BASKANLIGI", "VALILIGI", "KAYMAKAMLIGI",
        "UNIVERSITESI", "ODASI", "BIRLIGI", "KOMANDIT", "KOLLEKTIF"
    };
}
