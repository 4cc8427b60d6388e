/*
 * Builds salesperson and customer account reports by running raw SQL against the account,
 * account-movement and stock-movement tables and mapping each result row into report DTOs.
 * Balances combine ledger movements with unbilled sales dispatch notes, which are added as debit,
 * and return notes, which are added as credit. Shared SQL fragments are spliced into every query
 * so all reports apply the same pending-note rules. The two due-date reports share one batch: it
 * fills the #kapsam and #acik temp tables, runs a FIFO offset, leaves the acik_kalan CTE open for
 * the caller's own SELECT, and a closing fragment then drops both tables. The single-customer
 * detail repeats the same FIFO in C# with the same ordering key, so its average due date agrees
 * with the list.
 */
namespace IsYeriApi.Infrastructure.Repositories;

using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Plasiyer / müşteri raporları — Mikro tablolarına ham SQL.
/// </summary>
public class CariRaporRepository : ICariRaporRepository
{
    /// <summary>
    /// Hands out an already opened connection on each call. Each public method takes exactly one
    /// connection and disposes it with await using.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through the Kapsam property, which calls CariGrupKapsami.Oku on every access, so group
    /// scopes come from configuration at call time and are not cached.
    /// </summary>
    private readonly IConfiguration _yapilandirma;

    /// <summary>GR cari hesaplarının kod kalıbı.</summary>
    private const string GrCariKodPattern = "120.20.0001%";

    /// <summary>Bekleyen satış irsaliyesi satırının net tutarı (iskontolar düşülmüş, vergi eklenmiş). Alias: "sth".</summary>
    private const string BekleyenSatisNetTutar = "(sth.sth_tutar\n"
        + "                 - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)\n"
        + "                 - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)\n"
        + "                 + ISNULL(sth.sth_vergi, 0))";

    /// <summary>Bekleyen ± delta: satış irsaliyesi borcu artırır, iade irsaliyesi azaltır.</summary>
    private const string BekleyenDelta = "ISNULL(bs.bekleyenTutar, 0) - ISNULL(bi.iadeTutar, 0)";

    /// <summary>Bekleyen satış irsaliyesi satırlarının sahte evrak tipi.</summary>
    private const int BekleyenIrsaliyePseudoEvrakTip = 13;

    /// <summary>Açık dönem SQL'inin açtığı geçici tabloları kapatan son parça.</summary>
    private const string PlasiyerAcikDonemSonu = ";\n        DROP TABLE #acik;\n        DROP TABLE #kapsam;";

    public CariRaporRepository(SqlConnectionFactory connectionFactory, IConfiguration yapilandirma)
    {
        _connectionFactory = connectionFactory;
        _yapilandirma = yapilandirma;
    }

    /// <summary>Raporların ortak cari grup kapsamı (yapılandırmadan okunur).</summary>
    private Common.CariGrupKapsami Kapsam => Common.CariGrupKapsami.Oku(_yapilandirma);

    /// <summary>Bekleyen satış irsaliyeleri: iptal yok, irsaliye, satış ve faturaya bağlanmamış.
    /// Alias: "sth".</summary>
    private static readonly string BekleyenSatisKosul = """
        sth.sth_iptal = 0
              AND sth.sth_evraktip = 1
              AND sth.sth_tip = 1
              AND sth.sth_fat_uid = '00000000-0000-0000-0000-000000000000'
        """;

    /// <summary>Cari başına bekleyen satış (bekSatis) ve bekleyen iade (bekIade) toplamları.</summary>
    internal static readonly string BekleyenCteler = $"""
        bekSatis AS (
            SELECT sth.sth_cari_kodu AS cari_kod, SUM({BekleyenSatisNetTutar}) AS bekleyenTutar
            FROM dbo.STOK_HAREKETLERI sth
            WHERE {BekleyenSatisKosul}
            GROUP BY sth.sth_cari_kodu
        ),
        bekIade AS (
            {IsYeriApi.Common.BekleyenIadeSql.CariBasinaToplam("bis")}
        )
        """;

    /// <summary>
    /// Day zero for weighted due dates. The SQL ozet block measures DATEDIFF from the literal
    /// '2000-01-01', and OrtalamaVadeHesapla and the detail loop convert days back from this value,
    /// so both must stay equal or list and detail dates drift apart.
    /// </summary>
    private static readonly DateTime VadeEpoch = new DateTime(2000, 1, 1);

    /// <summary>Bekleyen satış ve iade CTE'lerini verilen cari kolonuna bağlar. İkisi ayrı
    /// CTE olduğu için ayrı LEFT JOIN'lerle eklenir.</summary>
    private static string BekleyenJoin(string cariKolonu) =>
        $"\n            LEFT JOIN bekSatis bs ON bs.cari_kod = {cariKolonu}\n            LEFT JOIN bekIade  bi ON bi.cari_kod = {cariKolonu}";

    /// <summary>
    /// Sistemdeki plasiyer (cari temsilci kodu) listesi.
    /// kullaniciId null → tüm plasiyerler döner.
    /// kullaniciId dolu → yalnızca bu kullanıcının temsilci_kodu alanında virgülle
    /// ayrılmış listesinde olanlar döner. Kullanıcı aktif değil ise boş liste.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPlasiyerlerAsync(int? kullaniciId = null, CancellationToken ct = default)
    {
        // The connection, command and reader are all disposed when the method returns, including
        // on cancellation or an exception from ExecuteReaderAsync.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;

        // The group filter is produced from this same command before CommandText is set. Its
        // returned SQL text is spliced directly into the WHERE clause, with the bare column name
        // because this query has no alias.
        var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, Kapsam.RaporGruplari, "cari_grup_kodu");

        // Returns distinct trimmed representative codes of visible customers in the report groups.
        // With @kullaniciId set, the code must also appear in that user's comma-separated list,
        // compared under Turkish_CI_AI so case and accents are ignored. A user row that is missing
        // or not active empties the subquery, and so the whole result. Empty split items, as in
        // 'A, ,B', are discarded.
        cmd.CommandText = $"""
            SELECT DISTINCT LTRIM(RTRIM(cari_temsilci_kodu)) AS ad
            FROM dbo.CARI_HESAPLAR
            WHERE cari_iptal = 0 AND cari_hidden = 0
              AND {grupSuzgeci}
              AND ISNULL(LTRIM(RTRIM(cari_temsilci_kodu)), '') <> ''
              AND (@kullaniciId IS NULL OR cari_temsilci_kodu COLLATE Turkish_CI_AI IN (
                    SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                    FROM APP_KULLANICILAR k
                    CROSS APPLY STRING_SPLIT(k.temsilci_kodu, ',') s
                    WHERE k.id = @kullaniciId AND k.aktif = 1
                      AND LTRIM(RTRIM(s.value)) <> ''
                  ))
            ORDER BY ad
            """;
        // A null id is sent as DBNull so the @kullaniciId IS NULL branch matches and every
        // representative is returned. A C# null parameter value would not reach SQL as NULL.
        cmd.Parameters.AddWithValue("@kullaniciId", (object?)kullaniciId ?? DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var list = new List<string>();
        while (await reader.ReadAsync(ct))
        {
            // Null or whitespace names are skipped as a second guard on top of the SQL blank
            // check, so the returned list never holds an empty entry.
            var ad = reader["ad"]?.ToString();
            if (!string.IsNullOrWhiteSpace(ad)) list.Add(ad!);
        }
        return list;
    }

    // Plasiyerin carileri için borç/alacak listesi; bekleyen satış irsaliyeleri borca,
    // bekleyen iadeler alacağa eklenir. Dövizli hareketler güncel kurla TL'ye çevrilir.
    // Pozitif = borçlu, negatif = alacaklı; sıfır bakiyeli cariler listelenmez.
    public async Task<IReadOnlyList<CariRaporHesapSatiri>> GetCariBakiyeAsync(string plasiyer, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        // The filter uses the c. prefix because the query below reads CARI_HESAPLAR under alias c.
        var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, Kapsam.RaporGruplari, "c.cari_grup_kodu");

        // The CTE chain works as follows: bekSatis and bekIade give per-customer pending sale and
        // return totals, gkur gives a current rate per customer and currency, ham sums ledger
        // debit and credit, and bak adds pending sales to debit and returns to credit. Every
        // movement is multiplied by gk.k when that rate is positive, otherwise by its own
        // cha_d_kur, so debit and credit of one currency share a rate. LEFT JOINs keep customers
        // that have no ledger rows, so pending notes alone still produce a balance.
        cmd.CommandText = $"""
            WITH {BekleyenCteler},
            -- GÜNCEL KUR (31.10.2026): carinin USD/EUR hareketleri (karışık TL kartlar dahil) güncel TCMB kuruyla TL'ye çevrilir (CariGuncelKur:
            -- kur her döviz cinsinin NET işaretine göre, bize borçlu → alış, borcumuz → satış; hareket kendi cinsinin kuruyla çarpılır, borç ve
            -- alacak AYNI kuru kullanır → Borç − Alacak = bakiye). Kur NULL (okunamadı) → hareketin kendi kuru (Mikro TL, işlem günü) aynen.
            {CariGuncelKur.Cte("AND c.cari_temsilci_kodu = @plasiyer")},
            ham AS (
                SELECT
                    c.cari_kod,
                    c.cari_unvan1,
                    c.cari_grup_kodu,
                    ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END), 0) AS borc,
                    ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END), 0) AS alacak
                FROM dbo.CARI_HESAPLAR c
                LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h
                    ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
                LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
                WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND c.cari_temsilci_kodu = @plasiyer
                  AND {grupSuzgeci}
                GROUP BY c.cari_kod, c.cari_unvan1, c.cari_grup_kodu
            ),
            bak AS (
                SELECT t.cari_kod, t.cari_unvan1, t.cari_grup_kodu,
                       t.borc   + ISNULL(bs.bekleyenTutar, 0) AS borc,
                       t.alacak + ISNULL(bi.iadeTutar, 0)     AS alacak
                FROM ham t{BekleyenJoin("t.cari_kod")}
            )
            SELECT cari_kod, cari_unvan1, cari_grup_kodu, borc, alacak
            FROM bak
            WHERE ROUND(borc - alacak, 0) <> 0
            """;
        // The one @plasiyer value scopes both the ham CTE and the extra condition passed into
        // CariGuncelKur.Cte, so the rate CTE and the balance CTE see the same customers.
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
        // Binds the rate parameters that the gkur CTE reads, using values GuncelKurSessizOkuAsync
        // reads on this same open connection. It has to run before ExecuteReaderAsync or the batch
        // references unbound parameters.
        PatronRepository.GuncelKurParametreleri(cmd, await PatronRepository.GuncelKurSessizOkuAsync(conn, ct));

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Rows arrive already filtered by ROUND(borc - alacak, 0) <> 0. For example, borc 100.3
        // against alacak 100 rounds to 0 and is left out, while borc 100.6 rounds to 1 and stays.
        var list = new List<CariRaporHesapSatiri>();
        while (await reader.ReadAsync(ct))
        {
            // Text columns fall back to empty strings. The amounts go through GetDecimalOrZero,
            // and borc and alacak stay separate so the caller computes the sign: positive means
            // the customer owes.
            list.Add(new CariRaporHesapSatiri
            {
                Kod = reader["cari_kod"]?.ToString() ?? "",
                Unvan = reader["cari_unvan1"]?.ToString() ?? "",
                GrupKodu = reader["cari_grup_kodu"]?.ToString() ?? "",
                Borc = reader.GetDecimalOrZero("borc"),
                Alacak = reader.GetDecimalOrZero("alacak")
            });
        }
        return list;
    }

    // Plasiyerin GR cari hesaplarındaki hareketler (bekleyen satış/iade irsaliyeleri dahil),
    // sorumluluk merkezi bazında borç/alacak özeti. Sıfır bakiyeli merkezler filtrelenir.
    public async Task<IReadOnlyList<CariRaporGrSatiri>> GetGrBakiyeAsync(string plasiyer, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Customers are chosen by account-code pattern and representative only, without the
        // configured group filter used elsewhere. kaynak unions three branches that each yield
        // (center, debit, credit): ledger rows at their own cha_d_kur, pending sales as debit, and
        // pending returns as credit with a positive amount. Rows are grouped by trimmed
        // responsibility-center code, empty centers are dropped, and HAVING keeps a center only
        // when its rounded debit minus credit is non-zero.
        await using var cmd = new SqlCommand($"""
            WITH grcari AS (
                SELECT cari_kod
                FROM dbo.CARI_HESAPLAR
                WHERE cari_kod LIKE @grPattern AND cari_temsilci_kodu = @plasiyer
            ),
            kaynak AS (
                -- 1) Ham defter
                SELECT LTRIM(RTRIM(ISNULL(h.cha_srmrkkodu, N''))) AS ad,
                       CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END AS borc,
                       CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END AS alacak
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN grcari g ON g.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0

                UNION ALL

                -- 2) Bekleyen SATIŞ irsaliyesi → BORÇ
                SELECT LTRIM(RTRIM(ISNULL(sth.sth_cari_srm_merkezi, N''))),
                       {BekleyenSatisNetTutar},
                       CAST(0 AS float)
                FROM dbo.STOK_HAREKETLERI sth
                JOIN grcari g ON g.cari_kod = sth.sth_cari_kodu
                WHERE {BekleyenSatisKosul}

                UNION ALL

                -- 3) Bekleyen İADE irsaliyesi → ALACAK (tutar pozitif kalır, yön sütundadır)
                SELECT LTRIM(RTRIM(ISNULL(sth.sth_cari_srm_merkezi, N''))),
                       CAST(0 AS float),
                       {IsYeriApi.Common.BekleyenIadeSql.NetTutar("sth")}
                FROM dbo.STOK_HAREKETLERI sth
                JOIN grcari g ON g.cari_kod = sth.sth_cari_kodu
                WHERE {IsYeriApi.Common.BekleyenIadeSql.Kosul("sth")}
            )
            SELECT
                ad,
                ISNULL(SUM(borc), 0)   AS borc,
                ISNULL(SUM(alacak), 0) AS alacak
            FROM kaynak
            WHERE ad <> N''
            GROUP BY ad
            HAVING ROUND(ISNULL(SUM(borc), 0) - ISNULL(SUM(alacak), 0), 0) <> 0
            """, conn);
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
        // The pattern ends with %, so LIKE makes it a prefix match on cari_kod.
        cmd.Parameters.AddWithValue("@grPattern", GrCariKodPattern);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var list = new List<CariRaporGrSatiri>();
        while (await reader.ReadAsync(ct))
        {
            // The center name is never empty here because the query drops N'' centers. The amounts
            // come through GetDecimalOrZero.
            list.Add(new CariRaporGrSatiri
            {
                Ad = reader["ad"]?.ToString() ?? "",
                Borc = reader.GetDecimalOrZero("borc"),
                Alacak = reader.GetDecimalOrZero("alacak")
            });
        }
        return list;
    }

    /// <summary>FIFO sıralama anahtarı; liste ve detay sorguları aynı sırayı kullanmalı.</summary>
    private static string FifoSira(string onEk = "") =>
        $"{onEk}cha_tarihi, {onEk}cha_evrakno_sira, {onEk}vade_t, {onEk}s_tutar";

    /// <summary>
    /// Plasiyerin vade kapsamındaki, net bakiyesi pozitif carileri (#kapsam) ve açık dönem
    /// hareketlerini (#acik) geçici tablolara yazar; ardından FIFO mahsup sonrası kalan açık
    /// borçları veren acik_kalan CTE'sini açık bırakır. Çağıran SELECT'ini ekler ve
    /// <see cref="PlasiyerAcikDonemSonu"/> ile geçici tabloları kapatır.
    /// </summary>
    private static string PlasiyerAcikDonemCte(string grupSuzgeci) => $"""

        SET NOCOUNT ON;
        IF OBJECT_ID('tempdb..#kapsam') IS NOT NULL DROP TABLE #kapsam;
        IF OBJECT_ID('tempdb..#acik')   IS NOT NULL DROP TABLE #acik;

        WITH {BekleyenCteler},
        {CariGuncelKur.Cte("AND c.cari_temsilci_kodu = @plasiyer")},
        hamKapsam AS (
            -- LEFT JOIN (eskiden INNER): hiç cari hareketi olmayıp yalnız bekleyen irsaliyesi
            -- olan bir cari de kapsama girebilmeli, yoksa borcu var ama raporda yok olurdu.
            -- GÜNCEL KUR (31.10.2026, kullanıcı kararı): carinin USD/EUR hareketleri (karışık TL kartlar dahil) güncel TCMB kuruyla
            -- (CariGuncelKur) TL'ye çevrilir; cinsin kuru (kur_usd, kur_eur) #kapsam'a taşınır ve FIFO satırları (aşağıda) AYNI kurla kurulur.
            -- FIFO TL'de güncel kurla yürür: tek cinsli dövizli kartta kur cari başına sabit olduğundan döviz cinsinde yürümekle AYNI sonucu
            -- verir (ölçek değişmezliği), 1 TL'lik kuruş toleransı (bal <= 1) ve TL bekleyen irsaliye satırları doğrudan uyar.
            SELECT c.cari_kod, c.cari_unvan1, c.cari_grup_kodu,
                MAX(CASE WHEN gk.cins = 1 THEN gk.k END) AS kur_usd,
                MAX(CASE WHEN gk.cins = 2 THEN gk.k END) AS kur_eur,
                ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE -h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) END), 0) AS ham
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
            LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
            WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
              AND {grupSuzgeci}   -- Vade Ortalama kapsamı (Cari:VadeOrtalamaGrupKodlari; Lorrelin'da ŞÜPHELİ hariç)
              AND c.cari_temsilci_kodu = @plasiyer
            GROUP BY c.cari_kod, c.cari_unvan1, c.cari_grup_kodu
        )
        SELECT k.cari_kod, k.cari_unvan1, k.cari_grup_kodu, k.kur_usd, k.kur_eur,
            CAST(k.ham + {BekleyenDelta} AS float) AS net
        INTO #kapsam
        FROM hamKapsam k{BekleyenJoin("k.cari_kod")}
        WHERE ROUND(k.ham + {BekleyenDelta}, 0) > 0
        OPTION (RECOMPILE);   -- gerekçe yukarıdaki blokta: portföy 57..812 cari, tek plan hepsine uymuyor

        CREATE UNIQUE CLUSTERED INDEX ix_kapsam ON #kapsam (cari_kod);

        WITH hareket AS (
            SELECT h.cha_kod, h.cha_tarihi, h.cha_evrakno_sira,
                CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * {CariGuncelKur.KartKurlu("k")}
                     ELSE -h.cha_meblag * {CariGuncelKur.KartKurlu("k")} END AS s_tutar,
                CASE
                    WHEN h.cha_tip = 0 AND h.cha_vade < 0 THEN DATEADD(day, -h.cha_vade, h.cha_tarihi)
                    WHEN h.cha_vade BETWEEN 19000101 AND 99991231 THEN TRY_CONVERT(datetime, CONVERT(varchar(8), h.cha_vade))
                    ELSE h.cha_tarihi
                END AS vade_t
            FROM dbo.CARI_HESAP_HAREKETLERI h
            JOIN #kapsam k ON k.cari_kod = h.cha_kod
            WHERE h.cha_iptal = 0

            UNION ALL

            -- Bekleyen SATIŞ irsaliyesi: BORÇ → s_tutar POZİTİF. Belge (seri, sıra) bazında
            -- gruplanır; ekstredeki pseudo satırla aynı granülerlik, yürüyen bakiye aynı sırayı
            -- üretsin diye.
            SELECT sth.sth_cari_kodu, MIN(sth.sth_tarih), sth.sth_evrakno_sira,
                SUM({BekleyenSatisNetTutar}),
                MIN(sth.sth_tarih)
            FROM dbo.STOK_HAREKETLERI sth
            JOIN #kapsam k ON k.cari_kod = sth.sth_cari_kodu
            WHERE {BekleyenSatisKosul}
            GROUP BY sth.sth_cari_kodu, sth.sth_evrakno_seri, sth.sth_evrakno_sira

            UNION ALL

            -- Bekleyen İADE irsaliyesi: ALACAK → s_tutar NEGATİF olmalı. Burada cha_tip kolonu
            -- YOK, işaret ELLE konur (SUM'ın başındaki eksi). Eksi düşerse iade borcu artırır.
            SELECT sth.sth_cari_kodu, MIN(sth.sth_tarih), sth.sth_evrakno_sira,
                -SUM({IsYeriApi.Common.BekleyenIadeSql.NetTutar("sth")}),
                MIN(sth.sth_tarih)
            FROM dbo.STOK_HAREKETLERI sth
            JOIN #kapsam k ON k.cari_kod = sth.sth_cari_kodu
            WHERE {IsYeriApi.Common.BekleyenIadeSql.Kosul("sth")}
            GROUP BY sth.sth_cari_kodu, sth.sth_evrakno_seri, sth.sth_evrakno_sira
        ),
        running AS (
            SELECT *,
                ROW_NUMBER() OVER (PARTITION BY cha_kod ORDER BY {FifoSira("")}) AS rn,
                SUM(s_tutar) OVER (PARTITION BY cha_kod ORDER BY {FifoSira("")}
                                   ROWS UNBOUNDED PRECEDING) AS bal
            FROM hareket
        )
        -- Açık dönem = bakiyenin EN SON sıfırlandığı satırdan sonrası.
        -- bal <= 1: kurus yuvarlama toleransi. Tahsilat faturayi tam kapattiginda
        -- Mikro 0,00x TL artik birakabiliyor; <= 0 olsaydi sifirlanma kacip tum gecmis
        -- devir/karisik gorunurdu. 1 TL alti bakiye = hesap kapanmis sayilir.
        -- Sınır SATIR bazlı (rn0 = bal <= 1 olan en büyük rn) — aynı TARİHTE sıfırlanmadan sonra
        -- gelen fatura açık döneme girsin (date-level olsaydı dışarıda kalır, Σ kalan net
        -- bakiyenin altına düşerdi). rn0 ayrı CTE değil pencere fonksiyonu: `running` böylece
        -- tek kez açılır (gerekçe yukarıdaki #acik bloğunda).
        SELECT rr.cha_kod, rr.s_tutar, rr.vade_t, rr.cha_tarihi, rr.cha_evrakno_sira
        INTO #acik
        FROM (
            SELECT r.*, MAX(CASE WHEN r.bal <= 1 THEN r.rn END) OVER (PARTITION BY r.cha_kod) AS rn0
            FROM running r
        ) rr
        WHERE rr.rn > ISNULL(rr.rn0, 0);

        CREATE CLUSTERED INDEX ix_acik ON #acik (cha_kod, {FifoSira("")});   -- `faturalar` penceresi buradan sırasız okur

        WITH kapanan AS (
            -- FIFO mahsupta kapatılacak (ödenmiş sayılacak) tutar = açık dönem brüt borç − gerçek net
            -- bakiye. Buna sabitlenince Σ kalan TAM olarak net bakiyeye eşit olur (vadesi geçmiş +
            -- gelecek = borç) ve t0'daki kuruş/avans sapmalarından bağımsız kalır.
            SELECT a.cha_kod,
                SUM(CASE WHEN a.s_tutar > 0 THEN a.s_tutar ELSE 0 END) - MAX(k.net) AS tutar
            FROM #acik a JOIN #kapsam k ON k.cari_kod = a.cha_kod
            GROUP BY a.cha_kod
        ),
        faturalar AS (
            -- Açık dönem borç (fatura) kalemleri, eskiden yeniye kümülatif toplamıyla.
            SELECT a.cha_kod, a.vade_t, a.s_tutar,
                SUM(a.s_tutar) OVER (PARTITION BY a.cha_kod ORDER BY {FifoSira("a.")}
                                     ROWS UNBOUNDED PRECEDING) AS kum
            FROM #acik a WHERE a.s_tutar > 0
        ),
        acik_kalan AS (
            -- FIFO mahsup: ödemeler en ESKİ faturayı önce kapatır → kalan açık borç en YENİ faturalardır.
            -- 'kalan' = faturanın hâlâ ödenmemiş kısmı; yaşlandırma (vadesi geçmiş/gelecek) bununla yapılır.
            -- Böylece 'vadesi geçmiş' asla toplam borcu (net bakiye) aşamaz.
            SELECT f.cha_kod, f.vade_t,
                CASE WHEN f.kum - ISNULL(o.tutar, 0) <= 0 THEN 0
                     WHEN f.kum - ISNULL(o.tutar, 0) >= f.s_tutar THEN f.s_tutar
                     ELSE f.kum - ISNULL(o.tutar, 0) END AS kalan
            FROM faturalar f
            LEFT JOIN kapanan o ON o.cha_kod = f.cha_kod
        )
        """;

    // Ortalama vade: FIFO sonrası açık borçların vade günlerinin tutar ağırlıklı ortalaması,
    // vadesi geçmiş ve gelecek açık borçla birlikte.
    public async Task<IReadOnlyList<VadeOrtalamaCariDto>> GetVadeOrtalamaCarilerAsync(string plasiyer, CancellationToken ct = default)
    {
        // The batch below treats each customer's history as ordered by FifoSira and keeps only
        // rows after the last one whose running balance is at most 1. For example, +100 (bal 100),
        // −100 (bal 0), +50 (bal 50), +30 (bal 80) gives rn0 = 2, so rows 3 and 4 form the open
        // period. A negative running balance also counts as closed, and a customer whose last row
        // is at most 1 has no open rows.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        // Uses VadeOrtalamaGruplari, a separate scope from the RaporGruplari used by the balance
        // and reconciliation reports, and the same scope GetVadeTakvimiAsync uses. Both due-date
        // reports therefore cover the same customers.
        var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, Kapsam.VadeOrtalamaGruplari, "c.cari_grup_kodu");
        // The batch first drops any leftover #kapsam and #acik on the session, since SELECT INTO
        // fails if a table already exists. It then fills #kapsam with customers whose rounded net,
        // pending notes included, is above 0, and #acik with their open-period rows, and indexes
        // both. The appended text starts with a comma, so ozet continues the WITH chain after
        // acik_kalan. The closing fragment starts with ';' to end this SELECT before dropping both
        // tables.
        cmd.CommandText = PlasiyerAcikDonemCte(grupSuzgeci) + """
            ,
            ozet AS (
                -- FIFO sonrası kalan (ödenmemiş) tutarlarla: ortalama vade ağırlığı, vadesi geçmiş ve
                -- gelecek hep AÇIK borç üzerinden. Σ kalan = net bakiye → geçmiş+gelecek = borç.
                SELECT cha_kod,
                    SUM(CAST(DATEDIFF(day, '2000-01-01', vade_t) AS float) * kalan) AS pay,
                    SUM(kalan) AS poz,
                    SUM(CASE WHEN vade_t <  CAST(GETDATE() AS date) THEN kalan ELSE 0 END) AS gecmis,
                    SUM(CASE WHEN vade_t >= CAST(GETDATE() AS date) THEN kalan ELSE 0 END) AS gelecek
                FROM acik_kalan GROUP BY cha_kod
            )
            SELECT k.cari_kod, k.cari_unvan1, k.cari_grup_kodu,
                CAST(ROUND(k.net, 0) AS bigint) AS net_bakiye,
                o.pay AS pay,
                o.poz AS poz,
                CAST(ROUND(o.gecmis, 0) AS bigint) AS vadesi_gecmis,
                CAST(ROUND(o.gelecek, 0) AS bigint) AS vadesi_gelecek
            FROM #kapsam k
            JOIN ozet o ON o.cha_kod = k.cari_kod
            ORDER BY k.net DESC
            """ + PlasiyerAcikDonemSonu;
        // Only @plasiyer is added here. It is used both for the rate CTE and for hamKapsam inside
        // the shared batch.
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
        // The only other call that touches the command before execution, so it must supply the
        // rate parameters the batch's CariGuncelKur fragments read.
        await CariGuncelKur.BaglaAsync(cmd, conn, ct);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var list = new List<VadeOrtalamaCariDto>();
        while (await reader.ReadAsync(ct))
        {
            // pay is the sum of days since 2000-01-01 times open amount, and poz is the sum of
            // open amounts. A NULL in either becomes 0, which leads OrtalamaVadeHesapla to return
            // an empty date.
            var pay = reader["pay"] == DBNull.Value ? 0d : Convert.ToDouble(reader["pay"]);
            var poz = reader["poz"] == DBNull.Value ? 0d : Convert.ToDouble(reader["poz"]);
            // The average due day is pay divided by poz. For example, open amounts 100 due at day
            // 9000 and 150 due at day 9010 give (900000 + 1351500) / 250 = 9006.
            var (ort, gun) = OrtalamaVadeHesapla(pay, poz);
            list.Add(new VadeOrtalamaCariDto
            {
                Kod = reader["cari_kod"]?.ToString() ?? "",
                Unvan = reader["cari_unvan1"]?.ToString() ?? "",
                GrupKodu = reader["cari_grup_kodu"]?.ToString() ?? "",
                NetBakiye = reader["net_bakiye"] == DBNull.Value ? 0L : Convert.ToInt64(reader["net_bakiye"]),
                OrtalamaVade = ort,
                GunFark = gun,
                VadesiGecmis = reader["vadesi_gecmis"] == DBNull.Value ? 0L : Convert.ToInt64(reader["vadesi_gecmis"]),
                VadesiGelecek = reader["vadesi_gelecek"] == DBNull.Value ? 0L : Convert.ToInt64(reader["vadesi_gelecek"])
            });
        }
        return list;
    }

    // Vade takvimi: açık borç, vadesi geçmiş olanlar tek satırda, gelecektekiler ay bazında.
    public async Task<IReadOnlyList<VadeTakvimSatiriDto>> GetVadeTakvimiAsync(string plasiyer, CancellationToken ct = default)
    {
        // FIFO in the shared batch: kapanan is the gross open invoice amount minus net, and each
        // invoice's kalan is its cumulative total minus that paid amount, clamped between 0 and
        // the invoice. For invoices 100, 200 and 300 (cumulative 100, 300, 600) with net 250, the
        // paid amount is 350, so the invoices keep 0, 0 and 250. The newest invoices stay open and
        // the sum equals net.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        // Uses the same VadeOrtalamaGruplari scope as GetVadeOrtalamaCarilerAsync, so calendar
        // totals line up with that report's customer set.
        var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, Kapsam.VadeOrtalamaGruplari, "c.cari_grup_kodu");
        // FIFO sonrası AÇIK (ödenmemiş) borcu vadesine göre yaşlandır; toplam = net bakiye.
        cmd.CommandText = PlasiyerAcikDonemCte(grupSuzgeci) + """

            SELECT
                CASE WHEN vade_t < CAST(GETDATE() AS date) THEN 'GECMIS'
                     ELSE CONVERT(varchar(7), vade_t, 126) END AS donem,
                CAST(ROUND(SUM(kalan), 0) AS bigint) AS tutar
            FROM acik_kalan
            WHERE kalan > 0   -- FIFO sonrası açık (ödenmemiş) borcu vadesine göre yaşlandır; toplam = net bakiye
            GROUP BY CASE WHEN vade_t < CAST(GETDATE() AS date) THEN 'GECMIS'
                          ELSE CONVERT(varchar(7), vade_t, 126) END
            ORDER BY CASE WHEN MIN(vade_t) < CAST(GETDATE() AS date) THEN 0 ELSE 1 END,
                     CONVERT(varchar(7), MIN(vade_t), 126)
            """ + PlasiyerAcikDonemSonu;
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
        // Supplies the rate parameters for the batch's CariGuncelKur fragments, which only
        // @plasiyer above does not cover.
        await CariGuncelKur.BaglaAsync(cmd, conn, ct);

        // Every open amount due before today's server date falls into a single 'GECMIS' bucket.
        // Later amounts go under 'yyyy-MM', from CONVERT style 126 cut to 7 characters. Only kalan
        // > 0 rows count, and ORDER BY puts the past bucket first and then months in ascending
        // order.
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var list = new List<VadeTakvimSatiriDto>();
        while (await reader.ReadAsync(ct))
        {
            // Tutar is the bucket sum rounded to whole units in SQL. A NULL becomes 0.
            list.Add(new VadeTakvimSatiriDto
            {
                Donem = reader["donem"]?.ToString() ?? "",
                Tutar = reader["tutar"] == DBNull.Value ? 0L : Convert.ToInt64(reader["tutar"])
            });
        }
        return list;
    }

    // Tek carinin açık dönem hareketleri ve FIFO sonrası kalan faturalardan ortalama vadesi.
    public async Task<CariVadeDetayDto?> GetCariVadeDetayAsync(string cariKod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // One batch for a single customer. @dUsd and @dEur hold the net signed foreign amount per
        // currency; a value of 0 or more picks @usdVar or @eurVar, a negative one picks the Borc
        // variant, and no rows leaves NULL. @netGercek is the ledger net plus pending sales minus
        // pending returns. hareket mirrors the list query without the customer partition, t0 finds
        // the last row with a running balance at most 1, and every later row is returned ordered
        // by vade_t, with unvan and net_gercek repeated on each row.
        await using var cmd = new SqlCommand($"""
            DECLARE @unvan nvarchar(255) = (SELECT cari_unvan1 FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari);
            -- GÜNCEL KUR (31.10.2026, kullanıcı kararı): carinin USD ve EUR hareketleri (karışık TL kartlar dahil) için ayrı kur: o cinsin net
            -- döviz bakiyesi artıysa ALIŞ, eksiyse SATIŞ (CariGuncelKur ile AYNI kural); NULL (o cinste hareket yok ya da kur okunamadı) →
            -- hareketin kendi kuru.
            DECLARE @dUsd float = (SELECT SUM(CASE WHEN h0.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h0.cha_meblag)
                                   FROM dbo.CARI_HESAP_HAREKETLERI h0
                                   WHERE h0.cha_kod = @cari AND h0.cha_iptal = 0 AND h0.cha_cari_cins = 0 AND h0.cha_d_cins = 1);
            DECLARE @dEur float = (SELECT SUM(CASE WHEN h0.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h0.cha_meblag)
                                   FROM dbo.CARI_HESAP_HAREKETLERI h0
                                   WHERE h0.cha_kod = @cari AND h0.cha_iptal = 0 AND h0.cha_cari_cins = 0 AND h0.cha_d_cins = 2);
            DECLARE @kurUsd float = CASE WHEN @dUsd IS NULL THEN NULL WHEN @dUsd >= 0 THEN @usdVar ELSE @usdBorc END;
            DECLARE @kurEur float = CASE WHEN @dEur IS NULL THEN NULL WHEN @dEur >= 0 THEN @eurVar ELSE @eurBorc END;
            DECLARE @netGercek float = (SELECT ISNULL(SUM(CASE WHEN hn.cha_tip = 0 THEN hn.cha_meblag * {CariGuncelKur.SkalerCarpan("hn")}
                                                             ELSE -hn.cha_meblag * {CariGuncelKur.SkalerCarpan("hn")} END), 0)
                                        FROM dbo.CARI_HESAP_HAREKETLERI hn WHERE hn.cha_kod = @cari AND hn.cha_iptal = 0);
            DECLARE @bekSatis float = (SELECT ISNULL(SUM({BekleyenSatisNetTutar}), 0)
                                       FROM dbo.STOK_HAREKETLERI sth
                                       WHERE {BekleyenSatisKosul} AND sth.sth_cari_kodu = @cari);
            DECLARE @bekIade float = (SELECT ISNULL(SUM({IsYeriApi.Common.BekleyenIadeSql.NetTutar("sth")}), 0)
                                      FROM dbo.STOK_HAREKETLERI sth
                                      WHERE {IsYeriApi.Common.BekleyenIadeSql.Kosul("sth")} AND sth.sth_cari_kodu = @cari);
            -- İşaret: satış BORÇ (+), iade ALACAK (−). NetTutar pozitif üretir, eksi burada konur.
            SET @netGercek = @netGercek + @bekSatis - @bekIade;
            WITH hareket AS (
                SELECT h.cha_tarihi, h.cha_evrakno_sira, h.cha_tip, h.cha_evrak_tip, h.cha_cinsi,
                    CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * {CariGuncelKur.SkalerCarpan("h")}
                         ELSE -h.cha_meblag * {CariGuncelKur.SkalerCarpan("h")} END AS s_tutar,
                    CASE
                        WHEN h.cha_tip = 0 AND h.cha_vade < 0 THEN DATEADD(day, -h.cha_vade, h.cha_tarihi)
                        WHEN h.cha_vade BETWEEN 19000101 AND 99991231 THEN TRY_CONVERT(datetime, CONVERT(varchar(8), h.cha_vade))
                        ELSE h.cha_tarihi
                    END AS vade_t
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_kod = @cari AND h.cha_iptal = 0

                UNION ALL

                -- Bekleyen SATIŞ irsaliyesi: BORÇ, vade = belge tarihi (cha_vade karşılığı yok).
                SELECT MIN(sth.sth_tarih), sth.sth_evrakno_sira,
                    CAST(0 AS smallint)                                AS cha_tip,
                    CAST({BekleyenIrsaliyePseudoEvrakTip} AS smallint) AS cha_evrak_tip,
                    CAST(NULL AS tinyint)                              AS cha_cinsi,
                    SUM({BekleyenSatisNetTutar}),
                    MIN(sth.sth_tarih)
                FROM dbo.STOK_HAREKETLERI sth
                WHERE {BekleyenSatisKosul} AND sth.sth_cari_kodu = @cari
                GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira

                UNION ALL

                -- Bekleyen İADE irsaliyesi: ALACAK → s_tutar NEGATİF (eksi ELLE; bu kolonda
                -- cha_tip yön taşımıyor, s_tutar zaten işaretli tutar).
                SELECT MIN(sth.sth_tarih), sth.sth_evrakno_sira,
                    CAST(1 AS smallint)                                AS cha_tip,
                    CAST(901 AS smallint) AS cha_evrak_tip,
                    CAST(NULL AS tinyint)                              AS cha_cinsi,
                    -SUM({IsYeriApi.Common.BekleyenIadeSql.NetTutar("sth")}),
                    MIN(sth.sth_tarih)
                FROM dbo.STOK_HAREKETLERI sth
                WHERE {IsYeriApi.Common.BekleyenIadeSql.Kosul("sth")} AND sth.sth_cari_kodu = @cari
                GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira
            ),
            running AS (
                -- Sıralama anahtarı liste sorgusuyla AYNI olmalı ([FifoSira]); ayrışırsa aynı cari
                -- listede bir ortalama vade, tıklanınca açılan detayda başka bir vade gösterir.
                SELECT *,
                    ROW_NUMBER() OVER (ORDER BY {FifoSira("")}) AS rn,
                    SUM(s_tutar) OVER (ORDER BY {FifoSira("")} ROWS UNBOUNDED PRECEDING) AS bal
                FROM hareket
            ),
            t0 AS ( SELECT MAX(rn) AS rn0 FROM running WHERE bal <= 1 )   -- satır bazlı açık dönem sınırı (bkz. liste sorgusu)
            SELECT @unvan AS unvan, @netGercek AS net_gercek,
                r.cha_tarihi, r.cha_evrakno_sira, r.cha_tip, r.cha_evrak_tip, r.cha_cinsi,
                CAST(ROUND(r.s_tutar, 0) AS bigint) AS tutar,
                r.vade_t
            FROM running r CROSS JOIN t0
            WHERE r.rn > ISNULL(t0.rn0, 0)
            ORDER BY r.vade_t
            """, conn);
        cmd.Parameters.AddWithValue("@cari", cariKod);
        // Only @cari is added explicitly. This is the only other call on the command before
        // execution, so it must bind @usdVar, @usdBorc, @eurVar and @eurBorc used by the batch.
        await CariGuncelKur.BaglaAsync(cmd, conn, ct);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var satirlar = new List<VadeDetaySatiriDto>();
        // Open invoices collected for the FIFO below, with the sequence number kept only as a sort
        // tie-breaker.
        var faturalar = new List<(DateTime tarih, int seri, DateTime vade, long tutar)>();
        double faturaToplam = 0;
        string unvan = "";
        double netGercek = 0;
        while (await reader.ReadAsync(ct))
        {
            // unvan and net_gercek carry the same value on every row, so reading them on each pass
            // simply keeps the last value.
            unvan = reader["unvan"]?.ToString() ?? unvan;
            if (reader["net_gercek"] != DBNull.Value) netGercek = Convert.ToDouble(reader["net_gercek"]);
            var tip = Convert.ToInt32(reader["cha_tip"]);
            var evrakTip = Convert.ToInt32(reader["cha_evrak_tip"]);
            // Pending-note rows carry a NULL cha_cinsi, mapped to -1. VadeTurEtiketi labels those
            // rows by evrak type before it ever looks at cinsi.
            var cinsi = reader["cha_cinsi"] == DBNull.Value ? -1 : Convert.ToInt32(reader["cha_cinsi"]);
            var tutar = reader["tutar"] == DBNull.Value ? 0L : Convert.ToInt64(reader["tutar"]);
            DateTime tarih = Convert.ToDateTime(reader["cha_tarihi"]);
            int seri = reader.GetInt32OrZero("cha_evrakno_sira");
            // vade_t is NULL when TRY_CONVERT rejects an eight-digit value that is not a real
            // date, so the row's transaction date is used instead.
            var vade = reader["vade_t"] == DBNull.Value ? tarih : Convert.ToDateTime(reader["vade_t"]);
            satirlar.Add(new VadeDetaySatiriDto
            {
                Tarih = tarih.ToString("yyyy-MM-dd"),
                Tur = VadeTurEtiketi(tip, evrakTip, cinsi),
                Tutar = tutar,
                VadeTarihi = vade.ToString("yyyy-MM-dd")
            });
            // Only positive rounded amounts count as invoices for the FIFO. Payments and returns
            // affect the result only through netGercek.
            if (tutar > 0) { faturalar.Add((tarih, seri, vade, tutar)); faturaToplam += tutar; }
        }
        // No rows means either the code matched nothing or the last running balance was at most 1,
        // so the customer has no open period.
        if (satirlar.Count == 0) return null;

        // The amount treated as already paid: gross open invoices minus the true net, the same
        // quantity the kapanan CTE computes for the list.
        double c = faturaToplam - netGercek;
        // Sorts by date, sequence, due date and amount, matching FifoSira's cha_tarihi,
        // cha_evrakno_sira, vade_t, s_tutar. The same invoices are then treated as paid here and
        // in the list query.
        faturalar.Sort((a, b) => a.tarih != b.tarih ? a.tarih.CompareTo(b.tarih) : a.seri != b.seri ? a.seri.CompareTo(b.seri) : a.vade != b.vade ? a.vade.CompareTo(b.vade) : a.tutar.CompareTo(b.tutar));
        double sum = 0, pay = 0, toplam = 0;
        foreach (var (tarih, seri, vade, tutar) in faturalar)
        {
            toplam += tutar;
            // The unpaid part of each invoice is its running total minus c, clamped between 0 and
            // the invoice. With invoices 100, 200 and 300 and c = 350, running totals 100 and 300
            // give 0, and 600 gives min(300, 250) = 250.
            var carpici = Math.Min(tutar, Math.Max(0, toplam - c));
            if (carpici <= 0) continue;
            pay += carpici;
            // Weights each remaining part by its due day counted from VadeEpoch, the same scale
            // the list query uses with DATEDIFF from '2000-01-01'.
            sum += (vade - VadeEpoch).TotalDays * carpici;
        }
        // The day offset is not returned by the detail; only the average date goes out.
        var (ort, _) = OrtalamaVadeHesapla(sum, pay);

        return new CariVadeDetayDto
        {
            Kod = cariKod,
            Unvan = unvan,
            NetBakiye = (long)Math.Round(netGercek),
            OrtalamaVade = ort,
            Satirlar = satirlar
        };
    }

    // Mutabakat listesi: plasiyerin sıfırdan farklı bakiyeli carileri, büyükten küçüğe.
    public async Task<IReadOnlyList<MutabakatCariDto>> GetMutabakatCarilerAsync(string plasiyer, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        // Balances in this report use the report group scope, not the due-date scope.
        var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, Kapsam.RaporGruplari, "c.cari_grup_kodu");
        // ham is ledger debit minus credit at each movement's own cha_d_kur, with no current-rate
        // conversion. Pending sales are then added and pending returns subtracted through the
        // bekSatis and bekIade joins. The LEFT JOIN keeps customers with pending notes but no
        // ledger rows. Only non-zero rounded balances are returned, largest first, with ties
        // ordered by title.
        cmd.CommandText = $"""
            WITH {BekleyenCteler},
            ham AS (
                SELECT
                    c.cari_kod,
                    c.cari_unvan1,
                    ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                  - ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS ham
                FROM dbo.CARI_HESAPLAR c
                LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h
                    ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
                WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND c.cari_temsilci_kodu = @plasiyer
                  AND {grupSuzgeci}
                GROUP BY c.cari_kod, c.cari_unvan1
            )
            SELECT
                t.cari_kod,
                t.cari_unvan1,
                CAST(ROUND(t.ham + {BekleyenDelta}, 0) AS bigint) AS bakiye
            FROM ham t{BekleyenJoin("t.cari_kod")}
            WHERE ROUND(t.ham + {BekleyenDelta}, 0) <> 0
            ORDER BY bakiye DESC, t.cari_unvan1
            """;
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var list = new List<MutabakatCariDto>();
        while (await reader.ReadAsync(ct))
        {
            // A positive Bakiye means the customer owes. The value is already rounded to whole
            // units in SQL.
            list.Add(new MutabakatCariDto
            {
                Kod = reader["cari_kod"]?.ToString() ?? "",
                Unvan = reader["cari_unvan1"]?.ToString() ?? "",
                Bakiye = reader["bakiye"] == DBNull.Value ? 0L : Convert.ToInt64(reader["bakiye"])
            });
        }
        return list;
    }

    /// <summary>
    /// Mutabakat föyleri: plasiyerin |bakiye| &gt; esik olan carileri (borcu en çok olandan),
    /// fatura adresleri ve her carinin en son 25 hareketi (bekleyen satış/iade irsaliyeleri
    /// dahil, yürüyen bakiyeyle). Föy bakiyesi en son hareketin bakiyesidir.
    /// </summary>
    public async Task<IReadOnlyList<MutabakatBelge>> GetMutabakatBelgeleriAsync(
        string plasiyer, decimal esik = 0m, CancellationToken ct = default)
    {
        // One connection serves three commands in sequence. Each command's reader is disposed at
        // the end of its block before the next command runs, so only one reader is open on the
        // connection at a time.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Read once so all three queries use the same group scope, even if configuration changes
        // while the method runs.
        var raporGruplari = Kapsam.RaporGruplari;
        var cariler = new List<CariSummaryDto>();

        await using (var cmd = new SqlCommand())
        {
            cmd.Connection = conn;
            // Each command builds its own filter, since the filter text is generated per command.
            var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, raporGruplari, "c.cari_grup_kodu");
            // Header query: a customer qualifies when ABS of its rounded balance exceeds @esik.
            // With the default 0, zero balances drop out. With esik 1000, a balance of −1500 is
            // included and 800 is not. The order of the result becomes the page order of the
            // returned list.
            cmd.CommandText = $"""
                WITH {BekleyenCteler},
                ham AS (
                    SELECT c.cari_kod, c.cari_unvan1, c.cari_vdaire_adi, c.cari_vdaire_no, c.cari_VergiKimlikNo,
                        ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                      - ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS ham
                    FROM dbo.CARI_HESAPLAR c
                    LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
                    WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                      AND c.cari_temsilci_kodu = @plasiyer
                      AND {grupSuzgeci}
                    GROUP BY c.cari_kod, c.cari_unvan1, c.cari_vdaire_adi, c.cari_vdaire_no, c.cari_VergiKimlikNo
                )
                SELECT t.cari_kod, t.cari_unvan1, t.cari_vdaire_adi, t.cari_vdaire_no, t.cari_VergiKimlikNo
                FROM ham t{BekleyenJoin("t.cari_kod")}
                WHERE ABS(ROUND(t.ham + {BekleyenDelta}, 0)) > @esik
                -- PDF sayfa sırası: borcu en çok olandan en aza (net bakiye DESC), eşitlikte ünvan.
                ORDER BY ROUND(t.ham + {BekleyenDelta}, 0) DESC, t.cari_unvan1
                """;
            cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
            cmd.Parameters.AddWithValue("@esik", esik);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                cariler.Add(new CariSummaryDto
                {
                    Kod = reader["cari_kod"]?.ToString(),
                    Unvan = reader["cari_unvan1"]?.ToString(),
                    VergiDairesi = reader["cari_vdaire_adi"]?.ToString(),
                    VergiDaireNo = reader["cari_vdaire_no"]?.ToString(),
                    VergiNo = reader["cari_VergiKimlikNo"]?.ToString()
                });
            }
        }

        // With no qualifying customer, the address and movement queries are skipped.
        if (cariler.Count == 0) return Array.Empty<MutabakatBelge>();

        var adresler = new Dictionary<string, (string? Adres, string? Ilce, string? Il)>(StringComparer.Ordinal);

        await using (var cmd = new SqlCommand())
        {
            cmd.Connection = conn;
            var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, raporGruplari, "c.cari_grup_kodu");
            // Builds one address line from street, neighbourhood, side street and number, adding
            // each part with a separator only when it is non-empty. The LEFT JOIN on the invoice
            // address number yields NULLs when no address row matches. This reads every in-scope
            // customer of the representative; only those in cariler are looked up later.
            cmd.CommandText = $"""
                SELECT c.cari_kod,
                    LTRIM(RTRIM(
                        ISNULL(a.adr_cadde, '') +
                        CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                        CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                        CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                    )) AS adres,
                    a.adr_ilce AS ilce, a.adr_il AS il
                FROM dbo.CARI_HESAPLAR c
                LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                    ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no AND a.adr_iptal = 0
                WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND c.cari_temsilci_kodu = @plasiyer
                  AND {grupSuzgeci}
                """;
            cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var kod = reader["cari_kod"]?.ToString() ?? "";
                // DBNull values become null so the DTO's address fields stay null instead of
                // holding empty strings.
                adresler[kod] = (
                    reader["adres"] == DBNull.Value ? null : reader["adres"]?.ToString(),
                    reader["ilce"] == DBNull.Value ? null : reader["ilce"]?.ToString(),
                    reader["il"] == DBNull.Value ? null : reader["il"]?.ToString());
            }
        }

        var satirlarByCari = new Dictionary<string, List<CariHareketDto>>(StringComparer.Ordinal);

        await using (var cmd = new SqlCommand())
        {
            cmd.Connection = conn;
            var grupSuzgeci = Common.CariGrupKapsami.SqlSuzgeci(cmd, raporGruplari, "c.cari_grup_kodu");
            // hamkapsam and carikapsam repeat the header's balance and threshold expression.
            // gruplar collapses ledger rows per document, with amounts times cha_d_kur, and adds
            // pending sales (tip 0) and returns (tip 1) as pseudo rows. bakiyeli computes a
            // running balance per customer in ascending document order. ranked numbers the rows in
            // exactly the reverse order, so rn <= 25 keeps the newest 25, each carrying its
            // balance after that movement.
            cmd.CommandText = $"""
                WITH {BekleyenCteler},
                hamkapsam AS (
                    -- LEFT JOIN (eskiden INNER): yalnız bekleyen irsaliyesi olan cari de föy almalı.
                    SELECT c.cari_kod,
                        ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END), 0) AS ham
                    FROM dbo.CARI_HESAPLAR c
                    LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
                    WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                      AND c.cari_temsilci_kodu = @plasiyer
                      AND {grupSuzgeci}
                    GROUP BY c.cari_kod
                ),
                carikapsam AS (
                    -- Eşik başlık sorgusuyla BİREBİR aynı ifade olmalı; ayrışırsa başlığı basılan
                    -- bir cari için hiç hareket gelmez ve föy 0 bakiye ile çıkar.
                    SELECT t.cari_kod
                    FROM hamkapsam t{BekleyenJoin("t.cari_kod")}
                    WHERE ABS(ROUND(t.ham + {BekleyenDelta}, 0)) > @esik
                ),
                gruplar AS (
                    SELECT
                        cha.cha_kod,
                        MIN(cha.cha_Guid)        AS cha_Guid,
                        MIN(cha.cha_tarihi)      AS cha_tarihi,
                        cha.cha_evrak_tip,
                        cha.cha_evrakno_seri,
                        cha.cha_evrakno_sira,
                        cha.cha_belge_no,
                        MIN(cha.cha_aciklama)    AS cha_aciklama,
                        MIN(cha.cha_belge_tarih) AS cha_belge_tarih,
                        SUM(cha.cha_meblag * cha.cha_d_kur) AS cha_meblag,
                        cha.cha_tip
                    FROM dbo.CARI_HESAP_HAREKETLERI cha
                    JOIN carikapsam k ON k.cari_kod = cha.cha_kod
                    WHERE cha.cha_iptal = 0
                    GROUP BY cha.cha_kod, cha.cha_evrak_tip, cha.cha_evrakno_seri,
                             cha.cha_evrakno_sira, cha.cha_belge_no, cha.cha_tip

                    UNION ALL

                    -- Bekleyen SATIŞ irsaliyesi → pseudo BORÇ satırı (ekstre koluyla aynı sözleşme).
                    SELECT
                        sth.sth_cari_kodu,
                        MIN(sth.sth_Guid),
                        MIN(sth.sth_tarih),
                        CAST({BekleyenIrsaliyePseudoEvrakTip} AS smallint),
                        sth.sth_evrakno_seri,
                        sth.sth_evrakno_sira,
                        MIN(sth.sth_belge_no),
                        {IsYeriApi.Common.IrsaliyeEvrakNotuSql.Aciklama("sth", "evraknot")},
                        MIN(sth.sth_tarih),
                        SUM({BekleyenSatisNetTutar}),
                        CAST(0 AS smallint)
                    FROM dbo.STOK_HAREKETLERI sth
                    JOIN carikapsam k ON k.cari_kod = sth.sth_cari_kodu{IsYeriApi.Common.IrsaliyeEvrakNotuSql.Apply("sth", "evraknot")}
                    WHERE {BekleyenSatisKosul}
                    GROUP BY sth.sth_cari_kodu, sth.sth_evrakno_seri, sth.sth_evrakno_sira

                    UNION ALL

                    -- Bekleyen İADE irsaliyesi → pseudo ALACAK satırı. AYRI kol olmak zorunda:
                    -- satış koluna OR ile eklenseydi aynı (seri, sıra) tek gruba düşer, cha_tip
                    -- tek değere indirgenir ve iki belge sessizce birbirini götürürdü.
                    SELECT
                        sth.sth_cari_kodu,
                        MIN(sth.sth_Guid),
                        MIN(sth.sth_tarih),
                        CAST(901 AS smallint),
                        sth.sth_evrakno_seri,
                        sth.sth_evrakno_sira,
                        MIN(sth.sth_belge_no),
                        {IsYeriApi.Common.IrsaliyeEvrakNotuSql.Aciklama("sth", "evraknot")},
                        MIN(sth.sth_tarih),
                        SUM({IsYeriApi.Common.BekleyenIadeSql.NetTutar("sth")}),
                        CAST(1 AS smallint)
                    FROM dbo.STOK_HAREKETLERI sth
                    JOIN carikapsam k ON k.cari_kod = sth.sth_cari_kodu{IsYeriApi.Common.IrsaliyeEvrakNotuSql.Apply("sth", "evraknot")}
                    WHERE {IsYeriApi.Common.BekleyenIadeSql.Kosul("sth")}
                    GROUP BY sth.sth_cari_kodu, sth.sth_evrakno_seri, sth.sth_evrakno_sira
                ),
                bakiyeli AS (
                    SELECT g.*,
                        SUM(CASE WHEN g.cha_tip = 0 THEN g.cha_meblag
                                 WHEN g.cha_tip = 1 THEN -g.cha_meblag ELSE 0 END)
                            OVER (PARTITION BY g.cha_kod
                                  ORDER BY g.cha_tarihi, g.cha_evrakno_sira, g.cha_evrak_tip,
                                           g.cha_evrakno_seri, g.cha_belge_no, g.cha_tip
                                  ROWS UNBOUNDED PRECEDING) AS cha_bakiye
                    FROM gruplar g
                ),
                ranked AS (
                    SELECT *,
                        ROW_NUMBER() OVER (PARTITION BY cha_kod
                            ORDER BY cha_tarihi DESC, cha_evrakno_sira DESC, cha_evrak_tip DESC,
                                     cha_evrakno_seri DESC, cha_belge_no DESC, cha_tip DESC) AS rn
                    FROM bakiyeli
                )
                SELECT cha_kod, cha_Guid, cha_tarihi, cha_evrak_tip, cha_evrakno_seri,
                       cha_evrakno_sira, cha_belge_no, cha_aciklama, cha_belge_tarih,
                       cha_meblag, cha_tip, cha_bakiye
                FROM ranked
                WHERE rn <= 25
                ORDER BY cha_kod, rn
                """;
            cmd.Parameters.AddWithValue("@plasiyer", plasiyer);
            cmd.Parameters.AddWithValue("@esik", esik);
            // Rows arrive ordered by customer and then newest first, so each per-customer list
            // keeps that order.
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var kod = reader["cha_kod"]?.ToString() ?? "";
                if (!satirlarByCari.TryGetValue(kod, out var liste))
                {
                    // A list is created on a customer's first row. Capacity 25 matches the rn <=
                    // 25 limit.
                    liste = new List<CariHareketDto>(25);
                    satirlarByCari[kod] = liste;
                }
                var evrakTipRaw = reader["cha_evrak_tip"];
                // A NULL evrak type is treated as 0 for the note text, while the raw value is kept
                // as-is in EvrakTip.
                var evrakTip = evrakTipRaw == DBNull.Value ? 0 : Convert.ToInt32(evrakTipRaw);
                liste.Add(new CariHareketDto
                {
                    Guid = reader["cha_Guid"].ToString()!,
                    Tarih = reader["cha_tarihi"],
                    EvrakTip = evrakTipRaw,
                    Seri = reader["cha_evrakno_seri"]?.ToString(),
                    Sira = reader["cha_evrakno_sira"],
                    BelgeNo = reader["cha_belge_no"]?.ToString(),
                    BelgeTarihi = reader["cha_belge_tarih"] != DBNull.Value ? Convert.ToDateTime(reader["cha_belge_tarih"]) : (DateTime?)null,
                    Aciklama = IsYeriApi.Common.IadeNotu.EkstreGosterim(evrakTip, reader["cha_aciklama"]?.ToString()),
                    Meblag = reader.GetDecimalOrZero("cha_meblag"),
                    Bakiye = reader.GetDecimalOrNull("cha_bakiye"),
                    Tip = reader["cha_tip"]
                });
            }
        }

        var sonuc = new List<MutabakatBelge>(cariler.Count);
        // Iterates in header order, so the result keeps the balance-descending page order.
        foreach (var cari in cariler)
        {
            var kod = cari.Kod ?? "";
            var liste = satirlarByCari.TryGetValue(kod, out var l) ? l : new List<CariHareketDto>();
            // liste[0] is the newest movement, so its running balance is the sheet balance. For
            // movements +100, −40 and +10, index 0 holds 70. A customer without rows gets an empty
            // list and 0.
            var son = liste.Count > 0 ? liste[0].Bakiye ?? 0m : 0m;
            // The with expression copies the summary and fills in address fields. Customers
            // without an address entry are passed on unchanged.
            var gib = adresler.TryGetValue(kod, out var adres)
                ? cari with { Adres = adres.Adres, Ilce = adres.Ilce, Il = adres.Il }
                : cari;
            sonuc.Add(new MutabakatBelge { Cari = gib, SonHareketler = liste, Bakiye = son });
        }
        return sonuc;
    }

    /// <summary>Ağırlıklı vade gününden (2000-01-01'den gün) tarih ve bugüne (UTC+3) gün farkı.
    /// Ağırlık toplamı 0 ise boş döner.</summary>
    private static (string, int) OrtalamaVadeHesapla(double pay, double net)
    {
        // Zero total weight returns an empty date and a 0-day difference rather than dividing by
        // zero.
        if (net == 0d) return ("", 0);
        // Rounds to a whole day. For example, pay 2,250,000 over weight 250 gives day 9000.
        var gun = Math.Round(pay / net);
        // Clamped to between −36525 and 73050 days so that AddDays stays within DateTime's range
        // for extreme weights.
        gun = Math.Max(-36525d, Math.Min(73050d, gun));
        var vade = VadeEpoch.AddDays(gun);
        // Today is taken as UTC plus three hours rather than the server's local clock.
        var bugun = DateTime.UtcNow.AddHours(3d).Date;
        // A negative day difference means the average due date is already in the past.
        return (vade.ToString("yyyy-MM-dd"), (vade.Date - bugun).Days);
    }

    /// <summary>Vade detay satırının tür etiketi.</summary>
    private static string VadeTurEtiketi(int tip, int evrak, int cinsi)
    {
        // Pseudo evrak types are checked first. The pending-sale rows carry tip 0 and the return
        // rows tip 1, so otherwise they would fall into the generic debit and credit branches.
        if (evrak == BekleyenIrsaliyePseudoEvrakTip) return "Bekleyen İrsaliye";
        if (evrak == 901) return "İade İrsaliyesi";
        // Debit rows get the invoice label only for two evrak values; every other debit row is
        // labelled as a plain debit.
        if (tip == 0) return evrak == 0 || evrak == 63 ? "Fatura" : "Borç";
        // Credit rows are labelled by cinsi. Any value not listed, including −1 from a NULL, falls
        // back to the generic collection label.
        return cinsi switch
        {
            0 => "Nakit",
            1 or 3 => "Çek",
            2 => "Senet",
            17 => "Havale",
            19 or 41 => "Kredi Kartı",
            _ => "Tahsilat"
        };
    }
}
