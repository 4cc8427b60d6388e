using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>
/// Ortak şemanın (SemaKatalogu.Ortak + türetilen liste) firma kurulumundan AYRILMASI
/// içindir.
/// </summary>
public static class SemaKapsami
{
    /// <summary>
    /// A table missing from the catalog counts as a company table, and the name match ignores case.
    /// </summary>
    public static TabloKapsami TabloKapsamiBul(string tablo)
        => SemaKatalogu.Tablolar.FirstOrDefault(t => t.Tablo.Equals(tablo, StringComparison.OrdinalIgnoreCase))?.Kapsam
        ?? TabloKapsami.Firma;

    /// <summary>
    /// Relationship scripts run in both schemas; views and any unknown folder run only in the
    /// company schema.
    /// </summary>
    public static bool Kosar(SemaBetigi betik, TabloKapsami kapsam) => betik.Klasor switch
    {
        "Tablolar" => TabloKapsamiBul(Path.GetFileNameWithoutExtension(betik.Dosya)) == kapsam,
        "Gorunumler" => kapsam == TabloKapsami.Firma,
        "Iliskiler" => true,
        "Tohum" => TohumKapsami(betik.Icerik) == kapsam,
        _ => kapsam == TabloKapsami.Firma,
    };

    /// <summary>
    /// A seed script goes to the shared schema only if every dbo table it touches is shared; one
    /// company table, or no table found at all, keeps it in the company schema.
    /// </summary>
    public static TabloKapsami TohumKapsami(string icerik)
    {
        string[] tablolar = [.. TabloGecisi.Matches(icerik).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase)];
        if (tablolar.Length == 0)
            return TabloKapsami.Firma;

        return tablolar.All(t => TabloKapsamiBul(t) == TabloKapsami.Ortak)
            ? TabloKapsami.Ortak
            : TabloKapsami.Firma;
    }

    public static IReadOnlyList<SemaBetigi> Suz(IReadOnlyList<SemaBetigi> betikler, TabloKapsami kapsam)
        => [.. betikler.Where(b => Kosar(b, kapsam))];
    
    
   
    /// <summary>Bu şemadaki bir nesne bir modüle aitse, o modülün işletmede açık olmasına
    /// duyar; modüle ait değilse de her zaman kurulur.</summary>
    public static bool ModulIcinKosar(SemaBetigi betik, IReadOnlySet<string> acikModuller)
    {
        if (betik.Klasor != "Gorunumler")
            return true;

        string nesne = Path.GetFileNameWithoutExtension(betik.Dosya);
        
        // The first catalog entry whose view name matches decides; a view absent from the catalog
        // is always installed.
        foreach ((string gorunum, string modul) in SemaKatalogu.Gorunumler)
            if (gorunum.Equals(nesne, StringComparison.OrdinalIgnoreCase))
                return SemaKatalogu.ModulAcikMi(modul, acikModuller);

        return true;
    }

    public static IReadOnlyList<SemaBetigi> ModulSuz(IReadOnlyList<SemaBetigi> betikler, IReadOnlySet<string> acikModuller)
        => [.. betikler.Where(b => ModulIcinKosar(b, acikModuller))];
    
    /// <summary>
    /// Only a failed view is a candidate for a warning; failures in any other folder stay errors.
    /// </summary>
    public static bool DusmesiUyaridir(SemaBetigi betik) => betik.Klasor == "Gorunumler";

    /// <summary>Bkz. <see cref="IptalVeZamanAsimiHataNolari"/>.</summary>
    public static bool GorunumHatasiUyariyaDoner(SemaBetigi betik, int hataNo, bool iptalIstendi)
        => DusmesiUyaridir(betik)
           && !iptalIstendi
           && !IptalVeZamanAsimiHataNolari.Contains(hataNo);

    /// <summary>
    /// The single capture group holds the bare table name after dbo., with or without brackets;
    /// TohumKapsami reads only that group.
    /// </summary>
    private static readonly Regex TabloGecisi = new(@"dbo\.\[?([A-Za-z_][A-Za-z0-9_]*)\]?", RegexOptions.Compiled);

    /// <summary>İptalin ya da komutun zaman aşımının karşılığı. Bir görünüm için bunlar
    /// ASLA “görünüm düşmesi” değildir.</summary>
    public static readonly int[] IptalVeZamanAsimiHataNolari = [-2, 1222, 3980];
}

/// <param name="Modul">Katalog anahtarı.</param>
/// <param name="Tablo">Dbo'sız tablo adı.</param>
/// <param name="Yetkiler">CSV: Listeleme,Ekleme,Duzeltme,Silme,Iptal,Yazici,Export,Detay,Detay2…</param>
/// <param name="Kapsam">Firma şeması mı, ortak şema mı.</param>
public sealed record AppTablosu(string Tablo, string Modul, string Yetkiler,
                                TabloKapsami Kapsam = TabloKapsami.Firma);
/// <param name="Modul">Katalog anahtarı.</param>
/// <param name="Kolonlar">Eksikse tüm kolonlar. Varsa <see cref="Yetki"/> bunlara uygulanır.</param>
public sealed record MikroYetkisi(string Modul, string Tablo, string Yetki, string[]? Kolonlar = null);
