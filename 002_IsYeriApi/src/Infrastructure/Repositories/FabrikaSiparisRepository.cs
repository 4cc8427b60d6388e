/*
 * Builds a factory reorder suggestion list from stock, sales and open-order tables, and manages a
 * list of groups hidden from that list. GetOneriListesiAsync runs one batch: its first result set
 * gives a summary per group, and its second gives monthly net sales per group, which becomes a
 * 12-month series on each summary row. Products in an active equivalence group share the group id
 * as their key; all others stand alone under a 'SOLO:' key. EngelleAsync, EngelKaldirAsync and
 * GetEngellilerAsync insert, delete and list rows in the block table, and the summary query
 * filters against that table, so a change shows on the next list call. Each method opens and
 * disposes its own connection.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fabrika → Tedarikçi (Mikro) için öneri listesi okuma implementasyonu.
/// SQL yalnız Mikro tabloları; iki sonuç kümesi tek turda:
///  ① özet (grup başına eldeki / aylık ort / onaylı açık / önerilen)
///  ② son 12 tam ay net satış (yazdırma sparkline için grup×ay)
/// </summary>
public class FabrikaSiparisRepository : IFabrikaSiparisRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Options are read through Depolar each time Sorgu is built, so the warehouse scope is taken
    /// at query time, not fixed at construction.
    /// </summary>
    private readonly IOptions<StokOptions> _stokOptions;

    public FabrikaSiparisRepository(
        SqlConnectionFactory connectionFactory,
        IOptions<StokOptions> stokOptions)
    {
        _connectionFactory = connectionFactory;
        _stokOptions = stokOptions;
    }

    /// <summary>Stok:BakiyeDepolari — varsayılan [1] = Merkez (1).</summary>
    private int[] Depolar => _stokOptions.Value.BakiyeDepolari;

    /// <summary>
    /// The query text is rebuilt on each access because the warehouse list is spliced in as SQL
    /// text from DepoKapsami, while hedefAy stays a parameter. Per group it sums on-hand stock,
    /// excluding cancelled moves and movement kind 9. It also sums net sales for the 12 full months
    /// before the current month: invoices, dispatches and cancelled returns add, and returns
    /// subtract. It adds the remaining quantity on approved, open customer orders. A group is
    /// flagged unit-inconsistent when its members carry more than one distinct primary unit name.
    /// Only unblocked groups with nonzero sales or negative stock come back, ordered by largest
    /// suggestion, then by name.
    /// </summary>
    private string Sorgu => $@"
        DECLARE @bugun    DATE = CAST(DATEADD(HOUR, 3, SYSUTCDATETIME()) AS DATE);  -- TR günü
        DECLARE @ayBasi   DATE = DATEFROMPARTS(YEAR(@bugun), MONTH(@bugun), 1);
        DECLARE @sonStart DATE = DATEADD(MONTH, -12, @ayBasi);                       -- 12 tam ay (cari ay hariç)
        -- Güncel birim TL maliyet için en yeni USD satış kuru (StokMaliyetService.BuildOkuma ile aynı:
        -- TL maliyet = STOK_DOLAR_MALIYET.dolar_maliyeti × güncel kur). Kur yoksa maliyet NULL → 0.
        DECLARE @guncelKur DECIMAL(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);

        -- ① ÖZET: grup başına eldeki / aylık hız / onaylı açık / önerilen
        WITH esles AS (
            SELECT s.sto_kod, s.sto_birim1_ad,
                COALESCE(CAST(g.grup_id AS NVARCHAR(50)), N'SOLO:' + s.sto_kod) AS grup_anahtari,
                COALESCE(g.grup_ad, s.sto_isim)    AS grup_ad,
                COALESCE(g.birim, s.sto_birim1_ad) AS grup_birim
            FROM dbo.STOKLAR s
            LEFT JOIN dbo.APP_MUADIL_GRUP_KALEM k ON k.sto_kod = s.sto_kod
            LEFT JOIN dbo.APP_MUADIL_GRUP g ON g.grup_id = k.grup_id AND g.aktif = 1
            WHERE s.sto_pasif_fl = 0
        ),
        eldeki AS (
            -- Kapsam: Stok:BakiyeDepolari (varsayılan [1] = Merkez; Eskihisar/3 + Muğla/2
            -- Mikro'da 1'e birleştirildi, 2026-06). Formül StokRepository.GetMiktarlarAsync
            -- ile TEK KAYNAK: ikisi de DepoKapsami'den üretiliyor, kopya yok.
            SELECT sth_stok_kod, SUM({DepoKapsami.MiktarCaseSql(Depolar, "")}) AS miktar
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_iptal = 0
              -- cins=9: yıl-sonu sayım / fiili kayıt hareketleri — fiziksel stok değil,
              -- Mikro on-hand'e katmaz (katarsak eldeki şişer; doğrulandı: PRB-240000, YTC-250000).
              AND sth_cins <> 9
              AND {DepoKapsami.KapsamSql(Depolar, "")}
            GROUP BY sth_stok_kod
        ),
        satis AS (
            SELECT stok_kodu, SUM(CASE
                    WHEN hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')           THEN  miktar
                    WHEN hareket_tipi IN ('satis_iade') THEN -miktar
                    ELSE 0 END) AS net12
            FROM dbo.STOK_MALIYET_HAREKET_LOG
            WHERE tarih >= @sonStart AND tarih < @ayBasi
              AND hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade')
            GROUP BY stok_kodu
        ),
        acik AS (
            SELECT sip_stok_kod, SUM(sip_miktar - sip_teslim_miktar) AS acik_miktar
            FROM dbo.SIPARISLER
            WHERE sip_iptal = 0 AND sip_hidden = 0 AND sip_OnaylayanKulNo > 0
              -- Yalnız MÜŞTERİ siparişi: verilen sipariş (satın alma) bize GELECEK maldır,
              -- açık talebe eklenirse fabrika sipariş önerisi ters işaretle şişer.
              AND {"sip_tip = 0 AND sip_cins = 0"}
              AND sip_kapat_fl = 0 AND sip_teslim_miktar < sip_miktar
            GROUP BY sip_stok_kod
        ),
        stok_satir AS (
            SELECT e.grup_anahtari, e.grup_ad, e.grup_birim, e.sto_birim1_ad,
                ISNULL(el.miktar, 0)      AS eldeki,
                ISNULL(sa.net12, 0)       AS net12,
                ISNULL(ac.acik_miktar, 0) AS acik,
                -- Güncel birim TL maliyet (HAM, marjsız). dolar_maliyeti veya kur yoksa NULL →
                -- ne ağırlıklı toplama ne basit ortalamaya girer (maliyetsiz stok ortalamayı bozmaz).
                CASE WHEN dm.dolar_maliyeti > 0 AND @guncelKur > 0
                     THEN CAST(dm.dolar_maliyeti * @guncelKur AS DECIMAL(18,4)) END AS birim_maliyet
            FROM esles e
            LEFT JOIN eldeki el ON el.sth_stok_kod = e.sto_kod
            LEFT JOIN satis  sa ON sa.stok_kodu    = e.sto_kod
            LEFT JOIN acik   ac ON ac.sip_stok_kod = e.sto_kod
            LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = e.sto_kod
        ),
        grup AS (
            SELECT grup_anahtari,
                MIN(grup_ad)                  AS grup_ad,
                MIN(grup_birim)               AS grup_birim,
                COUNT(DISTINCT sto_birim1_ad) AS birim_cesidi,
                SUM(eldeki) AS eldeki, SUM(net12) AS net12, SUM(acik) AS acik,
                -- Satış-ağırlıklı (net12) güncel birim maliyet; pozitif satışı olan maliyetli üyelerin
                -- ortalaması. Hiç pozitif-satışlı maliyetli üye yoksa (örn. yalnız negatif-stok anomalisi)
                -- maliyetli üyelerin basit ortalamasına (AVG NULL'ları yok sayar) düşer.
                CAST(COALESCE(
                    SUM(CASE WHEN birim_maliyet IS NOT NULL AND net12 > 0 THEN net12 * birim_maliyet END)
                        / NULLIF(SUM(CASE WHEN birim_maliyet IS NOT NULL AND net12 > 0 THEN net12 END), 0),
                    AVG(birim_maliyet)
                ) AS DECIMAL(18,4)) AS birim_maliyet
            FROM stok_satir
            GROUP BY grup_anahtari
        )
        SELECT
            grup_anahtari, grup_ad, grup_birim,
            CAST(CASE WHEN birim_cesidi > 1 THEN 1 ELSE 0 END AS BIT) AS birim_tutarsiz,
            CAST(net12 / 12.0 AS DECIMAL(18,4)) AS aylik_ort,
            eldeki, acik AS onayli_acik, (eldeki - acik) AS net_eldeki,
            CASE WHEN (net12 / 12.0) * @hedefAy - (eldeki - acik) > 0
                 THEN CAST((net12 / 12.0) * @hedefAy - (eldeki - acik) AS DECIMAL(18,4))
                 ELSE 0 END AS onerilen_siparis,
            ISNULL(birim_maliyet, 0) AS birim_maliyet
        FROM grup
        WHERE (net12 <> 0 OR eldeki < 0)                -- 23k satır dönmesin: satışı olan + negatif-stok anomalileri
          -- Gelistirici-only ekrandan gizlenen gruplar (APP_FABRIKA_ENGEL) hiç görünmesin.
          AND NOT EXISTS (SELECT 1 FROM dbo.APP_FABRIKA_ENGEL fe WHERE fe.grup_anahtari = grup.grup_anahtari)
        ORDER BY onerilen_siparis DESC, grup_ad;

        -- ② AYLIK DAĞILIM: grup × ay net satış (Sparkline / mevsimsellik)
        WITH esles AS (
            SELECT s.sto_kod,
                COALESCE(CAST(g.grup_id AS NVARCHAR(50)), N'SOLO:' + s.sto_kod) AS grup_anahtari
            FROM dbo.STOKLAR s
            LEFT JOIN dbo.APP_MUADIL_GRUP_KALEM k ON k.sto_kod = s.sto_kod
            LEFT JOIN dbo.APP_MUADIL_GRUP g ON g.grup_id = k.grup_id AND g.aktif = 1
            WHERE s.sto_pasif_fl = 0
        )
        SELECT e.grup_anahtari,
            DATEFROMPARTS(YEAR(l.tarih), MONTH(l.tarih), 1) AS ay,
            SUM(CASE WHEN l.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')           THEN  l.miktar
                     WHEN l.hareket_tipi IN ('satis_iade') THEN -l.miktar
                     ELSE 0 END) AS net
        FROM dbo.STOK_MALIYET_HAREKET_LOG l
        JOIN esles e ON e.sto_kod = l.stok_kodu
        WHERE l.tarih >= @sonStart AND l.tarih < @ayBasi
          AND l.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade')
        GROUP BY e.grup_anahtari, DATEFROMPARTS(YEAR(l.tarih), MONTH(l.tarih), 1);";

    /// <summary>
    /// hedefAy is how many months of average sales to cover. Suggestion = monthly average × hedefAy
    /// − (on-hand − approved open), floored at 0. For net12 120, hedefAy 3, on-hand 20 and open 5,
    /// the average is 10, the target is 30 and net on-hand is 15, so 15 is suggested. With on-hand
    /// 50 the result is 0.
    /// </summary>
    public async Task<IReadOnlyList<FabrikaSiparisSatirDto>> GetOneriListesiAsync(int hedefAy, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The 60-second timeout covers the whole two-statement batch, and both result sets are
        // read through this one command.
        using var cmd = new SqlCommand(Sorgu, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@hedefAy", hedefAy);

        // Mirrors the SQL window: the day is UTC plus three hours, and the sales window is the 12
        // months before the current month's start.
        var bugun    = DateTime.UtcNow.AddHours(3).Date;                 // TR günü
        var ayBasi   = new DateTime(bugun.Year, bugun.Month, 1);
        var sonStart = ayBasi.AddMonths(-12);                            // 12 tam ay (cari ay hariç)
        // Twelve first-of-month dates, oldest first, which must equal the ay values from
        // DATEFROMPARTS for the lookups below to match. If the current month is March, the list
        // runs from March of last year to February.
        var aylar    = Enumerable.Range(0, 12).Select(i => sonStart.AddMonths(i)).ToList();

        using var reader = await cmd.ExecuteReaderAsync(ct);
        // Summary rows are buffered with their key because the monthly set can only be read once
        // this set is fully consumed.
        var taslak = new List<(string Anahtar, FabrikaSiparisSatirDto Dto)>();
        while (await reader.ReadAsync(ct))
        {
            var anahtar = reader["grup_anahtari"]?.ToString() ?? "";
            // BirimMaliyet is member USD cost times the latest USD rate, averaged with positive
            // net12 as weights. For example, members selling 100 at 2 and 300 at 4 give
            // (200+1200)/400 = 3.5. If no costed member has positive sales, it falls back to the
            // plain average of costed members, and to 0 when none has a cost.
            taslak.Add((anahtar, new FabrikaSiparisSatirDto
            {
                GrupAnahtari = anahtar,
                GrupAd = reader["grup_ad"]?.ToString() ?? "",
                Birim = reader["grup_birim"]?.ToString() ?? "",
                BirimTutarsiz = reader["birim_tutarsiz"] != DBNull.Value && Convert.ToBoolean(reader["birim_tutarsiz"]),
                AylikOrt = reader.GetDecimalOrZero("aylik_ort"),
                Eldeki = reader.GetDecimalOrZero("eldeki"),
                OnayliAcik = reader.GetDecimalOrZero("onayli_acik"),
                NetEldeki = reader.GetDecimalOrZero("net_eldeki"),
                OnerilenSiparis = reader.GetDecimalOrZero("onerilen_siparis"),
                BirimMaliyet = reader.GetDecimalOrZero("birim_maliyet")
            }));
        }

        var aylik = new Dictionary<string, Dictionary<DateTime, decimal>>();
        // Moves to the second result set; the forward-only reader cannot return to the first.
        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var anahtar = reader["grup_anahtari"]?.ToString() ?? "";
            var ay = Convert.ToDateTime(reader["ay"]);
            var net = reader.GetDecimalOrZero("net");
            // The inner map for a group is created when its key is first seen. The SQL groups by
            // both key and month, so each pair arrives once.
            if (!aylik.TryGetValue(anahtar, out var harita)) { harita = new Dictionary<DateTime, decimal>(); aylik[anahtar] = harita; }
            harita[ay] = net;
        }

        return taslak.Select(t =>
        {
            // A group with no sales-type movements in the window has no monthly rows, so harita is
            // null and its series is all zeros.
            var harita = aylik.TryGetValue(t.Anahtar, out var h) ? h : null;
            // Months absent from the data become 0m, so Son12Ay always has 12 values in the order
            // of aylar.
            var son12 = aylar.Select(a => harita != null && harita.TryGetValue(a, out var v) ? v : 0m).ToList();
            return t.Dto with { Son12Ay = son12 };
        }).ToList();
    }

    /// <summary>
    /// Hides a group from the suggestion list. The NOT EXISTS guard makes blocking an already
    /// blocked group a no-op that keeps the first row's name and user.
    /// </summary>
    public async Task EngelleAsync(string grupAnahtari, string? grupAd, int? engelleyenKul, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = @"
            INSERT INTO dbo.APP_FABRIKA_ENGEL (grup_anahtari, grup_ad, engelleyen_kul)
            SELECT @ga, @ad, @kul
            WHERE NOT EXISTS (SELECT 1 FROM dbo.APP_FABRIKA_ENGEL WHERE grup_anahtari = @ga);";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@ga", grupAnahtari);
        // DBNull.Value is passed for a null name or user, since a C# null parameter value would be
        // reported as not supplied.
        cmd.Parameters.AddWithValue("@ad", (object?)grupAd ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kul", (object?)engelleyenKul ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns true when a block row was deleted and false when the group was not blocked; the
    /// group can then appear in the list again.
    /// </summary>
    public async Task<bool> EngelKaldirAsync(string grupAnahtari, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "DELETE FROM dbo.APP_FABRIKA_ENGEL WHERE grup_anahtari = @ga;";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@ga", grupAnahtari);
        var silinen = await cmd.ExecuteNonQueryAsync(ct);
        return silinen > 0;
    }

    /// <summary>
    /// Lists blocked groups newest first by olusturma_t. A NULL name becomes an empty string and a
    /// NULL time becomes default(DateTime).
    /// </summary>
    public async Task<IReadOnlyList<FabrikaEngelDto>> GetEngellilerAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = @"
            SELECT grup_anahtari, grup_ad, olusturma_t
            FROM dbo.APP_FABRIKA_ENGEL
            ORDER BY olusturma_t DESC;";
        using var cmd = new SqlCommand(sql, conn);
        var liste = new List<FabrikaEngelDto>();
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            liste.Add(new FabrikaEngelDto
            {
                GrupAnahtari = reader["grup_anahtari"]?.ToString() ?? "",
                GrupAd = reader["grup_ad"]?.ToString() ?? "",
                OlusturmaT = reader["olusturma_t"] != DBNull.Value ? Convert.ToDateTime(reader["olusturma_t"]) : default
            });
        }
        return liste;
    }
}
