/*
 * Runs read queries against the cash ledger tables in SQL Server and maps the rows into DTOs. Each
 * public method opens its own connection from the factory, sends one batch and reads the result
 * sets in the order the batch returns them. The SQL constants are built by joining shared
 * fragments (HareketFiltre, SqlAtlaHesabi, SqlEkstreGovde), so every command that runs a batch
 * must supply each parameter its fragments use. Running balances are sums of net over undeleted
 * movements in defter_sira order, taken before any filter, so filtered rows still show their true
 * ledger position. The private static readers take an optional transaction, and the callers shown
 * here pass null.
 */
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Kasa defteri tablolarına erişim. Okuma komutları 15 sn zaman aşımıyla çalışır.
/// </summary>
public sealed partial class KasaRepository : IKasaRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// CommandTimeout is given in seconds.
    /// </summary>
    private const int OkumaTimeout = 15;
    private const int YazmaTimeout = 15;

    private const string SqlAtlaHesabi = """

        DECLARE @atla BIGINT = CASE WHEN @sonSayfa = 1 AND @toplam > @limit
                                    THEN ((CAST(@toplam AS BIGINT) - 1) / @limit) * @limit
                                    ELSE @offset END;

        """;

    private const string HareketFiltre = """

              AND (@baslangic  IS NULL OR h.tarih >= @baslangic)
              AND (@bitis      IS NULL OR h.tarih <= @bitis)
              AND (@kategoriId IS NULL OR h.kategori_id = @kategoriId)
              AND (@belirsiz   = 0     OR h.kategori_id IS NULL)
              AND (@personelId IS NULL OR h.personel_id = @personelId)
              AND (@supheli    = 0     OR h.supheli_tarih = 1)
              AND (@arama      IS NULL OR h.aciklama LIKE @arama COLLATE Turkish_CI_AI)
        """;

    private const string SqlHareketSayfa = """

        DECLARE @toplam INT, @giren DECIMAL(18,2), @cikan DECIMAL(18,2);

        SELECT @toplam = COUNT(*),
               @giren  = ISNULL(SUM(h.giren), 0),
               @cikan  = ISNULL(SUM(h.cikan), 0)
        FROM dbo.APP_KASA_HAREKET h
        WHERE h.silindi = 0
        """ + HareketFiltre + ";\n" + SqlAtlaHesabi + """

        SELECT @toplam AS toplam_kayit,
               @giren  AS donem_giren,
               @cikan  AS donem_cikan,
               ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND @baslangic IS NOT NULL AND tarih < @baslangic), 0) AS acilis_bakiye,
               (SELECT ISNULL(SUM(net), 0) FROM dbo.APP_KASA_HAREKET WHERE silindi = 0)         AS guncel_bakiye,
               CAST(@atla / @limit + 1 AS INT)                                                  AS donen_sayfa;

        WITH y AS (
            SELECT h.id,
                   SUM(h.net) OVER (ORDER BY h.defter_sira ROWS UNBOUNDED PRECEDING) AS yuruyen
            FROM dbo.APP_KASA_HAREKET h
            WHERE h.silindi = 0
        )
        SELECT h.id, h.defter_sira, h.tarih, h.kategori_id, k.ad AS kategori_ad, h.kategori_kaynak,
               h.kaynak_kategori, h.aciklama, h.giren, h.cikan, y.yuruyen AS yuruyen_bakiye,
               h.personel_id, p.ad AS personel_ad, h.nakit_disi, h.supheli_tarih, h.goc_notu,
               h.kaynak, h.excel_satir, h.olusturan_adi, h.olusturma_t, h.duzelten_adi, h.duzeltme_t
        FROM dbo.APP_KASA_HAREKET h
        JOIN y ON y.id = h.id
        LEFT JOIN dbo.APP_KASA_KATEGORI k ON k.id = h.kategori_id
        LEFT JOIN dbo.APP_KASA_PERSONEL  p ON p.id = h.personel_id
        WHERE h.silindi = 0
        """ + HareketFiltre + """

        ORDER BY h.defter_sira
        OFFSET @atla ROWS FETCH NEXT @limit ROWS ONLY;
        """;

    /// <summary>
    /// Computes the running balance as the sum of net up to and including this row's defter_sira.
    /// This equals the windowed figure in SqlHareketSayfa when defter_sira values are distinct.
    /// Returns no row for a deleted or unknown id.
    /// </summary>
    private const string SqlHareketTek = """

        SELECT h.id, h.defter_sira, h.tarih, h.kategori_id, k.ad AS kategori_ad, h.kategori_kaynak,
               h.kaynak_kategori, h.aciklama, h.giren, h.cikan,
               ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND defter_sira <= h.defter_sira), 0) AS yuruyen_bakiye,
               h.personel_id, p.ad AS personel_ad, h.nakit_disi, h.supheli_tarih, h.goc_notu,
               h.kaynak, h.excel_satir, h.olusturan_adi, h.olusturma_t, h.duzelten_adi, h.duzeltme_t
        FROM dbo.APP_KASA_HAREKET h
        LEFT JOIN dbo.APP_KASA_KATEGORI k ON k.id = h.kategori_id
        LEFT JOIN dbo.APP_KASA_PERSONEL  p ON p.id = h.personel_id
        WHERE h.id = @id AND h.silindi = 0;
        """;

    /// <summary>
    /// Returns three result sets for the date range. The first is one row of totals, with counts of
    /// uncategorised and suspicious-date movements. The second gives one row per category, ordered
    /// by outflow from highest to lowest and then by name; uncategorised movements form a single
    /// group whose kategori_id and kategori_ad are NULL. The third is the latest count in the
    /// range, by tarih and then defter_sira, with the ledger balance at its defter_sira. The third
    /// set is empty when the range holds no count.
    /// </summary>
    private const string SqlOzet = """

        SELECT ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND @baslangic IS NOT NULL AND tarih < @baslangic), 0) AS acilis,
               ISNULL(SUM(h.giren), 0) AS giren,
               ISNULL(SUM(h.cikan), 0) AS cikan,
               COUNT(*)                AS adet,
               ISNULL(SUM(CASE WHEN h.kategori_id  IS NULL THEN 1 ELSE 0 END), 0) AS belirsiz_adet,
               ISNULL(SUM(CASE WHEN h.supheli_tarih = 1    THEN 1 ELSE 0 END), 0) AS supheli_adet
        FROM dbo.APP_KASA_HAREKET h
        WHERE h.silindi = 0
          AND (@baslangic IS NULL OR h.tarih >= @baslangic)
          AND (@bitis     IS NULL OR h.tarih <= @bitis);

        SELECT h.kategori_id, k.ad AS kategori_ad,
               ISNULL(SUM(h.giren), 0) AS giren,
               ISNULL(SUM(h.cikan), 0) AS cikan,
               COUNT(*) AS adet
        FROM dbo.APP_KASA_HAREKET h
        LEFT JOIN dbo.APP_KASA_KATEGORI k ON k.id = h.kategori_id
        WHERE h.silindi = 0
          AND (@baslangic IS NULL OR h.tarih >= @baslangic)
          AND (@bitis     IS NULL OR h.tarih <= @bitis)
        GROUP BY h.kategori_id, k.ad
        ORDER BY ISNULL(SUM(h.cikan), 0) DESC, k.ad;

        SELECT TOP 1 s.id, s.tarih, s.sayilan,
               ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND defter_sira <= s.defter_sira), 0) AS defter_bakiye
        FROM dbo.APP_KASA_SAYIM s
        WHERE s.silindi = 0
          AND (@baslangic IS NULL OR s.tarih >= @baslangic)
          AND (@bitis     IS NULL OR s.tarih <= @bitis)
        ORDER BY s.tarih DESC, s.defter_sira DESC;
        """;

    private const string SqlPersonelKart = """

        SELECT p.id, p.ad, p.tip, p.aktif, p.ad_durumu, p.ise_baslama, p.excel_sekme, p.notlar, p.kaynak,
               ISNULL(ph.borc, 0)   + ISNULL(kh.borc, 0)   AS toplam_borc,
               ISNULL(ph.alacak, 0) + ISNULL(kh.alacak, 0) AS toplam_alacak,
               ISNULL(ph.net, 0)    + ISNULL(kh.net, 0)    AS bakiye,
               ISNULL(ph.adet, 0)   + ISNULL(kh.adet, 0)   AS hareket_sayisi,
               (SELECT MAX(v.t) FROM (VALUES (ph.son_tarih), (kh.son_tarih)) v(t)) AS son_hareket
        FROM dbo.APP_KASA_PERSONEL p
        OUTER APPLY (
            SELECT SUM(x.borc) AS borc, SUM(x.alacak) AS alacak, SUM(x.net) AS net,
                   COUNT(*) AS adet, MAX(x.tarih) AS son_tarih
            FROM dbo.APP_KASA_PERSONEL_HAREKET x
            WHERE x.personel_id = p.id AND x.silindi = 0
        ) ph
        OUTER APPLY (
            SELECT SUM(h.giren) AS borc, SUM(h.cikan) AS alacak, SUM(h.net) AS net,
                   COUNT(*) AS adet, MAX(h.tarih) AS son_tarih
            FROM dbo.APP_KASA_HAREKET h
            WHERE h.personel_id = p.id AND h.silindi = 0
        ) kh
        WHERE p.silindi = @silindi
          AND (@id    IS NULL OR p.id = @id)
          AND (@tip   IS NULL OR p.tip = @tip)
          AND (@aktif IS NULL OR p.aktif = @aktif)
          AND (@arama IS NULL OR p.ad LIKE @arama COLLATE Turkish_CI_AI)
        ORDER BY p.tip, p.ad COLLATE Turkish_CI_AS;
        """;

    private const string SqlEkstreGovde = """

        WITH birlesik AS (
            SELECT ph.id, N'PERSONEL' AS kaynak_tablo, ph.tarih, ph.tur, ph.aciklama,
                   ph.borc, ph.alacak, ph.defter_sira, ph.supheli_tarih, ph.kaynak
            FROM dbo.APP_KASA_PERSONEL_HAREKET ph
            WHERE ph.personel_id = @pid AND ph.silindi = 0
            UNION ALL
            SELECT h.id, N'KASA', h.tarih,
                   CASE WHEN h.cikan > 0 THEN N'AVANS' ELSE N'IADE' END,
                   h.aciklama, h.giren, h.cikan, h.defter_sira, h.supheli_tarih, h.kaynak
            FROM dbo.APP_KASA_HAREKET h
            WHERE h.personel_id = @pid AND h.silindi = 0
        ),
        y AS (
            SELECT b.*,
                   SUM(b.borc - b.alacak) OVER (ORDER BY b.tarih, b.defter_sira, b.kaynak_tablo
                                                ROWS UNBOUNDED PRECEDING) AS yuruyen_bakiye
            FROM birlesik b
        ),
        f AS (
            SELECT * FROM y
            WHERE (@baslangic IS NULL OR tarih >= @baslangic)
              AND (@bitis     IS NULL OR tarih <= @bitis)
        )
        """;

    private const string SqlEkstre = """

        DECLARE @toplam INT, @borc DECIMAL(18,2), @alacak DECIMAL(18,2), @acilis DECIMAL(18,2);

        """ + SqlEkstreGovde + """

        SELECT @toplam = COUNT(*),
               @borc   = ISNULL(SUM(borc), 0),
               @alacak = ISNULL(SUM(alacak), 0),
               @acilis = ISNULL((SELECT SUM(b.borc - b.alacak) FROM birlesik b
                        WHERE @baslangic IS NOT NULL AND b.tarih < @baslangic), 0)
        FROM f;

        """ + SqlAtlaHesabi + """

        SELECT @toplam AS toplam,
               @borc   AS toplam_borc,
               @alacak AS toplam_alacak,
               @acilis AS acilis,
               CAST(@atla / @limit + 1 AS INT) AS donen_sayfa;

        """ + SqlEkstreGovde + """

        SELECT id, kaynak_tablo, tarih, tur, aciklama, borc, alacak, yuruyen_bakiye,
               defter_sira, supheli_tarih, kaynak
        FROM f
        ORDER BY tarih, defter_sira, kaynak_tablo
        OFFSET @atla ROWS FETCH NEXT @limit ROWS ONLY;
        """;

    /// <summary>
    /// The inner join drops a movement whose person row cannot be found, and this lookup does not
    /// check the person's silindi flag.
    /// </summary>
    private const string SqlPersonelHareketTek = """

        SELECT ph.id, ph.personel_id, p.ad AS personel_ad, ph.defter_sira, ph.tarih, ph.tur, ph.aciklama,
               ph.borc, ph.alacak, ph.supheli_tarih, ph.goc_notu, ph.kaynak, ph.excel_sayfa, ph.excel_satir,
               ph.olusturan_adi, ph.olusturma_t, ph.duzelten_adi, ph.duzeltme_t
        FROM dbo.APP_KASA_PERSONEL_HAREKET ph
        JOIN dbo.APP_KASA_PERSONEL p ON p.id = ph.personel_id
        WHERE ph.id = @id AND ph.silindi = 0;
        """;

    /// <summary>
    /// Copies the running ledger balance for each defter_sira into a temp table, so each count can
    /// look up its balance with one index seek. The unique clustered index fails if two undeleted
    /// movements share a defter_sira. A count's balance is the value at the greatest defter_sira
    /// that is not above its own, or 0 when none exists. PERCENTILE_CONT puts the same median on
    /// every row, and MIN collapses it; for example, differences -10, 0, 5 and 20 give 2.5. sapan
    /// counts the counts whose stored snapshot no longer equals the recomputed balance. nokta_sira
    /// and nokta_adet are computed before the date filter, so numbering at one point does not
    /// change with the range.
    /// </summary>
    private const string SqlSayimListe = """

        SELECT defter_sira,
               SUM(net) OVER (ORDER BY defter_sira ROWS UNBOUNDED PRECEDING) AS yuruyen
        INTO #kasa_yuruyen
        FROM dbo.APP_KASA_HAREKET
        WHERE silindi = 0;

        CREATE UNIQUE CLUSTERED INDEX IX_kasa_yuruyen ON #kasa_yuruyen(defter_sira);

        DECLARE @toplam INT, @ortalama DECIMAL(18,2), @medyan DECIMAL(18,2), @sapan INT;

        SELECT @toplam   = COUNT(*),
               @ortalama = ISNULL(CAST(AVG(q.fark)   AS DECIMAL(18,2)), 0),
               @medyan   = ISNULL(CAST(MIN(q.medyan) AS DECIMAL(18,2)), 0),
               @sapan    = ISNULL(SUM(q.sapma), 0)
        FROM (
            SELECT CAST(s.sayilan - ISNULL(y.yuruyen, 0) AS DECIMAL(18,2)) AS fark,
                   CASE WHEN s.defter_bakiye_snapshot IS NOT NULL
                         AND s.defter_bakiye_snapshot <> ISNULL(y.yuruyen, 0) THEN 1 ELSE 0 END AS sapma,
                   PERCENTILE_CONT(0.5) WITHIN GROUP (
                       ORDER BY CAST(s.sayilan - ISNULL(y.yuruyen, 0) AS DECIMAL(18,2))) OVER () AS medyan
            FROM dbo.APP_KASA_SAYIM s
            OUTER APPLY (SELECT TOP 1 t.yuruyen FROM #kasa_yuruyen t
                         WHERE t.defter_sira <= s.defter_sira ORDER BY t.defter_sira DESC) y
            WHERE s.silindi = 0
              AND (@baslangic IS NULL OR s.tarih >= @baslangic)
              AND (@bitis     IS NULL OR s.tarih <= @bitis)
        ) q;

        """ + SqlAtlaHesabi + """

        SELECT @toplam   AS toplam,
               @ortalama AS ortalama,
               @medyan   AS medyan,
               @sapan    AS sapan,
               CAST(@atla / @limit + 1 AS INT) AS donen_sayfa;

        SELECT s.id, s.tarih, s.defter_sira, ISNULL(y.yuruyen, 0) AS defter_bakiye, s.sayilan,
               s.notu, s.kaynak, s.olusturan_adi, s.defter_bakiye_snapshot,
               s.nokta_sira, s.nokta_adet
        FROM (
            SELECT n.id, n.tarih, n.defter_sira, n.sayilan, n.notu, n.kaynak, n.olusturan_adi,
                   n.defter_bakiye_snapshot,
                   ROW_NUMBER() OVER (PARTITION BY n.defter_sira ORDER BY n.tarih, n.id) AS nokta_sira,
                   COUNT(*)     OVER (PARTITION BY n.defter_sira)                        AS nokta_adet
            FROM dbo.APP_KASA_SAYIM n
            WHERE n.silindi = 0
        ) s
        OUTER APPLY (SELECT TOP 1 t.yuruyen FROM #kasa_yuruyen t
                     WHERE t.defter_sira <= s.defter_sira ORDER BY t.defter_sira DESC) y
        WHERE (@baslangic IS NULL OR s.tarih >= @baslangic)
          AND (@bitis     IS NULL OR s.tarih <= @bitis)
        ORDER BY s.tarih, s.defter_sira, s.id
        OFFSET @atla ROWS FETCH NEXT @limit ROWS ONLY;

        DROP TABLE #kasa_yuruyen;
        """;

    /// <summary>
    /// Rebuilds the list's values for one count using correlated subqueries. nokta_sira counts the
    /// counts at the same defter_sira that come at or before this one in (tarih, id) order, which
    /// matches the ROW_NUMBER order in SqlSayimListe.
    /// </summary>
    private const string SqlSayimTek = """

        SELECT s.id, s.tarih, s.defter_sira,
               ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND defter_sira <= s.defter_sira), 0) AS defter_bakiye,
               s.sayilan, s.notu, s.kaynak, s.olusturan_adi, s.defter_bakiye_snapshot,
               (SELECT COUNT(*) FROM dbo.APP_KASA_SAYIM x
                 WHERE x.silindi = 0 AND x.defter_sira = s.defter_sira
                   AND (x.tarih < s.tarih OR (x.tarih = s.tarih AND x.id <= s.id))) AS nokta_sira,
               (SELECT COUNT(*) FROM dbo.APP_KASA_SAYIM x
                 WHERE x.silindi = 0 AND x.defter_sira = s.defter_sira)             AS nokta_adet
        FROM dbo.APP_KASA_SAYIM s
        WHERE s.id = @id AND s.silindi = 0;
        """;

    private const string SqlNoktaBakiyesi = """

        SELECT ISNULL((SELECT SUM(net) FROM dbo.APP_KASA_HAREKET
                       WHERE silindi = 0 AND defter_sira <= @ds), 0);
        """;

    public KasaRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Sends one batch and reads its three result sets in order, so the NextResultAsync calls must
    /// match the order of the SELECTs. Categories are not filtered, so inactive ones are included,
    /// while deleted personnel are left out. PersonelHareketTurleri is always an empty array here.
    /// </summary>
    public async System.Threading.Tasks.Task<KasaTanimlarDto> GetTanimlarAsync(
        System.Threading.CancellationToken ct = default)
    {
        await using SqlConnection conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using SqlCommand cmd = new SqlCommand("""
            SELECT id, ad, sira, yon, aktif, sistem
            FROM dbo.APP_KASA_KATEGORI
            ORDER BY sira, ad;

            SELECT id, ad, tip, aktif
            FROM dbo.APP_KASA_PERSONEL
            WHERE silindi = 0
            ORDER BY tip, ad COLLATE Turkish_CI_AS;

            SELECT ISNULL(SUM(net), 0) AS guncel_bakiye, MIN(tarih) AS ilk_tarih, MAX(tarih) AS son_tarih
            FROM dbo.APP_KASA_HAREKET
            WHERE silindi = 0;
            """, conn) { CommandTimeout = OkumaTimeout };
        List<KasaKategoriDto> kategoriler = new();
        var personeller = new List<KasaPersonelKisaDto>();
        decimal guncel = 0;
        string? ilk = null;
        string? son = null;
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) kategoriler.Add(KategoriOku(r));
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct)) personeller.Add(PersonelKisaOku(r));
        await r.NextResultAsync(ct);
        // An aggregate without GROUP BY returns one row even when the table is empty. In that case
        // MIN and MAX are NULL, so both dates stay null, and the balance is 0 through ISNULL.
        if (await r.ReadAsync(ct))
        {
            guncel = r.GetDecimal(0);
            ilk = r.IsDBNull(1) ? null : TarihMetni(r.GetDateTime(1));
            son = r.IsDBNull(2) ? null : TarihMetni(r.GetDateTime(2));
        }

        return new KasaTanimlarDto
        {
            Kategoriler = kategoriler,
            PersonelHareketTurleri = Array.Empty<string>(),
            Personeller = personeller,
            GuncelBakiye = guncel,
            IlkTarih = ilk,
            SonTarih = son
        };
    }

    /// <summary>
    /// Returns every category, active or not, ordered by sira and then by name.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<KasaKategoriDto>> GetKategorilerAsync(
        System.Threading.CancellationToken ct = default)
    {
        await using SqlConnection conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using SqlCommand cmd = new SqlCommand("""
            SELECT id, ad, sira, yon, aktif, sistem
            FROM dbo.APP_KASA_KATEGORI
            ORDER BY sira, ad;
            """, conn) { CommandTimeout = OkumaTimeout };
        var liste = new List<KasaKategoriDto>();
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) liste.Add(KategoriOku(r));
        return liste;
    }

    /// <summary>
    /// Returns null when no category has this id; the query has no deleted-row check.
    /// </summary>
    public async System.Threading.Tasks.Task<KasaKategoriDto?> GetKategoriAsync(
        int id, System.Threading.CancellationToken ct = default)
    {
        await using SqlConnection conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await KategoriOkuAsync(conn, null, id, ct);
    }

    public async System.Threading.Tasks.Task<KasaPersonelKisaDto?> GetPersonelKisaAsync(
        int id, System.Threading.CancellationToken ct = default)
    {
        await using SqlConnection conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await PersonelKisaOkuAsync(conn, null, id, ct);
    }

    /// <summary>
    /// Passing null for tx runs the command outside any transaction. SqlClient rejects a command
    /// without its transaction when the connection has one open, so callers inside a transaction
    /// must pass it.
    /// </summary>
    private static async System.Threading.Tasks.Task<KasaKategoriDto?> KategoriOkuAsync(
        SqlConnection conn, SqlTransaction? tx, int id, System.Threading.CancellationToken ct)
    {
        using SqlCommand cmd = new SqlCommand("""
            SELECT id, ad, sira, yon, aktif, sistem
            FROM dbo.APP_KASA_KATEGORI
            WHERE id = @id;
            """, conn, tx) { CommandTimeout = OkumaTimeout };
        cmd.Parameters.AddWithValue("@id", id);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? KategoriOku(r) : null;
    }

    /// <summary>
    /// Deleted people are excluded, so this returns null for them just as it does for an unknown
    /// id.
    /// </summary>
    private static async System.Threading.Tasks.Task<KasaPersonelKisaDto?> PersonelKisaOkuAsync(
        SqlConnection conn, SqlTransaction? tx, int id, System.Threading.CancellationToken ct)
    {
        using SqlCommand cmd = new SqlCommand("""
            SELECT id, ad, tip, aktif
            FROM dbo.APP_KASA_PERSONEL
            WHERE id = @id AND silindi = 0;
            """, conn, tx) { CommandTimeout = OkumaTimeout };
        cmd.Parameters.AddWithValue("@id", id);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? PersonelKisaOku(r) : null;
    }

    /// <summary>
    /// Reads columns by position, so every query feeding it must select id, ad, sira, yon, aktif
    /// and sistem in that order. GetByte requires yon to be a tinyint, and GetString throws if ad
    /// is NULL.
    /// </summary>
    private static KasaKategoriDto KategoriOku(SqlDataReader r)
        => new KasaKategoriDto
        {
            Id = r.GetInt32(0),
            Ad = r.GetString(1),
            Sira = r.GetInt32(2),
            Yon = r.GetByte(3),
            Aktif = r.GetBoolean(4),
            Sistem = r.GetBoolean(5)
        };

    /// <summary>
    /// Also reads by position, so the query must select id, ad, tip and aktif in that order.
    /// </summary>
    private static KasaPersonelKisaDto PersonelKisaOku(SqlDataReader r)
        => new KasaPersonelKisaDto
        {
            Id = r.GetInt32(0),
            Ad = r.GetString(1),
            Tip = r.GetString(2),
            Aktif = r.GetBoolean(3)
        };
}
