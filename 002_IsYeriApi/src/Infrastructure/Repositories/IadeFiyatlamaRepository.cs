/*
 * Prices unbilled sales-return dispatch lines by matching each return line against the customer's
 * earlier sales through IadeLifoEslestirme. It then rewrites the line's unit price, discounts and
 * VAT fields in STOK_HAREKETLERI and adds a log row to APP_IRSALIYE_FIYAT_LOG for each written
 * line. FiyatlaAsync drives the flow: SatirlariOkuAsync loads the document, the size, scope and
 * lock checks run, DefterOkuAsync loads the ledger for the base cari, Hesapla and Karar turn each
 * line into a Hesap decision, and YazAsync writes the changed lines and, through KilitleAsync, the
 * lock inside one transaction. The other public methods only read: a pending list, an audit
 * summary, sweep candidates and a per-cari instruction document. Each public method opens its own
 * connection, and the only instance state is the three injected dependencies.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fields are set once in the constructor and never reassigned, so calls share no mutable state.
/// All SQL uses the alias sth for STOK_HAREKETLERI, because the condition constants below are
/// pasted in as text.
/// </summary>
public class IadeFiyatlamaRepository : IIadeFiyatlamaRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through CurrentValue on each use rather than copied in the constructor, so a changed
    /// configuration is seen by the next call.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;
    private readonly ILogger<IadeFiyatlamaRepository> _logger;

    private const string BosGuid = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Pasted into SQL as raw text and needs the alias sth. GetDenetimAsync,
    /// GetSupurulecekBelgelerAsync, SatirlariOkuAsync and KilitleAsync spell out the same
    /// conditions literally, so editing this constant does not change those queries.
    /// </summary>
    private const string SatisIadesiKosul = "sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1";
    private const string FaturalanmamisKosul = "sth.sth_fat_uid = @bos";
    /// <summary>
    /// FiyatlaAsync refuses documents with more than MaksSatir lines. YazAsync sends ParcaSatir
    /// lines per batch: 200 lines become batches of 80, 80 and 40, and each line adds up to 15
    /// parameters plus 6 shared ones (80 × 15 + 6 = 1206), which stays under SQL Server's
    /// 2100-parameter limit.
    /// </summary>
    private const int MaksSatir = 200;
    private const int ParcaSatir = 80;
    /// <summary>
    /// Serves as the default and the maximum ledger look-back in months in FiyatlaAsync. Several
    /// commands also use the same value as their CommandTimeout in seconds. GetDenetimAsync writes
    /// its own 60-month window directly in SQL.
    /// </summary>
    private const int VarsayilanAy = 60;
    private const int KdvTanimsizPointer = 0;
    /// <summary>
    /// Seconds added to the last log time in the sweep query. An update stamped up to five seconds
    /// after the log entry therefore does not count as a newer change.
    /// </summary>
    private const int LogCozunurlukPayiSaniye = 5;

    public IadeFiyatlamaRepository(SqlConnectionFactory connectionFactory,
        IOptionsMonitor<MikroDamgaKurali> damga, ILogger<IadeFiyatlamaRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
        _logger = logger;
    }

    /// <summary>
    /// Null when no automation user is configured. GetDenetimAsync then sends DBNull, and the
    /// comparison "sth_lastup_user = NULL" is never true, so the processed-line count comes back as
    /// zero.
    /// </summary>
    private short? OtomasyonKullaniciNo => _damga.CurrentValue.OtomasyonKullaniciNo;

    /// <summary>
    /// Only leading whitespace is removed, and the comparison is ordinal. A null code gives false.
    /// " 120.20.0001" passes, but "1200.5" fails because the dot right after 120 is required.
    /// </summary>
    internal static bool MusteriCarisiMi(string? cariKod) =>
        (cariKod ?? "").TrimStart().StartsWith("120.", StringComparison.Ordinal);

    /// <summary>
    /// Removes the last segment only when the code has exactly four dot-separated parts.
    /// "120.20.0001.05" becomes "120.20.0001", while "120.20.0001" and a null input (which becomes
    /// "") come back trimmed and unchanged. DefterOkuAsync pairs the result with a LIKE on
    /// two-digit sub-accounts.
    /// </summary>
    internal static string TabanCari(string? cariKod)
    {
        var c = (cariKod ?? "").Trim();
        var parcalar = c.Split('.');
        if (parcalar.Length != 4) return c;
        return string.Join('.', parcalar[0], parcalar[1], parcalar[2]);
    }

    /// <summary>
    /// Rounds midpoints away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35, where the
    /// default banker's rounding would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => System.Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The matched price is already net, so the new line carries no discounts and all six discount
    /// slots are zero. For example, 12.3456 × 3 = 37.0368, which rounds to 37.04.
    /// </summary>
    private static (decimal Net, decimal[] Isk) SatirHesapla(decimal netBirimFiyat, decimal miktar) =>
        (R2(netBirimFiyat * miktar), new decimal[6]);

    /// <summary>
    /// Turns the six stored discount amounts into percentages through IskontoKademe, using the
    /// rounded gross (price × quantity) as the base. The result is only shown as the old discount
    /// rates.
    /// </summary>
    private static decimal[] Yuzdeler(decimal bfiyat, decimal miktar, IReadOnlyList<decimal> iskTutar) =>
        IskontoKademe.Yuzdeler(R2(bfiyat * miktar), iskTutar, 6);

    /// <summary>
    /// Drops zero tiers but keeps the order of the rest, so the old rates list shows only the tiers
    /// that were used.
    /// </summary>
    private static IReadOnlyList<decimal> DoluKademeler(IReadOnlyList<decimal> oranlar) =>
        oranlar.Where(o => o != 0m).ToList();

    /// <summary>
    /// Subtracts the discounts from the rounded gross and floors the result at zero. With 10 × 3 =
    /// 30 and discounts 5 and 30, the net is 0, not -5.
    /// </summary>
    private static decimal NetTutar(decimal bfiyat, decimal miktar, IReadOnlyList<decimal> iskTutar)
    {
        var net = R2(bfiyat * miktar) - iskTutar.Sum();
        return net < 0m ? 0m : net;
    }

    /// <summary>
    /// Full access skips the check. Otherwise the line's salesperson code, trimmed and compared
    /// with DbCollation.TurkishCiAi, must appear in the caller's comma-separated codes. An empty
    /// code list always throws, and a null salesperson becomes "", which can never match because
    /// KodlariAyikla drops empty entries.
    /// </summary>
    private static void ScopeKontrol(bool tamErisim, string? temsilciKodu, string? plasiyer)
    {
        if (tamErisim) return;
        var kodlar = KodlariAyikla(temsilciKodu);
        if (kodlar.Count == 0 || !kodlar.Contains((plasiyer ?? "").Trim(), DbCollation.TurkishCiAi))
            throw new YetkiYokException("Bu iade irsaliyesi sizin kapsamınızda değil.");
    }

    /// <summary>
    /// " A, ,B " gives ["A","B"]. Blank entries are removed, duplicates are kept, and a null or
    /// blank input gives an empty list.
    /// </summary>
    private static List<string> KodlariAyikla(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return new List<string>();
        return csv.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
    }

    /// <summary>
    /// Lists pending return documents dated on or after baslangic. A restricted caller with no
    /// codes gets an empty list before any connection is opened.
    /// </summary>
    public async Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetBekleyenlerAsync(
        bool tamErisim, string? temsilciKodu, DateTime baslangic)
    {
        var plasiyerlar = KodlariAyikla(temsilciKodu);
        if (!tamErisim && plasiyerlar.Count == 0)
            return Array.Empty<IadeIrsaliyeListeDto>();

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Builds one placeholder per code (@pk0, @pk1, …) and collates both sides as
        // Turkish_CI_AI. The filter is added whenever codes are given, so a full-access caller who
        // passes codes still sees only those salespeople.
        var plasiyerFiltresi = plasiyerlar.Count > 0
            ? $" AND sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", plasiyerlar.Select((_, i) => $"@pk{i} COLLATE Turkish_CI_AI"))})"
            : "";

        // Groups by series, number and cari, and takes the earliest row date as the document date.
        // The net sums each row's rounded price × quantity minus its six discounts, and sifirli
        // counts the rows whose unit price is zero.
        var sql = $@"
            SELECT sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   CAST(MIN(sth.sth_tarih) AS date) AS tarih,
                   sth.sth_cari_kodu AS cari,
                   MAX(ca.cari_unvan1) AS unvan,
                   MAX(sth.sth_cari_srm_merkezi) AS srmrk,
                   MAX(sth.sth_plasiyer_kodu) AS plasiyer,
                   COUNT(*) AS satir_sayisi,
                   SUM(ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2)
                       - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0) - ISNULL(sth.sth_iskonto3,0)
                       - ISNULL(sth.sth_iskonto4,0) - ISNULL(sth.sth_iskonto5,0) - ISNULL(sth.sth_iskonto6,0)) AS net,
                   SUM(CASE WHEN sth.sth_birimfiyat = 0 THEN 1 ELSE 0 END) AS sifirli
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = sth.sth_cari_kodu
            WHERE sth.sth_iptal = 0
              AND {SatisIadesiKosul}
              AND {FaturalanmamisKosul}
              AND sth.sth_cari_kodu LIKE N'120.%'
              AND sth.sth_tarih >= @baslangic{plasiyerFiltresi}
            GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira, sth.sth_cari_kodu
            ORDER BY MIN(sth.sth_tarih) DESC, sth.sth_evrakno_sira DESC";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = VarsayilanAy;
        cmd.Parameters.AddWithValue("@bos", Guid.Parse(BosGuid));
        // Only the date part is sent, so every row from midnight of that day onward is included.
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);

        for (int i = 0; i < plasiyerlar.Count; i++)
            cmd.Parameters.AddWithValue($"@pk{i}", plasiyerlar[i]);

        await using var r = await cmd.ExecuteReaderAsync();
        var liste = new List<IadeIrsaliyeListeDto>();
        while (await r.ReadAsync())
        {
            // Metin turns blank text into null. The net is rounded again to two decimals after the
            // SQL sum.
            liste.Add(new IadeIrsaliyeListeDto {
                Seri = Metin(r["seri"]), Sira = r.GetInt32OrZero("sira"),
                Tarih = r["tarih"] == DBNull.Value ? null : Convert.ToDateTime(r["tarih"]),
                CariKodu = Metin(r["cari"]), CariUnvan = Metin(r["unvan"]),
                SrmrkKodu = Metin(r["srmrk"]), Plasiyer = Metin(r["plasiyer"]),
                SatirSayisi = r.GetInt32OrZero("satir_sayisi"),
                NetTutar = R2(r.GetDecimalOrZero("net")),
                SifirFiyatliSatir = r.GetInt32OrZero("sifirli")
            });
        }
        return liste;
    }

    /// <summary>
    /// Gives null for a null value, for DBNull (whose ToString is empty) and for whitespace-only
    /// text. Any other value comes back trimmed, so "  AB " becomes "AB".
    /// </summary>
    private static string? Metin(object v)
    {
        var s = v?.ToString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Runs all three queries in one batch and reads the result sets in order from a single reader.
    /// Only the third set is limited by the limit argument.
    /// </summary>
    public async Task<IadeDenetimDto> GetDenetimAsync(int limit, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Üç sorgu, tek tur:
        //  1) Bekleyen iade satırlarının özeti
        //  2) Son iade-fiyatla log kaydının zamanı
        //  3) Satışla eşleşmeyen bekleyen satırlar, net tutara göre
        const string sql = @"
            SELECT COUNT(*) AS satir,
                   COUNT(DISTINCT CONCAT(sth.sth_evrakno_seri, N'|', sth.sth_evrakno_sira)) AS belge,
                   SUM(CAST(sth.sth_kilitli AS int)) AS kilitli,
                   SUM(CASE WHEN sth.sth_lastup_user = @oto THEN 1 ELSE 0 END) AS islenen,
                   SUM(CASE WHEN sth.sth_cari_kodu LIKE N'120.20.0001%'
                            THEN CASE WHEN sth.sth_vergi_pntr = ISNULL(sto.sto_toptan_vergi, -1) THEN 1 ELSE 0 END
                            ELSE CASE WHEN sth.sth_vergi_pntr = 0 AND sth.sth_vergi = 0 THEN 1 ELSE 0 END END) AS kdv_uyan
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_iptal = 0 AND sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_fat_uid = @bos
              AND sth.sth_cari_kodu LIKE N'120.%';

            SELECT MAX(olusturma_t) AS son FROM dbo.APP_IRSALIYE_FIYAT_LOG WHERE aksiyon = 'iade-fiyatla';

            SELECT TOP (@limit)
                   sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   CAST(sth.sth_tarih AS date) AS tarih, sth.sth_cari_kodu AS cari,
                   ca.cari_unvan1 AS unvan, NULLIF(sth.sth_cari_srm_merkezi, N'') AS srmrk,
                   sth.sth_plasiyer_kodu AS plasiyer, sth.sth_satirno AS satirno,
                   sth.sth_stok_kod AS stok, sto.sto_isim AS stok_isim,
                   sth.sth_miktar AS miktar, sto.sto_birim1_ad AS birim,
                   sth.sth_birimfiyat AS bfiyat,
                   ROUND(sth.sth_tutar - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0)
                       - ISNULL(sth.sth_iskonto3,0) - ISNULL(sth.sth_iskonto4,0)
                       - ISNULL(sth.sth_iskonto5,0) - ISNULL(sth.sth_iskonto6,0), 2) AS net,
                   CAST(sth.sth_kilitli AS int) AS kilitli,
                   CASE WHEN EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI x
                                     WHERE x.sth_cari_kodu = sth.sth_cari_kodu
                                       AND x.sth_stok_kod = sth.sth_stok_kod
                                       AND x.sth_iptal = 0 AND x.sth_tip = 1
                                       AND ISNULL(x.sth_normal_iade, 0) = 0 AND x.sth_evraktip IN (1, 4)
                                       AND x.sth_miktar > 0)
                        THEN 0 ELSE 1 END AS hic_satis_yok
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = sth.sth_cari_kodu
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            CROSS APPLY (SELECT CASE WHEN LEN(sth.sth_cari_kodu) - LEN(REPLACE(sth.sth_cari_kodu, N'.', N'')) = 3
                                     THEN LEFT(sth.sth_cari_kodu,
                                               LEN(sth.sth_cari_kodu) - CHARINDEX(N'.', REVERSE(sth.sth_cari_kodu)))
                                     ELSE sth.sth_cari_kodu END AS taban) t
            WHERE sth.sth_iptal = 0 AND sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_fat_uid = @bos
              AND sth.sth_cari_kodu LIKE N'120.%'
              AND NOT EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI h
                              WHERE (h.sth_cari_kodu = t.taban OR h.sth_cari_kodu LIKE t.taban + N'.[0-9][0-9]')
                                AND h.sth_stok_kod = sth.sth_stok_kod
                                AND h.sth_iptal = 0 AND h.sth_tip = 1
                                AND ISNULL(h.sth_normal_iade, 0) = 0 AND h.sth_evraktip IN (1, 4)
                                AND h.sth_miktar > 0
                                AND h.sth_tarih < DATEADD(day, 1, sth.sth_tarih)
                                AND h.sth_tarih >= DATEADD(month, -60, sth.sth_tarih))
            ORDER BY net DESC";
        // In the batch, kdv_uyan counts a line as compliant in two cases. A cari under 120.20.0001
        // complies when its VAT pointer equals the stock card's wholesale pointer. Any other cari
        // complies when both pointer and VAT are zero. The third set keeps lines that have no sale
        // of the same stock to the base cari or its two-digit sub-accounts in the 60 months up to
        // the end of the return day. hic_satis_yok ignores dates and checks only the exact cari.
        await using var cmd = new SqlCommand(sql, conn);
        // The unmatched-lines query runs a correlated NOT EXISTS over the whole movement table,
        // hence the longer timeout of 180 seconds.
        cmd.CommandTimeout = 180;
        cmd.Parameters.AddWithValue("@bos", Guid.Parse(BosGuid));
        cmd.Parameters.AddWithValue("@oto", OtomasyonKullaniciNo ?? (object)DBNull.Value);
        // Values are clamped to 1–1000, so 0 becomes 1 and 5000 becomes 1000.
        cmd.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 1000));
        await using var r = await cmd.ExecuteReaderAsync(ct);

        int satir = 0, belge = 0, kilitli = 0, islenen = 0, kdvUyan = 0;
        // An aggregate without GROUP BY always returns one row, even when nothing is pending.
        if (await r.ReadAsync(ct))
        {
            satir = r.GetInt32OrZero("satir"); belge = r.GetInt32OrZero("belge");
            kilitli = r.GetInt32OrZero("kilitli"); islenen = r.GetInt32OrZero("islenen");
            kdvUyan = r.GetInt32OrZero("kdv_uyan");
        }

        DateTime? son = null;
        // MAX over no log rows yields NULL, so son stays null when the document has never been
        // priced.
        if (await r.NextResultAsync(ct) && await r.ReadAsync(ct) && r["son"] != DBNull.Value)
            son = Convert.ToDateTime(r["son"]);

        var esles = new List<IadeDenetimSatirDto>();
        // The reader has to be advanced past the second set before the unmatched rows can be read.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
            esles.Add(new IadeDenetimSatirDto {
                Seri = Metin(r["seri"]), Sira = r.GetInt32OrZero("sira"),
                Tarih = r["tarih"] == DBNull.Value ? null : Convert.ToDateTime(r["tarih"]),
                CariKodu = Metin(r["cari"]), CariUnvan = Metin(r["unvan"]), SrmrkKodu = Metin(r["srmrk"]),
                Plasiyer = Metin(r["plasiyer"]), SatirNo = r.GetInt32OrZero("satirno"),
                StokKod = Metin(r["stok"]), StokIsim = Metin(r["stok_isim"]),
                Miktar = r.GetDecimalOrZero("miktar"), Birim = Metin(r["birim"]),
                BirimFiyat = r.GetDecimalOrZero("bfiyat"),
                NetTutar = R2(r.GetDecimalOrZero("net")),
                Kilitli = r.GetInt32OrZero("kilitli") == 1,
                CarideHicSatisYok = r.GetInt32OrZero("hic_satis_yok") == 1
            });

        return new IadeDenetimDto {
            BekleyenSatir = satir, BekleyenBelge = belge, KilitliSatir = kilitli,
            IslenenSatir = islenen, KdvKuralinaUyan = kdvUyan,
            SonIslemUtc = son, Eslesmeyenler = esles
        };
    }

    /// <summary>
    /// When yaz is false, the same checks and calculations run and the result is returned without
    /// writing anything. Validation comes first: a number greater than zero, a non-empty cari and a
    /// date from the year 2000 onward. Then comes the customer-cari gate, and only after that is a
    /// connection opened.
    /// </summary>
    public async Task<IadeFiyatlamaSonucDto> FiyatlaAsync(
        IadeFiyatlaRequest req, bool yaz, short? mikroKulNo, int kullaniciId, string? kullaniciAdi,
        bool tamErisim, string? temsilciKodu)
    {
        var ser = (req.Seri ?? "").Trim();
        var ses = (req.Cari ?? "").Trim();
        var seu = req.Tarih.Date;
        if (req.Sira <= 0 || ses.Length == 0 || seu.Year < 2000)
            throw new GecersizIrsaliyeException("Belge künyesi eksik (sıra, cari, tarih).");
        if (!MusteriCarisiMi(ses))
            throw new GecersizIrsaliyeException(
                $"{ses} bir müşteri carisi değil. Bu uç YALNIZ satış iadesini (120.* cari) fiyatlar; tedarikçi iadesinde referans müşterinin aldığı fiyat değil, bizim alış fiyatımızdır.");
        // A null Ay gives 60. Values are clamped to 1–60, so 0 becomes 1 and 120 becomes 60.
        var ay = System.Math.Clamp(req.Ay ?? VarsayilanAy, 1, VarsayilanAy);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // The document is identified by series, number, cari and calendar day together. Only rows
        // that are not cancelled, that are sales returns and that have not been invoiced are
        // returned.
        var satirlar = await SatirlariOkuAsync(conn, ser, req.Sira, ses, seu);
        if (satirlar.Count == 0)
            throw new GecersizIrsaliyeException(
                $"{ser}-{req.Sira} ({seu:dd.MM.yyyy}) numaralı fiyatlanabilir iade irsaliyesi bulunamadı. " +
                "Belge faturalanmış, iptal edilmiş ya da satış iadesi değil olabilir.");
        // The size check runs before the scope check, so an oversized document is refused no
        // matter who calls.
        if (satirlar.Count > MaksSatir)
            throw new GecersizIrsaliyeException(
                $"Belge çok fazla kalem içeriyor ({satirlar.Count}); tek seferde en fazla {MaksSatir} kalem yazılabilir.");
        // Rows come back ordered by line number, so the scope is decided by the salesperson on the
        // lowest-numbered line.
        ScopeKontrol(tamErisim, temsilciKodu, satirlar[0].Plasiyer);

        // Any locked line stops the call, including a preview, before the ledger is read.
        if (satirlar.Any(s => s.Kilitli))
        {
            int k = satirlar.Count(s => s.Kilitli);
            throw new GecersizIrsaliyeException(
                $"{ser}-{req.Sira} kilitli ({k}/{satirlar.Count} kalem); hiçbir şey yazılmadı. " +
                "Yeniden fiyatlamak için önce Mikro'da evrak kilidini açın.");
        }

        // In zero-price mode, no ledger is read and every line is priced at zero.
        var defter = req.SifirFiyat
            ? new List<DefterKaydi>()
            : await DefterOkuAsync(conn, ses, satirlar, seu, ay);
        var hesap = Hesapla(satirlar, defter, yaz, req.SifirFiyat);

        // A line is written when its price or its VAT changes. eksikler collects the stock codes
        // whose result blocks the lock.
        var yazilacak = hesap.Where(h => h.Yazilacak).ToList();
        var fiyatDegisen = hesap.Where(h => h.FiyatDegisti).ToList();
        var eksikler = hesap.Where(h => h.Dto.Sonuc is "KAYNAK_EK_ISKONTO" or "HEDEF_EK_ISKONTO" or "ESLESME_YOK")
            .Select(h => h.Stok).ToList();
        // The document is locked only when no line ended in KAYNAK_EK_ISKONTO, HEDEF_EK_ISKONTO or ESLESME_YOK;
        // a null Kilitle counts as a lock request.
        bool kilitAlinacak = req.Kilitle is not false && eksikler.Count == 0;
        var hepsiKilitli = satirlar.All(s => s.Kilitli);
        // Writing needs yaz and either a changed line or a lock to take. With every line AYNI and
        // Kilitle null, YazAsync still runs: its batch loop does nothing and only the lock is
        // applied.
        bool hicYazilacak = yaz && (yazilacak.Count > 0 || (kilitAlinacak && !hepsiKilitli));

        if (hicYazilacak)
            await YazAsync(conn, ser, req.Sira, ses, seu, yazilacak, kilitAlinacak && !hepsiKilitli,
                mikroKulNo, kullaniciId, kullaniciAdi);

        // The cari title is read after any write, on the same connection.
        var eCariUnvan = await CariUnvanAsync(conn, ses);

        // If five stocks have no derived price, KilitAtlandiNedeni lists the first three and adds
        // "ve 2 kalem daha". ToplamFark sums only the lines whose price changed, and YazilanSatir
        // stays 0 when nothing was written.
        return new IadeFiyatlamaSonucDto
        {
            Seri = ser,
            Sira = req.Sira,
            Tarih = seu,
            CariKodu = ses,
            CariUnvan = eCariUnvan,
            Yazildi = hicYazilacak,
            YazilanSatir = hicYazilacak ? yazilacak.Count : 0,
            EslesmeyenSatir = hesap.Count(h => h.Dto.Sonuc == "ESLESME_YOK"),
            KismiSatir = hesap.Count(h => h.Dto.Kismi),
            Kilitlendi = hicYazilacak && kilitAlinacak,
            KilitAtlandiNedeni = !kilitAlinacak && req.Kilitle is not false
                ? $"Fiyatı türetilemeyen {eksikler.Count} kalem var ({string.Join(", ", eksikler.Take(3))}{(eksikler.Count > 3 ? $" ve {eksikler.Count - 3} kalem daha" : "")}); belge kilitlenmedi."
                : req.Kilitle is false ? "Kilit istenmedi (kilitle=false)." : (hepsiKilitli ? "Belge zaten kilitli." : null),
            ToplamFark = R2(fiyatDegisen.Sum(h => h.Dto.FarkTutar)),
            Satirlar = hesap.Select(h => h.Dto).ToList()
        };
    }

    /// <summary>
    /// One return line as read from the database. IskTutar holds the six discount amounts, Vpntr
    /// and Vergi hold the current VAT pointer and amount, and StokVpntr holds the stock card's
    /// wholesale VAT pointer.
    /// </summary>
    private sealed record IadeSatir(Guid SthGuid, int SatirNo, string Stok, string? StokIsim, string? BirimAdi,
        decimal Miktar, decimal BFiyat, decimal Tutar, decimal[] IskTutar, int Vpntr, decimal Vergi,
        int StokVpntr, bool Kilitli, string? Aciklama, string Cari, string? Plasiyer, DateTime Tarih,
        string? Srmrk);

    /// <summary>
    /// The decision for one line plus the exact values YazAsync will write: price, amount, six
    /// discounts, VAT pointer and amount, an optional description and the log detail text.
    /// </summary>
    private sealed record Hesap(IadeSatirSonucDto Dto, bool FiyatDegisti, bool KdvDegisti, Guid SthGuid,
        int SatirNo, string Stok, decimal BFiyat, decimal Tutar, decimal[] Isk, int Vpntr, decimal Vergi,
        string? Aciklama, string Detay)
    {
        internal bool Yazilacak => FiyatDegisti || KdvDegisti;
    }

    /// <summary>
    /// Keeps series, number, date and line number beside the DTO so that GetTalimatBelgesiAsync can
    /// group and order the lines.
    /// </summary>
    private sealed record TalimatSatiri(string? Seri, int Sira, DateTime? Tarih, int SatirNo,
        IadeTalimatKalemDto Kalem);

    private sealed record TalimatKunyesi(string? Unvan, string? VergiNo, string? VergiDairesi);

    /// <summary>
    /// One ledger row. Stok and Srmrk are used in Hesapla to filter rows for each return line, and
    /// Hareket is what IadeLifoEslestirme consumes.
    /// </summary>
    private sealed record DefterKaydi(string Stok, string? Srmrk, string? Cari, IadeLifoEslestirme.Hareket Hareket);

    /// <summary>Her iade satırını cari defterindeki satışlarla LIFO eşleştirir ve satırın kararını üretir.</summary>
    private static List<Hesap> Hesapla(IReadOnlyList<IadeSatir> satirlar, IReadOnlyList<DefterKaydi> defter,
        bool yaz, bool sifirFiyat)
    {
        var sonuc = new List<Hesap>(satirlar.Count);
        foreach (var s in satirlar)
        {
            // The old percentages and net are computed only for display and for FarkTutar. They do
            // not affect the decision.
            var oYuzde = Yuzdeler(s.BFiyat, s.Miktar, s.IskTutar);
            var oNet = NetTutar(s.BFiyat, s.Miktar, s.IskTutar);
            var taban = new IadeSatirSonucDto
            {
                SatirNo = s.SatirNo, StokKod = s.Stok, StokIsim = s.StokIsim,
                Miktar = s.Miktar, Birim = s.BirimAdi,
                EskiBirimFiyat = s.BFiyat, EskiIskontoOranlari = DoluKademeler(oYuzde),
                EskiNetTutar = R2(oNet)
            };

            // Every line gets a net price of 0 and is shown as fully covered (KapananMiktar equals
            // the quantity).
            if (sifirFiyat)
            {
                sonuc.Add(Karar(taban with { KapananMiktar = s.Miktar }, s, 0m, yaz,
                    yaz ? "SIFIRLANDI" : "ONIZLEME"));
                continue;
            }

            // Keeps ledger rows of the same stock code under DbCollation.Comparer, and applies the
            // cost-centre rule from MerkezUyar. The ledger holds both sales and returns.
            var hareketler = defter
                .Where(h => DbCollation.Comparer.Equals(h.Stok, s.Stok) && MerkezUyar(s.Cari, s.Srmrk, h.Srmrk))
                .Select(h => h.Hareket).ToList();

            // The return line's own GUID is passed along with the movements it is matched against.
            var lifo = IadeLifoEslestirme.Coz(hareketler, s.SthGuid);
            if (lifo.Durum != IadeLifoEslestirme.IadeLifoDurum.Cozuldu)
            {
                // Eşleşmeyen satır atlanmaz; ESLESME_YOK olarak sonuca girer.
                sonuc.Add(Karar(taban, s, 0m, yaz, "ESLESME_YOK"));
                continue;
            }

            // Kismi is set when the matched quantity is below the line quantity, for example a
            // return of 10 with 6 matched. Karar still prices the whole quantity of 10 at the
            // matched net unit price.
            var dto = taban with
            {
                KapananMiktar = lifo.KapananMiktar,
                Kismi = lifo.KapananMiktar < s.Miktar,
                Kaynaklar = lifo.Kaynaklar.Select(k => new IadeKaynakDto
                {
                    Tarih = k.Tarih, Seri = k.Seri, Sira = k.Sira, Miktar = k.Miktar,
                    BirimFiyat = k.BirimFiyat, NetBirimFiyat = k.NetBirimFiyat,
                    IskontoOranlari = k.IskYuzde
                }).ToList()
            };
            sonuc.Add(Karar(dto, s, lifo.NetBirimFiyat, yaz, yaz ? "YAZILDI" : "ONIZLEME"));
        }
        return sonuc;
    }

    /// <summary>GR çiftinde hareketin sorumluluk merkezi iade belgesininkiyle aynı olmalı;
    /// diğer carilerde merkez koşulu yoktur.</summary>
    internal static bool MerkezUyar(string? cari, string? iadeSrmrk, string? hareketSrmrk)
    {
        // Both cost-centre values are trimmed, and a null one counts as "", so a null and a blank
        // value match.
        if (MusteriGrCiftleri.GrBelgeMi(cari, iadeSrmrk))
            return DbCollation.Comparer.Equals((hareketSrmrk ?? "").Trim(), (iadeSrmrk ?? "").Trim());
        return true;
    }

    /// <summary>Tek satırın kararı: fiyatı da KDV'si de tutan satır "AYNI" sayılıp
    /// dokunulmaz.</summary>
    private static Hesap Karar(IadeSatirSonucDto taban, IadeSatir s, decimal netBirim,
        bool yaz, string etiket)
    {
        // The new net comes only from the matched unit price and the quantity. The discounts are
        // all zero.
        var (net, isk) = SatirHesapla(netBirim, s.Miktar);
        // KdvTanimsiz is set again from the VAT target in both return statements below.
        var dto = taban with
        {
            YeniBirimFiyat = netBirim, YeniNetTutar = net,
            FarkTutar = R2(net - taban.EskiNetTutar), KdvTanimsiz = true
        };

        // The price part of a line counts as changed in three cases: the unit price moves by at
        // least 0.0000005, the stored amount differs from the new net by at least 0.005, or any
        // discount is 0.005 or more. A line at 10 × 3 = 30 with no discounts and a matched price
        // of 10 keeps its price.
        var ekAlindi = !Yakin(s.BFiyat, netBirim, 0.0000005m) || !Yakin(s.Tutar, net, 0.005m)
                       || s.IskTutar.Any(t => !Yakin(t, 0m, 0.005m));
        // The VAT base is the new net when the price is rewritten, otherwise the stored amount
        // minus the discounts, floored at zero.
        var bfTemiz = ekAlindi ? net : s.Tutar - s.IskTutar.Sum();
        if (bfTemiz < 0) bfTemiz = 0;
        var (hedefVp, hedefVergi) = KdvHedefi(s, bfTemiz);
        bool kdvFarkli = KdvDegisirMi(s, hedefVp, hedefVergi);

        // When neither price nor VAT changes, the line is AYNI, both flags are false and nothing
        // is written.
        if (!ekAlindi && !kdvFarkli)
            return new Hesap(dto with { Sonuc = "AYNI", KdvTanimsiz = hedefVp == 0 },
                             false, false, s.SthGuid, s.SatirNo, s.Stok, netBirim, net, isk, hedefVp, hedefVergi,
                             null, "");

        // When only the VAT differs, the label stays AYNI but KdvDegisti makes the line writable.
        // The stored price, amount and discounts are written back as they are, and the description
        // is left alone. AciklamaYaz can return null, which also leaves the description untouched.
        var detay = ekAlindi ? Detay(s.BFiyat, taban.EskiIskontoOranlari, netBirim) : KdvDetay(s, hedefVp);
        return new Hesap(dto with { Sonuc = ekAlindi ? etiket : "AYNI", KdvTanimsiz = hedefVp == 0 },
            ekAlindi, kdvFarkli, s.SthGuid, s.SatirNo, s.Stok, ekAlindi ? netBirim : s.BFiyat,
            ekAlindi ? net : s.Tutar, ekAlindi ? isk : s.IskTutar, hedefVp, hedefVergi,
            ekAlindi ? AciklamaYaz(s.Aciklama) : null, detay);
    }

    /// <summary>Fiyata dokunulmayan satırda yalnız KDV hedefi hesaplanır.</summary>
    private static Hesap Atlanan(IadeSatirSonucDto taban, string sonuc, IadeSatir s)
    {
        // Keeps the stored price and discounts and works out only the VAT target, using the stored
        // amount minus discounts as the base, floored at zero.
        var bf = s.Tutar - s.IskTutar.Sum();
        if (bf < 0) bf = 0;
        var (vp, vg) = KdvHedefi(s, bf);
        return new Hesap(taban with { Sonuc = sonuc, KdvTanimsiz = vp == 0 },
            false, KdvDegisirMi(s, vp, vg), s.SthGuid, s.SatirNo, s.Stok,
            s.BFiyat, s.Tutar, s.IskTutar, vp, vg, null, KdvDetay(s, vp));
    }

    /// <summary>GR cari değilse KDV tanımsız (pointer 0); GR caride stok kartının KDV oranı.</summary>
    private static (int Vpntr, decimal Vergi) KdvHedefi(IadeSatir s, decimal net)
    {
        // MusteriGrCiftleri.GrKoduMu decides which rule applies. In every other case, pointer 0
        // with zero VAT is the target.
        if (!MusteriGrCiftleri.GrKoduMu(s.Cari))
            return (0, 0m);
        decimal oran = KdvPointerHelper.OranYuzde(s.StokVpntr);
        // The VAT amount is not rounded here. With a base of 37.04 and a pointer whose rate is 20,
        // the target is 7.408, which KdvDegisirMi compares within 0.005.
        return (s.StokVpntr, net * oran / 100m);
    }

    /// <summary>
    /// A VAT change means the pointer differs, or the amount differs by 0.005 or more.
    /// </summary>
    private static bool KdvDegisirMi(IadeSatir s, int hedefVp, decimal hedefVergi) =>
        s.Vpntr != hedefVp || !Yakin(s.Vergi, hedefVergi, 0.005m);

    /// <summary>
    /// Gives the log detail for a line whose only change is VAT: either undefined VAT or the stock
    /// card's rate.
    /// </summary>
    private static string KdvDetay(IadeSatir s, int hedefVp) => hedefVp == 0
        ? "KDV tanımsız yapıldı"
        : $"{"KDV "}stok kartından: %{KdvPointerHelper.OranYuzde(hedefVp):0.##}";

    /// <summary>Fiyatı değişen satırın açıklamasına düzeltme etiketi eklenir.</summary>
    private const string DuzeltmeNotu = "iade";
    /// <summary>
    /// Limits a description with the note added. A 43-character text plus " | iade" (7 characters)
    /// reaches exactly 50 and is allowed, while a 44-character text is left as it is.
    /// </summary>
    private const int AciklamaMaksUzunluk = 50;

    /// <summary>
    /// An empty or null description becomes just the note. When the text already equals the note or
    /// ends with " | iade" in any letter case, null is returned and the column is not rewritten, so
    /// repeated runs do not stack the note.
    /// </summary>
    internal static string? AciklamaYaz(string? mevcut)
    {
        var c = (mevcut ?? "").Trim();
        if (c.Length == 0) return DuzeltmeNotu;
        if (DbCollation.Comparer.Equals(c, DuzeltmeNotu) ||
            c.EndsWith(" | " + DuzeltmeNotu, true, TurkceKultur)) return null;  // zaten işlenmiş
        var y = c + " | " + DuzeltmeNotu;
        return y.Length > AciklamaMaksUzunluk ? null : y;   // kırpmak sahte veri demek
    }

    /// <summary>
    /// The culture used for the case-insensitive EndsWith check in AciklamaYaz.
    /// </summary>
    private static CultureInfo TurkceKultur => DbCollation.TurkceKultur;

    /// <summary>
    /// The comparison is strict, so a difference exactly equal to the threshold counts as not near.
    /// </summary>
    private static bool Yakin(decimal a, decimal b, decimal esik) => System.Math.Abs(a - b) < esik;

    /// <summary>
    /// Builds a detail such as "fiyat 10.00→9.50 (net); isk %5+2.5 kaldırıldı". The new price shows
    /// 2 to 6 decimals, and the separator follows the current culture.
    /// </summary>
    private static string Detay(decimal oBf, IReadOnlyList<decimal> oOran, decimal nBf)
    {
        var p = new List<string> { $"{"fiyat "}{oBf:0.00}→{nBf:0.00####} (net)" };
        if (oOran.Count > 0) p.Add("isk %" + string.Join("+", oOran.Select(o => $"{o:0.##}")) + " kaldırıldı");
        return string.Join("; ", p);
    }

    /// <summary>
    /// Picks sweep candidates among pending documents. Any locked row excludes the whole document.
    /// The newest row must be created before the freshness cutoff, and the newest change must come
    /// after the document's last pricing log, shifted by three hours and LogCozunurlukPayiSaniye. A
    /// document with no log is compared with 1900-01-01, so it always qualifies.
    /// </summary>
    public async Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetSupurulecekBelgelerAsync(
        int beklemePayiDakika, int pencereGun, int maksBelge, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        const string sql = @"
            SELECT TOP (@maks)
                   sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   CAST(MIN(sth.sth_tarih) AS date) AS tarih,
                   sth.sth_cari_kodu AS cari,
                   MAX(ca.cari_unvan1) AS unvan,
                   MAX(NULLIF(sth.sth_cari_srm_merkezi, N'')) AS srmrk,
                   MAX(sth.sth_plasiyer_kodu) AS plasiyer,
                   COUNT(*) AS satir_sayisi,
                   SUM(ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2)
                       - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0) - ISNULL(sth.sth_iskonto3,0)
                       - ISNULL(sth.sth_iskonto4,0) - ISNULL(sth.sth_iskonto5,0) - ISNULL(sth.sth_iskonto6,0)) AS net,
                   SUM(CASE WHEN sth.sth_birimfiyat = 0 THEN 1 ELSE 0 END) AS sifirli
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = sth.sth_cari_kodu
            WHERE sth.sth_iptal = 0
              AND sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1
              AND sth.sth_fat_uid = @bos
              AND sth.sth_cari_kodu LIKE N'120.%'
              AND sth.sth_tarih >= @pencere
            GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira, sth.sth_cari_kodu
            HAVING MAX(CAST(sth.sth_kilitli AS int)) = 0
               AND MAX(sth.sth_create_date) < @tazeSinir
               AND (MAX(ISNULL(sth.sth_lastup_date, sth.sth_create_date)) >
                    ISNULL((SELECT DATEADD(second, @cozunurlukPayi, DATEADD(hour, 3, MAX(g.olusturma_t)))
                              FROM dbo.APP_IRSALIYE_FIYAT_LOG g
                             WHERE g.aksiyon = 'iade-fiyatla'
                               AND g.sira = sth.sth_evrakno_sira
                               AND ISNULL(g.seri, N'') = ISNULL(sth.sth_evrakno_seri, N'')),
                            '1900-01-01'))
            ORDER BY MIN(sth.sth_tarih) DESC, sth.sth_evrakno_sira DESC";
        // The log lookup matches by number and by series (with null treated as empty), not by cari
        // or date.
        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 120;
        cmd.Parameters.AddWithValue("@bos", Guid.Parse(BosGuid));
        cmd.Parameters.AddWithValue("@maks", maksBelge);
        // The window is counted from today's local date, so with pencereGun 7 the window starts at
        // midnight seven days ago.
        cmd.Parameters.AddWithValue("@pencere", DateTime.Today.AddDays(-pencereGun));
        // The cutoff is UTC shifted by three hours, the same shift the write batch uses for
        // sth_lastup_date. With a waiting margin of 10, only documents whose newest row was
        // created more than 10 minutes earlier qualify.
        cmd.Parameters.AddWithValue("@tazeSinir", DateTime.UtcNow.AddHours(3).AddMinutes(-beklemePayiDakika));
        cmd.Parameters.AddWithValue("@cozunurlukPayi", LogCozunurlukPayiSaniye);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<IadeIrsaliyeListeDto>();
        while (await r.ReadAsync(ct))
        {
            liste.Add(new IadeIrsaliyeListeDto {
                Seri = Metin(r["seri"]), Sira = r.GetInt32OrZero("sira"),
                Tarih = r["tarih"] == DBNull.Value ? null : Convert.ToDateTime(r["tarih"]),
                CariKodu = Metin(r["cari"]), CariUnvan = Metin(r["unvan"]),
                SrmrkKodu = Metin(r["srmrk"]), Plasiyer = Metin(r["plasiyer"]),
                SatirSayisi = r.GetInt32OrZero("satir_sayisi"),
                NetTutar = R2(r.GetDecimalOrZero("net")),
                SifirFiyatliSatir = r.GetInt32OrZero("sifirli")
            });
        }
        return liste;
    }

    /// <summary>
    /// Returns null for a blank cari, for a cari that is not a customer and for one with no pending
    /// lines. The header fields are read only when there are lines.
    /// </summary>
    public async Task<IadeTalimatDto?> GetTalimatBelgesiAsync(
        string cariKod, string? srmrkSuzgec, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod)) return null;
        // Cari kapısı: yalnız satış iadesi (120.* cari).
        if (!MusteriCarisiMi(cariKod)) return null;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var kalemler = await TalimatKalemleriniOkuAsync(conn, cariKod.Trim(), srmrkSuzgec, ct);
        if (kalemler.Count == 0) return null;

        var kunye = await TalimatKunyesiniOkuAsync(conn, cariKod.Trim(), ct);

        // Lines are grouped by series (null counts as "") and number, so documents sharing both on
        // different days merge. A group's date is its earliest line date. Groups with no date go
        // last, and ties are ordered by number.
        var irsaliyeler = kalemler
            .GroupBy(k => (Seri: k.Seri ?? "", k.Sira))
            .Select(g => new IadeTalimatIrsaliyeDto
            {
                Seri = g.Key.Seri.Length == 0 ? null : g.Key.Seri,
                Sira = g.Key.Sira,
                Tarih = g.Min(k => k.Tarih),
                Kalemler = g.OrderBy(k => k.SatirNo).Select(k => k.Kalem).ToList()
            })
            .OrderBy(i => i.Tarih ?? DateTime.MaxValue).ThenBy(i => i.Sira)
            .ToList();

        return new IadeTalimatDto
        {
            CariKod = cariKod.Trim(),
            Unvan = kunye.Unvan,
            VergiNo = kunye.VergiNo,
            VergiDairesi = kunye.VergiDairesi,
            Irsaliyeler = irsaliyeler
        };
    }

    /// <summary>
    /// The pending and cost-centre conditions come from BekleyenIadeSql and MusteriSrmrkSuzgeci. A
    /// null cost-centre filter is sent as DBNull.
    /// </summary>
    private static async Task<List<TalimatSatiri>> TalimatKalemleriniOkuAsync(
        SqlConnection conn, string cariKod, string? srmrkSuzgec, CancellationToken ct)
    {
        string sql = $@"
            SELECT sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   sth.sth_tarih AS tarih, sth.sth_satirno AS satirno,
                   sth.sth_stok_kod AS stok, sto.sto_isim AS stok_isim, sto.sto_birim1_ad AS birim,
                   sth.sth_miktar AS miktar,
                   {BekleyenIadeSql.NetTutar("sth")} AS bakiye_tutar,
                   ISNULL(sth.sth_vergi, 0) AS vergi,
                   ISNULL(sto.sto_toptan_vergi, 0) AS stok_vpntr
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_cari_kodu = @cari
              AND {BekleyenIadeSql.Kosul("sth")}
              AND {MusteriSrmrkSuzgeci.ParametreliSuzgec("sth.sth_cari_srm_merkezi")}
            ORDER BY sth.sth_tarih, sth.sth_evrakno_seri, sth.sth_evrakno_sira, sth.sth_satirno";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = VarsayilanAy };
        cmd.Parameters.AddWithValue("@cari", cariKod);
        cmd.Parameters.AddWithValue("@srmrkSuzgec", (object?)srmrkSuzgec ?? DBNull.Value);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<TalimatSatiri>();
        while (await r.ReadAsync(ct))
        {
            decimal miktar = r.GetDecimalOrZero("miktar");
            decimal bakiyeTutar = r.GetDecimalOrZero("bakiye_tutar");
            decimal vergi = r.GetDecimalOrZero("vergi");
            // The net is the balance minus the stored VAT. With a balance of 118 and a VAT of 18,
            // the net is 100, the VAT is 18 and the rate is 18.
            decimal net = bakiyeTutar - vergi;
            // This variable holds the stock card's rate in percent, not the pointer.
            decimal vpntr = KdvPointerHelper.OranYuzde(r.GetInt32OrZero("stok_vpntr"));
            // When no VAT is stored, the VAT is estimated from the stock rate. With a net of 100
            // at a 20 percent rate, it comes to 20.
            decimal kdv = vergi > 0 ? vergi : R2(net * vpntr / 100m);
            // The rate is derived from the stored VAT only when both VAT and net are positive.
            // Otherwise the stock card's rate is used.
            decimal kdvOrani = vergi > 0 && net > 0 ? R2(vergi / net * 100m) : vpntr;

            liste.Add(new TalimatSatiri(
                Metin(r["seri"]), r.GetInt32OrZero("sira"),
                r["tarih"] == DBNull.Value ? null : Convert.ToDateTime(r["tarih"]),
                r.GetInt32OrZero("satirno"),
                new IadeTalimatKalemDto
                {
                    SatirNo = r.GetInt32OrZero("satirno"),
                    StokKod = Metin(r["stok"]), StokIsim = Metin(r["stok_isim"]),
                    Miktar = miktar, Birim = Metin(r["birim"]),
                    BirimFiyat = miktar != 0 ? R2(net / miktar) : 0m,
                    NetTutar = net, KdvOrani = kdvOrani, Kdv = kdv,
                    BakiyeTutar = bakiyeTutar
                }));
        }
        return liste;
    }

    /// <summary>
    /// When the cari row is missing, all three header fields come back null.
    /// </summary>
    private static async Task<TalimatKunyesi> TalimatKunyesiniOkuAsync(
        SqlConnection conn, string cariKod, CancellationToken ct)
    {
        const string sql = @"
            SELECT TOP 1 c.cari_unvan1 AS unvan,
                   c.cari_vdaire_adi AS vdaire_adi,
                   c.cari_vdaire_no  AS vdaire_no,
                   c.cari_VergiKimlikNo AS vkn
            FROM dbo.CARI_HESAPLAR c
            WHERE c.cari_kod = @cari";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@cari", cariKod);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            return new TalimatKunyesi(null, null, null);

        // The tax number prefers cari_vdaire_no and falls back to cari_VergiKimlikNo. Metin turns
        // blank into null, so a blank first value also falls back.
        return new TalimatKunyesi(
            Metin(r["unvan"]),
            Metin(r["vdaire_no"]) ?? Metin(r["vkn"]),
            Metin(r["vdaire_adi"]));
    }

    /// <summary>
    /// The range from the given date to the next day covers every time on that calendar day.
    /// Ordering by line number makes the first element the lowest line, which ScopeKontrol relies
    /// on.
    /// </summary>
    private async Task<List<IadeSatir>> SatirlariOkuAsync(SqlConnection conn,
        string seri, int sira, string cari, DateTime tarih)
    {
        const string sql = @"
            SELECT sth.sth_Guid AS sg, sth.sth_satirno AS satirno, sth.sth_stok_kod AS stok,
                   sto.sto_isim AS stok_isim, sto.sto_birim1_ad AS birim,
                   sth.sth_miktar AS miktar, sth.sth_birimfiyat AS bfiyat, ISNULL(sth.sth_tutar,0) AS tutar,
                   ISNULL(sth.sth_iskonto1,0) AS i1, ISNULL(sth.sth_iskonto2,0) AS i2,
                   ISNULL(sth.sth_iskonto3,0) AS i3, ISNULL(sth.sth_iskonto4,0) AS i4,
                   ISNULL(sth.sth_iskonto5,0) AS i5, ISNULL(sth.sth_iskonto6,0) AS i6,
                   ISNULL(sth.sth_vergi_pntr,0) AS vpntr, ISNULL(sth.sth_vergi,0) AS vergi,
                   ISNULL(sto.sto_toptan_vergi,0) AS stok_vpntr,
                   ISNULL(sth.sth_kilitli,0) AS kilitli, sth.sth_aciklama AS aciklama,
                   sth.sth_cari_kodu AS cari, sth.sth_plasiyer_kodu AS plasiyer, sth.sth_tarih AS tarih,
                   sth.sth_cari_srm_merkezi AS srmrk
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_evrakno_seri = @seri
              AND sth.sth_evrakno_sira = @sira
              AND sth.sth_cari_kodu    = @cari
              AND sth.sth_tarih >= @tarih AND sth.sth_tarih < DATEADD(day, 1, @tarih)
              AND sth.sth_iptal = 0
              AND sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1
              AND sth.sth_fat_uid = @bos
            ORDER BY sth.sth_satirno";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = VarsayilanAy };
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        cmd.Parameters.AddWithValue("@cari", cari);
        cmd.Parameters.AddWithValue("@tarih", tarih);
        cmd.Parameters.AddWithValue("@bos", Guid.Parse(BosGuid));

        await using var r = await cmd.ExecuteReaderAsync();
        var liste = new List<IadeSatir>();
        while (await r.ReadAsync())
        {
            // A null stock code becomes "", a null cari becomes the requested cari, and a null
            // date becomes the requested date.
            liste.Add(new IadeSatir(
                r.GetGuid(r.GetOrdinal("sg")), r.GetInt32OrZero("satirno"), (Metin(r["stok"]) ?? ""), Metin(r["stok_isim"]), Metin(r["birim"]),
                r.GetDecimalOrZero("miktar"), r.GetDecimalOrZero("bfiyat"), r.GetDecimalOrZero("tutar"),
                [ r.GetDecimalOrZero("i1"), r.GetDecimalOrZero("i2"), r.GetDecimalOrZero("i3"),
                  r.GetDecimalOrZero("i4"), r.GetDecimalOrZero("i5"), r.GetDecimalOrZero("i6") ],
                r.GetInt32OrZero("vpntr"), r.GetDecimalOrZero("vergi"),
                r.GetInt32OrZero("stok_vpntr"), r.GetInt32OrZero("kilitli") == 1,
                Metin(r["aciklama"]), Metin(r["cari"]) ?? cari, Metin(r["plasiyer"]),
                r["tarih"] == DBNull.Value ? tarih : Convert.ToDateTime(r["tarih"]), Metin(r["srmrk"])));
        }
        return liste;
    }

    /// <summary>
    /// Reads the movements that IadeLifoEslestirme needs for one document. Distinct stock codes are
    /// taken under DbCollation.Comparer, each as its own parameter. The rows include sales (type 1,
    /// not a return, document type 1 or 4) and sales returns, with positive quantities only. The
    /// window runs from ay months before the return day through the end of that day.
    /// </summary>
    private async Task<List<DefterKaydi>> DefterOkuAsync(SqlConnection conn, string cari,
        IReadOnlyList<IadeSatir> satirlar, DateTime tavan, int ay)
    {
        var stoklar = satirlar.Select(s => s.Stok).Distinct(DbCollation.Comparer).ToList();
        if (stoklar.Count == 0) return new List<DefterKaydi>();

        var pr = stoklar.Select((_, i) => $"@sk{i}").ToList();
        string sql = $@"
            SELECT sth.sth_stok_kod AS stok, sth.sth_tarih AS tarih,
                   sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   sth.sth_satirno AS satirno, sth.sth_Guid AS sg,
                   sth.sth_tip AS tip, sth.sth_miktar AS miktar, sth.sth_birimfiyat AS bfiyat,
                   sth.sth_cari_srm_merkezi AS srmrk, sth.sth_cari_kodu AS cari,
                   ISNULL(sth.sth_iskonto1,0) AS i1, ISNULL(sth.sth_iskonto2,0) AS i2,
                   ISNULL(sth.sth_iskonto3,0) AS i3, ISNULL(sth.sth_iskonto4,0) AS i4,
                   ISNULL(sth.sth_iskonto5,0) AS i5, ISNULL(sth.sth_iskonto6,0) AS i6
            FROM dbo.STOK_HAREKETLERI sth
            WHERE (sth.sth_cari_kodu = @taban OR sth.sth_cari_kodu LIKE @tabanAlt)
              AND sth.sth_stok_kod IN ({string.Join(", ", pr)})
              AND sth.sth_iptal = 0
              AND sth.sth_miktar > 0
              AND sth.sth_tarih >= @baslangic
              AND sth.sth_tarih <  DATEADD(day, 1, @tavan)
              AND ((sth.sth_tip = 1 AND ISNULL(sth.sth_normal_iade, 0) = 0 AND sth.sth_evraktip IN (1, 4))
                OR ({SatisIadesiKosul}))";

        string taban = TabanCari(cari);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        cmd.Parameters.AddWithValue("@taban", taban);
        // [0-9][0-9] allows exactly two digits after the dot, so "120.20.0001.05" matches, while
        // "120.20.0001.5" and "120.20.0001.123" do not.
        cmd.Parameters.AddWithValue("@tabanAlt", taban + ".[0-9][0-9]");
        // With ay at 60, a return on day D reads movements from D minus 60 months up to the end of
        // D.
        cmd.Parameters.AddWithValue("@baslangic", tavan.AddMonths(-ay).Date);
        cmd.Parameters.AddWithValue("@tavan", tavan.Date);
        for (int i = 0; i < stoklar.Count; i++)
            cmd.Parameters.AddWithValue($"@sk{i}", stoklar[i]);

        await using var r = await cmd.ExecuteReaderAsync();
        var defter = new List<DefterKaydi>();
        while (await r.ReadAsync())
        {
            var stok = Metin(r["stok"]) ?? "";
            // A null date becomes DateTime.MinValue. A movement type of 1 is passed to Hareket as
            // true.
            defter.Add(new DefterKaydi(stok, Metin(r["srmrk"]), Metin(r["cari"]),
                new IadeLifoEslestirme.Hareket(
                r["tarih"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["tarih"]),
                Metin(r["seri"]) ?? "", r.GetInt32OrZero("sira"), r.GetInt32OrZero("satirno"),
                r.GetGuid(r.GetOrdinal("sg")),
                r.GetInt32OrZero("tip") == 1, r.GetDecimalOrZero("miktar"), r.GetDecimalOrZero("bfiyat"),
                [r.GetDecimalOrZero("i1"), r.GetDecimalOrZero("i2"), r.GetDecimalOrZero("i3"),
                 r.GetDecimalOrZero("i4"), r.GetDecimalOrZero("i5"), r.GetDecimalOrZero("i6")])));
        }
        return defter;
    }

    /// <summary>
    /// Returns null when the cari is missing or its title is null.
    /// </summary>
    private static async Task<string?> CariUnvanAsync(SqlConnection conn, string cari)
    {
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 cari_unvan1 FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari", conn);
        cmd.Parameters.AddWithValue("@cari", cari);
        var o = await cmd.ExecuteScalarAsync();
        return (o == null || o is DBNull) ? null : Metin(o);
    }

    /// <summary>Yazma TEK transaction: başarısız satır ile yarım fiyatlanmış belge doğamaz.</summary>
    private async Task YazAsync(SqlConnection conn, string seri, int sira, string cari, DateTime tarih,
        List<Hesap> satirlar, bool kilitle, short? mikroKulNo, int kullaniciId, string? kullaniciAdi)
    {
        // The permission check runs only when some line will change its description. It fails
        // before the transaction starts, with the GRANT statement the operator needs.
        bool aciklamaVar = satirlar.Any(h => h.Aciklama is not null);
        if (aciklamaVar && !await AciklamaYetkisiVarMiAsync(conn))
            throw new GecersizIrsaliyeException(
                "Uygulama SQL girişinde STOK_HAREKETLERI.sth_aciklama UPDATE yetkisi yok; " +
                "satır açıklaması yazılamaz. SSMS'te yetkili hesapla: " +
                "GRANT UPDATE ON dbo.STOK_HAREKETLERI (sth_aciklama) TO " + UygulamaSqlGirisi.GrantHedefi(conn.ConnectionString) + ";");

        // Hareketin Mikro'daki sahibi: verilmediyse otomasyon kullanıcısı.
        short mu = (mikroKulNo is > 0 ? mikroKulNo.Value : _damga.CurrentValue.Otomasyon());

        // One transaction covers every batch and the lock. Any exception rolls back all of it, so
        // no document is left half priced.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // Each batch is one SQL command. For 170 lines the ranges are 0–79, 80–159 and
            // 160–169.
            for (int bas = 0; bas < satirlar.Count; bas += ParcaSatir)
            {
                int son = System.Math.Min(bas + ParcaSatir, satirlar.Count);
                var sb = new StringBuilder();
                // Six shared parameters used by every UPDATE and log INSERT in the batch.
                var iz = new List<(string Ad, object Deger)>
                {
                    ("@seri", seri), ("@sira", sira), ("@kid", kullaniciId),
                    ("@kadi", (object?)kullaniciAdi ?? DBNull.Value),
                    ("@mu", mu), ("@bos", Guid.Parse(BosGuid))
                };
                // With XACT_ABORT on, a runtime error aborts the batch and the transaction.
                sb.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
                sb.AppendLine("DECLARE @yazilan int = 0;");
                // Computed once per batch, so every row in the batch gets the same timestamp.
                sb.AppendLine("DECLARE @now datetime = CAST(DATEADD(HOUR, 3, SYSUTCDATETIME()) AS datetime);");
                // Each line's UPDATE looks up the row by GUID and checks again that it is not
                // cancelled, is a sales return and has not been invoiced. It adds the affected
                // rows to @yazilan and inserts a log row.
                for (int i = bas; i < son; i++)
                {
                    var h = satirlar[i];
                    // Without a new description, the SET clause leaves sth_aciklama untouched.
                    string ackSet = h.Aciklama == null ? "" : $",{Environment.NewLine}                               sth_aciklama = @ack{i}";
                    sb.AppendLine($@"
                        UPDATE sth
                           SET sth_birimfiyat = @bf{i}, sth_tutar = @tut{i},
                               sth_iskonto1 = @a{i}, sth_iskonto2 = @b{i}, sth_iskonto3 = @c{i},
                               sth_iskonto4 = @d{i}, sth_iskonto5 = @e{i}, sth_iskonto6 = @f{i},
                               sth_vergi = @vg{i}, sth_vergi_pntr = @vp{i},
                               sth_lastup_user = @mu, sth_lastup_date = @now{ackSet}
                          FROM dbo.STOK_HAREKETLERI sth
                         WHERE sth.sth_Guid = @sg{i}
                           AND sth.sth_iptal = 0
                           AND {SatisIadesiKosul}
                           AND {FaturalanmamisKosul};
                        SET @yazilan += @@ROWCOUNT;
                        INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG
                            (fatura_guid, seri, sira, satirno, stok_kod, sth_guid, aksiyon, detay, kullanici_id, kullanici_adi)
                        VALUES (NULL, @seri, @sira, @sno{i}, @st{i}, @sg{i}, 'iade-fiyatla', @det{i}, @kid, @kadi);");
                    iz.Add(($"@sg{i}", h.SthGuid));
                    iz.Add(($"@bf{i}", h.BFiyat));
                    iz.Add(($"@tut{i}", h.Tutar));
                    iz.Add(($"@a{i}", h.Isk[0]));
                    iz.Add(($"@b{i}", h.Isk[1]));
                    iz.Add(($"@c{i}", h.Isk[2]));
                    iz.Add(($"@d{i}", h.Isk[3]));
                    iz.Add(($"@e{i}", h.Isk[4]));
                    iz.Add(($"@f{i}", h.Isk[5]));
                    iz.Add(($"@vp{i}", h.Vpntr));
                    iz.Add(($"@vg{i}", h.Vergi));
                    iz.Add(($"@sno{i}", h.SatirNo));
                    iz.Add(($"@st{i}", h.Stok));
                    // Log detail is cut to 400 characters.
                    iz.Add(($"@det{i}", Kirp(h.Detay, 400)!));
                    if (h.Aciklama != null) iz.Add(($"@ack{i}", h.Aciklama));
                }
                // The counted rows must equal the batch size. If one row of an 80-line batch was
                // invoiced or cancelled in the meantime, 79 ≠ 80, error 51000 is raised and the
                // whole transaction is rolled back, including the log rows.
                sb.AppendLine($@"IF @yazilan <> {son - bas}
                    THROW 51000, N'İade irsaliyesi Mikro''da değişti (faturalandı ya da iptal edildi); hiçbir satır yazılmadı.', 1;");
                var agg = new SqlCommand(sb.ToString(), conn, tx) { CommandTimeout = 120 };

                await using (var cmd = agg)
                {
                    foreach (var (ad, deger) in iz) cmd.Parameters.AddWithValue(ad, deger);
                    // Error 51000 becomes the document-changed exception, and a parameter-limit
                    // error becomes a validation error. Both go through the outer catch, which
                    // rolls back.
                    try { await cmd.ExecuteNonQueryAsync(); }
                    catch (SqlException db) when (db.Number == 51000) { throw new MikroDegistiException(db.Message); }
                    catch (SqlException db) when (SqlHatalari.ParametreSiniri(db))
                    {
                        throw new GecersizIrsaliyeException(
                            $"Belge tek yazma adımına sığmayacak kadar çok kalem içeriyor; en fazla {MaksSatir} kalem yazılabilir.");
                    }
                }
            }

            // The lock is applied after all price batches, inside the same transaction.
            if (kilitle) await KilitleAsync(tx, seri, sira, cari, tarih, kullaniciId, kullaniciAdi);

            // The information log is written only after a successful commit.
            await tx.CommitAsync();
            _logger.LogInformation("İade irsaliyesi fiyatlandı — {Seri}-{Sira}, {Satir} satır, kilit {Kilit}, kullanıcı {Kul}",
                seri, sira, satirlar.Count, kilitle, kullaniciId);
        }
        catch
        {
            // Rolls back first and then rethrows the original exception unchanged.
            await GeriAlAsync(tx);
            throw;
        }
    }

    /// <summary>
    /// Skips rollback when the connection is no longer open, and swallows any rollback error so
    /// that the caller sees the original failure.
    /// </summary>
    private static async Task GeriAlAsync(SqlTransaction tx)
    {
        try
        {
            if (tx.Connection?.State != ConnectionState.Open) return;
            await tx.RollbackAsync();
        }
        catch { }
    }

    /// <summary>
    /// Null stays null. ("abcdef", 3) gives "abc", and a string no longer than n comes back as it
    /// is.
    /// </summary>
    private static string? Kirp(string? s, int n) => s is null ? null : (s.Length <= n ? s : s[..n]);

    /// <summary>Transaction içinden evrak kilidini koyar ve log satırını yazar.</summary>
    private static async Task KilitleAsync(SqlTransaction tx, string seri, int sira, string cari,
        DateTime tarih, int kullaniciId, string? kullaniciAdi)
    {
        // Locks every matching row of the document, using the same filter as SatirlariOkuAsync.
        // The error fires only when no row matched. One log row with null line fields records the
        // lock.
        const string sql = @"
            SET XACT_ABORT ON; SET NOCOUNT ON;
            UPDATE sth
               SET sth_kilitli = 1
              FROM dbo.STOK_HAREKETLERI sth
             WHERE sth.sth_evrakno_seri = @seri
               AND sth.sth_evrakno_sira = @sira
               AND sth.sth_cari_kodu    = @cari
               AND sth.sth_tarih >= @tarih AND sth.sth_tarih < DATEADD(day, 1, @tarih)
               AND sth.sth_iptal = 0
               AND sth.sth_tip = 0 AND ISNULL(sth.sth_normal_iade, 0) = 1
               AND sth.sth_fat_uid = @bos;
            IF @@ROWCOUNT = 0
                THROW 51000, N'İade irsaliyesi Mikro''da değişti (faturalandı ya da iptal edildi); kilitlenemedi.', 1;
            INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG
                (fatura_guid, seri, sira, satirno, stok_kod, sth_guid, aksiyon, detay, kullanici_id, kullanici_adi)
            VALUES (NULL, @seri, @sira, NULL, NULL, NULL, 'iade-fiyatla', N'evrak kilitlendi', @kid, @kadi);";
        // It runs on the transaction's own connection, so the lock commits or rolls back together
        // with the price updates.
        await using var cmd = new SqlCommand(sql, tx.Connection!, tx) { CommandTimeout = VarsayilanAy };
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        cmd.Parameters.AddWithValue("@cari", cari);
        cmd.Parameters.AddWithValue("@tarih", tarih);
        cmd.Parameters.AddWithValue("@bos", Guid.Parse(BosGuid));
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        cmd.Parameters.AddWithValue("@kadi", (object?)kullaniciAdi ?? DBNull.Value);
        try { await cmd.ExecuteNonQueryAsync(); }
        catch (SqlException db) when (db.Number == 51000) { throw new MikroDegistiException(db.Message); }
    }

    private static async Task<bool> AciklamaYetkisiVarMiAsync(SqlConnection conn)
    {
        // The permission expression comes from MikroYetkiYoklamasi.Ifade for UPDATE on the
        // sth_aciklama column.
        await using var cmd = new SqlCommand("SELECT " + MikroYetkiYoklamasi.Ifade("STOK_HAREKETLERI", "UPDATE", "sth_aciklama"), conn);
        var db = await cmd.ExecuteScalarAsync();
        // Only a scalar equal to 1 counts as permission. Null or DBNull gives false.
        return db != null && db is not DBNull && Convert.ToInt32(db) == 1;
    }
}
