namespace IsYeriApi.Common;

/// <summary>
/// Makbuz/faturada kullanılacak temsilci kodunu çözen tek kaynak.
/// Kod <see cref="Uzunluk"/> haneye sığsın diye kırpılır.
/// </summary>
public static class MakbuzSaticiKodu
{
    /// <summary>Kodun azami uzunluğu; fazlası kırpılır.</summary>
    public const int Uzunluk = 25;

    /// <summary>
    /// Carinin temsilci kodu doluysa o döner. Yoksa portal müşterisi veya kesen yokken
    /// boş; aksi halde kesenin tek TemsilciKodu, o da yoksa tek KendiKodu, hiçbiri
    /// tek değilse boş döner.
    /// </summary>
    public static string Coz(string? cariTemsilciKodu, MakbuzKeseni? kesen)
    {
        // The account's own code wins, but only if it is non-empty after trimming; it is still cut
        // to 25 characters.
        var kendi = Kirp(cariTemsilciKodu?.Trim() ?? string.Empty);
        if (kendi.Length > 0) return kendi;
        // A portal customer never inherits a code from the person issuing the receipt.
        if (kesen is null || kesen.PortalMusterisi) return string.Empty;

        // Only a single unique code is usable. A list like "A,B" is ambiguous, so it falls through
        // to KendiKodu.
        var ustten = TekilKodlar(kesen.TemsilciKodu);
        if (ustten is { Count: 1 } && ustten[0] is { } bu) return Kirp(bu);

        var kendiKodu = TekilKodlar(kesen.KendiKodu);
        if (kendiKodu is { Count: 1 } && kendiKodu[0] is { } tek) return Kirp(tek);
        return string.Empty;
    }

    /// <summary>CSV listesi → tekrarsız eleman listesi (TR-CI/AI).</summary>
    internal static List<string> TekilKodlar(string? csv)
    {
        var listesi = new List<string>();
        foreach (var ham in (csv ?? string.Empty).Split(','))
        {
            var hane = ham.Trim();
            // Duplicates are found with Turkish case- and accent-insensitive matching, so "Ş1" and
            // "s1" count as one code. Empty items such as those in "A,,B" are skipped.
            if (hane.Length == 0 || listesi.Contains(hane, DbCollation.TurkishCiAi)) continue;
            listesi.Add(hane);
        }
        return listesi;
    }

    private static string Kirp(string kod)
        => kod.Length > Uzunluk ? kod[..Uzunluk] : kod;
}
