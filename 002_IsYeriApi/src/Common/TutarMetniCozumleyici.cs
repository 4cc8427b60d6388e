using System.Globalization;

namespace IsYeriApi.Common;

/// <summary>
/// Ödeme formundaki tutar alanı için durumsuz çözümleyici; nokta ve virgül ayraçlarını kültürden
/// bağımsız kurallarla yorumlar.
/// </summary>
public static class TutarMetniCozumleyici
{
    /// <summary>Tam kısımda izin verilen en fazla hane sayısı.</summary>
    private const int EnFazlaTamHane = 12;

    private static readonly char[] Ayraclar = { '.', ',' };

    /// <summary>Tutar gösteriminde kullanılan nokta binlik + virgül ondalık biçimi.</summary>
    private static readonly NumberFormatInfo TrBicim = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberGroupSizes = new[] { 3 },
    };

    /// <summary>
    /// On failure, Tutar is zero and Neden and Mesaj say why. On success, Neden is Yok and Mesaj is
    /// null.
    /// </summary>
    public readonly record struct Sonuc(
        bool BasariliMi,
        decimal Tutar,
        Hata Neden,
        string? Mesaj);

    public enum Hata
    {
        Yok = 0,
        Bos,
        GecersizKarakter,
        Bicim,
        CokBuyuk,
        SifirVeyaNegatif,
        AralikDisi,
    }

    /// <summary>
    /// Tutar metnini <see cref="decimal"/> değere çözümler. Hem nokta hem virgül ondalık ya da binlik ayraç
    /// olabilir: ikisi birlikte geçerse son ayraç ondalıktır (1.500,50 | 1,500.50); tek ayraçtan sonra 1–2
    /// hane ondalık (15,50), 3 hane binlik (1,234 → 1234) sayılır.
    /// </summary>
    public static Sonuc Coz(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham))
            return Basarisiz(Hata.Bos, "Lütfen ödeme tutarını girin.");

        var metin = ham.Trim();

        // Harf, para birimi vb. sessizce kırpılmaz; tutar reddedilir.
        foreach (var kr in metin)
            if (!char.IsAsciiDigit(kr) && kr != '.' && kr != ',')
                return Basarisiz(Hata.GecersizKarakter, "Tutarda yalnızca rakam, nokta ve virgül kullanılabilir. Örnek: 1.500,50");

        var sonAyrac = metin.LastIndexOfAny(Ayraclar);

        string tamKisim, kusuratKisim;
        char? binlikAyrac;
        if (sonAyrac < 0)
        {
            tamKisim = metin;
            kusuratKisim = string.Empty;
            binlikAyrac = null;
        }
        else
        {
            var ondalik = metin[sonAyrac];
            var binlik = ondalik == '.' ? ',' : '.';
            // The separator that does not appear last is the only candidate for a thousands
            // separator.
            var digerVarMi = metin.IndexOf(binlik) >= 0;
            // True when the last separator character occurs only once in the text.
            var tekAyrac = metin.IndexOf(ondalik) == sonAyrac;
            var sondanSonraki = metin.Length - sonAyrac - 1;

            bool ilkTam;
            if (digerVarMi)
            {
                // İki ayraç birlikte: son ayraç ondalıktır, bir kez geçmeli ve ardından 1–2 hane gelmeli.
                if (!tekAyrac || sondanSonraki is < 1 or > 2)
                    return BicimHatasi();
                ilkTam = true;
            }
            else if (!tekAyrac)
            {
                // "1.500.500": aynı ayraç birden çok kez geçiyor; binlik ayraçtır.
                ilkTam = false;
            }
            else if (sondanSonraki is 1 or 2)
            {
                // "15,50" ya da "15.5": ondalık okunur.
                ilkTam = true;
            }
            else if (sondanSonraki == 3)
            {
                // "1,234": üç hanelik grup binlik okunur.
                ilkTam = false;
            }
            else
            {
                // Zero digits, or four or more, after a single separator ("15," or "1,2345") are
                // ambiguous, so they are rejected.
                return BicimHatasi();
            }

            if (ilkTam)
            {
                tamKisim = metin[..sonAyrac];
                kusuratKisim = metin[(sonAyrac + 1)..];
                // With both separators present, the integer part must carry the other separator as
                // its thousands separator. For example, "1.500,50" gives integer "1.500" and
                // fraction "50".
                binlikAyrac = digerVarMi ? binlik : null;
            }
            else
            {
                tamKisim = metin;
                kusuratKisim = string.Empty;
                binlikAyrac = ondalik;
            }
        }

        if (!TamKisimRakamlari(tamKisim, binlikAyrac, out var rakamlar))
            return BicimHatasi();

        // Hane sınırı, çok uzun sayılar decimal'a çevrilmeden önce denetlenir.
        if (rakamlar.Length > EnFazlaTamHane)
            return Basarisiz(Hata.CokBuyuk, "Girilen tutar çok büyük. Lütfen kontrol edin.");

        // The integer digits are joined with an invariant '.', so "1.500,50" parses as 1500.50 in
        // every culture.
        var birlesik = kusuratKisim.Length > 0 ? $"{rakamlar}.{kusuratKisim}" : rakamlar;
        if (!decimal.TryParse(birlesik, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var deger))
            return BicimHatasi();

        // Reachable for inputs such as "0", "0,00" or "000". Signs never get this far.
        if (deger <= decimal.Zero)
            return Basarisiz(Hata.SifirVeyaNegatif, "Ödeme tutarı sıfırdan büyük olmalıdır.");

        return new Sonuc(true, deger, Hata.Yok, null);
    }

    /// <summary>Çözümledikten sonra tutarı verilen aralıkla birlikte doğrular.</summary>
    public static Sonuc Coz(string? ham, decimal minTutar, decimal maxTutar)
    {
        var temel = Coz(ham);
        if (!temel.BasariliMi)
            return temel;
        // Both bounds are inclusive.
        if (temel.Tutar < minTutar || temel.Tutar > maxTutar)
            return Basarisiz(Hata.AralikDisi, $"Ödeme tutarı {Bicimle(minTutar)} TL ile {Bicimle(maxTutar)} TL arasında olmalıdır.");
        return temel;
    }

    /// <summary>Tutarı iki ondalık haneli, nokta binlik + virgül ondalık biçiminde yazar.</summary>
    public static string Bicimle(decimal tutar) => tutar.ToString("N2", TrBicim);

    /// <summary>Tam kısmı (binlik ayraç varsa 3 haneli gruplarla) doğrulayıp ayraçsız rakamlara çevirir.</summary>
    private static bool TamKisimRakamlari(string tamKisim, char? binlikAyrac, out string rakamlar)
    {
        rakamlar = string.Empty;
        if (tamKisim.Length == 0)
            return false;

        if (binlikAyrac is null)
        {
            foreach (var kr in tamKisim)
                if (!char.IsAsciiDigit(kr))
                    return false;
            rakamlar = tamKisim;
            return true;
        }

        var gruplar = tamKisim.Split(binlikAyrac.Value);
        // Binlik ayraç hiç geçmiyorsa binlik biçimi sayılmaz.
        if (gruplar.Length < 2)
            return false;

        for (var i = 0; i < gruplar.Length; i++)
        {
            var grup = gruplar[i];
            // Only the first group may be shorter. "12.345" is accepted, while "12.34.567" and
            // "1.2345" are not.
            var gecerli = i == 0 ? grup.Length is >= 1 and <= 3 : grup.Length == 3;
            if (!gecerli)
                return false;

            foreach (var kr in grup)
                if (!char.IsAsciiDigit(kr))
                    return false;
        }

        rakamlar = string.Concat(gruplar);
        return true;
    }

    private static Sonuc BicimHatasi()
        => Basarisiz(Hata.Bicim, "Tutar biçimi anlaşılamadı. Kuruş için virgül kullanın; binlik ayracı noktadır. Örnek: 1.500,50");

    private static Sonuc Basarisiz(Hata neden, string mesaj)
        => new(false, decimal.Zero, neden, mesaj);
}
