using System.Globalization;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Denetim günlüğüne yazılan serbest metni tek noktada temizler.
/// Denetim karakterleri ile satır/paragraf ayırıcıları işaretlenir ve
/// uzun metin kısaltılır.
/// </summary>
public static class GunlukMetni
{
    public const int VarsayilanAzamiUzunluk = 200;
    const string DenetimIsareti = "<?>";

    public static string Guvenli(string deger, int azamiUzunluk = VarsayilanAzamiUzunluk)
    {
        // Null and empty get different markers so the log can tell them apart.
        if (deger is null) return "(yok)";
        if (deger.Length == 0) return "(boş)";

        // Cutting happens before marking, so the output can exceed azamiUzunluk. Each flagged char
        // becomes three chars, and a suffix is added. For example, 200 newlines give 600 chars
        // plus the suffix.
        var gereksiz = deger.Length > azamiUzunluk;
        var gorunen = gereksiz
            ? deger.AsSpan(0, azamiUzunluk)
            : deger.AsSpan();

        var yanit = new StringBuilder(gorunen.Length + 16);
        foreach (var karakter in gorunen)
        {
            if (Tehlikeli(karakter)) yanit.Append(DenetimIsareti);
            else yanit.Append(karakter);
        }

        // Uzunluk bilgisi belgeden gelen bayt sayısı değil, metnin kendi
        // sayımı — yeter.
        if (gereksiz) yanit.Append('…').Append(" (").Append(deger.Length).Append(" hane)");
        return yanit.ToString();
    }

    static bool Tehlikeli(char c)
    {
        // Covers CR, LF and tab, which would otherwise split or shift log lines.
        if (char.IsControl(c)) return true;

        // Satır ve paragraf ayırıcıları günlük satırını böler.
        var kategori = CharUnicodeInfo.GetUnicodeCategory(c);
        return kategori is UnicodeCategory.LineSeparator
                 or UnicodeCategory.ParagraphSeparator;
    }
}
