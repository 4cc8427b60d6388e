/*
 * Parses and checks date ranges from optional "yyyy-MM-dd" text and fills in defaults relative to
 * a supplied today. Coz calls Tarih for each end, then rejects reversed or overlong ranges with
 * PatronIstekHatasi. Aylar and the key helpers turn dates into invariant month and day strings for
 * grouping.
 */
namespace IsYeriApi.Common;

public static class PatronTarihAraligi
{
    public const int VarsayilanAzamiGun = 1098;
    public const int VarsayilanGeriAy = 2;

    /// <summary>
    /// Blank input means "not given" and returns null; any non-blank text that is not exactly
    /// year-month-day fails, and the message names the parameter through ad.
    /// </summary>
    public static DateTime? Tarih(string? deger, string ad)
    {
        if (string.IsNullOrWhiteSpace(deger)) return null;
        if (DateTime.TryParseExact(deger.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t))
            return t.Date;
        throw new Application.Interfaces.PatronIstekHatasi(
            $"'{ad}' yyyy-AA-GG biçiminde olmalı.");
    }

    /// <summary>
    /// Worked default: bitis 2024-05-15 with no baslangic and geriGun 0 gives the first of May
    /// moved back two months, 2024-03-01. The end is resolved first because the default start
    /// depends on it.
    /// </summary>
    public static Aralik Coz(string? baslangic, string? bitis, DateTime bugun,
        int azamiGun = VarsayilanAzamiGun, int ileriBak = 0, int geriGun = 0)
    {
        // Varsayılan bitiş bugün (ileriBak>0 ise o kadar gün ileri).
        var bitisT = Tarih(bitis, "bitis") ?? bugun.Date.AddDays(Math.Max(0, ileriBak));
        // Varsayılan başlangıç: geriGun>0 ise tam o kadar gün geri,
        // yoksa bitişin ayından iki ay önceki ayın ilk günü.
        var basT = Tarih(baslangic, "baslangic")
                   ?? (geriGun > 0 ? bitisT.AddDays(-geriGun)
                       : new DateTime(bitisT.Year, bitisT.Month, 1).AddMonths(-VarsayilanGeriAy));
        // The pattern always matches; it only binds the start to b for the checks below. Equal
        // start and end is allowed.
        if (basT is var b && b > bitisT.Date)
            throw new Application.Interfaces.PatronIstekHatasi(
                "Başlangıç tarihi bitişten sonra olamaz.");

        // A zero or negative azamiGun falls back to the default limit. The test compares the day
        // difference, so an inclusive range may hold azami+1 days.
        int azami = azamiGun > 0 ? azamiGun : VarsayilanAzamiGun;
        if ((bitisT - b).TotalDays > azami)
            throw new Application.Interfaces.PatronIstekHatasi(
                azami == VarsayilanAzamiGun
                    ? "En fazla üç yıllık aralık istenebilir."
                    : $"En fazla {azami} günlük aralık istenebilir.");
        return new Aralik(b, bitisT.Date);
    }

    /// <summary>
    /// Walks from the first of the start month to the first of the end month, so day-of-month never
    /// skips a month; 2024-01-31 to 2024-03-01 yields 2024-01, 2024-02, 2024-03.
    /// </summary>
    public static IReadOnlyList<string> Aylar(Aralik aralik)
    {
        var liste = new List<string>();
        var c = new DateTime(aralik.Baslangic.Year, aralik.Baslangic.Month, 1);
        var son = new DateTime(aralik.Bitis.Year, aralik.Bitis.Month, 1);
        while (c <= son)
        {
            liste.Add(c.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
            c = c.AddMonths(1);
        }
        return liste;
    }

    public static string AyAnahtari(DateTime t) => t.ToString("yyyy-MM",
        System.Globalization.CultureInfo.InvariantCulture);
    public static string GunAnahtari(DateTime t) => t.ToString("yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture);

    public sealed record Aralik(DateTime Baslangic, DateTime Bitis)
    {
        public string BaslangicMetni => Baslangic.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        public string BitisMetni => Bitis.ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Counts both ends, so a single-day range gives 1.
        /// </summary>
        public int GunSayisi => (int)(Bitis.Date - Baslangic.Date).TotalDays + 1;
    }
}
