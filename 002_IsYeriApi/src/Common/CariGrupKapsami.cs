/*
 * Reads customer group codes for reports and for due-date averaging from the "Cari" section, and
 * turns a list into a parameterised SQL IN filter. Oku derives the averaging list from the report
 * list when its own key is missing. A null list means no filter, while an empty list matches
 * nothing.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Raporların ve vade ortalamasının kapsadığı cari grup kodları.
/// </summary>
public sealed record CariGrupKapsami(
    IReadOnlyList<string>? RaporGruplari,
    IReadOnlyList<string>? VadeOrtalamaGruplari)
{
    public const string RaporGrupKodlariAnahtari = "Cari:RaporGrupKodlari";
    public const string VadeOrtalamaGrupKodlariAnahtari = "Cari:VadeOrtalamaGrupKodlari";

    private const string RaporAnahtar = "RaporGrupKodlari";
    private const string VadeAnahtar = "VadeOrtalamaGrupKodlari";

    public static readonly IReadOnlyList<string> TeknoRaporGruplari = ["PEŞİN", "VADELİ", "ŞÜPHELİ"];

    /// <summary>Varsayılan ayarda vade ortalamasına alınmayan grup.</summary>
    public const string TeknoVadeDisiGrup = "ŞÜPHELİ";

    /// <summary>
    /// With tr-TR, "şüpheli" equals "ŞÜPHELİ", since 'i' and 'İ' fold the Turkish way.
    /// </summary>
    public static StringComparer Karsilastirici { get; } =
        StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);

    private const int KolonUzunlugu = 25;
    internal const string ParametreOneki = "@cg";

    private static readonly Microsoft.Extensions.Configuration.IConfiguration BosYapilandirma =
        new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();

    public static CariGrupKapsami Oku(Microsoft.Extensions.Configuration.IConfiguration? kok)
    {
        var b = AyarBolumu.Ac(kok ?? BosYapilandirma, "Cari");
        // TeknoRaporGruplari is passed to MetinListesi as the fallback list.
        var rapor = Liste(b, RaporAnahtar, TeknoRaporGruplari);

        IReadOnlyList<string>? vade;
        // An explicit averaging key is used without fallback. Otherwise, with defaults, ŞÜPHELİ is
        // removed: ["PEŞİN","VADELİ","ŞÜPHELİ"] becomes ["PEŞİN","VADELİ"].
        if (b.VarMi(VadeAnahtar)) vade = Liste(b, VadeAnahtar, []);
        else if (rapor is null) vade = null;
        else if (b.VarsayilanGecerli) vade = rapor.Where(g => !Karsilastirici.Equals(g, TeknoVadeDisiGrup)).ToArray();
        else vade = rapor;

        return new CariGrupKapsami(rapor, vade);
    }

    private static IReadOnlyList<string>? Liste(AyarBolumu b, string anahtar, IReadOnlyList<string> tekno)
    {
        var liste = new List<string>();
        var gorulen = new HashSet<string>(Karsilastirici);
        foreach (var grup in b.MetinListesi(anahtar, tekno))
            if (gorulen.Add(grup)) liste.Add(grup);
        // A list left empty after de-duplication becomes null, which SqlSuzgeci reads as no
        // filter.
        return liste.Count == 0 ? null : liste;
    }

    /// <param name="kolon">
    /// Süzgecin uygulandığı SQL kolonu; sorguya olduğu gibi eklenir.
    /// </param>
    internal static string SqlSuzgeci(SqlCommand cmd, IReadOnlyList<string>? gruplar, string kolon)
    {
        if (gruplar is null) return "1 = 1";
        if (gruplar.Count == 0) return "1 = 0";

        var ayrilar = new string[gruplar.Count];
        for (var i = 0; i < gruplar.Count; i++)
        {
            var ad = ParametreOneki + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A name that already holds the same value is reused, so the filter can be added twice
            // to one command; a different value throws.
            if (cmd.Parameters.Contains(ad))
            {
                if (!string.Equals(cmd.Parameters[ad].Value as string, gruplar[i],
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"{ad} bu komutta başka bir grup koduyla tanımlı.");
            }
            else
            {
                // Size is at least 25, or more for longer codes.
                cmd.Parameters.Add(ad, SqlDbType.NVarChar,
                    Math.Max(KolonUzunlugu, gruplar[i].Length)).Value = gruplar[i];
            }
            ayrilar[i] = ad;
        }
        // Example: kolon "c.grup" with two groups gives "c.grup IN (@cg0, @cg1)".
        return kolon + " IN (" + string.Join(", ", ayrilar) + ")";
    }
}
