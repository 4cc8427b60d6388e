namespace IsYeriApi.Common;

/// <summary>
/// Patron rapor rotalarının <c>firma</c> parametresini çözer: verilmemişse bağlamdaki firma,
/// <c>hepsi</c> ise konsolide liste, aksi halde koda göre tek firma. Konsolide listede aynı Mikro ve
/// uygulama veritabanı çiftini paylaşan firmalar bir kez alınır; böylece aynı hareket iki kez sayılmaz.
/// </summary>
public static class PatronFirmaSecimi
{
    public const string Hepsi = "hepsi";

    public sealed record Sonuc(IReadOnlyList<CalismaFirmasi> Firmalar, bool Konsolide, string Secim);

    public static Sonuc? Coz(
        IReadOnlyList<CalismaFirmasi> firmalar,
        string? parametre,
        string? baglamKodu,
        out string? hata)
    {
        hata = null;
        string? deger = parametre?.Trim();
        // A missing or blank parameter selects the company from the request context.
        if (string.IsNullOrEmpty(deger))
        {
            var tek = CalismaFirmalari.Sec(firmalar, baglamKodu);
            return new Sonuc([tek], false, tek.Kod);
        }

        // The keyword is matched case-insensitively, so "HEPSI" also selects the consolidated
        // list.
        if (deger.Equals(Hepsi, StringComparison.OrdinalIgnoreCase))
        {
            // Database names are compared case-insensitively, so pairs that differ only in case
            // count as one; the first company in list order is kept.
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unik = firmalar.Where(f => gorulen.Add(f.MikroVeritabani + "|" + f.UygulamaVeritabani)).ToList();
            return new Sonuc(unik, true, Hepsi);
        }

        // When several companies share a code, the first one in list order is chosen.
        var secilen = firmalar.FirstOrDefault(f => f.Kod.Equals(deger, StringComparison.OrdinalIgnoreCase));
        if (secilen is null)
        {
            // On an unknown code, the error text is set and the result is null; callers must check
            // both.
            hata = "'" + deger + "' bu kurulumda tanımlı bir firma değil.";
            return null;
        }
        return new Sonuc([secilen], false, secilen.Kod);
    }
}
