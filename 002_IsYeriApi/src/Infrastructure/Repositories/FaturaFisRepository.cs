/*
 * Rebuilds the accounting voucher rows in MUHASEBE_FISLERI that are tied to one invoice leg in
 * CARI_HESAP_HAREKETLERI, using the leg's stock movement lines and the year's tax account table as
 * input. YenileAsync opens a connection, reads the settings row through AyarOkuAsync, starts one
 * read-committed transaction and hands everything to IslemAsync, which returns a result and a flag
 * that decides commit or rollback. IslemAsync loads the leg under update locks, runs the scope,
 * sent, lock and date checks, and has FaturaFisUretici produce the target rows. It then compares
 * them with the existing ones and only writes when asked to and when they differ: it deletes,
 * inserts, re-reads and verifies, all in the same transaction. The private reader helpers map each
 * query's columns by position, so a query and its reader must change together. AdaylariGetirAsync
 * separately lists candidate invoices for a date window.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fatura fişi yenileme (<c>MUHASEBE_FISLERI</c>). Fiş <c>cha_Guid</c> ile faturaya bağlıdır
/// (<c>fis_ticari_uid</c>) ve kaynağı stok hareketleridir.
///
/// Kapsam: gönderim planında fatura yılına açık serilerdeki, yazma sınırından (en_eski_tarih ya da
/// önceki ayın başı) sonraki, tek bacaklı satış faturaları. Gönderilmiş (GİB) / kilitli faturaların
/// fişine dokunulmaz.
///
/// Tek transaction'da: yazılan fiş geri okunup üretilenle karşılaştırılır; uyuşmazsa geri alınır.
/// Mevcut fiş tek numaralıysa numarası korunur; değilse fiş no günün MAX+1'i, yevmiye no yılın MAX+1'idir.
/// </summary>
public sealed class FaturaFisRepository : IFaturaFisRepository
{
    /// <summary>
    /// Supplies a fresh open connection to each public method; nothing is shared between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    private readonly ILogger<FaturaFisRepository> _logger;
    /// <summary>
    /// Read only in IslemAsync, where it is passed to FaturaGonderimOptions.Oku to get the send
    /// plan; the constructor takes it as optional and stores it as given.
    /// </summary>
    private readonly IConfiguration _yapilandirma;

    /// <summary>
    /// MikroSurumu and MikroMenuNo are concatenated into FisEkleSql as literal text for
    /// fis_VersionNo and fis_MenuNo, so changing them changes every inserted voucher row.
    /// </summary>
    internal const string MikroSurumu = "17.07c";
    internal const string MikroMenuNo = "503110";
    /// <summary>
    /// Timeout in seconds for every command built by Komut and for the settings read;
    /// AdaylariGetirAsync uses 60 instead.
    /// </summary>
    private const int KomutZamanAsimi = 30;

    // cha_fis_sirano / cha_fis_tarih UPDATE yetkisi yoklaması.
    internal static readonly string YetkiSql = "SELECT CASE WHEN " + MikroYetkiYoklamasi.Ifade("CARI_HESAP_HAREKETLERI", "UPDATE", "cha_fis_sirano")
        + " = 1 AND " + MikroYetkiYoklamasi.Ifade("CARI_HESAP_HAREKETLERI", "UPDATE", "cha_fis_tarih")
        + " = 1 THEN 1 ELSE 0 END;";

    /// <summary>
    /// Always yields one row when the settings table is missing: inactive, no earliest date, both
    /// existence flags 0. When the table exists it returns the id = 1 row, with log_var reporting
    /// whether the log table exists. If that row is absent, no row comes back.
    /// </summary>
    internal const string AyarSql = @"
IF OBJECT_ID('dbo.APP_FATURA_FIS_AYAR', 'U') IS NULL
    SELECT CAST(0 AS bit) AS aktif, CAST(NULL AS date) AS en_eski, CAST(0 AS bit) AS tablo_var, CAST(0 AS bit) AS log_var;
ELSE
    SELECT a.aktif, a.en_eski_tarih, CAST(1 AS bit),
           CAST(CASE WHEN OBJECT_ID('dbo.APP_FATURA_FIS_LOG', 'U') IS NULL THEN 0 ELSE 1 END AS bit)
    FROM dbo.APP_FATURA_FIS_AYAR a WHERE a.id = 1;";

    /// <summary>
    /// Maps the four AyarSql columns by position, dropping the time part of en_eski_tarih; when no
    /// row is read the settings are all false with no date. Both callers pass a null transaction
    /// because the read happens before any transaction starts.
    /// </summary>
    private static async Task<FisAyari> AyarOkuAsync(SqlConnection cn, SqlTransaction? tx, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(AyarSql, cn, tx) { CommandTimeout = KomutZamanAsimi };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return new FisAyari(false, null, false, false);
        return new FisAyari(r.GetBoolean(0), r.IsDBNull(1) ? null : r.GetDateTime(1).Date, r.GetBoolean(2), r.GetBoolean(3));
    }

    /// <summary>
    /// Returns every non-cancelled row with the given series and number and evrak tip 63, narrowed
    /// by cari code and day only when those parameters are non-null. UPDLOCK/ROWLOCK keep the rows
    /// locked until the transaction ends, so a second refresh of the same invoice waits. Column
    /// order matches BacakOku: 19 is the null-safe sum of the two cha_otv/cha_oiv amounts, 23 the
    /// uuid, 24 cha_MikroSpecial1, 25 the lock flag, 26 the tevkifat-zeroed flag.
    /// </summary>
    internal const string BacakSql = @"
SELECT c.cha_Guid, c.cha_evrakno_seri, c.cha_evrakno_sira, c.cha_belge_no, c.cha_tarihi, c.cha_evrak_tip, c.cha_cinsi,
       c.cha_normal_Iade, c.cha_cari_cins, c.cha_d_cins, c.cha_kod, ch.cari_muh_kod, ch.cari_unvan1, ch.cari_unvan2,
       ch.cari_vdaire_no, c.cha_meblag, c.cha_aratoplam, c.cha_kdv_toplam, c.cha_tevkifat_toplam,
       ISNULL(c.cha_otvtutari, 0) + ISNULL(c.cha_oivtutari, 0), c.cha_srmrkkodu, c.cha_projekodu, c.cha_subeno,
       c.cha_uuid, c.cha_MikroSpecial1, ISNULL(c.cha_kilitli, 0), ISNULL(c.cha_tevkifat_sifirlandi_fl, 0)
FROM dbo.CARI_HESAP_HAREKETLERI c WITH (UPDLOCK, ROWLOCK)
LEFT JOIN dbo.CARI_HESAPLAR ch ON ch.cari_kod = c.cha_kod
WHERE c.cha_evrakno_seri = @seri AND c.cha_evrakno_sira = @sira
  AND c.cha_evrak_tip = 63 AND c.cha_iptal = 0
  AND (@cari IS NULL OR c.cha_kod = @cari)
  AND (@tarih IS NULL OR CAST(c.cha_tarihi AS date) = @tarih);";

    /// <summary>
    /// Reads the non-cancelled stock lines whose sth_fat_uid is the leg guid, with the six
    /// discounts summed into one column and the four expenses plus sth_masraf_vergi into another.
    /// The sales account comes from the item's own code, and falls back to the group's domestic
    /// sales code when the first is null or blank after trimming. It is null when both are missing.
    /// Column order matches SatirOku.
    /// </summary>
    internal const string SatirSql = @"
SELECT s.sth_Guid, s.sth_evrakno_seri, s.sth_evrakno_sira, s.sth_satirno, s.sth_stok_kod, s.sth_miktar, s.sth_miktar2,
       s.sth_tutar,
       ISNULL(s.sth_iskonto1,0) + ISNULL(s.sth_iskonto2,0) + ISNULL(s.sth_iskonto3,0)
         + ISNULL(s.sth_iskonto4,0) + ISNULL(s.sth_iskonto5,0) + ISNULL(s.sth_iskonto6,0),
       ISNULL(s.sth_masraf1,0) + ISNULL(s.sth_masraf2,0) + ISNULL(s.sth_masraf3,0) + ISNULL(s.sth_masraf4,0)
         + ISNULL(s.sth_masraf_vergi,0),
       s.sth_vergi, s.sth_vergi_pntr, ISNULL(s.sth_Tevkifat_turu, 0),
       ISNULL(s.sth_otvtutari, 0) + ISNULL(s.sth_oivtutari, 0),
       s.sth_cins, s.sth_normal_iade, ISNULL(s.sth_har_doviz_cinsi, 0), ISNULL(s.sth_vergisiz_fl, 0),
       s.sth_stok_srm_merkezi, s.sth_proje_kodu,
       COALESCE(NULLIF(LTRIM(RTRIM(st.sto_muh_sat_muh_kod)), N''), NULLIF(LTRIM(RTRIM(g.stmuh_YurtIciSatMuhK)), N'')),
       st.sto_birim2_katsayi, st.sto_birim3_katsayi, st.sto_birim4_katsayi, ISNULL(s.sth_tevkifat_sifirlandi_fl, 0)
FROM dbo.STOK_HAREKETLERI s WITH (UPDLOCK, ROWLOCK)
LEFT JOIN dbo.STOKLAR st ON st.sto_kod = s.sth_stok_kod
LEFT JOIN dbo.STOK_MUHASEBE_GRUPLARI g ON g.stmuh_kod = st.sto_muhgrup_kodu AND g.stmuh_iptal = 0
WHERE s.sth_fat_uid = @leg AND s.sth_iptal = 0;";

    /// <summary>
    /// KDV ve tevkifat (105/107) hesapları, mali yıla ve vmk_firmano = 0 satırına göre. Varyant hesaplarından
    /// biri ana hesaptan farklıysa bu durum ayrı bir bayrakla döner.
    /// </summary>
    internal const string KdvSql = @"
SELECT v.vmk_kayitID,
       ISNULL(v.vmk_hesaplanankdvmuhkodu, N''),
       ISNULL(v.vmk_hesaplanankdvmuhkodu_tev105, N''), ISNULL(v.vmk_satistevmuhkodut105, N''),
       CAST(CASE WHEN EXISTS (SELECT 1 FROM (VALUES
              (v.vmk_hesaplanankdvmuhkodu_tev105_1, v.vmk_hesaplanankdvmuhkodu_tev105),
              (v.vmk_hesaplanankdvmuhkodu_tev105_2, v.vmk_hesaplanankdvmuhkodu_tev105),
              (v.vmk_hesaplanankdvmuhkodu_tev105_3, v.vmk_hesaplanankdvmuhkodu_tev105),
              (v.vmk_hesaplanankdvmuhkodu_tev105_4, v.vmk_hesaplanankdvmuhkodu_tev105),
              (v.vmk_satistevmuhkodut105_1, v.vmk_satistevmuhkodut105),
              (v.vmk_satistevmuhkodut105_2, v.vmk_satistevmuhkodut105),
              (v.vmk_satistevmuhkodut105_3, v.vmk_satistevmuhkodut105),
              (v.vmk_satistevmuhkodut105_4, v.vmk_satistevmuhkodut105)) x(varyant, ana)
            WHERE ISNULL(x.varyant, N'') <> N'' AND ISNULL(x.varyant, N'') <> ISNULL(x.ana, N''))
            THEN 1 ELSE 0 END AS bit),
       ISNULL(v.vmk_hesaplanankdvmuhkodu_tev107, N''), ISNULL(v.vmk_satistevmuhkodut107, N''),
       CAST(CASE WHEN EXISTS (SELECT 1 FROM (VALUES
              (v.vmk_hesaplanankdvmuhkodu_tev107_1, v.vmk_hesaplanankdvmuhkodu_tev107),
              (v.vmk_hesaplanankdvmuhkodu_tev107_2, v.vmk_hesaplanankdvmuhkodu_tev107),
              (v.vmk_hesaplanankdvmuhkodu_tev107_3, v.vmk_hesaplanankdvmuhkodu_tev107),
              (v.vmk_hesaplanankdvmuhkodu_tev107_4, v.vmk_hesaplanankdvmuhkodu_tev107),
              (v.vmk_satistevmuhkodut107_1, v.vmk_satistevmuhkodut107),
              (v.vmk_satistevmuhkodut107_2, v.vmk_satistevmuhkodut107),
              (v.vmk_satistevmuhkodut107_3, v.vmk_satistevmuhkodut107),
              (v.vmk_satistevmuhkodut107_4, v.vmk_satistevmuhkodut107)) x(varyant, ana)
            WHERE ISNULL(x.varyant, N'') <> N'' AND ISNULL(x.varyant, N'') <> ISNULL(x.ana, N''))
            THEN 1 ELSE 0 END AS bit)
FROM dbo.VERGI_MUHASEBE_KODLARI v
WHERE v.vmk_iptal = 0 AND v.vmk_firmano = 0 AND v.vmk_maliyil = @yil;";

    /// <summary>
    /// Returns 1 when any non-cancelled E_FATURA_ISLEMLERI row with this uuid has its sent flag
    /// set, and 0 when none do or no row exists; for example flags 0 and 1 give MAX = 1.
    /// </summary>
    internal const string GonderildiSql = @"
SELECT ISNULL(MAX(CAST(ISNULL(efi_gonderildi_fl, 0) AS int)), 0)
FROM dbo.E_FATURA_ISLEMLERI WHERE efi_uuid = @uuid AND efi_iptal = 0;";

    /// <summary>
    /// Reads all non-cancelled voucher rows tied to the leg under update locks; column order
    /// matches MevcutOku, which skips column 0.
    /// </summary>
    internal const string FisSql = @"
SELECT f.fis_Guid, f.fis_satir_no, f.fis_hesap_kod, f.fis_meblag0, f.fis_meblag3, f.fis_meblag4, f.fis_meblag5,
       f.fis_meblag6, f.fis_sorumluluk_kodu, f.fis_proje_kodu, f.fis_kurfarkifl, f.fis_sira_no, f.fis_yevmiye_no,
       f.fis_tarih, ISNULL(f.fis_kilitli, 0)
FROM dbo.MUHASEBE_FISLERI f WITH (UPDLOCK, ROWLOCK)
WHERE f.fis_ticari_uid = @leg AND f.fis_iptal = 0;";

    /// <summary>
    /// Uses the same filter as FisSql, so a later FisleriOkuAsync must find zero rows; IslemAsync
    /// checks exactly that.
    /// </summary>
    internal const string FisSilSql = @"DELETE FROM dbo.MUHASEBE_FISLERI WHERE fis_ticari_uid = @leg AND fis_iptal = 0;";

    /// <summary>
    /// Next voucher number for one day, or 1 for an empty day. UPDLOCK with HOLDLOCK keeps the
    /// range locked until the transaction ends, so two writers on the same day cannot both read the
    /// same MAX.
    /// </summary>
    internal const string FisSiraNoSql = @"
SELECT ISNULL(MAX(fis_sira_no), 0) + 1 FROM dbo.MUHASEBE_FISLERI WITH (UPDLOCK, HOLDLOCK) WHERE fis_tarih = @gun;";

    /// <summary>
    /// Next journal number across the fiscal year for firm 0, locked the same way; a highest value
    /// of 1841 yields 1842.
    /// </summary>
    internal const string YevmiyeNoSql = @"
SELECT ISNULL(MAX(fis_yevmiye_no), 0) + 1 FROM dbo.MUHASEBE_FISLERI WITH (UPDLOCK, HOLDLOCK)
WHERE fis_maliyil = @yil AND fis_firmano = 0;";

    /// <summary>
    /// Points the invoice leg at the new voucher number and date; run only when fresh numbers were
    /// taken and only after verification.
    /// </summary>
    internal const string ChaFisBagiSql = @"
UPDATE dbo.CARI_HESAP_HAREKETLERI SET cha_fis_sirano = @no, cha_fis_tarih = @gun WHERE cha_Guid = @leg;";

    /// <summary>
    /// The timestamp comes from the database server's UTC clock, not from TrSimdi.
    /// </summary>
    internal const string LogSql = @"
INSERT INTO dbo.APP_FATURA_FIS_LOG (zaman, seri, sira, cha_guid, kaynak, kullanici_no, sonuc, gerekce, eski_json, yeni_json)
VALUES (SYSUTCDATETIME(), @seri, @sira, @leg, @kaynak, @kul, @sonuc, @gerekce, @eski, @yeni);";

    internal const string AdaySql = @"
SELECT TOP (@limit) c.cha_evrakno_seri, c.cha_evrakno_sira, c.cha_kod, CAST(c.cha_tarihi AS date)
FROM dbo.CARI_HESAP_HAREKETLERI c
WHERE c.cha_evrak_tip = 63 AND c.cha_cinsi = 6 AND c.cha_iptal = 0
  AND ISNULL(c.cha_MikroSpecial1, N'') <> N'EFR' AND ISNULL(c.cha_kilitli, 0) = 0
  AND c.cha_tarihi >= @bas AND c.cha_tarihi < DATEADD(day, 1, @bit)
GROUP BY c.cha_evrakno_seri, c.cha_evrakno_sira, c.cha_kod, CAST(c.cha_tarihi AS date)
ORDER BY CAST(c.cha_tarihi AS date), c.cha_evrakno_seri, c.cha_evrakno_sira;";

    internal static readonly string FisEkleSql = @"
INSERT INTO dbo.MUHASEBE_FISLERI (
    fis_Guid, fis_DBCno, fis_SpecRECno, fis_iptal, fis_fileid, fis_hidden, fis_kilitli, fis_degisti, fis_checksum,
    fis_create_user, fis_create_date, fis_lastup_user, fis_lastup_date, fis_special1, fis_special2, fis_special3,
    fis_MainProgramNo, fis_VersionNo, fis_MenuNo, fis_MikroSpecial1, fis_MikroSpecial2, fis_MikroSpecial3,
    fis_ExternalProgramType, fis_ExternalProgramId, fis_Hash, fis_firmano, fis_subeno, fis_maliyil, fis_tarih,
    fis_sira_no, fis_tur, fis_hesap_kod, fis_satir_no, fis_aciklama1, fis_meblag0, fis_meblag1, fis_meblag2,
    fis_meblag3, fis_meblag4, fis_meblag5, fis_meblag6, fis_sorumluluk_kodu, fis_ticari_tip, fis_ticari_uid,
    fis_kurfarkifl, fis_ticari_evraktip, fis_tic_evrak_seri, fis_tic_evrak_sira, fis_tic_belgeno, fis_tic_belgetarihi,
    fis_yevmiye_no, fis_katagori, fis_evrak_DBCno, fis_fmahsup_tipi, fis_fozelmahkod, fis_grupkodu, fis_aktif_pasif,
    fis_proje_kodu, fis_HareketGrupKodu1, fis_HareketGrupKodu2, fis_HareketGrupKodu3, fis_ticari_hubid, fis_ticari_hubglbid)
VALUES (
    @guid, 0, 0, 0, 2, 0, 0, 0, 0,
    @kul, @simdi, @kul, @simdi, N'', N'', N'',
    21, N'" + MikroSurumu + @"', N'" + MikroMenuNo + @"', N'', N'', N'',
    0, N'', 0, 0, @sube, @yil, @gun,
    @sirano, 0, @hesap, @satir, @aciklama, @m0, @m0, @m0,
    @m3, @m4, @m5, @m6, @srm, 2, @leg,
    @kurfarki, 63, @tseri, @tsira, @belgeno, @gun,
    @yevmiye, 0, 0, 0, N'', N'', 0,
    @proje, N'', N'', N'', N'', N'');";

    public FaturaFisRepository(SqlConnectionFactory connectionFactory, ILogger<FaturaFisRepository> logger, IConfiguration? yapilandirma = null)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
        _yapilandirma = yapilandirma!;
    }

    /// <summary>
    /// Reads the settings on its own connection with no transaction.
    /// </summary>
    public async Task<FisAyari> AyarGetirAsync(CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await AyarOkuAsync(cn, null, ct);
    }

    public async Task<IReadOnlyList<FisAday>> AdaylariGetirAsync(DateTime baslangic, DateTime bitis, int limit, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(AdaySql, cn)
        { CommandTimeout = 60 };
        cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
        cmd.Parameters.Add("@bas", SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bit", SqlDbType.DateTime).Value = bitis.Date;
        var liste = new List<FisAday>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) liste.Add(new FisAday(S(r, 0), I(r, 1), S(r, 2), r.GetDateTime(3).Date));
        return liste;
    }

    /// <summary>
    /// Settings are checked before any transaction. A write request with writing disabled returns
    /// Kapali at once, with a message chosen by whether the settings table exists. A dry run (Yaz
    /// false) proceeds even when disabled and is always rolled back.
    /// </summary>
    public async Task<FisYenilemeSonucu> YenileAsync(FisYenilemeIstegi istek, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var ayar = await AyarOkuAsync(cn, null, ct);
        if (istek.Yaz && !ayar.Aktif)
            return new FisYenilemeSonucu(FisYenilemeDurumu.Kapali,
                ayar.TabloVar ? "Fatura fişi yazımı kapalı (APP_FATURA_FIS_AYAR.aktif = 0)." : "Fatura fişi yazımı kurulmamış (sql/fatura_fis_yaz.sql çalıştırılmadı).", null);

        // The locks taken by the UPDLOCK queries in IslemAsync live until this transaction commits
        // or rolls back.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // Only the final success path of IslemAsync returns true; every early return rolls
            // back, which also releases the row locks.
            var (sonuc, yaz) = await IslemAsync(cn, tx, istek, ayar, ct);
            if (yaz) await tx.CommitAsync(ct); else await tx.RollbackAsync(ct);
            return sonuc;
        }
        catch
        {
            // Rollback ignores the caller's token so a cancelled request still undoes its work,
            // and a rollback error is swallowed so the original exception is the one rethrown.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Runs the checks in a fixed order, cheapest first: leg lookup, scope, sent/locked, write
    /// limit, generation, existing-voucher lock, comparison, dry run. Only then does it take
    /// numbers and write. It returns a result plus a commit flag. Failures after deletion start
    /// throw instead, so YenileAsync rolls everything back.
    /// </summary>
    private async Task<(FisYenilemeSonucu Sonuc, bool Yaz)> IslemAsync(SqlConnection cn, SqlTransaction tx, FisYenilemeIstegi istek, FisAyari ayar, CancellationToken ct)
    {
        // Series and number joined with a dash, used as the prefix of every message.
        string no = istek.Seri + "-" + istek.Sira;
        var bacaklar = new List<BacakKaydi>();
        await using (var cmd = Komut(cn, tx, BacakSql))
        {
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = istek.Seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = istek.Sira;
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 50).Value = (object?)istek.CariKod ?? DBNull.Value;
            cmd.Parameters.Add("@tarih", SqlDbType.Date).Value = istek.Tarih.HasValue ? istek.Tarih.Value.Date : DBNull.Value;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) bacaklar.Add(BacakOku(r));
        }
        // The mixed-invoice test comes before the leg count: rows under this number with different
        // cari codes or days give Atlandi. Several rows sharing one cari and day are a multi-leg
        // invoice and give Uretilemedi; for example two legs with the same cari and day report "2
        // bacak".
        if (bacaklar.Count == 0) return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": satış faturası bulunamadı."), false);
        if (bacaklar.Select(b => (b.Bacak.CariKod, b.Bacak.Tarih)).Distinct().Count() > 1)
            return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": bu numaraya birden çok farklı fatura düşüyor — fişi Mikro'da yenileyin."), false);
        if (bacaklar.Count > 1)
            return (Bitdi(FisYenilemeDurumu.Uretilemedi, $"{no}: çok bacaklı fatura ({bacaklar.Count} bacak) — fişi Mikro'da yenileyin."), false);

        // From here exactly one leg exists.
        var kayit = bacaklar[0];
        var bacak = kayit.Bacak;

        // Kapsam: gönderim planında fatura yılına açık seriler.
        var plan = IsYeriApi.Application.Options.FaturaGonderimOptions.Oku(_yapilandirma);
        // The open series are looked up for the invoice's own year, not the current year.
        var seriler = plan.YilinSerileri(bacak.Tarih.Year);
        if (!FaturaGonderimPlani.SeriKapsamda(bacak.EvrakSeri, seriler))
            return (Bitdi(FisYenilemeDurumu.Atlandi, $"{no}: {bacak.EvrakSeri} serisi gönderime açık seriler arasında değil — fişine dokunulmaz."), false);

        // GİB'e gönderilmiş (EFR ya da E_FATURA_ISLEMLERI'nde gönderildi) ve kilitli faturaların fişine dokunulmaz.
        bool gonderildi = kayit.Ms1 == "EFR";
        // The e-invoice table is consulted only when the EFR marker is absent and the leg has a
        // uuid; G turns a null uuid into Guid.Empty.
        if (!gonderildi && kayit.Uuid != Guid.Empty)
        {
            await using var cmd = Komut(cn, tx, GonderildiSql);
            cmd.Parameters.Add("@uuid", SqlDbType.UniqueIdentifier).Value = kayit.Uuid;
            gonderildi = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 1;
        }
        // The sent flag is copied into the leg record so that FaturaFisUretici receives it.
        bacak = bacak with { EBelgeGonderildi = gonderildi };
        // GonderilmisIzni lifts both the sent check and the lock check.
        if (gonderildi && !istek.GonderilmisIzni)
            return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": GİB'e gönderilmiş fatura — fişine otomatik dokunulmaz."), false);
        if (kayit.Kilitli && !istek.GonderilmisIzni)
            return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": fatura kilitli."), false);

        // The write limit is en_eski_tarih when set, otherwise the first day of the previous month
        // in Turkey time. On the 15th of a month, anything dated before the 1st of the prior month
        // is skipped.
        DateTime d = ayar.EnEskiTarih ?? OncekiAyBasi(TrBugun());
        if (bacak.Tarih < d)
            return (Bitdi(FisYenilemeDurumu.Atlandi, $"{no}: fatura tarihi {bacak.Tarih:dd.MM.yyyy}, yazma sınırı {d:dd.MM.yyyy} — dönem kapanmış olabilir, fişi Mikro'da yenileyin."), false);

        var satirlar = new List<FisStokSatiri>();
        await using (var cmd = Komut(cn, tx, SatirSql))
        {
            cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = bacak.ChaGuid;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) satirlar.Add(SatirOku(r));
        }

        // kdv maps each tax pointer (vmk_kayitID) to its non-blank KDV account. tevkifat is keyed
        // by pointer plus tür 9 for the 105 columns and 10 for the 107 columns. A later row with
        // the same pointer overwrites an earlier one.
        var kdv = new Dictionary<int, string>();
        var tevkifat = new Dictionary<(int Pntr, int Tur), FisTevkifatHesabi>();
        await using (var cmd = Komut(cn, tx, KdvSql))
        {
            cmd.Parameters.Add("@yil", SqlDbType.Int).Value = bacak.Tarih.Year;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                int pntr = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                string hesap = S(r, 1).Trim();
                if (hesap.Length > 0) kdv[pntr] = hesap;
                TevkifatHesabiEkle(tevkifat, pntr, 9, S(r, 2), S(r, 3), I(r, 4) != 0);
                TevkifatHesabiEkle(tevkifat, pntr, 10, S(r, 5), S(r, 6), I(r, 7) != 0);
            }
        }

        // FaturaFisUretici decides whether a voucher can be built; when it cannot, its Gerekce
        // becomes the Uretilemedi message.
        var uretim = FaturaFisUretici.Uret(bacak, satirlar, kdv, tevkifat);
        if (!uretim.Uretildi) return (Bitdi(FisYenilemeDurumu.Uretilemedi, uretim.Gerekce!), false);
        var yeni = uretim.Satirlar!;

        // The existing rows stay update-locked from here, and a single locked row stops the whole
        // refresh.
        var mevcut = await FisleriOkuAsync(cn, tx, bacak.ChaGuid, ct);
        if (mevcut.Any(m => m.Kilitli))
            return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": mevcut fiş kilitli — dokunulmaz."), false);

        // The comparison reports three things: identical rows (ZatenGuncel), identical money
        // (HesapFarkli unless account-level changes are requested), and the summary text. The
        // money shortcut applies only when a voucher already exists; a missing voucher always goes
        // on to be written.
        var fark = FaturaFisKarsilastirma.Karsilastir(mevcut.Select(m => m.Satir).ToList(), yeni);
        if (fark.Ayni) return (Bitdi(FisYenilemeDurumu.ZatenGuncel, no + ": fiş zaten güncel."), false);
        // Para tutuyorsa fiş yalnız hesap farkı da istendiğinde yeniden yazılır.
        if (mevcut.Count > 0 && fark.ParaAyni && !istek.HesapFarkiDahil)
            return (Bitdi(FisYenilemeDurumu.HesapFarkli, no + ": fişin parası faturayla tutuyor; yalnız hesap/sorumluluk/proje/miktar farkı var — dokunulmadı.", fark.Ozet), false);
        // A dry run stops here, reporting the difference without writing; the transaction is
        // rolled back.
        if (!istek.Yaz) return (Bitdi(FisYenilemeDurumu.Farkli, no + ": fiş yenilenmeli.", fark.Ozet), false);

        // With existing rows all on sira 12, yevmiye 340 and on the invoice date, 12 and 340 are
        // reused and the leg link is left alone. If the invoice date moved, or the rows carry
        // mixed numbers, fresh numbers are taken.
        int sirano = 0, yevmiye = 0;
        // Mevcut fiş tek numaralı, tek yevmiyeli ve fatura tarihindeyse numaraları korunur;
        // değilse yeni numara alınır ve fatura yeni fişe bağlanır.
        bool numaraKorunur = mevcut.Count > 0
            && mevcut.Select(m => m.SiraNo).Distinct().Count() == 1
            && mevcut.Select(m => m.Tarih).Distinct().Count() == 1 && mevcut[0].Tarih == bacak.Tarih
            && mevcut.Select(m => m.Yevmiye).Distinct().Count() == 1;
        if (numaraKorunur)
        {
            sirano = mevcut[0].SiraNo;
            yevmiye = mevcut[0].Yevmiye;
        }
        else
        {
            // The UPDATE permission on cha_fis_sirano and cha_fis_tarih is needed only on this
            // path, because only here is ChaFisBagiSql run later. Checking first turns a missing
            // grant into Atlandi instead of a failure halfway through the write.
            await using (var cmd = Komut(cn, tx, YetkiSql))
            {
                int n = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
                if (n != 1)
                    return (Bitdi(FisYenilemeDurumu.Atlandi, no + ": fişsiz (ya da tarihi değişmiş) fatura — cha_fis_sirano/cha_fis_tarih UPDATE yetkisi yok (sql/fatura_fis_yaz.sql); fişi Mikro'da yenileyin.", fark.Ozet), false);
            }
            // Numbered by the invoice day (a midnight value), so the voucher lands on the
            // invoice's day, not today.
            await using (var cmd = Komut(cn, tx, FisSiraNoSql))
            {
                cmd.Parameters.Add("@gun", SqlDbType.DateTime).Value = bacak.Tarih;
                sirano = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            }
            // The journal number is taken after the voucher number within the same transaction;
            // both ranges stay locked until commit.
            await using (var cmd = Komut(cn, tx, YevmiyeNoSql))
            {
                cmd.Parameters.Add("@yil", SqlDbType.Int).Value = bacak.Tarih.Year;
                yevmiye = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            }
        }
        // Old rows are deleted only after numbers are secured. The re-read must find nothing,
        // otherwise the exception triggers a rollback in YenileAsync.
        if (mevcut.Count > 0)
        {
            await using (var cmd = Komut(cn, tx, FisSilSql))
            {
                cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = bacak.ChaGuid;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            var kv = (await FisleriOkuAsync(cn, tx, bacak.ChaGuid, ct)).Count;
            if (kv != 0) throw new InvalidOperationException(no + $": eski fiş silinemedi ({kv} satır kaldı) — geri alınıyor.");
        }

        // One timestamp is shared by all inserted rows for both create and last-update dates.
        DateTime simdi = TrSimdi();
        // A null document number is written as an empty string.
        string belgeNo = (bacak.BelgeNo ?? "").Trim();
        // Each generated row gets its own new guid, and Kolonlar is unpacked into the four amounts
        // for fis_meblag3 to 6. Decimal amounts are converted to double because the columns are
        // bound as float.
        foreach (var pn in yeni)
        {
            await using var cmd = Komut(cn, tx, FisEkleSql);
            var (pr, pt, qr, sb) = pn.Kolonlar;
            cmd.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
            cmd.Parameters.Add("@kul", SqlDbType.SmallInt).Value = istek.MikroKullaniciNo;
            cmd.Parameters.Add("@simdi", SqlDbType.DateTime).Value = simdi;
            cmd.Parameters.Add("@sube", SqlDbType.Int).Value = bacak.SubeNo;
            cmd.Parameters.Add("@yil", SqlDbType.Int).Value = bacak.Tarih.Year;
            cmd.Parameters.Add("@gun", SqlDbType.DateTime).Value = bacak.Tarih;
            cmd.Parameters.Add("@sirano", SqlDbType.Int).Value = sirano;
            cmd.Parameters.Add("@hesap", SqlDbType.NVarChar, 50).Value = pn.HesapKod;
            cmd.Parameters.Add("@satir", SqlDbType.Int).Value = pn.SatirNo;
            cmd.Parameters.Add("@aciklama", SqlDbType.NVarChar, 254).Value = pn.Aciklama;
            cmd.Parameters.Add("@m0", SqlDbType.Float).Value = (double)pn.Tutar;
            cmd.Parameters.Add("@m3", SqlDbType.Float).Value = (double)pr;
            cmd.Parameters.Add("@m4", SqlDbType.Float).Value = (double)pt;
            cmd.Parameters.Add("@m5", SqlDbType.Float).Value = (double)qr;
            cmd.Parameters.Add("@m6", SqlDbType.Float).Value = (double)sb;
            cmd.Parameters.Add("@srm", SqlDbType.NVarChar, 50).Value = pn.SorumlulukKodu;
            cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = bacak.ChaGuid;
            cmd.Parameters.Add("@kurfarki", SqlDbType.Bit).Value = pn.KurFarki;
            cmd.Parameters.Add("@tseri", SqlDbType.NVarChar, 40).Value = bacak.EvrakSeri;
            cmd.Parameters.Add("@tsira", SqlDbType.Int).Value = bacak.EvrakSira;
            cmd.Parameters.Add("@belgeno", SqlDbType.NVarChar, 100).Value = belgeNo;
            cmd.Parameters.Add("@yevmiye", SqlDbType.Int).Value = yevmiye;
            cmd.Parameters.Add("@proje", SqlDbType.NVarChar, 50).Value = pn.ProjeKodu;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Yazılan fiş geri okunup doğrulanır; tutmazsa transaction geri alınır.
        var st = await FisleriOkuAsync(cn, tx, bacak.ChaGuid, ct);
        // Verification requires the same row count, the signed amounts summing to within 0.005 of
        // zero, a single voucher and journal number, and a re-read that compares equal. For
        // example, 100, -82 and -18 pass, while a missing row fails on count.
        decimal borc = st.Sum(m => m.Satir.Tutar);
        int farkliSeri = st.Select(m => m.SiraNo).Distinct().Count();
        int farkliYevmiye = st.Select(m => m.Yevmiye).Distinct().Count();
        var geri = FaturaFisKarsilastirma.Karsilastir(st.Select(m => m.Satir).ToList(), yeni);
        if (st.Count != yeni.Count || Math.Abs(borc) > 0.005m || farkliSeri != 1 || farkliYevmiye != 1 || !geri.Ayni)
            throw new InvalidOperationException($"{no}: yazılan fiş doğrulanamadı (satır {st.Count}/{yeni.Count}, borç-alacak {borc:0.####}, " +
                                                $"fiş no sayısı {farkliSeri}, yevmiye sayısı {farkliYevmiye}, geri okuma: {geri.Ozet}) — geri alınıyor.");

        // The leg is relinked only after verification passes and still inside the transaction, so
        // a later failure undoes it too.
        if (!numaraKorunur)
        {
            await using var cmd = Komut(cn, tx, ChaFisBagiSql);
            cmd.Parameters.Add("@no", SqlDbType.Int).Value = sirano;
            cmd.Parameters.Add("@gun", SqlDbType.DateTime).Value = bacak.Tarih;
            cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = bacak.ChaGuid;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Logging happens only when the log table exists, and runs in the same transaction, so a
        // rolled-back write leaves no log row.
        if (ayar.LogVar)
        {
            await using var cmd = Komut(cn, tx, LogSql);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = bacak.EvrakSeri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = bacak.EvrakSira;
            cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = bacak.ChaGuid;
            cmd.Parameters.Add("@kaynak", SqlDbType.NVarChar, KomutZamanAsimi).Value = istek.Kaynak;
            cmd.Parameters.Add("@kul", SqlDbType.SmallInt).Value = istek.MikroKullaniciNo;
            // YENI marks a voucher created where none existed; YENILENDI marks one that replaced
            // existing rows.
            cmd.Parameters.Add("@sonuc", SqlDbType.VarChar, 20).Value = mevcut.Count == 0 ? "YENI" : "YENILENDI";
            // The summary is cut to the column's 500 characters; old and new rows are stored as
            // JSON in unbounded NVARCHAR columns.
            cmd.Parameters.Add("@gerekce", SqlDbType.NVarChar, 500).Value = Kisalt(fark.Ozet, 500);
            cmd.Parameters.Add("@eski", SqlDbType.NVarChar, -1).Value = Json(mevcut.Select(m => m.Satir));
            cmd.Parameters.Add("@yeni", SqlDbType.NVarChar, -1).Value = Json(yeni);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Every successful write is logged at warning level with the numbers used and the
        // difference summary.
        _logger.LogWarning("FATURA FİŞİ YAZILDI — {No} ({Kaynak}), {Eski} → {Yeni} satır, fiş no {FisNo}/yevmiye {Yevmiye}, kullanıcı {Kullanici}. Fark: {Fark}", no, istek.Kaynak, mevcut.Count, yeni.Count, sirano, yevmiye, istek.MikroKullaniciNo, fark.Ozet);
        // The only return with a true commit flag.
        return (Bitdi(FisYenilemeDurumu.Yenilendi, $"{no}: fiş yenilendi ({mevcut.Count} → {yeni.Count} satır).", fark.Ozet), true);
    }

    /// <summary>
    /// Binding the transaction is required, because SqlClient rejects a command on a connection
    /// that has a pending local transaction unless the command carries it.
    /// </summary>
    private static SqlCommand Komut(SqlConnection cn, SqlTransaction tx, string sql)
        => new(sql, cn, tx) { CommandTimeout = KomutZamanAsimi };

    /// <summary>
    /// Called three times per write: before comparison, after deletion to confirm it is empty, and
    /// after insertion for verification.
    /// </summary>
    private static async Task<List<MevcutKayit>> FisleriOkuAsync(SqlConnection cn, SqlTransaction tx, Guid leg, CancellationToken ct)
    {
        var liste = new List<MevcutKayit>();
        await using var cmd = Komut(cn, tx, FisSql);
        cmd.Parameters.Add("@leg", SqlDbType.UniqueIdentifier).Value = leg;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) liste.Add(MevcutOku(r));
        return liste;
    }

    // ---- okuyucular ----

    private static string S(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)!;
    private static decimal D(SqlDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);
    private static int I(SqlDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
    private static Guid G(SqlDataReader r, int i) => r.IsDBNull(i) ? Guid.Empty : (r.GetValue(i) is Guid g ? g : Guid.Parse(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)!));

    /// <summary>
    /// Tevkifat hesapları dolu ve varyantlar ana hesaptan farksızsa (pntr, tür) anahtarıyla hedefe yazar.
    /// </summary>
    private static void TevkifatHesabiEkle(Dictionary<(int Pntr, int Tur), FisTevkifatHesabi> hedef, int pntr, int tur,
        string kdvHesabi, string satisHesabi, bool varyantFarkli)
    {
        // Both accounts are trimmed. An entry is written only when both are non-blank and no
        // variant account differs from its main one; otherwise the key is left as it was.
        kdvHesabi = kdvHesabi.Trim();
        satisHesabi = satisHesabi.Trim();
        if (!varyantFarkli && kdvHesabi.Length > 0 && satisHesabi.Length > 0)
            hedef[(pntr, tur)] = new FisTevkifatHesabi(kdvHesabi, satisHesabi);
    }

    /// <summary>
    /// Columns 0 to 22 and 26 fill the leg; 23 to 25 (uuid, special marker, lock flag) go beside it
    /// in BacakKaydi. The literal false fills a positional parameter that is not taken from the
    /// query.
    /// </summary>
    private static BacakKaydi BacakOku(SqlDataReader r)
    {
        var b = new FisBacagi(G(r, 0), S(r, 1), I(r, 2), S(r, 3), r.GetDateTime(4).Date, I(r, 5), I(r, 6), I(r, 7),
            I(r, 8), I(r, 9), S(r, 10), S(r, 11), S(r, 12), S(r, 13), S(r, 14), false,
            D(r, 15), D(r, 16), D(r, 17), D(r, 18), D(r, 19), S(r, 20), S(r, 21), I(r, 22), I(r, 26) != 0);
        return new BacakKaydi(b, G(r, 23), S(r, 24), I(r, 25) != 0);
    }

    /// <summary>
    /// Column 20, the sales account, stays null when both sources were empty and is trimmed
    /// otherwise; bit-like columns become bools through I.
    /// </summary>
    private static FisStokSatiri SatirOku(SqlDataReader r) => new(
        G(r, 0), S(r, 1), I(r, 2), I(r, 3), S(r, 4), D(r, 5), D(r, 6), D(r, 7),
        D(r, 8), D(r, 9), D(r, 10), I(r, 11), I(r, 12), D(r, 13), I(r, 14), I(r, 15), I(r, 16), I(r, 17) != 0,
        S(r, 18), S(r, 19), r.IsDBNull(20) ? null : r.GetString(20).Trim(), D(r, 21), D(r, 22), D(r, 23), I(r, 24) != 0);

    /// <summary>
    /// Column 0 (fis_Guid) is not read. A null fis_kurfarkifl counts as false, and the numbers,
    /// date and lock flag go into MevcutKayit beside the comparable row.
    /// </summary>
    private static MevcutKayit MevcutOku(SqlDataReader r) => new(new FisMevcutSatir(
        I(r, 1), S(r, 2).Trim(), D(r, 3), D(r, 4), D(r, 5), D(r, 6), D(r, 7), S(r, 8).Trim(), S(r, 9).Trim(),
        !r.IsDBNull(10) && Convert.ToBoolean(r.GetValue(10))), I(r, 11), I(r, 12), r.GetDateTime(13).Date, I(r, 14) != 0);

    /// <summary>Türkiye saati (UTC+3); sunucunun saat dilimine bağlı değildir.</summary>
    internal static DateTime TrSimdi() => DateTime.UtcNow.AddHours(3);
    /// <summary>
    /// Day part of TrSimdi, used as "today" for the write limit.
    /// </summary>
    internal static DateTime TrBugun() => TrSimdi().Date;

    /// <summary>
    /// Keeps the uuid, the special marker and the lock flag beside the leg for the sent and lock
    /// checks.
    /// </summary>
    internal sealed record BacakKaydi(FisBacagi Bacak, Guid Uuid, string Ms1, bool Kilitli);
    /// <summary>
    /// Sira, yevmiye and date drive the number-keeping decision and the verification; Kilitli
    /// drives the existing-voucher lock check.
    /// </summary>
    private sealed record MevcutKayit(FisMevcutSatir Satir, int SiraNo, int Yevmiye, DateTime Tarih, bool Kilitli);

    /// <summary>
    /// Returns day 1 of the month before bugun; in January AddMonths rolls back to December of the
    /// previous year.
    /// </summary>
    internal static DateTime OncekiAyBasi(DateTime bugun)
        => new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-1);

    /// <summary>
    /// Returns the first en characters when s is longer, otherwise s unchanged.
    /// </summary>
    private static string Kisalt(string s, int en) => s.Length > en ? s[..en] : s;

    /// <summary>
    /// Existing rows are ordered by line number before serialising, with the same property names as
    /// the generated-row overload so both log columns line up.
    /// </summary>
    private static string Json(IEnumerable<FisMevcutSatir> satirlar)
        => System.Text.Json.JsonSerializer.Serialize(satirlar.OrderBy(s => s.SatirNo)
            .Select(s => new { satirNo = s.SatirNo, hesap = s.HesapKod, tutar = s.Tutar, m3 = s.M3, m4 = s.M4, m5 = s.M5, m6 = s.M6, sorumluluk = s.SorumlulukKodu, proje = s.ProjeKodu, kurFarki = s.KurFarki }));

    /// <summary>
    /// Generated rows are serialised in the order FaturaFisUretici produced them, with Kolonlar
    /// unpacked into m3 to m6.
    /// </summary>
    private static string Json(IEnumerable<FisSatiri> satirlar)
        => System.Text.Json.JsonSerializer.Serialize(satirlar.Select(s =>
        {
            var (a, b, c, d) = s.Kolonlar;
            return new { satirNo = s.SatirNo, hesap = s.HesapKod, tutar = s.Tutar, m3 = a, m4 = b, m5 = c, m6 = d, sorumluluk = s.SorumlulukKodu, proje = s.ProjeKodu, kurFarki = s.KurFarki };
        }));

    /// <summary>
    /// Builds every result of IslemAsync; the difference summary is null when the caller passes
    /// none.
    /// </summary>
    internal static FisYenilemeSonucu Bitdi(FisYenilemeDurumu d, string mesaj, string? fark = null)
        => new(d, mesaj, fark);
}
