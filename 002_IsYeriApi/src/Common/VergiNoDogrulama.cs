namespace IsYeriApi.Common;

/// <summary>
/// Vergi kimlik numarası (VKN, 10 hane) ve T.C. kimlik numarası (TCKN, 11 hane) doğrulama.
/// Tüm rakamları aynı olan numaralar her durumda geçersiz sayılır.
/// </summary>
public static class VergiNoDogrulama
{
    public enum Tip { Gecersiz = 0, Vkn = 1, Tckn = 2 }

    public static string TipMetni(Tip tip) => tip switch
    {
        Tip.Vkn  => "VKN",
        Tip.Tckn => "TCKN",
        _        => "GECERSIZ",
    };

    public static string SadeceRakam(string ham)
    {
        if (string.IsNullOrEmpty(ham)) return string.Empty;
        // The buffer is as long as the input and lives on the heap.
        Span<char> tampon = new char[ham.Length];
        var i = 0;
        foreach (var ch in ham)
            if (ch is >= '0' and <= '9') tampon[i++] = ch;
        // Only ASCII digits are kept. For example, "123 456-78" becomes "12345678". Null or empty
        // input gives an empty string.
        return new string(tampon[..i]);
    }

    /// <summary>Önce tek tekrarlanan rakam reddedilir (geçerli matematikle "geçse bile").</summary>
    public static Tip Sinifla(string ham)
    {
        var No = SadeceRakam(ham);
        // An empty result counts as not repeated here, and it is then rejected by the length
        // switch.
        if (TekRakamTekrariMi(No)) return Tip.Gecersiz;
        return No.Length switch
        {
            10 when VknGecerliMi(No)  => Tip.Vkn,
            11 when TcknGecerliMi(No) => Tip.Tckn,
            _                         => Tip.Gecersiz,
        };
    }

    public static bool GecerliMi(string ham) => Sinifla(ham) != Tip.Gecersiz;

    /// <summary>Tüm rakamlar aynı mı ("0000000000", "111...1").</summary>
    public static bool TekRakamTekrariMi(string no)
    {
        if (string.IsNullOrEmpty(no)) return false;
        var ilk = no[0];
        foreach (var ch in no) if (ch != ilk) return false;
        return true;
    }

    /// <summary>10 haneli VKN denetimi: ilk 9 hane ağırlıklandırılır, son hane kontrol hanesiyle karşılaştırılır.</summary>
    public static bool VknGecerliMi(string ham)
    {
        var No = SadeceRakam(ham);
        if (No.Length != 10) return false;
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            // For digit 5 at i=0: (5+9)%10 = 4, then 4*512 % 9 = 5, so 5 is added. A zero element
            // adds nothing. A nonzero multiple of 9 adds 9, not 0.
            var eleman = ((No[i] - '0') + (9 - i)) % 10;
            if (eleman == 0) continue;
            var sonuc = (eleman * (1 << (9 - i))) % 9;
            toplam += sonuc == 0 ? 9 : sonuc;
        }
        // The outer %10 maps a total ending in 0 to a check digit of 0, not 10.
        var kontrol = (10 - toplam % 10) % 10;
        return kontrol == No[9] - '0';
    }

    /// <summary>11 haneli TCKN kontrolü.</summary>
    public static bool TcknGecerliMi(string ham)
    {
        var No = SadeceRakam(ham);
        if (No.Length != 11) return false;
        // A citizen number never starts with 0, even when both check digits match.
        if (No[0] == '0') return false;
        int tekToplam = 0, ciftToplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var r = No[i] - '0';
            // Even indexes are the 1st, 3rd, 5th, 7th and 9th digits. Odd indexes are the 2nd
            // through 8th.
            if (i % 2 == 0) tekToplam += r; else ciftToplam += r;
        }
        var d10 = ((tekToplam * 7) - ciftToplam) % 10;
        // The C# % operator can return a negative result. For example, 7*odd less even = -3 gives
        // -3, which becomes 7.
        if (d10 < 0) d10 += 10;
        if (d10 != No[9] - '0') return false;
        var d11 = 0;
        // The 11th digit is the last digit of the sum of the first ten, including the 10th digit
        // checked above.
        for (var i = 0; i < 10; i++) d11 += No[i] - '0';
        return d11 % 10 == No[10] - '0';
    }
}
