/*
 * Holds the PatronNakitAkis panel options plus currency and chart group lists. Consumers read
 * checked values through Kirilim and KartOdemeFarki, which normalise the breakdown key and clamp
 * the card offset, rather than the raw properties.
 */
namespace IsYeriApi.Application.Options;

public static class PatronNakitAkisKirilimi
{
    public const string Gun = "gun";
    public const string Ay = "ay";

    public static readonly IReadOnlySet<string> Izinli = new HashSet<string>(StringComparer.Ordinal) { Gun, Ay };

    /// <summary>
    /// Trims and lower-cases the request, so " AY " gives "ay". Anything else, null included, falls
    /// back to varsayilan. varsayilan itself is not normalised, so passing "Ay" there fails the
    /// ordinal check and Gun is returned.
    /// </summary>
    public static string Coz(string? istenen, string varsayilan = Gun)
    {
        string anahtar = (istenen ?? "").Trim().ToLowerInvariant();
        if (Izinli.Contains(anahtar)) return anahtar;
        return Izinli.Contains(varsayilan) ? varsayilan : Gun;
    }
}

public sealed class PatronNakitAkisOptions
{
    public int IleriGun { get; set; } = 90;
    public int GeriGun { get; set; } = 90;
    public string VarsayilanKirilim { get; set; } = PatronNakitAkisKirilimi.Gun;
    public int KartOdemeGunuFarki { get; set; } = 10;
    public string? KartKapsami { get; set; }
    public bool KartBuAy => string.Equals((KartKapsami ?? "").Trim(), "bu_ay", StringComparison.OrdinalIgnoreCase);
    public string? KartBasligi { get; set; }
    public string[]? AcilisPanelleri { get; set; }
    public bool DovizliTlCevir { get; set; }

    public const int VarsayilanKartOdemeGunuFarki = 10;

    /// <summary>
    /// Negative values fall back to 10 and others are capped at 45: 60 gives 45, 0 stays 0, and -3
    /// gives 10.
    /// </summary>
    public int KartOdemeFarki() => KartOdemeGunuFarki >= 0
        ? Math.Min(KartOdemeGunuFarki, 45)
        : VarsayilanKartOdemeGunuFarki;

    public string Kirilim() => PatronNakitAkisKirilimi.Coz(VarsayilanKirilim);
}

public sealed class PatronDovizOptions
{
    public int[]? GbpCinsleri { get; set; }
}

public sealed class PatronGrafikOptions
{
    public string[]? BorcGruplari { get; set; }
    public string[]? HakedisGruplari { get; set; }
    public string[]? BorcCariOnekleri { get; set; }
    public string[]? AlacakGruplari { get; set; }
    public string[]? AlacakCariOnekleri { get; set; }
}
