/*
 * Reads report data for the "Patron" screens from the accounting tables in SQL Server. Every
 * public method opens its own connection from the factory and runs one SQL batch with a 60-second
 * timeout. It then maps the rows to contract records, passing each text column through Kirp.
 * Templates have their brace placeholders filled only with fixed fragments, generated parameter
 * names, filter predicates or a column checked against a known list; caller values are bound as
 * parameters. The balance methods revalue USD/EUR movements at current rates, which
 * PatronRepository reads on the same connection and binds before the command runs.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class PatronRaporRepository : IPatronRaporRepository
{
    /// <summary>
    /// The repository holds no connection between calls. Each method takes a fresh open connection
    /// and disposes it through await using when it finishes.
    /// </summary>
    private readonly SqlConnectionFactory connectionFactory;
    /// <summary>
    /// Timeout in seconds, set on every command in this class. It is twice the 30-second SqlCommand
    /// default.
    /// </summary>
    private const int AgirOkumaSaniye = 60;

    public PatronRaporRepository(SqlConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    // Kredi hesabı (cins 11) hareketlerinin sorumluluk merkezi bazında
    // toplamı; hem cari tarafı hem karşı hizmet tarafı sayılır ve tutar
    // mutlak değerle alınır.
    internal const string KrediMerkezleriSql = """
        SET NOCOUNT ON;

        SELECT x.kod, x.merkez_kod, MAX(som.som_isim) AS merkez_ad,
               SUM(x.tutar) AS tutar, COUNT(*) AS adet
        FROM (
            SELECT h.cha_kod AS kod, h.cha_srmrkkodu AS merkez_kod, ABS(h.cha_meblag) AS tutar
            FROM dbo.CARI_HESAP_HAREKETLERI h
            WHERE h.cha_cari_cins = 11 AND h.cha_iptal = 0 AND ISNULL(h.cha_srmrkkodu, '') <> ''
            UNION ALL
            SELECT h.cha_kasa_hizkod, h.cha_srmrkkodu, ABS(h.cha_meblag)
            FROM dbo.CARI_HESAP_HAREKETLERI h
            WHERE h.cha_kasa_hizmet = 11 AND h.cha_iptal = 0 AND ISNULL(h.cha_srmrkkodu, '') <> ''
        ) x
        LEFT JOIN (
            SELECT som_kod, MAX(som_isim) AS som_isim
            FROM dbo.SORUMLULUK_MERKEZLERI
            WHERE som_iptal = 0
            GROUP BY som_kod
        ) som ON som.som_kod = x.merkez_kod
        GROUP BY x.kod, x.merkez_kod;
    """;

    /// <summary>
    /// Returns one row per (account code, center code) pair. The amount adds absolute values, so
    /// movements of -100 and 250 on the same pair give tutar 350 and adet 2. A movement whose
    /// current side and counter side are both type 11 enters the union twice, once under cha_kod
    /// and once under cha_kasa_hizkod. merkez_ad stays null when no non-cancelled center record
    /// matches, because of the LEFT JOIN.
    /// </summary>
    public async Task<IReadOnlyList<PatronKrediMerkezSatiri>> KrediMerkezleriAsync(
        CancellationToken ct = default)
    {
        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand cmd = new(KrediMerkezleriSql, conn) { CommandTimeout = AgirOkumaSaniye };
        // The await using declarations are disposed in reverse order. The reader is therefore
        // closed before the command and the connection.
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);

        List<PatronKrediMerkezSatiri> liste = new();
        while (await r.ReadAsync(ct))
        {
            string? kod = Kirp(r, "kod");
            string? merkez = Kirp(r, "merkez_kod");
            // The SQL does not filter cha_kasa_hizkod for blanks, so a counter-side code can come
            // back null or empty. Kirp turns it into null, and such rows are dropped here rather
            // than returned with an empty key.
            if (kod is null || merkez is null) continue;
            liste.Add(new PatronKrediMerkezSatiri(
                kod, merkez, Kirp(r, "merkez_ad"),
                r.GetDecimalOrZero("tutar"), r.GetInt32OrZero("adet")));
        }

        return liste;
    }

    // Defter bakiyesi ile bekleyen irsaliye tutarları ayrı CTE'lerde
    // toplanıp cari bazında birleştirilir - aksi halde defterdeki bir
    // hareket, aynı carinin birden fazla bekleyen irsaliyesiyle
    // çarpılırdı.
    /*
     * Dövizli (USD/EUR) hareketler güncel kurla yeniden TL'ye çevrilir:
     * döviz bakiyesinin işaretine göre @usdVar / @usdBorc ve
     * @eurVar / @eurBorc kurları kullanılır; kur sıfırsa satırın kendi
     * kuruyla hesaplanan tutar kalır.
     */
    internal const string CariMatrisSablonu = """
        SET NOCOUNT ON;

        ;WITH {BEKLEYEN},
        defterHam AS (
            SELECT cha_kod AS kod,
                   SUM(CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) AS bakiye,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS usd,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS eur,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS eur_tl
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_iptal = 0 AND cha_cari_cins = 0 {MERKEZ}
            GROUP BY cha_kod
        ),
        defter AS (
            SELECT d.kod, 
            d.bakiye
            + CASE WHEN d.usd IS NOT NULL AND (CASE WHEN d.usd >= 0 THEN @usdVar ELSE @usdBorc END) > 0
                   THEN d.usd * (CASE WHEN d.usd >= 0 THEN @usdVar ELSE @usdBorc END) - d.usd_tl ELSE 0 END
            + CASE WHEN d.eur IS NOT NULL AND (CASE WHEN d.eur >= 0 THEN @eurVar ELSE @eurBorc END) > 0
                   THEN d.eur * (CASE WHEN d.eur >= 0 THEN @eurVar ELSE @eurBorc END) - d.eur_tl ELSE 0 END AS bakiye
            FROM defterHam d
            JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = d.kod
        ),
        irsaliye AS (
            SELECT cari_kod AS kod, bekleyenTutar AS satis, CAST(0 AS float) AS iade FROM bekSatis
            UNION ALL
            SELECT cari_kod AS kod, CAST(0 AS float) AS satis, iadeTutar AS iade FROM bekIade
        ),
        kaynak AS (
            SELECT kod, bakiye AS defter, CAST(0 AS float) AS satis, CAST(0 AS float) AS iade FROM defter
            {IRSALIYE}
        ),
        b AS (
            SELECT kod,
                   SUM(defter) + SUM(satis) - SUM(iade) AS bakiye,
                   CASE WHEN ({GI}) THEN 1 ELSE 0 END AS grup,
                   CASE WHEN ({OR}) AND NOT ({GI}) THEN 1 ELSE 0 END AS ortak
            FROM kaynak
            GROUP BY kod
        )
        SELECT b.kod, c.cari_unvan1 AS unvan, c.cari_vdaire_no AS vkn, c.cari_grup_kodu AS grup_kod,
               b.bakiye, b.grup, b.ortak
        FROM b
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        WHERE ABS(b.bakiye) >= @esik;

        SELECT g.crg_kod AS kod, g.crg_isim AS ad FROM dbo.CARI_HESAP_GRUPLARI g WHERE g.crg_iptal = 0;

        SELECT s.som_kod AS kod, s.som_isim AS ad FROM dbo.SORUMLULUK_MERKEZLERI s WHERE s.som_iptal = 0;
    """;

    /// <summary>
    /// Built once, when the type is initialized, by putting the pending-waybill CTE text from
    /// CariRaporRepository into {BEKLEYEN}. The irsaliye CTE reads bekSatis.cari_kod/bekleyenTutar
    /// and bekIade.cari_kod/iadeTutar, so the spliced text must define these names. The other
    /// placeholders are left for each call to fill.
    /// </summary>
    internal static readonly string CariMatrisSql =
        CariMatrisSablonu.Replace("{BEKLEYEN}", CariRaporRepository.BekleyenCteler);

    public async Task<PatronCariMatrisHam> CariMatrisAsync(
        PatronHesapKodlari.Panel grupIci, PatronHesapKodlari.Panel? ortaklar, string? merkez, CancellationToken ct = default)
    {
        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand cmd = new() { Connection = conn, CommandTimeout = AgirOkumaSaniye };

        // The same predicate goes into three places: the grup flag, the NOT inside the ortak flag,
        // and the waybill exclusion. As a result, group-internal accounts never get pending
        // waybills added, and an account marked grup is never also marked ortak.
        string gi = PatronRepository.GrupIciSuzgeci(cmd, grupIci, "kod");
        // With no partner panel, the predicate "1 = 0" is never true, so every row gets ortak = 0.
        string or = ortaklar is null ? "1 = 0" : $"({PatronHesapKodlari.Suzgec(ortaklar, "kod", cmd, "oc")})";
        bool merkezVar = !string.IsNullOrWhiteSpace(merkez);

        // With a center, only that center's ledger movements are summed and kaynak holds ledger
        // rows only. Without one, the waybill rows of non-group accounts are appended with defter
        // = 0. The b CTE then computes, for example, defter 1000 + satis 200 - iade 50 = 1150.
        cmd.CommandText = CariMatrisSql
            .Replace("{MERKEZ}", merkezVar ? "AND cha_srmrkkodu = @merkez" : "")
            .Replace("{IRSALIYE}", merkezVar
                ? ""
                // Merkezli görünümde bekleyen irsaliyeler hiçbir merkeze
                // eklenmez: irsaliyede merkez bilgisi yok.
                : $"UNION ALL SELECT kod, CAST(0 AS float), satis, iade FROM irsaliye WHERE NOT ({gi})")
            .Replace("{GI}", gi)
            .Replace("{OR}", or);

        // A balance of 0.004, which shows as 0.00 at two decimals, is left out; a balance of 0.005
        // stays.
        cmd.Parameters.Add("@esik", SqlDbType.Float).Value = 0.005;
        // Added only when the {MERKEZ} fragment that references @merkez was inserted. The value is
        // trimmed to match the trimmed check above.
        if (merkezVar) cmd.Parameters.Add("@merkez", SqlDbType.NVarChar, 25).Value = merkez!.Trim();

        // Güncel kur: dövizli satırlar güncel kurla yeniden değerlenir.
        PatronDovizKuru kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        // Must run before ExecuteReaderAsync, because the batch references @usdVar, @usdBorc,
        // @eurVar and @eurBorc. Worked example: an account with a net USD of 100, booked at 3000
        // TL at historical rates, with @usdVar = 35, gets 100 * 35 - 3000 = 500 added. A net USD
        // of -100 uses @usdBorc instead. A rate of zero or less adds nothing.
        PatronRepository.GuncelKurParametreleri(cmd, kur);

        // The batch returns three result sets in a fixed order: matrix rows, account groups,
        // responsibility centers. The NextResultAsync calls below follow that order.
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);

        List<PatronCariMatrisSatiri> satirlar = new();
        // Rows are kept even if the code trims to empty, which maps to "". The grup and ortak
        // columns are 0/1 values from CASE and are turned into booleans.
        while (await r.ReadAsync(ct))
            satirlar.Add(new PatronCariMatrisSatiri(
                Kirp(r, "kod") ?? "",
                Kirp(r, "unvan"),
                Kirp(r, "vkn"),
                Kirp(r, "grup_kod"),
                r.GetDecimalOrZero("bakiye"),
                r.GetInt32OrZero("grup") != 0,
                r.GetInt32OrZero("ortak") != 0));

        await r.NextResultAsync(ct);
        // Group codes are matched without regard to case. If two rows share a code in any casing,
        // the later row's name overwrites the earlier one.
        Dictionary<string, string?> gruplar = new(StringComparer.OrdinalIgnoreCase);
        while (await r.ReadAsync(ct))
        {
            string? kod = Kirp(r, "kod");
            if (kod is not null) gruplar[kod] = Kirp(r, "ad");
        }

        // Centers are added in read order with no deduplication, unlike the group dictionary
        // above.
        await r.NextResultAsync(ct);
        List<PatronCariSecenekDto> merkezler = new();
        while (await r.ReadAsync(ct))
        {
            string? kod = Kirp(r, "kod");
            if (kod is not null) merkezler.Add(new() { Kod = kod, Ad = Kirp(r, "ad") });
        }

        return new PatronCariMatrisHam(satirlar, gruplar, merkezler);
    }

    // Seçili carilerin sorumluluk merkezi bazında bakiyeleri; dövizli
    // satırlar güncel kurla, döviz yönü carinin toplam döviz bakiyesine
    // göre değerlenir.
    internal const string CariMerkezBakiyeSablonu = """
        SET NOCOUNT ON;

        ;WITH m AS (
            SELECT h.cha_kod AS kod, ISNULL(h.cha_srmrkkodu, N'') AS merkez_kod,
                   SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) AS bakiye,
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS usd,
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS eur,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS eur_tl,
                   COUNT(*) AS adet
            FROM dbo.CARI_HESAP_HAREKETLERI h
            WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_kod IN ({KODLAR})
            GROUP BY h.cha_kod, ISNULL(h.cha_srmrkkodu, N'')
        ),
        k AS (
            SELECT kod, SUM(usd) AS usd, SUM(eur) AS eur
            FROM m
            GROUP BY kod
        )
        SELECT m.merkez_kod, MAX(som.merkez_ad) AS merkez_ad,
               SUM(
            m.bakiye
            + CASE WHEN m.usd IS NOT NULL AND (CASE WHEN k.usd >= 0 THEN @usdVar ELSE @usdBorc END) > 0
                   THEN m.usd * (CASE WHEN k.usd >= 0 THEN @usdVar ELSE @usdBorc END) - m.usd_tl ELSE 0 END
            + CASE WHEN m.eur IS NOT NULL AND (CASE WHEN k.eur >= 0 THEN @eurVar ELSE @eurBorc END) > 0
                   THEN m.eur * (CASE WHEN k.eur >= 0 THEN @eurVar ELSE @eurBorc END) - m.eur_tl ELSE 0 END) AS bakiye,
               SUM(m.adet) AS adet
        FROM m
        JOIN k ON k.kod = m.kod
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = m.kod
        LEFT JOIN (
            SELECT som_kod, MAX(som_isim) AS merkez_ad
            FROM dbo.SORUMLULUK_MERKEZLERI
            WHERE som_iptal = 0
            GROUP BY som_kod
        ) som ON som.som_kod = m.merkez_kod
        GROUP BY m.merkez_kod;
    """;

    // Seçili carilerin (en çok 50 kod) merkez bazında bakiyeleri; kodlar
    // parametre olarak bağlanır.
    public async Task<IReadOnlyList<PatronCariMerkezBakiyesi>> CariMerkezBakiyeleriAsync(
        IReadOnlyList<string> cariKodlari, CancellationToken ct = default)
    {
        // Blank codes are dropped, the rest are trimmed, and duplicates that differ only in case
        // are removed with the first spelling kept. Only the first 50 survive, and any further
        // codes are ignored without an error. Example: [" A1", "a1", "", "B2"] becomes ["A1",
        // "B2"].
        List<string> kodlar = cariKodlari
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToList();
        // Returns before opening a connection. This also means the template is never run with an
        // empty IN () list, which SQL Server rejects.
        if (kodlar.Count == 0) return Array.Empty<PatronCariMerkezBakiyesi>();

        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand cmd = new() { Connection = conn, CommandTimeout = AgirOkumaSaniye };

        // Each code is bound as @k0, @k1 and so on. Only these names are joined into the IN list,
        // so the code values never enter the SQL text. InvariantCulture keeps the index digits
        // plain.
        List<string> isimler = new(kodlar.Count);
        for (int i = 0; i < kodlar.Count; i++)
        {
            string p = "@k" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cmd.Parameters.Add(p, SqlDbType.NVarChar, 25).Value = kodlar[i];
            isimler.Add(p);
        }

        cmd.CommandText = CariMerkezBakiyeSablonu.Replace("{KODLAR}", string.Join(", ", isimler));

        // Güncel kur: dövizli satırlar güncel kurla yeniden değerlenir.
        PatronDovizKuru kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        // Here the choice between buying and selling rate follows the account's total foreign
        // balance across all centers (CTE k), while the amount revalued is each center's own
        // share. Example: USD of +80 in one center and -30 in another gives a total of 50, so both
        // use @usdVar. The results are then summed per center code across all selected accounts.
        PatronRepository.GuncelKurParametreleri(cmd, kur);

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);

        List<PatronCariMerkezBakiyesi> liste = new();
        // Movements with no center are grouped under N''. Kirp turns that into null, and ?? ""
        // brings it back as an empty code.
        while (await r.ReadAsync(ct))
            liste.Add(new PatronCariMerkezBakiyesi(
                Kirp(r, "merkez_kod") ?? "",
                Kirp(r, "merkez_ad"),
                r.GetDecimalOrZero("bakiye"),
                r.GetInt32OrZero("adet")));

        return liste;
    }

    // Tüm carilerin kart + merkez bazında bakiyelerini tek geçişte getiren
    // toplu sürüm. CariMerkezBakiyeSablonu'ndaki defter ve dövizli
    // hesaplamayla aynı; fark yalnızca `cha_kod IN (...)` filtresinin
    // olmaması ve sonucun kart + merkez bazında dönmesi.
    internal const string CariMerkezTopluSablonu = """
        SET NOCOUNT ON;

        ;WITH m AS (
            SELECT cha_kod AS kod, ISNULL(cha_srmrkkodu, N'') AS merkez_kod,
                   SUM(CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) AS bakiye,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS usd,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS eur,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS eur_tl,
                   COUNT(*) AS adet
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_iptal = 0 AND cha_cari_cins = 0
            GROUP BY cha_kod, ISNULL(cha_srmrkkodu, N'')
        ),
        k AS (
            SELECT kod, SUM(usd) AS usd, SUM(eur) AS eur
            FROM m
            GROUP BY kod
        ),
        h AS (
            SELECT m.kod, m.merkez_kod, 
            m.bakiye
            + CASE WHEN m.usd IS NOT NULL AND (CASE WHEN k.usd >= 0 THEN @usdVar ELSE @usdBorc END) > 0
                   THEN m.usd * (CASE WHEN k.usd >= 0 THEN @usdVar ELSE @usdBorc END) - m.usd_tl ELSE 0 END
            + CASE WHEN m.eur IS NOT NULL AND (CASE WHEN k.eur >= 0 THEN @eurVar ELSE @eurBorc END) > 0
                   THEN m.eur * (CASE WHEN k.eur >= 0 THEN @eurVar ELSE @eurBorc END) - m.eur_tl ELSE 0 END AS bakiye, m.adet
            FROM m
            JOIN k ON k.kod = m.kod
            JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = m.kod
        )
        SELECT h.kod, h.merkez_kod, som.merkez_ad, h.bakiye, h.adet
        FROM h
        LEFT JOIN (
            SELECT som_kod, MAX(som_isim) AS merkez_ad
            FROM dbo.SORUMLULUK_MERKEZLERI
            WHERE som_iptal = 0
            GROUP BY som_kod
        ) som ON som.som_kod = h.merkez_kod;
    """;

    /// <summary>
    /// Gives the same revaluation as CariMerkezBakiyeleriAsync but for every account, one row per
    /// (account, center) pair with no summing across accounts. The batch has no ORDER BY, so rows
    /// come back in no guaranteed order.
    /// </summary>
    public async Task<IReadOnlyList<PatronCariKartMerkezBakiyesi>> CariMerkezBakiyeleriTopluAsync(
        CancellationToken ct = default)
    {
        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand cmd = new()
        {
            Connection = conn,
            CommandTimeout = AgirOkumaSaniye,
            CommandText = CariMerkezTopluSablonu,
        };

        // Güncel kur: dövizli satırlar güncel kurla yeniden değerlenir.
        PatronDovizKuru kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        // Binds the four rate parameters the h CTE needs. As in the per-account method, the sign
        // that chooses the rate comes from the account's total across centers.
        PatronRepository.GuncelKurParametreleri(cmd, kur);

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);

        List<PatronCariKartMerkezBakiyesi> liste = new();
        // Both codes fall back to "", so an account's movements with no center form a row whose
        // center code is empty.
        while (await r.ReadAsync(ct))
            liste.Add(new PatronCariKartMerkezBakiyesi(
                Kirp(r, "kod") ?? "",
                Kirp(r, "merkez_kod") ?? "",
                Kirp(r, "merkez_ad"),
                r.GetDecimalOrZero("bakiye"),
                r.GetInt32OrZero("adet")));

        return liste;
    }

    // ---- Stok hareketleri ----

    // Kirilim kolonu sorgu metnine dogrudan yazildigi icin once
    // PatronStokKirilimi.Kolonlar'daki degerlerle dogrulanir. @sinir bir
    // fazla satir ister; fazlasi cagiranin "devami var" tespiti icindir.
    public async Task<IReadOnlyList<PatronStokHareketHam>> StokHareketleriAsync(
        string kirilimKolon, string? stokKod, string? grupKod,
        DateTime baslangic, DateTime bitisDahil, bool sadeceSatis, int sinir,
        CancellationToken ct = default)
    {
        // The check runs before any connection is opened, so an unknown column fails with an
        // ArgumentException and no database work. The comparison is ordinal, so a column name that
        // differs only in case is rejected.
        if (!PatronStokKirilimi.Kolonlar.Values.Contains(kirilimKolon, StringComparer.Ordinal))
            throw new ArgumentException("Tanımsız stok kırılım kolonu.", nameof(kirilimKolon));

        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        // The text depends on sadeceSatis. In the general view, cins 9 is excluded, tip 0 counts
        // as positive quantity and the amount keeps its own sign. In the sales view, a return with
        // tip 0 turns both quantity and amount negative: 5 units at 200 become miktar -5 and tutar
        // -200. Sales amounts subtract all six discounts and multiply by the line's currency rate,
        // with 0 or null treated as 1. Example: tutar 1000, iskonto1 100, rate 30 gives 27000.
        await using SqlCommand cmd = new(StokHareketleriMetni(kirilimKolon, sadeceSatis), conn)
            { CommandTimeout = AgirOkumaSaniye };
        // Together with the next line, this forms a half-open range on whole days. Example: 1
        // March to 31 March becomes >= 1 March 00:00 and < 1 April 00:00, so any time on 31 March
        // is included and time parts of the inputs are ignored.
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);
        // With sinir = 100 the query asks for TOP (101). Getting 101 rows tells the caller that
        // more exist.
        cmd.Parameters.Add("@sinir", SqlDbType.Int).Value = sinir + 1;
        // A blank code binds NULL, which turns off the stock filter through "@stok IS NULL".
        cmd.Parameters.Add("@stok", SqlDbType.NVarChar, 35).Value =
            string.IsNullOrWhiteSpace(stokKod) ? DBNull.Value : stokKod.Trim();
        // A blank group also binds NULL and disables the group filter. The value "-" is passed
        // through unchanged and selects stocks with a blank breakdown.
        cmd.Parameters.Add("@grup", SqlDbType.NVarChar, 25).Value =
            string.IsNullOrWhiteSpace(grupKod) ? DBNull.Value : grupKod.Trim();

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        List<PatronStokHareketHam> liste = new();
        // Rows arrive newest first: by date, then document sequence, then line number, all
        // descending. A missing date falls back to the baslangic argument as passed, not to its
        // Date part.
        while (await r.ReadAsync(ct))
            liste.Add(new PatronStokHareketHam(
                r.GetDateTimeOrNull("tarih") ?? baslangic,
                Kirp(r, "seri"),
                r.GetInt32OrZero("sira"),
                r.GetInt32OrZero("evrak_tip"),
                r.GetInt32OrZero("tip"),
                r.GetInt32OrZero("iade") != 0,
                Kirp(r, "cari_kod"), Kirp(r, "cari_ad"),
                Kirp(r, "stok_kod") ?? "", Kirp(r, "stok_ad"), Kirp(r, "birim"),
                r.GetDecimalOrZero("miktar"),
                r.GetDecimalOrZero("tutar"),
                r.GetDecimalOrNull("maliyet")));
        return liste;
    }

    // {KIRILIM} kolonu s. (STOKLAR) uzerinde grup suzgeci olarak kullanilir;
    // @grup = '-' bos kirilimli stoklari secer. Maliyet sth_maliyet_ana'dan
    // alinir, sifirsa NULL doner.
    internal const string StokHareketleriSablonu = """
        SET NOCOUNT ON;

        SELECT TOP (@sinir)
               sth.sth_tarih AS tarih, sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
               sth.sth_evraktip AS evrak_tip, sth.sth_tip AS tip, ISNULL(sth.sth_normal_iade, 0) AS iade,
               sth.sth_cari_kodu AS cari_kod, c.cari_unvan1 AS cari_ad,
               sth.sth_stok_kod AS stok_kod, s.sto_isim AS stok_ad, s.sto_birim1_ad AS birim,
               ({MIKTAR_ISARET}) * sth.sth_miktar AS miktar,
               ({TUTAR_ISARET}) * ({KDV_HARIC}) AS tutar,
               CASE WHEN ISNULL(sth.sth_maliyet_ana, 0) = 0 THEN NULL
                    ELSE ({TUTAR_ISARET}) * sth.sth_maliyet_ana END AS maliyet
        FROM dbo.STOK_HAREKETLERI sth
        JOIN dbo.STOKLAR s ON s.sto_kod = sth.sth_stok_kod
        LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu AND ISNULL(sth.sth_cari_cinsi, 0) = 0
        WHERE {KAPSAM}
          AND (@stok IS NULL OR sth.sth_stok_kod = @stok)
          AND (@grup IS NULL
               OR (@grup = N'-' AND ISNULL(LTRIM(RTRIM(s.{KIRILIM})), N'') = N'')
               OR s.{KIRILIM} = @grup)
        ORDER BY sth.sth_tarih DESC, sth.sth_evrakno_sira DESC, sth.sth_satirno DESC;
    """;

    // Yer tutucular yalnizca sabit metinlerle doldurulur; {KIRILIM} cagiran
    // tarafta PatronStokKirilimi.Kolonlar ile dogrulanmis kolondur. Satis
    // kapsaminda 120'li carilere giden iadeler (sth_normal_iade = 1, giris)
    // miktar ve tutarda eksi isaretle sayilir.
    internal static string StokHareketleriMetni(string kirilimKolon, bool sadeceSatis) =>
        StokHareketleriSablonu
            .Replace("{KIRILIM}", kirilimKolon)
            .Replace("{KAPSAM}", sadeceSatis
                ? """
                sth.sth_iptal = 0
                              AND sth.sth_tarih >= @baslangic AND sth.sth_tarih < @bitisSonrasi
                              AND (
                                    (sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4) AND ISNULL(sth.sth_normal_iade, 0) = 0)
                                 OR (ISNULL(sth.sth_normal_iade, 0) = 1
                                     AND sth.sth_cari_kodu LIKE '120%'
                                     AND sth.sth_evraktip IN (1, 3, 4, 13, 16))
                                  )
                """
                : "sth.sth_iptal = 0 AND sth.sth_cins <> 9 AND sth.sth_tarih >= @baslangic AND sth.sth_tarih < @bitisSonrasi")
            .Replace("{MIKTAR_ISARET}", sadeceSatis
                ? """
                CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END
                """
                : "CASE WHEN sth.sth_tip = 0 THEN 1 ELSE -1 END")
            .Replace("{TUTAR_ISARET}", sadeceSatis
                ? """
                CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END
                """
                : "1")
            // KDV haric satis tutari: satir tutarindan iskontolar dusulur,
            // dovizli satirlarda satirin doviz kuruyla carpilir.
            .Replace("{KDV_HARIC}", sadeceSatis
                ? """
                (sth.sth_tutar
                            - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                            - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                            - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)
                """
                : "sth.sth_tutar * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)");

    // Dönem içinde sorumluluk merkezi veya projesi dolu, iptal edilmemiş
    // cari hesap hareketleri. Masraf kartı yalnızca masraf hareketlerinde
    // (cins 8 ya da cins 5 + karşı hizmet 5) bağlanır.
    internal const string InsaatSql = """
        SET NOCOUNT ON;

        SELECT cha.cha_tarihi AS tarih, cha.cha_evrak_tip AS evrak_tip, cha.cha_normal_Iade AS iade,
               cha.cha_cinsi AS cinsi, cha.cha_tip AS tip, cha.cha_meblag * cha.cha_d_kur AS meblag,
               (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, 0) + ISNULL(cha.cha_tevkifat_toplam, 0)) * cha.cha_d_kur AS kdv_haric,
               cha.cha_cari_cins AS cari_cins, cha.cha_kod AS cari_kod, c.cari_unvan1 AS cari_ad,
               cha.cha_kasa_hizkod AS kart_kod, his.his_isim AS kart_ad,
               his.his_grupkod AS kart_grup_kod, grp.hmgrp_ismi AS kart_grup_ad,
               his.his_birim_ad AS birim, cha.cha_miktari AS miktar,
               cha.cha_projekodu AS proje_kod, pro.pro_adi AS proje_ad,
               pro.pro_grupkodu AS proje_grup, pro.pro_sormerkodu AS proje_merkez, psom.som_isim AS proje_merkez_ad,
               cha.cha_srmrkkodu AS merkez_kod, som.som_isim AS merkez_ad,
               cha.cha_evrakno_seri AS evrak_seri, cha.cha_evrakno_sira AS evrak_sira,
               cha.cha_belge_no AS belge_no, cha.cha_aciklama AS aciklama,
               cha.cha_kasa_hizmet AS karsi_hizmet
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        LEFT JOIN dbo.CARI_HESAPLAR c            ON cha.cha_cari_cins = 0 AND c.cari_kod = cha.cha_kod
        LEFT JOIN dbo.MASRAF_HESAPLARI his       ON (cha.cha_cinsi = 8 OR (cha.cha_cinsi = 5 AND cha.cha_kasa_hizmet = 5))
                                                AND his.his_kod = cha.cha_kasa_hizkod
        LEFT JOIN dbo.HIZMET_MASRAF_GRUPLARI grp ON grp.hmgrp_kod = his.his_grupkod
        LEFT JOIN dbo.PROJELER pro               ON pro.pro_kodu = cha.cha_projekodu
        OUTER APPLY (SELECT MAX(s.som_isim) AS som_isim FROM dbo.SORUMLULUK_MERKEZLERI s WHERE s.som_kod = cha.cha_srmrkkodu AND s.som_iptal = 0) som
        OUTER APPLY (SELECT MAX(s.som_isim) AS som_isim FROM dbo.SORUMLULUK_MERKEZLERI s WHERE s.som_kod = pro.pro_sormerkodu AND s.som_iptal = 0) psom
        WHERE cha.cha_tarihi >= @baslangic AND cha.cha_tarihi < @bitisSonrasi
          AND cha.cha_iptal = 0
          AND (ISNULL(cha.cha_srmrkkodu, N'') <> N'' OR ISNULL(cha.cha_projekodu, N'') <> N'');
    """;

    /// <summary>
    /// Uses the same half-open whole-day range as the stock query, with no row limit and no ORDER
    /// BY. Center and project-center names come from OUTER APPLY with MAX, so several non-cancelled
    /// center records with one code do not multiply a movement row. kdv_haric is (meblag - kdv +
    /// tevkifat) * rate: 1180 - 180 + 0 at rate 1 gives 1000.
    /// </summary>
    public async Task<IReadOnlyList<PatronInsaatHam>> InsaatSatirlariAsync(
        DateTime baslangic, DateTime bitisDahil, CancellationToken ct = default)
    {
        await using SqlConnection conn = await this.connectionFactory.CreateOpenConnectionAsync(ct);
        await using SqlCommand cmd = new(InsaatSql, conn) { CommandTimeout = AgirOkumaSaniye };
        cmd.Parameters.Add("@baslangic", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        List<PatronInsaatHam> liste = new();
        // The customer name is filled only for movements whose cari_cins is 0, because of the LEFT
        // JOIN condition. The kart fields are filled only for expense movements. The other columns
        // pass through as read, with a missing date falling back to baslangic.
        while (await r.ReadAsync(ct))
            liste.Add(new PatronInsaatHam(
                r.GetDateTimeOrNull("tarih") ?? baslangic,
                r.GetInt32OrZero("evrak_tip"),
                r.GetInt32OrZero("iade") != 0,
                r.GetInt32OrZero("cinsi"),
                r.GetInt32OrZero("tip"),
                r.GetDecimalOrZero("meblag"),
                r.GetDecimalOrNull("kdv_haric"),
                r.GetInt32OrZero("cari_cins"),
                Kirp(r, "cari_kod"), Kirp(r, "cari_ad"),
                Kirp(r, "kart_kod"), Kirp(r, "kart_ad"),
                Kirp(r, "kart_grup_kod"), Kirp(r, "kart_grup_ad"), Kirp(r, "birim"),
                r.GetDecimalOrNull("miktar"),
                Kirp(r, "proje_kod"), Kirp(r, "proje_ad"), Kirp(r, "proje_grup"), Kirp(r, "proje_merkez"), Kirp(r, "proje_merkez_ad"),
                Kirp(r, "merkez_kod"), Kirp(r, "merkez_ad"),
                Kirp(r, "evrak_seri"), r.GetInt32OrZero("evrak_sira"),
                Kirp(r, "belge_no"), Kirp(r, "aciklama"),
                r.GetInt32OrZero("karsi_hizmet")));
        return liste;
    }

    /// <summary>
    /// Trims the column value and treats null, empty and whitespace-only text alike as null.
    /// Callers can therefore test with is null or replace with ??. Example: "  AB " gives "AB",
    /// while "   " gives null.
    /// </summary>
    private static string? Kirp(SqlDataReader r, string kolon)
    {
        string? v = r.GetStringOrNull(kolon)?.Trim();
        return v is { Length: > 0 } ? v : null;
    }
}
