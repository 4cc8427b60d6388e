using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Patron/Yönetici olan "Proje Muhasebesi"nin rol çözücüsü — seçilen proje GRUBUNDAN (üst proje
/// altındaki alt gruplardan biri: Maliyet / Finans / Satış / ...) hangi rol anlamının çıktığı:
/// (1) sınıf — ayardaki grup kodları — (2) ad ağzı (<see cref="SozcuktenRol"/>).
/// </summary>
public static class PatronProjeRolu
{
    public const string Maliyet = "maliyet";
    public const string Finans = "finans";
    public const string Satis = "satis";

    public readonly record struct Sonuc(string? Rol, bool AdindanCikarildi);

    /// <summary>
    /// Önce sınıf: ayardaki grup kodlarından biriyse rol oradan çıkar. Sonra grup kodundaki,
    /// en son addaki sözcüğe bakılır. Hiçbir ipucu tutmuyorsa rol null.
    /// </summary>
    public static Sonuc Coz(string? grupKod, string? ad, PatronProjeSiniflari siniflar)
    {
        var kod = (grupKod ?? "").Trim();
        // Configured codes win over keywords. Buckets are tried cost, finance, then sales, so a
        // code listed twice resolves to the earlier one.
        if (kod.Length > 0 && siniflar is not null)
        {
            if (siniflar.Maliyet.Contains(kod)) return new Sonuc(Maliyet, AdindanCikarildi: false);
            if (siniflar.Finans.Contains(kod)) return new Sonuc(Finans, AdindanCikarildi: false);
            if (siniflar.Satis.Contains(kod)) return new Sonuc(Satis, AdindanCikarildi: false);
        }
        // A keyword found in the code still counts as not taken from the name. Only a match on the
        // name sets AdindanCikarildi.
        var sinif = SozcuktenRol(kod);
        if (sinif is not null) return new Sonuc(sinif, AdindanCikarildi: false);
        var adli = SozcuktenRol(ad);
        return adli is null
            ? new Sonuc(null, AdindanCikarildi: false)
            : new Sonuc(adli, AdindanCikarildi: true);
    }

    /// <summary>
    /// Sıra sabit: "maliyet" geçiyorsa "finans"a bakılmaz.
    /// </summary>
    private static string? SozcuktenRol(string? metin)
    {
        var d = Fold(metin ?? "");
        // Substring match in fixed order: "MALIYET-FINANS" gives cost, and "PRJ-SATIS-2" gives
        // sales.
        if (d.Contains("MALIYET", StringComparison.Ordinal)) return Maliyet;
        if (d.Contains("FINANS", StringComparison.Ordinal)) return Finans;
        if (d.Contains("SATIS", StringComparison.Ordinal)) return Satis;
        return null;
    }

    /// <summary>
    /// Türkçe harfleri ASCII büyük harfe katlar: Ç/ç→C Ğ/ğ→G I/i/İ/ı→I Ö/ö→O Ş/ş→S Ü/ü→U;
    /// bunlardan başkası büyük harfe çevrilir (MALİYET→MALIYET, maliyet→MALIYET).
    /// </summary>
    internal static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Trimming here lets padded keys and codes still match.
        var kirp = s.Trim();
        for (var i = 0; i < kirp.Length; i++)
        {
            var c = kirp[i];
            // All four i forms collapse to I, so "MALİYET" and "maliyet" both fold to "MALIYET".
            sb.Append(c switch
            {
                'Ç' or 'ç' => 'C',
                'Ğ' or 'ğ' => 'G',
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ö' or 'ö' => 'O',
                'Ş' or 'ş' => 'S',
                'Ü' or 'ü' => 'U',
                _ => char.ToUpperInvariant(c),
            });
        }
        return sb.ToString();
    }
}
