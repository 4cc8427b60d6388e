namespace IsYeriApi.Common;

/// <summary>
/// Cari formlarındaki ayrık telefon alanlarını tek numaraya çevirir.
/// Saf yardımcı.
/// </summary>
public static class CariTelefonu
{
    /// <summary>
    /// Türk numaralarının alan koduyla birlikte hane sayısı. Alan kodu ile numara yalnız
    /// birleşim bu uzunluğa ulaşıyorsa birleştirilir.
    /// </summary>
    public const int UlusalHane = 10;

    /// <summary>
    /// Sabit numara varsa, uygunsa alan koduyla birleştirerek döner; sabit numara yoksa
    /// cep telefonunu döner.
    /// </summary>
    public static string? TamNumara(string? no1, string? bolgeKodu, string? ulkeKodu, string? cepTel)
    {
        var temel = Kirp(no1);
        // Without a fixed number the mobile number is used, trimmed; both empty gives null.
        if (temel is null)
            return Kirp(cepTel);

        // When the area code cannot be joined, the trimmed fixed number is returned as typed.
        return AlanKoduyla(temel, bolgeKodu, ulkeKodu) ?? temel;
    }

    private static string? AlanKoduyla(string numara, string? bolgeKodu, string? ulkeKodu)
    {
        // Türkiye dışındaki ülke kodlarında birleştirme yapılmaz; rakamsız ülke kodu engel değildir.
        var ulke = Rakamlar(ulkeKodu).TrimStart('0');
        // Country "0090" or "+90" reduces to "90"; any other non-empty country code stops the
        // join.
        if (ulke.Length > 0 && ulke != "90")
            return null;

        // Harf taşıyan numara birleştirilmez.
        if (numara.Any(char.IsLetter))
            return null;

        // Separators such as spaces, dashes and brackets are dropped, e.g. "444 12 34" becomes
        // "4441234".
        var dusDisi = Rakamlar(numara);
        // Zaten ulusal uzunlukta ya da daha uzun olan numaraya alan kodu eklenmez.
        if (dusDisi.Length >= UlusalHane)
            return null;

        var alan = Rakamlar(bolgeKodu).TrimStart('0');
        // Joining needs exactly 10 digits: area "0212" gives "212", plus a 7-digit number gives
        // 10, so "212"+"4441234".
        if (alan.Length == 0 || alan.Length + dusDisi.Length != UlusalHane)
            return null;

        return alan + dusDisi;
    }

    // Kırpıldıktan sonra boş kalan metin null olur.
    private static string? Kirp(string? metin)
    {
        var kirpilan = metin?.Trim();
        return kirpilan is { Length: > 0 } ? kirpilan : null;
    }

    private static string Rakamlar(string? metin) => metin is null
        ? string.Empty
        : new string(metin.Where(c => c is >= '0' and <= '9').ToArray());
}
