/*
 * Splits a 16-character document number into a 7-character series and a 9-digit sequence. For any
 * other input it returns false and leaves the outputs as empty string and zero.
 */
namespace IsYeriApi.Common;

public static class EIrsaliyeBelgeNo
{
    private const int SeriUzunluk = 7;
    private const int SiraUzunluk = 9;
    private const int ToplamUzunluk = SeriUzunluk + SiraUzunluk;

    public static bool Coz(string? belgeNo, out string gibSeri, out int gibSira)
    {
        gibSeri = ""; gibSira = 0;
        var b = belgeNo?.Trim();
        if (string.IsNullOrEmpty(b) || b.Length != ToplamUzunluk) return false;
        // The first three characters must be letters and the other thirteen ASCII digits. For
        // example, "ABC2024000000123" gives series "ABC2024" and sira 123.
        for (var i = 0; i < 3; i++) if (!char.IsLetter(b[i])) return false;
        for (var i = 3; i < ToplamUzunluk; i++) if (!char.IsAsciiDigit(b[i])) return false;
        // Nine digits never exceed int.MaxValue, so after the digit checks this parse cannot fail.
        if (!int.TryParse(b.AsSpan(SeriUzunluk), out var sira)) return false;
        gibSeri = b[..SeriUzunluk];
        gibSira = sira;
        return true;
    }
}
