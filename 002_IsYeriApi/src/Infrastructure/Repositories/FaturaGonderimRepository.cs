/*
 * Reads and updates the e-invoice sending state of type-63 documents in the ERP's SQL Server
 * tables, each document identified by series and sequence number. Every query is built from three
 * shared SQL fragments: a sent test, a GİB number lookup and an e-invoice record test. Each
 * fragment is filled in with the table alias of the row it checks, so "sent" and "numbered" are
 * judged the same way everywhere. DurumGetirAsync gathers a document's state, its predecessor in
 * the series and the recipient address flags, and adds a linked accounting slip summary only while
 * the document is neither sent nor cancelled. EfrMiAsync and GibNoAsync re-read single facts, and
 * EfrDamgalaAsync and KilitleAsync write the EFR stamp and the lock and report affected row
 * counts. BaglanmamislarAsync lists sent documents that still lack a GİB number, and every
 * database call opens and disposes its own connection, so nothing per call is kept on the
 * instance.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// E-Fatura gönderiminin ERP (Mikro) tarafı.
///
/// Belgenin gönderim durumunu, serideki önceki belgeyi, GİB numarasını ve alıcı adresini
/// tek sorguda okur. Karar (gönder/bekle/dur) <see cref="FaturaGonderimDurumu"/>'ta verilir.
/// Gönderilen belgeyi EFR olarak damgalar (<see cref="EfrDamgalaAsync"/>), kilitler
/// (<see cref="KilitleAsync"/>) ve GİB numarası henüz bağlanmamış belgeleri listeler.
/// </summary>
public class FaturaGonderimRepository : IFaturaGonderimRepository
{
    /// <summary>
    /// Connection factory; each method below opens its own connection from it and disposes it
    /// before returning, so no connection is shared between calls.
    /// </summary>
    private readonly SqlConnectionFactory _db;
    /// <summary>
    /// Optional; only the fail-open path of the slip summary writes to it, and with no logger that
    /// failure passes silently.
    /// </summary>
    private readonly ILogger<FaturaGonderimRepository>? _logger;

    // Gönderildi sayılır: EFR damgası ya da gönderildi işaretli, iptal edilmemiş e-fatura kaydı.
    private const string GonderildiSel = @"
        CASE WHEN ISNULL({0}.cha_MikroSpecial1, N'') = N'EFR'
                  OR EXISTS (SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                              WHERE efi.efi_uuid = {0}.cha_uuid
                                AND efi.efi_iptal = 0
                                AND ISNULL(efi.efi_gonderildi_fl, 0) = 1)
             THEN 1 ELSE 0 END";

    // GİB numarası: önce e-fatura işlemindeki seri-sıra, yoksa detaydaki seri + 9 hane sıfır dolgulu sıra.
    private const string GibNoSel = @"
        COALESCE(
            (SELECT TOP 1 LTRIM(RTRIM(efi.efi_gib_seri_sira))
               FROM dbo.E_FATURA_ISLEMLERI efi
              WHERE efi.efi_uuid  = {0}.cha_uuid
                AND efi.efi_iptal = 0
                AND ISNULL(LTRIM(RTRIM(efi.efi_gib_seri_sira)), N'') <> N''),
            (SELECT TOP 1 LTRIM(RTRIM(efd.efd_gib_seri))
                          + RIGHT(N'000000000' + CAST(efd.efd_gib_sira AS NVARCHAR(20)), 9)
               FROM dbo.E_FATURA_DETAYLARI efd
              WHERE efd.efd_uuid  = {0}.cha_uuid
                AND efd.efd_iptal = 0
                AND ISNULL(LTRIM(RTRIM(efd.efd_gib_seri)), N'') <> N''
                AND ISNULL(efd.efd_gib_sira, 0) > 0))";

    // Belgenin iptal edilmemiş bir e-fatura kaydı var mı.
    private const string EFaturaKaydiSel = @"
        CASE WHEN EXISTS (SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                           WHERE efi.efi_uuid  = {0}.cha_uuid
                             AND efi.efi_iptal = 0)
             THEN 1 ELSE 0 END";

    /// <summary>
    /// Always returns one row, because both sides are aggregates without GROUP BY joined by CROSS
    /// JOIN. The invoice side sums legs of kinds 6, 8, 14 and 15 and sets demirbas when any leg is
    /// kind 14. The slip side counts non-cancelled accounting lines tied to those legs by GUID,
    /// sums positive amounts as debit and nets VAT as 191 accounts minus 391 accounts: a 191 line
    /// of 180 and a 391 line of 30 give fisKdv 150.
    /// </summary>
    private const string FisOzetiSql = @"
SELECT
    fat.bacak, fat.brut, fat.kdv, fat.tev, fat.demirbas,
    fis.satir, fis.borc, fis.kdv AS fisKdv
FROM (
    SELECT COUNT(*)                                                  AS bacak,
           ISNULL(SUM(c.cha_meblag), 0)                              AS brut,
           ISNULL(SUM(c.cha_kdv_toplam), 0)                          AS kdv,
           ISNULL(SUM(c.cha_tevkifat_toplam), 0)                     AS tev,
           ISNULL(MAX(CASE WHEN c.cha_cinsi = 14 THEN 1 ELSE 0 END), 0) AS demirbas
      FROM dbo.CARI_HESAP_HAREKETLERI c
     WHERE c.cha_evrakno_seri = @seri
       AND c.cha_evrakno_sira = @sira
       AND c.cha_evrak_tip    = 63
       AND c.cha_cinsi IN (6, 8, 14, 15)
       AND c.cha_iptal        = 0
) fat
CROSS JOIN (
    SELECT COUNT(*) AS satir,
           ISNULL(SUM(CASE WHEN f.fis_meblag0 > 0 THEN f.fis_meblag0 END), 0) AS borc,
           ISNULL(SUM(CASE WHEN f.fis_hesap_kod LIKE '391%' THEN -f.fis_meblag0
                           WHEN f.fis_hesap_kod LIKE '191%' THEN  f.fis_meblag0 END), 0) AS kdv
      FROM dbo.MUHASEBE_FISLERI f
     WHERE f.fis_iptal = 0
       AND f.fis_ticari_uid IN (SELECT c2.cha_Guid
                                  FROM dbo.CARI_HESAP_HAREKETLERI c2
                                 WHERE c2.cha_evrakno_seri = @seri
                                   AND c2.cha_evrakno_sira = @sira
                                   AND c2.cha_evrak_tip    = 63
                                   AND c2.cha_cinsi IN (6, 8, 14, 15)
                                   AND c2.cha_iptal        = 0)
) fis;";

    private const string EfrDamgaSql = @"
DECLARE @kod nvarchar(50), @tarih date;

SELECT TOP 1 @kod = cha_kod, @tarih = CAST(cha_tarihi AS date)
FROM dbo.CARI_HESAP_HAREKETLERI
WHERE cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira
  AND cha_satir_no = 0 AND cha_evrak_tip = 63 AND cha_iptal = 0;

IF @kod IS NULL
    SELECT 0;
ELSE
BEGIN
    UPDATE dbo.CARI_HESAP_HAREKETLERI
       SET cha_MikroSpecial1 = N'EFR'
     WHERE cha_evrakno_seri = @seri
       AND cha_evrakno_sira = @sira
       AND cha_evrak_tip    = 63
       AND cha_iptal        = 0
       AND cha_kod          = @kod
       AND CAST(cha_tarihi AS date) = @tarih
       AND ISNULL(cha_MikroSpecial1, N'') <> N'EFR';

    SELECT @@ROWCOUNT;
END";

    // {0}: seri parametre adları, {1}: gönderildi ifadesi, {2}: GİB numarası ifadesi.
    private const string BaglanmamisSelBase = @"
SELECT TOP (@enFazla)
    cha.cha_evrakno_seri AS seri,
    cha.cha_evrakno_sira AS sira,
    cha.cha_tarihi       AS tarih,
    cha.cha_subeno       AS subeno
FROM dbo.CARI_HESAP_HAREKETLERI cha
WHERE cha.cha_satir_no  = 0
  AND cha.cha_evrak_tip = 63
  AND cha.cha_iptal     = 0
  AND cha.cha_tarihi   >= @ilkTarih
  AND cha.cha_evrakno_seri IN ({0})
  AND {1} = 1
  AND ({2}) IS NULL
ORDER BY cha.cha_evrakno_seri, cha.cha_evrakno_sira;";

    /// <summary>
    /// The factory is stored as given; the logger may be omitted.
    /// </summary>
    public FaturaGonderimRepository(SqlConnectionFactory connectionFactory, ILogger<FaturaGonderimRepository>? logger = null)
    {
        _db = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Belgenin fatura bacakları ile bağlı muhasebe fişinin özeti.
    /// Fatura tarafında KDV = (KDV toplamı - tevkifat toplamı).
    /// Fail-open: belge bacağı yoksa ya da okunamadıysa null.
    /// </summary>
    private async Task<FaturaFisOzeti?> FisOzetiOkuAsync(string seri, int sira, CancellationToken ct)
    {
        // Any failure other than cancellation through ct ends in a logged warning and null, so the
        // slip check is skipped for this document instead of failing the status read.
        try
        {
            // Opens a separate connection, because the caller still holds an open reader on its
            // own connection while this runs.
            await using var cn = await _db.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(FisOzetiSql, cn);
            cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value = sira;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            // The aggregate query yields one row even for an unknown document, so it is bacak (the
            // number of invoice legs) = 0 that detects a missing document and gives null.
            if (!await r.ReadAsync(ct) || Convert.ToInt32(r["bacak"]) == 0) return null;

            // Invoice VAT is net of withholding: kdv 200 and tev 40 give FaturaKdv 160. Muaf is
            // true when any leg was kind 14.
            return new FaturaFisOzeti(
                FisSatir: Convert.ToInt32(r["satir"]),
                FisBorc: Dec(r["borc"]),
                FisKdv: Dec(r["fisKdv"]),
                FaturaBrut: Dec(r["brut"]),
                FaturaKdv: Dec(r["kdv"]) - Dec(r["tev"]),
                Muaf: Convert.ToInt32(r["demirbas"]) == 1);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Reached by every exception except a cancellation requested through ct, which the
            // filter above rethrows.
            _logger?.LogWarning(ex,
                "Muhasebe fişi uyumu OKUNAMADI — {Seri}-{Sira}. Kural bu belge için uygulanmadı (fail-open).",
                seri, sira);
            return null;
        }
    }

    /// <summary>
    /// Null amounts read as 0. Other amounts are rounded to 4 decimals with Math.Round's default
    /// midpoint-to-even rule, so 1.23455 becomes 1.2346 and 1.23445 becomes 1.2344.
    /// </summary>
    private static decimal Dec(object v) => v == DBNull.Value ? 0m : Math.Round(Convert.ToDecimal(v), 4);

    /// <summary>
    /// Reads a document's sending state in one query and, for a document neither sent nor
    /// cancelled, attaches the slip summary. For a blank series, a non-positive sequence or no
    /// header row it returns a Bulundu = false state, never null.
    /// </summary>
    public async Task<FaturaGonderimDurumu?> DurumGetirAsync(string seri, int sira, CancellationToken ct = default)
    {
        // A null series becomes empty and is trimmed; the trimmed value is both the query
        // parameter and the series echoed in the not-found state.
        var temizSeri = (seri ?? "").Trim();

        // Bulunamayan belge için döndürülen durum.
        var bulunamadi = new FaturaGonderimDurumu(
            Bulundu:       false,
            Seri:           temizSeri,
            Sira:           sira,
            Tarih:          default,
            Efr:            false,
            Iptal:          false,
            OncekiSira:     null,
            OncekiTarih:    null,
            OncekiEfr:      false,
            SubeNo:         null,
            GibNo:          null,
            OncekiGibNo:    null,
            EFaturaKaydiVar:   true,
            SonGibSira:     null,
            CariKod:           null,
            AliciAdresiVar:       true,
            AliciPostaKoduVar: true,
            EFaturaBelgesi:      false,
            AliciAliasVar: true,
            EBelgeTuru:     null);

        // Boş seri ya da geçersiz sıra aranmaz.
        if (temizSeri.Length == 0 || sira <= 0) return bulunamadi;

        // The connection and command are disposed in explicit finally blocks, so the early returns
        // inside still release them.
        var cn = await _db.CreateOpenConnectionAsync(ct);
        try
        {
            var cmd = new SqlCommand(DurumSql, cn);
            try
            {
                cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = temizSeri;
                cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value          = sira;
                // Serinin GİB öneki: son verilen GİB numarası bu önekle aranır.
                cmd.Parameters.Add("@gibOnek", System.Data.SqlDbType.NVarChar, 25).Value =
                    FaturaGibNumarasi.Onek(temizSeri);

                // The reader stays open until the try block ends, including while the slip summary
                // is fetched on its own connection.
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // No type-63 header with this series and sequence exists. A cancelled header is
                // still found, because the query only orders by cha_iptal and does not filter on
                // it.
                if (!await r.ReadAsync(ct)) return bulunamadi;

                // Every nullable column is tested against DBNull before conversion. The e-invoice
                // record flag reads DBNull as true, while the postcode and alias flags are false
                // when no address matched, since as string turns DBNull into null. SonGibSira
                // takes the larger of the two last-issued numbers, with a missing one counted as
                // 0: 57 and 59 give 59, and no numbers at all give 0.
                var veri = new FaturaGonderimDurumu(
                    Bulundu:      true,
                    Seri:          r["seri"]?.ToString()?.Trim() ?? temizSeri,
                    Sira:          Convert.ToInt32(r["sira"]),
                    Tarih:         Convert.ToDateTime(r["tarih"]),
                    Efr:           Convert.ToInt32(r["efr"]) == 1,
                    Iptal:         r["iptal"] != DBNull.Value && Convert.ToInt32(r["iptal"]) != 0,
                    OncekiSira:    r["oncekiSira"] == DBNull.Value ? null : Convert.ToInt32(r["oncekiSira"]),
                    OncekiTarih:   r["oncekiTarih"] == DBNull.Value ? null : Convert.ToDateTime(r["oncekiTarih"]),
                    OncekiEfr:     r["oncekiEfr"] != DBNull.Value && Convert.ToInt32(r["oncekiEfr"]) == 1,
                    SubeNo:        r["subeno"] == DBNull.Value ? null : Convert.ToInt32(r["subeno"]),
                    GibNo:         r["gibNo"] == DBNull.Value ? null : r["gibNo"]?.ToString()?.Trim(),
                    OncekiGibNo:   r["oncekiGibNo"] == DBNull.Value ? null : r["oncekiGibNo"]?.ToString()?.Trim(),
                    EFaturaKaydiVar:  r["eFaturaKaydi"] == DBNull.Value || Convert.ToInt32(r["eFaturaKaydi"]) == 1,
                    SonGibSira:    Math.Max(
                                       r["sonGibEfi"] == DBNull.Value ? 0 : Convert.ToInt32(r["sonGibEfi"]),
                                       r["sonGibEfd"] == DBNull.Value ? 0 : Convert.ToInt32(r["sonGibEfd"])),
                    CariKod:          r["cariKod"] == DBNull.Value ? null : r["cariKod"]?.ToString()?.Trim(),
                    AliciAdresiVar:      r["adrVar"] != DBNull.Value,
                    AliciPostaKoduVar: !string.IsNullOrWhiteSpace(r["adrPosta"] as string),
                    EFaturaBelgesi:     r["eislemTuru"] != DBNull.Value && Convert.ToInt32(r["eislemTuru"]) == 1,
                    AliciAliasVar: !string.IsNullOrWhiteSpace(r["adrAlias"] as string),
                    EBelgeTuru:    r["ebelgeTuru"] == DBNull.Value ? null : Convert.ToInt32(r["ebelgeTuru"]));

                // A sent or cancelled document skips the slip summary and is returned with Fis
                // left as constructed.
                if (veri.Efr || veri.Iptal) return veri;

                // Uses the trimmed series read back from the row and adds the summary through a
                // with-copy. A null summary means the document has no invoice legs or the read
                // failed.
                return veri with { Fis = await FisOzetiOkuAsync(veri.Seri, veri.Sira, ct) };
            }

            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await cn.DisposeAsync();
        }
    }

    private static readonly string DurumSql = $@"
SELECT TOP 1
    cha.cha_evrakno_seri AS seri,
    cha.cha_evrakno_sira AS sira,
    cha.cha_tarihi       AS tarih,
    {GonderildiSel.Replace("{0}", "cha")} AS efr,
    cha.cha_iptal        AS iptal,
    cha.cha_subeno       AS subeno,
    onceki.sira          AS oncekiSira,
    onceki.tarih         AS oncekiTarih,
    onceki.efr           AS oncekiEfr,
    onceki.gibNo         AS oncekiGibNo,
    -- SERİNİN GİB'DE SON VERİLEN NUMARASI (25.09.2026, TEK26-5002; bkz.
    -- FaturaGonderimDurumu.SonGibSira). Bu belge gönderilirse bunun BİR FAZLASINI alır.
    -- İki kaynak, GibNoSel ile aynı gerekçe: efi otorite, efd yarım bağlamada (TEK26-4662) tek
    -- kayıt. İptal edilmişler SÜZÜLMEZ: iptal edilen belgenin numarası da tükenmiştir.
    -- efi: gib_seri_sira indeksinden önek aralığında tek seek + TOP 1 (9 hane sıfır dolgulu,
    -- metin sırası = sayı sırası). efi_tip = 0: gelen faturada aynı önekli bir tedarikçi serisi
    -- tahmini şişirmesin. Canlıda altı seri birlikte 49 ms (ölçüldü 25.09.2026).
    (SELECT TOP 1 TRY_CONVERT(INT, RIGHT(e.efi_gib_seri_sira, 9))
       FROM dbo.E_FATURA_ISLEMLERI e
      WHERE e.efi_gib_seri_sira LIKE @gibOnek + N'[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]'
        AND e.efi_tip = 0
      ORDER BY e.efi_gib_seri_sira DESC) AS sonGibEfi,
    (SELECT MAX(efd.efd_gib_sira)
       FROM dbo.E_FATURA_DETAYLARI efd
      WHERE efd.efd_gib_seri = @gibOnek
        AND EXISTS (SELECT 1 FROM dbo.E_FATURA_ISLEMLERI e2
                     WHERE e2.efi_uuid = efd.efd_uuid AND e2.efi_tip = 0)) AS sonGibEfd,
    -- GİB numarası ERP'ye YAZILDI mı — cha_belge_no DEĞİL (o, bağlanana kadar irsaliyenin
    -- numarasını taşır). İki kaynağın COALESCE'i, bkz. GibNoSel'in remarks'ı.
    -- Bağlanmamış belgede NULL döner: arıza değil, numara HENÜZ GELMEDİ demektir.
    {GibNoSel.Replace("{0}", "cha")} AS gibNo,
    -- Mikro'da e-fatura kaydı var mı. YOKSA belge GÖNDERİLMEZ: Mikro kabul eder, belge GİB'e
    -- gider, ama ERP'de doğrulanacak satır olmadığı için sonuç BELİRSİZ kalır (15–16.09.2026).
    {EFaturaKaydiSel.Replace("{0}", "cha")} AS eFaturaKaydi,
    -- Alıcı carinin GÖNDERİM ADRESİ (29.09.2026, TNH26-104; bkz. FaturaGonderimDurumu.AliciAdresiVar).
    -- cha_e_islem_turu = 1 -> e-Fatura (alias şart), 0 -> e-Arşiv.
    cha.cha_kod          AS cariKod,
    cha.cha_e_islem_turu AS eislemTuru,
    adr.var              AS adrVar,
    adr.posta            AS adrPosta,
    adr.alias            AS adrAlias,
    -- Belgenin e-belge türü: 1 = e-Fatura, 2 = e-Arşiv (0 = e-belge değil). Şube ↔ seri kuralının girdisi
    -- (01.10.2026; bkz. FaturaGonderimDurumu.EBelgeTuru). cha_subeno yukarıda (subeno) okunuyor.
    cha.cha_ebelge_Islemturu AS ebelgeTuru
FROM dbo.CARI_HESAP_HAREKETLERI cha
OUTER APPLY (
    SELECT TOP 1
        o.cha_evrakno_sira AS sira,
        o.cha_tarihi       AS tarih,
        {GonderildiSel.Replace("{0}", "o")} AS efr,
        -- ÖNCEKİNİN GİB numarası ERP'ye yazıldı mı. Gönderim guard'ı buna BAKMAZ;
        -- tek tüketicisi kuyruğun ek şartıdır (bkz. FaturaKuyrukPlani). Kuyruğu kilitleyen
        -- yer TAM BURASIYDI: tek kaynak okurken yarım bağlanmış bir belge sırayı durdurdu.
        {GibNoSel.Replace("{0}", "o")} AS gibNo
    FROM dbo.CARI_HESAP_HAREKETLERI o
    WHERE o.cha_evrakno_seri = cha.cha_evrakno_seri
      AND o.cha_evrakno_sira < cha.cha_evrakno_sira
      AND o.cha_satir_no     = 0
      AND o.cha_evrak_tip    = 63
      AND o.cha_iptal        = 0
    ORDER BY o.cha_evrakno_sira DESC
) onceki
-- (adr_cari_kod, adr_adres_no) canlıda tekil (çift kayıt 0, ölçüldü 29.09.2026); iptal edilmiş adres sayılmaz.
OUTER APPLY (
    SELECT TOP 1
        1                   AS var,
        a.adr_posta_kodu    AS posta,
        a.adr_efatura_alias AS alias
    FROM dbo.CARI_HESAP_ADRESLERI a
    WHERE a.adr_cari_kod = cha.cha_kod
      AND a.adr_adres_no = cha.cha_adres_no
      AND a.adr_iptal    = 0
) adr
WHERE cha.cha_evrakno_seri = @seri
  AND cha.cha_evrakno_sira = @sira
  AND cha.cha_satir_no     = 0
  AND cha.cha_evrak_tip    = 63
ORDER BY cha.cha_iptal;";

    /// <summary>
    /// Picks the header row the same way as DurumSql but returns only the sent flag, 1 or 0, with
    /// no cancellation filter.
    /// </summary>
    private static readonly string EfrSql = $@"
SELECT TOP 1 {GonderildiSel.Replace("{0}", "cha")}
FROM dbo.CARI_HESAP_HAREKETLERI cha
WHERE cha.cha_evrakno_seri = @seri
  AND cha.cha_evrakno_sira = @sira
  AND cha.cha_satir_no     = 0
  AND cha.cha_evrak_tip    = 63
ORDER BY cha.cha_iptal;";

    /// <summary>
    /// Returns null for a blank series, a non-positive sequence or no header row; otherwise it
    /// returns whether the document counts as sent.
    /// </summary>
    public async Task<bool?> EfrMiAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();

        // Boş seri ya da geçersiz sıra aranmaz: DurumGetirAsync ile aynı kural.
        if (temizSeri.Length == 0 || sira <= 0) return null;

        var cn = await _db.CreateOpenConnectionAsync(ct);
        try
        {
            var cmd = new SqlCommand(EfrSql, cn);
            try
            {
                cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = temizSeri;
                cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value          = sira;

                // ExecuteScalarAsync gives null when no row matches, which maps to null rather
                // than false.
                var sonuc = await cmd.ExecuteScalarAsync(ct);
                return sonuc is null or DBNull ? null : Convert.ToInt32(sonuc) == 1;
            }

            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await cn.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the GİB number only for a non-cancelled header that counts as sent. The first source
    /// is the e-invoice operation's series-sequence text. The fallback joins the detail series with
    /// the sequence left-padded to nine digits, so series P and sequence 42 give P000000042.
    /// </summary>
    private static readonly string GibNoSql = $@"
SELECT TOP 1 {GibNoSel.Replace("{0}", "cha")}
FROM dbo.CARI_HESAP_HAREKETLERI cha
WHERE cha.cha_evrakno_seri = @seri
  AND cha.cha_evrakno_sira = @sira
  AND cha.cha_satir_no     = 0
  AND cha.cha_evrak_tip    = 63
  AND cha.cha_iptal        = 0
  AND {GonderildiSel.Replace("{0}", "cha")} = 1;";

    /// <summary>
    /// Returns null when the input is blank or invalid, or when the document is missing, unsent or
    /// has no number; otherwise it returns the trimmed number.
    /// </summary>
    public async Task<string?> GibNoAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        if (temizSeri.Length == 0 || sira <= 0) return null;

        var cn = await _db.CreateOpenConnectionAsync(ct);
        try
        {
            var cmd = new SqlCommand(GibNoSql, cn);
            try
            {
                cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = temizSeri;
                cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value          = sira;

                var sonuc = await cmd.ExecuteScalarAsync(ct);
                var gibNo = sonuc is null or DBNull ? null : sonuc.ToString()?.Trim();
                // A number that trims to empty is treated the same as no number.
                return string.IsNullOrEmpty(gibNo) ? null : gibNo;
            }

            finally
            {
                await cmd.DisposeAsync();
            }
        }
        finally
        {
            await cn.DisposeAsync();
        }
    }

    /// <summary>
    /// Belgeyi gönderildi olarak damgalar (cha_MikroSpecial1 = 'EFR'); yalnızca henüz
    /// damgasız satırlar güncellenir. Etkilenen satır sayısını döner; SQL hatasında 0.
    /// </summary>
    public async Task<int> EfrDamgalaAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        // A blank series or non-positive sequence writes nothing and reports 0 affected rows.
        if (temizSeri.Length == 0 || sira <= 0) return 0;

        // Only SqlException is turned into 0; cancellation through ct and any other exception
        // reach the caller.
        try
        {
            await using var cn = await _db.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(EfrDamgaSql, cn);
            cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = temizSeri;
            cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value          = sira;
            var sonuc = await cmd.ExecuteScalarAsync(ct);
            // The batch ends with either SELECT 0 or SELECT @@ROWCOUNT, so the scalar is the
            // number of legs newly stamped.
            return sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
        }

        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return 0; }
    }

    /// <summary>
    /// Uses the same header lookup as EfrDamgaSql, but sets cha_kilitli only on legs that are still
    /// unlocked and pass the sent test row by row. An unsent document is therefore left unlocked
    /// and the result is 0.
    /// </summary>
    private static readonly string KilitSql = $@"
DECLARE @kod nvarchar(50), @tarih date;

SELECT TOP 1 @kod = cha_kod, @tarih = CAST(cha_tarihi AS date)
FROM dbo.CARI_HESAP_HAREKETLERI
WHERE cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira
  AND cha_satir_no = 0 AND cha_evrak_tip = 63 AND cha_iptal = 0;

IF @kod IS NULL
    SELECT 0;
ELSE
BEGIN
    UPDATE cha
       SET cha.cha_kilitli = 1
    FROM dbo.CARI_HESAP_HAREKETLERI cha
     WHERE cha.cha_evrakno_seri = @seri
       AND cha.cha_evrakno_sira = @sira
       AND cha.cha_evrak_tip    = 63
       AND cha.cha_iptal        = 0
       AND cha.cha_kod          = @kod
       AND CAST(cha.cha_tarihi AS date) = @tarih
       AND ISNULL(cha.cha_kilitli, 0) = 0
       AND {GonderildiSel.Replace("{0}", "cha")} = 1;

    SELECT @@ROWCOUNT;
END";

    /// <summary>
    /// Gönderilmiş belgeyi kilitler (cha_kilitli = 1); yalnızca gönderildi sayılan ve
    /// henüz kilitsiz satırlar güncellenir. Etkilenen satır sayısını döner; SQL hatasında 0.
    /// </summary>
    public async Task<int> KilitleAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        // A blank series or non-positive sequence locks nothing and reports 0.
        if (temizSeri.Length == 0 || sira <= 0) return 0;

        try
        {
            await using var cn = await _db.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(KilitSql, cn);
            cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = temizSeri;
            cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value          = sira;
            var sonuc = await cmd.ExecuteScalarAsync(ct);
            // 0 covers a missing header, an already locked or unsent document, and any
            // SqlException caught below.
            return sonuc is null or DBNull ? 0 : Convert.ToInt32(sonuc);
        }

        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return 0; }
    }

    /// <summary>
    /// Verilen serilerde, son <paramref name="gunPenceresi"/> gün içinde gönderilmiş ama
    /// GİB numarası henüz ERP'ye yazılmamış belgeler (seri, sıra sırasıyla, en fazla <paramref name="enFazla"/>).
    /// </summary>
    public async Task<IReadOnlyList<FaturaBaglamaBekleyen>> BaglanmamislarAsync(
        IReadOnlyList<string> seriler, int gunPenceresi, int enFazla, CancellationToken ct = default)
    {
        // A null list counts as empty; blank entries are dropped and the rest are trimmed.
        // Duplicates are kept and only repeat a value in the IN list.
        var temiz = (seriler ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToList();

        // No usable series or a non-positive limit returns an empty list without touching the
        // database.
        if (temiz.Count == 0 || enFazla <= 0) return Array.Empty<FaturaBaglamaBekleyen>();

        // Seriler sorguya değer olarak değil, parametre olarak girer.
        var seriParametreleri = string.Join(", ", temiz.Select((_, i) => $"@seri{i}"));
        // Three series yield the list "@seri0, @seri1, @seri2". The fragments are formatted with
        // alias cha, so the query keeps sent documents whose GİB number expression is NULL.
        var sql = string.Format(BaglanmamisSelBase, seriParametreleri,
            string.Format(GonderildiSel, "cha"), string.Format(GibNoSel, "cha"));

        await using var cn = await _db.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn);
        // TOP (@enFazla) caps the rows after ordering by series, then sequence. @ilkTarih is
        // today's midnight in UTC+3 minus at least one day: a window of 0 or 1 starts at
        // yesterday's midnight, and 7 starts seven days back.
        cmd.Parameters.Add("@enFazla", System.Data.SqlDbType.Int).Value = enFazla;
        // Pencere Türkiye saatiyle (UTC+3) bugünden geriye sayılır; en az bir gün.
        cmd.Parameters.Add("@ilkTarih", System.Data.SqlDbType.DateTime).Value =
            DateTime.UtcNow.AddHours(3).Date.AddDays(-Math.Max(1, gunPenceresi));
        // Adds one NVARCHAR(20) parameter per series, named to match the placeholders built above.
        for (var i = 0; i < temiz.Count; i++)
            cmd.Parameters.Add($"@seri{i}", System.Data.SqlDbType.NVarChar, 20).Value = temiz[i];

        var liste = new List<FaturaBaglamaBekleyen>();
        // Query errors are not caught here and reach the caller.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // A null branch number stays null and a null series becomes an empty string.
            liste.Add(new FaturaBaglamaBekleyen(
                r["seri"]?.ToString()?.Trim() ?? string.Empty,
                Convert.ToInt32(r["sira"]),
                Convert.ToDateTime(r["tarih"]),
                r["subeno"] == DBNull.Value ? null : Convert.ToInt32(r["subeno"])));
        }
        return liste;
    }
}
