/*
 * Shared rules for a cash and personnel ledger: allowed value lists, length and paging limits, and
 * helpers. The helpers round amounts, trim text, map input to canonical list entries, build LIKE
 * patterns, page results and pick ordering keys between ledger lines.
 */
namespace IsYeriApi.Common;

public static class KasaKurallari
{
    public static readonly IReadOnlyList<string> PersonelHareketTurleri =
        new[] { "MAAS", "PRIM", "AVANS", "ODEME", "BANKA_ODEME", "KESINTI", "BES", "ICRA", "DEVIR", "DIGER" };

    /// <summary>
    /// TutarsizOlayMi accepts only these two types.
    /// </summary>
    public static readonly IReadOnlyList<string> TutarsizIzinliTurler = new[] { "DEVIR", "DIGER" };

    public static readonly IReadOnlyList<string> PersonelTipleri = new[] { "PERSONEL", "ORTAK" };

    public static readonly IReadOnlyList<string> AdDurumlari = new[] { "NET", "CELISKILI", "EKSIK" };

    public static readonly IReadOnlyList<string> KategoriKaynaklari = new[] { "EXCEL", "TAHMIN", "BELIRSIZ", "APP" };

    public const decimal TutarTavani = 100_000_000m;
    public static readonly DateOnly EnErkenTarih = new(2000, 1, 1);
    public const string KaynakApp = "APP";
    public const string KaynakGoc = "EXCEL_GOC";
    public const string KategoriKaynakApp = "APP";
    public const string TipPersonel = "PERSONEL";
    public const string AdDurumuNet = "NET";
    public const string LogTabloHareket = "HAREKET";
    public const string LogTabloPersonelHareket = "PERSONEL_HAREKET";
    public const string LogTabloSayim = "SAYIM";
    public const string LogTabloPersonel = "PERSONEL";
    public const string LogEkle = "EKLE", LogDuzelt = "DUZELT", LogSil = "SIL", LogGeriAl = "GERIAL";
    public const int AciklamaUzunluk = 400;
    public const int NotUzunluk = 200;
    public const int AdUzunluk = 60;
    public const int NotlarUzunluk = 400;
    public const int AramaUzunluk = 100;
    public const int VarsayilanLimit = 50;
    public const int MaxLimit = 200;
    public const long MaxOffset = 10_000_000L;
    public const long DefterSiraAdimi = 1000L;

    public static decimal TutarYuvarla(decimal tutar) => Math.Round(tutar, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Closing equals opening plus inflow minus outflow, e.g. 100 + 50 - 30 = 120.
    /// </summary>
    public static decimal KapanisTuret(decimal acilis, decimal giren, decimal cikan) => acilis + giren - cikan;

    public static bool TutarsizOlayMi(string? tur) => Kanonik(TutarsizIzinliTurler, tur) != null;

    public static readonly IReadOnlyList<string> Kaynaklar = new[] { "EXCEL_GOC", "APP" };

    /// <summary>
    /// Trims first, then cuts to uzunluk characters, and returns null for blank input. For example,
    /// "  abc  " with length 2 gives "ab".
    /// </summary>
    public static string? Kirp(string? metin, int uzunluk)
        => string.IsNullOrWhiteSpace(metin) ? null : (metin.Trim().Length <= uzunluk ? metin.Trim() : metin.Trim()[..uzunluk]);

    /// <summary>
    /// Gives today's date in Turkey time. If the zone id is missing or invalid on the host, it
    /// falls back to a fixed UTC+3 offset.
    /// </summary>
    public static DateOnly BugunTr()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz));
        }
        catch (TimeZoneNotFoundException) { return DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3)); }
        catch (InvalidTimeZoneException) { return DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3)); }
    }

    /// <summary>
    /// Returns the list's own spelling rather than the input, so stored values stay canonical.
    /// Matching trims the input and uses DbCollation.Comparer.
    /// </summary>
    public static string? Kanonik(IReadOnlyList<string> liste, string? deger)
        => string.IsNullOrWhiteSpace(deger) ? null : liste.FirstOrDefault(x =>
            DbCollation.Comparer.Equals(x, deger.Trim()));

    /// <summary>
    /// "[" is escaped before % and _, so the brackets added for them are not escaped again. For
    /// example, "a_b" becomes "%a[_]b%".
    /// </summary>
    public static string? LikeKalibi(string? metin) => Kirp(metin, AramaUzunluk) is { } k
        ? "%" + k.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"
        : null;

    /// <summary>
    /// Page and limit below 1 are treated as 1, and long arithmetic avoids int overflow. For
    /// example, page 3 with limit 50 gives 100. Offsets over MaxOffset throw ArgumentException.
    /// </summary>
    public static long Atla(int sayfa, int limit)
    {
        long ofs = ((long)Math.Max(1, (long)sayfa) - 1) * Math.Max(1, (long)limit);
        if (ofs > MaxOffset) throw new ArgumentException("Sayfa numarası çok büyük.");
        return ofs;
    }

    /// <summary>
    /// Uses ceiling division, e.g. 101 records at limit 50 gives 3 pages. Zero or fewer records
    /// still gives 1 page.
    /// </summary>
    public static int ToplamSayfa(int toplamKayit, int limit)
        => toplamKayit <= 0 ? 1 : (toplamKayit + Math.Max(1, limit) - 1) / Math.Max(1, limit);

    /// <summary>
    /// Picks an ordering key after onceki. With no next line it steps 1000 ahead. When the
    /// neighbours are adjacent there is no room, so it returns null. Otherwise it takes the
    /// midpoint, e.g. 1000 and 2000 give 1500.
    /// </summary>
    public static long? SonrakiDefterSira(long onceki, long? sonraki)
    {
        if (sonraki is null) return onceki + DefterSiraAdimi;
        if (sonraki.Value - onceki <= 1) return null;
        return onceki + (sonraki.Value - onceki) / 2;
    }
}
