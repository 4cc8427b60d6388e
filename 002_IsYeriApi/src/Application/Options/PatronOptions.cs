/*
 * Settings for the Patron panels, bound from the "Patron" section into nested option objects. It
 * also has small static resolvers that turn free text into fixed lowercase codes. The resolvers
 * trim and lowercase their input and fall back to a default on unknown text instead of failing,
 * and PatronKaynagi can report that fallback into a caller's warning list. Many array settings are
 * nullable, with defaults kept in static Varsayilan fields; PatronProjeOptions applies its own
 * defaults when its prefix arrays are null or empty.
 */
namespace IsYeriApi.Application.Options;
public sealed class PatronOptions
{
    public const string SectionName = "Patron";
    /// <summary>
    /// Each nested object is created up front, so an absent sub-section still yields an object
    /// carrying its defaults.
    /// </summary>
    public PatronTicariOptions Ticari { get; set; } = new();
    public PatronCekSenetOptions CekSenet { get; set; } = new();
    public PatronCariOptions Cari { get; set; } = new();
    public PatronKrediOptions Kredi { get; set; } = new();
    public PatronMasrafOptions Masraf { get; set; } = new();
    public PatronProjeOptions Proje { get; set; } = new();
    public PatronStokPaneliOptions Stok { get; set; } = new();
    public PatronNakitAkisOptions NakitAkis { get; set; } = new();
    public PatronKonsolideOptions Konsolide { get; set; } = new();
    public PatronDovizOptions Doviz { get; set; } = new();
    public PatronGrafikOptions Grafik { get; set; } = new();
    public int OnbellekSaniye { get; set; } = 300;
    public int AkisAySayisi { get; set; } = 12;
    /// <summary>
    /// This value is not validated here; PatronKaynagi.Coz maps such text to ticari or muhasebe.
    /// </summary>
    public string? Kaynak { get; set; }
    public PatronHesapPaneliOptions[]? HesapPanelleri { get; set; }
    public string[]? PanoSirasi { get; set; }
    public string? AcilisKapsami { get; set; }
    /// <summary>
    /// Each of the four entries lists its prefixes in Onekler and a direction in Yon; kredi is the
    /// only one with two prefixes.
    /// </summary>
    public static readonly IReadOnlyList<PatronHesapPaneliOptions> VarsayilanHesapPanelleri =
    [
        new PatronHesapPaneliOptions { Anahtar = "kasa", Baslik = "Kasa", Onekler = ["100"], Yon = PatronBakiyeYonu.Varlik },
        new PatronHesapPaneliOptions { Anahtar = "banka", Baslik = "Banka", Onekler = ["102"], Yon = PatronBakiyeYonu.Varlik },
        new PatronHesapPaneliOptions { Anahtar = "kredi", Baslik = "Banka Kredileri", Onekler = ["300", "400"], Yon = PatronBakiyeYonu.Borc },
        new PatronHesapPaneliOptions { Anahtar = "kredi_karti", Baslik = "Kredi Kartları", Onekler = ["309"], Yon = PatronBakiyeYonu.Borc },
    ];
}

public static class PatronAcilisKapsami
{
    public const string Hepsi = "hepsi";
    public const string Calisma = "calisma";
    /// <summary>
    /// With one or no working company the result is always calisma. Otherwise an explicit calisma
    /// is kept and anything else, blank included, gives hepsi. For example, Coz("Hepsi", 1) gives
    /// calisma and Coz("xyz", 3) gives hepsi.
    /// </summary>
    public static string Coz(string? yazilan, int calismaFirmasiSayisi)
    {
        var deger = (yazilan ?? "").Trim().ToLowerInvariant();
        if (deger == Hepsi) return calismaFirmasiSayisi <= 1 ? Calisma : Hepsi;
        if (deger == Calisma) return Calisma;
        return calismaFirmasiSayisi <= 1 ? Calisma : Hepsi;
    }
}

public static class PatronKaynagi
{
    public const string Ticari = "ticari";
    public const string Muhasebe = "muhasebe";
    /// <summary>
    /// Blank text or ticari gives ticari, and muhasebe gives muhasebe. Any other text also gives
    /// ticari and, if a list is passed, adds a warning that quotes the raw input. For example, "
    /// Muhasebe " resolves to muhasebe with no warning.
    /// </summary>
    public static string Coz(string? yazilan, List<string>? uyarilar = null)
    {
        var deger = (yazilan ?? "").Trim().ToLowerInvariant();
        if (deger.Length == 0 || deger == Ticari) return Ticari;
        if (deger == Muhasebe) return Muhasebe;
        uyarilar?.Add("Patron:Kaynak '" + yazilan + "' tanınmadı; 'ticari' kullanılıyor (geçerli: ticari, muhasebe).");
        return Ticari;
    }
}

public sealed class PatronTicariOptions
{
    public int[]? MevduatGruplari { get; set; }
    public string[]? KasaHaric { get; set; }
    public string[]? BankaHaric { get; set; }
    public string[]? KrediBankaKartlari { get; set; }
    public string[]? KrediCariOnekleri { get; set; }
    public string[]? KrediKartiHaric { get; set; }
    public Dictionary<string, string>? BankaAdEslemeleri { get; set; }
    public int[]? ProjeHaricCinsleri { get; set; }

    /// <summary>
    /// The defaults live in static fields, and the nullable arrays above stay null when they are
    /// unset.
    /// </summary>
    public static readonly int[] VarsayilanMevduatGruplari = [1];
    public static readonly int[] VarsayilanProjeHaricCinsleri = [14];
}

public sealed class PatronKonsolideOptions
{
    public string[]? SirketlerArasiCariOnekleri { get; set; }
    public string[]? SirketlerArasiCariHaric { get; set; }
}

public sealed class PatronHesapPaneliOptions
{
    public string Anahtar { get; set; } = "";
    public string Baslik { get; set; } = "";
    /// <summary>
    /// Defaults to empty arrays, so a panel bound without Onekler or Haric still has lists to
    /// iterate.
    /// </summary>
    public string[] Onekler { get; set; } = Array.Empty<string>();
    public string[] Haric { get; set; } = Array.Empty<string>();
    public PatronBakiyeYonu Yon { get; set; }
}

public sealed class PatronCekSenetOptions
{
    public int GecikmisPencereGun { get; set; } = 90;
    public int TakvimAySayisi { get; set; } = 6;
}

public sealed class PatronCariOptions
{
    /// <summary>
    /// The default prefixes are kept apart from OrtakCariOnekleri, which stays null when it is
    /// unset.
    /// </summary>
    public static readonly string[] VarsayilanOrtakCariOnekleri = ["131", "231", "331", "431"];
    public string[]? OrtakCariOnekleri { get; set; }
    public int EnBuyukSayisi { get; set; } = 10;
    public int MatrisSatirSiniri { get; set; } = 500;
}

public sealed class PatronKrediOptions
{
    public int TakvimAySayisi { get; set; } = 12;
    public int GecikmisPencereGun { get; set; } = 90;
}

public static class PatronMasrafKirilimi
{
    public const string Grup = "grup";
    public const string Kart = "kart";
    public const string Proje = "proje";
    public const string Muhasebe = "muhasebe";
    public const string Merkez = "merkez";

    /// <summary>
    /// Ordinal comparison is enough because Coz lowercases its input before looking it up.
    /// </summary>
    public static readonly IReadOnlySet<string> Izinli = new HashSet<string>(StringComparer.Ordinal)
    {
        Grup, Kart, Proje, Muhasebe, Merkez
    };

    /// <summary>
    /// Unknown or blank text returns the given default, and an invalid default falls back to grup,
    /// so the result is always one of the five allowed codes. For example, Coz(" Proje ") gives
    /// proje and Coz("x", "y") gives grup.
    /// </summary>
    public static string Coz(string? istenen, string varsayilan = Grup)
    {
        var deger = (istenen ?? "").Trim().ToLowerInvariant();
        if (Izinli.Contains(deger)) return deger;
        return Izinli.Contains(varsayilan) ? varsayilan : Grup;
    }
}

public sealed class PatronMasrafOptions
{
    public string VarsayilanKirilim { get; set; } = PatronMasrafKirilimi.Grup;
    public string? KartKapsami { get; set; }
    /// <summary>
    /// True only for bu_ay, compared without case after trimming; null or any other text gives
    /// false.
    /// </summary>
    public bool KartBuAy => string.Equals(KartKapsami?.Trim(), "bu_ay", StringComparison.OrdinalIgnoreCase);
    public int PanoAySayisi { get; set; } = 12;
    public int SatirSiniri { get; set; } = 200;

    /// <summary>
    /// A mistyped VarsayilanKirilim therefore behaves as grup.
    /// </summary>
    public string Kirilim() => PatronMasrafKirilimi.Coz(VarsayilanKirilim, PatronMasrafKirilimi.Grup);
}

public sealed class PatronProjeOptions
{
    public static readonly string[] VarsayilanGelirOnekleri = ["60", "64", "67"];
    public static readonly string[] VarsayilanGiderOnekleri =
        ["62", "63", "65", "66", "68", "70", "71", "72", "73", "74", "75", "76", "77", "78"];

    public int PanoAySayisi { get; set; } = 12;
    public int SatirSiniri { get; set; } = 200;
    public string[]? GelirOnekleri { get; set; }
    public string[]? GiderOnekleri { get; set; }
    public Dictionary<string, string[]>? GrupSiniflari { get; set; }
    public string? KartKapsami { get; set; }
    /// <summary>
    /// True only for maliyet_finans, compared without case after trimming.
    /// </summary>
    public bool KartMaliyetFinans =>
        string.Equals(KartKapsami?.Trim(), "maliyet_finans", StringComparison.OrdinalIgnoreCase);
    public string? NetFormulu { get; set; }
    /// <summary>
    /// True only when NetFormulu is satis_maliyet_finans, and false for any other or missing value.
    /// </summary>
    public bool NetFinansDuser =>
        string.Equals(NetFormulu?.Trim(), "satis_maliyet_finans", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Hands GrupSiniflari to PatronProjeSiniflari.Coz and passes the optional warning list along.
    /// </summary>
    public IsYeriApi.Common.PatronProjeSiniflari Siniflar(List<string>? uyarilar = null) =>
        IsYeriApi.Common.PatronProjeSiniflari.Coz(GrupSiniflari, uyarilar);
    /// <summary>
    /// A null or empty configured array falls back to the defaults, and a non-empty one replaces
    /// them entirely rather than extending them.
    /// </summary>
    public IReadOnlyList<string> Gelir() =>
        GelirOnekleri is { Length: > 0 } g ? g : VarsayilanGelirOnekleri;
    public IReadOnlyList<string> Gider() =>
        GiderOnekleri is { Length: > 0 } g ? g : VarsayilanGiderOnekleri;
}
