/*
 * Cleans return notes for display: a note that is only the return tag is hidden, and a tag
 * appended after the separator is removed. Comparisons ignore case under the database and Turkish
 * culture rules.
 */
namespace IsYeriApi.Common;
public static class IadeNotu
{
    public const string Damga = "iade";
    public const string Ayrac = " | ";
    public const int MaksUzunluk = 50;
    public const int BekleyenSevkEvrakTip = 13;

    public static string? Gosterim(string? ham)
    {
        string ht = (ham ?? "").Trim();
        if (ht.Length == 0) return null;
        if (DbCollation.Comparer.Equals(ht, Damga)) return null;

        string ek = Ayrac + Damga;
        if (ht.EndsWith(ek, ignoreCase: true, DbCollation.TurkceKultur))
        {
            // For example, "Hasarlı | iade" becomes "Hasarlı".
            string kalan = ht[..^ek.Length].Trim();
            return kalan.Length == 0 ? null : kalan;
        }

        return ht;
    }

    /// <summary>
    /// Only document types 13 and 901 are cleaned. Any other type gets the raw note back, untrimmed
    /// and possibly null.
    /// </summary>
    public static string? EkstreGosterim(int evrakTip, string? ham)
    {
        bool cik = evrakTip == BekleyenSevkEvrakTip || evrakTip == 901;
        return cik ? Gosterim(ham) : ham;
    }
}
