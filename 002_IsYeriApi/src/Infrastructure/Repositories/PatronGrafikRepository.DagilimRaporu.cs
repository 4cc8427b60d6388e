/*
 * Reads chart data for cari groups from SQL Server: a code-to-name map of classes, the list of
 * active groups, a monthly breakdown with an opening balance, and the newest movements with period
 * totals. Each public method opens its own connection, builds one SqlCommand, and reads its result
 * sets in the order the batch returns them. KapsamSuzgeci, Temizle, Parametreler and LikeOneki
 * turn a scope and code lists into SQL text. That text refers only to parameters added to the same
 * command, and it fills the {KAPSAM} and {KODLAR} placeholders of the templates. Text columns pass
 * through Kirp, so blank values come back as null.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Cari grup grafikleri ve masraf sınıfı adları için sorguları yürüten taraf.
/// </summary>
public partial class PatronGrafikRepository
{
    /// <remarks>Kolonlar sonekle çözümlenir: "_kod", "_ismi/_isim/_adi", "_iptal".
    /// Bulunamayan kolon → -1.</remarks>
    internal static (int Kod, int Ad, int Iptal) SinifKolonlari(IReadOnlyList<string> kolonlar)
    {
        // Each index starts at -1 and keeps the first column whose name ends with its suffix.
        // Matching is case-insensitive and looks at the suffix only. Example: columns ["x_kod",
        // "x_ismi", "y_kod", "x_iptal"] give (0, 1, 3), because y_kod is ignored once kod is set.
        int kod = -1, ad = -1, iptal = -1;
        for (int i = 0; i < kolonlar.Count; i++)
        {
            var k = kolonlar[i];
            if (kod < 0 && k.EndsWith("_kod", StringComparison.OrdinalIgnoreCase)) { kod = i; continue; }
            if (ad < 0 && (k.EndsWith("_ismi", StringComparison.OrdinalIgnoreCase)
                          || k.EndsWith("_isim", StringComparison.OrdinalIgnoreCase)
                          || k.EndsWith("_adi", StringComparison.OrdinalIgnoreCase))) { ad = i; continue; }
            if (iptal < 0 && k.EndsWith("_iptal", StringComparison.OrdinalIgnoreCase)) { iptal = i; }
        }
        return (kod, ad, iptal);
    }

    /// <summary>
    /// Builds a case-insensitive map from class code to name, skipping cancelled rows. The query
    /// selects every column, so the roles of the columns are found at run time with SinifKolonlari.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> MasrafSinifAdlariAsync(CancellationToken ct = default)
    {
        var liste = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(MasrafSinifSql, conn)
        {
            CommandTimeout = AgirOkumaSaniye,
        };
        // SQL Server error 208 (invalid object name) is caught below, so a database without the
        // table yields an empty map; any other SQL error propagates.
        try
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Column names come from the result schema before any row is read, so roles resolve
            // even for an empty table.
            var kolonlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
            var (kodI, adI, iptalI) = SinifKolonlari(kolonlar);
            // Without both a code column and a name column no pair can be built. A missing cancel
            // column only turns off the cancel filter.
            if (kodI < 0 || adI < 0)
            {
                return liste; // tablo var ama şekil tanınmadı → boş eşleme
            }
            while (await r.ReadAsync(ct))
            {
                // A non-null, non-zero cancel value skips the row; a null cancel value counts as
                // not cancelled.
                if (iptalI >= 0 && !r.IsDBNull(iptalI) && Convert.ToInt32(r.GetValue(iptalI), CultureInfo.InvariantCulture) != 0)
                {
                    continue;
                }
                // Values are converted with the invariant culture and trimmed. Rows whose code or
                // name is null or blank after trimming are left out.
                var kod = r.IsDBNull(kodI) ? null : Convert.ToString(r.GetValue(kodI), CultureInfo.InvariantCulture)?.Trim();
                var ad = r.IsDBNull(adI) ? null : Convert.ToString(r.GetValue(adI), CultureInfo.InvariantCulture)?.Trim();
                if (!string.IsNullOrEmpty(kod) && !string.IsNullOrEmpty(ad))
                {
                    // TryAdd keeps the first name seen for a code; later rows with the same code,
                    // compared ignoring case, are dropped.
                    liste.TryAdd(kod, ad);
                }
            }
        }
        catch (SqlException ex) when (ex.Number == 208)
        {
            // HIZMET_MASRAF_SINIFLARI yok → boş eşleme
        }
        return liste;
    }

    /// <summary>
    /// Lists groups as code/name options. A row with a blank code is skipped, while a blank name
    /// becomes null. There is no catch here, so any SQL error, including a missing table,
    /// propagates.
    /// </summary>
    public async Task<IReadOnlyList<PatronCariSecenekDto>> CariGruplariAsync(
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(CariGruplariSql, conn)
        {
            CommandTimeout = AgirOkumaSaniye,
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<PatronCariSecenekDto>();
        while (await r.ReadAsync(ct))
        {
            var kod = Kirp(r, "kod");
            if (kod is not null) liste.Add(new PatronCariSecenekDto { Kod = kod, Ad = Kirp(r, "ad") });
        }
        return liste;
    }

    // ───────── Cari-grup devir + ay kırılımı ─────────

    /// <summary>AYLAR sorgusu: sonuç kümesi 1 = devir + güncel kurlu cari sayısı,
    /// küme 2 = ay kırılımı.</summary>
    internal static string AylarSql(string kapsamMetni) =>
        CariGrupAylariSablonu
            .Replace("{KAPSAM}", kapsamMetni)
            .Replace("{KODLAR}", "");

    /// <summary>
    /// Returns the balance before baslangic, the count of cari codes priced with a current rate,
    /// and one row per month that has movements. The batch yields two result sets, read in that
    /// order.
    /// </summary>
    public async Task<PatronGrafikCariAyHam> CariGrupAylariAsync(
        PatronGrafikCariKapsami kapsam, DateTime baslangic, DateTime bitisDahil,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // KapsamSuzgeci must run on this same command, because it adds the @g/@o/@x parameters
        // that its returned text names. AylarSql empties the {KODLAR} placeholder, so this query
        // has no code filter.
        cmd.CommandText = AylarSql(KapsamSuzgeci(cmd, kapsam));
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        // The end is made exclusive by moving to the next midnight. An end of 15:00 on some day
        // becomes 00:00 of the following day, so every time on the last day falls inside the
        // range; baslangic is cut to its date.
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);
        // The current rates are read on the same open connection before the command runs.
        // GuncelKurParametreleri then adds them as the rate parameters that the gkur CTE refers
        // to.
        var kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        PatronRepository.GuncelKurParametreleri(cmd, kur);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        decimal devir = 0;
        int guncelKurlu = 0;
        // If the first set has no row, devir and guncelKurlu stay 0.
        if (await r.ReadAsync(ct))
        {
            devir = r.GetDecimalOrZero("devir");
            guncelKurlu = r.GetInt32OrZero("guncel_kurlu");
        }

        // Moves the reader to the month breakdown, so the first set has to be handled before this
        // call.
        await r.NextResultAsync(ct);
        var aylar = new List<PatronGrafikCariAySatiri>();
        while (await r.ReadAsync(ct))
        {
            var yil = r.GetInt32OrZero("yil");
            var ay = r.GetInt32OrZero("ay");
            // Rows whose year or month cannot form a valid date are skipped, so the DateTime
            // constructor never gets month 0 or 13. Months with no movements have no row and are
            // absent from the list.
            if (yil <= 0 || ay is < 1 or > 12)
            {
                continue;
            }
            aylar.Add(new PatronGrafikCariAySatiri(
                PatronTarihAraligi.AyAnahtari(new DateTime(yil, ay, 1)),
                r.GetDecimalOrZero("borc"),
                r.GetDecimalOrZero("alacak")));
        }
        return new PatronGrafikCariAyHam(devir, aylar, guncelKurlu);
    }

    // ───────── Cari-grup hareketleri ─────────

    /// <summary>HAREKETLER sorgusu: sonuç kümesi 1 = dönemdeki en yeni N hareket,
    /// küme 2 = dönem borç/alacak toplamı + hareket ADEDİ + güncel kurlu cari sayısı.</summary>
    internal static string HareketlerSql(string kapsamMetni, string kodMetni) =>
        CariGrupHareketleriSablonu
            .Replace("{KAPSAM}", kapsamMetni)
            .Replace("{KODLAR}", kodMetni);

    /// <summary>
    /// Returns the newest movements in the range plus totals for the whole range. A null
    /// cariKodlari means no code filter; an empty or all-blank list makes Temizle throw
    /// ArgumentException. Only the first AzamiCari distinct codes are kept.
    /// </summary>
    public async Task<PatronGrafikCariHareketHam> CariGrupHareketleriAsync(
        PatronGrafikCariKapsami kapsam, IReadOnlyList<string>? cariKodlari,
        DateTime baslangic, DateTime bitisDahil, int sinir, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        var kapsamMetni = KapsamSuzgeci(cmd, kapsam);
        IReadOnlyList<string>? kodd = cariKodlari is null ? null : Temizle(cariKodlari, AzamiCari);
        // The code filter goes into every statement of the template through {KODLAR}. Its
        // parameters are named @k0, @k1 and so on.
        var kodMetni = kodd is null ? "" : "AND h.cha_kod IN (" + Parametreler(cmd, "@k", kodd, 25) + ")";
        cmd.CommandText = HareketlerSql(kapsamMetni, kodMetni);
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);
        // TOP receives one more than the requested limit, and limits below 1 are raised to 1:
        // sinir 10 gives 11, while sinir 0 or -5 gives 2.
        cmd.Parameters.Add("@sinir", SqlDbType.Int).Value = Math.Max(1, sinir) + 1;
        var kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        PatronRepository.GuncelKurParametreleri(cmd, kur);
        await using var r = await cmd.ExecuteReaderAsync(ct);

        var satirlar = new List<PatronGrafikCariHareketSatiri>();
        while (await r.ReadAsync(ct))
        {
            satirlar.Add(new PatronGrafikCariHareketSatiri(
                Kirp(r, "cari_kod") ?? "",
                Kirp(r, "unvan"),
                r.GetDateTimeOrNull("tarih") ?? baslangic,
                r.GetInt32OrZero("evrak_tip"),
                r.GetInt32OrZero("iade") != 0,
                Kirp(r, "seri"), r.GetInt32OrZero("sira"), Kirp(r, "belge_no"), Kirp(r, "aciklama"),
                r.GetInt32OrZero("tip"),
                r.GetDecimalOrZero("meblag")));
        }

        // The second set holds totals over every movement in the range, not only the returned
        // rows, so adet can exceed satirlar.Count.
        await r.NextResultAsync(ct);
        decimal borc = 0, alacak = 0;
        int adet = 0;
        int guncelKurlu = 0;
        if (await r.ReadAsync(ct))
        {
            borc = r.GetDecimalOrZero("borc");
            alacak = r.GetDecimalOrZero("alacak");
            adet = r.GetInt32OrZero("adet");
            guncelKurlu = r.GetInt32OrZero("guncel_kurlu");
        }
        return new PatronGrafikCariHareketHam(satirlar, borc, alacak, adet, guncelKurlu);
    }

    /// <summary>Kapsam → SQL koşulu; grup, önek ve dışlanan grup değerleri hep parametre
    /// olarak eklenir, metne birleştirilmez.</summary>
    internal static string KapsamSuzgeci(SqlCommand cmd, PatronGrafikCariKapsami kapsam)
    {
        // Explicit groups take precedence: when any are given, prefixes and excluded groups are
        // ignored. A list of only blank entries makes Temizle throw.
        if (kapsam.Gruplar.Count > 0)
        {
            return "c.cari_grup_kodu IN (" + Parametreler(cmd, "@g", Temizle(kapsam.Gruplar, AzamiGrup), 25) + ")";
        }
        // Without groups the prefixes are required; an empty or all-blank prefix list throws
        // ArgumentException from Temizle.
        var onekler = Temizle(kapsam.Onekler, AzamiGrup);
        var kosullar = new List<string>(onekler.Count);
        for (var i = 0; i < onekler.Count; i++)
        {
            var ad = "@o" + i.ToString(CultureInfo.InvariantCulture);
            // Each prefix is bound as an escaped LIKE pattern. Prefixes ["120", "A_B"] give
            // "(c.cari_kod LIKE @o0 OR c.cari_kod LIKE @o1)" with the values "120%" and "A[_]B%".
            cmd.Parameters.Add(ad, SqlDbType.NVarChar, 60).Value = LikeOneki(onekler[i]);
            kosullar.Add("c.cari_kod LIKE " + ad);
        }
        var metin = "(" + string.Join(" OR ", kosullar) + ")";
        // Exclusions apply only when at least one entry is non-blank. ISNULL turns a null group
        // into an empty string, so cari accounts without a group pass NOT IN instead of being
        // dropped by its null comparison.
        if (kapsam.HaricGruplar.Any(g => !string.IsNullOrWhiteSpace(g)))
        {
            metin += " AND ISNULL(c.cari_grup_kodu, N'') NOT IN (" +
                     Parametreler(cmd, "@x", Temizle(kapsam.HaricGruplar, AzamiGrup), 25) + ")";
        }
        return metin;
    }

    /// <summary>Önek → LIKE kalıbı: öneğin kendi metnindeki [ _ % metakarakterleri kaçırılır.</summary>
    internal static string LikeOneki(string onek)
    {
        // The bracket is escaped first, because escaping it later would also escape the brackets
        // the other replacements insert. Example: "5%_[" becomes "5[%][_][[]%", and the trailing %
        // makes it a prefix match.
        return onek.Replace("[", "[[]", StringComparison.Ordinal)
            .Replace("%", "[%]", StringComparison.Ordinal)
            .Replace("_", "[_]", StringComparison.Ordinal) + "%";
    }

    /// <summary>Kod listesini temizler (boş/yinelenen ayıklanır) ve üst sınır uygular.</summary>
    internal static IReadOnlyList<string> Temizle(IReadOnlyList<string> degerler, int azami)
    {
        // Blank entries are dropped and the rest are trimmed. Duplicates are removed ignoring
        // case, keeping the first spelling, and the list is cut to azami. Example: [" a", "A", "",
        // "b"] with azami 20 gives ["a", "b"].
        var temiz = degerler.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(azami).ToList();
        if (temiz.Count == 0) throw new ArgumentException("En az bir kod gerekli.", nameof(degerler));
        return temiz;
    }

    private static string Parametreler(SqlCommand cmd, string onek, IReadOnlyList<string> degerler, int uzunluk)
    {
        var adlar = new List<string>(degerler.Count);
        for (var i = 0; i < degerler.Count; i++)
        {
            // Names run onek0, onek1 and so on. Each caller uses its own prefix (@g, @o, @x, @k),
            // so the names stay unique on a shared command. Values are bound as NVarChar of the
            // given length, which is 25 in every call here.
            var ad = onek + i.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.Add(ad, SqlDbType.NVarChar, uzunluk).Value = degerler[i];
            adlar.Add(ad);
        }
        return string.Join(", ", adlar);
    }

    private static string? Kirp(SqlDataReader r, string kolon)
    {
        // Text that is empty after trimming is returned as null, so callers only test for null.
        var metin = r.GetStringOrNull(kolon)?.Trim();
        return string.IsNullOrEmpty(metin) ? null : metin;
    }
}
