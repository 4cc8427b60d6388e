/*
 * Covers the approval-reversal, audit-log, revision and quote-candidate side of invoice pricing.
 * Public methods open their own connection, resolve the document with BelgeCozAsync, check the
 * caller's salesperson scope, and only then read or write. OnayIptalAsync runs one SQL batch that
 * moves a pricing record back from GONDERILDI to FIYATLANDI and logs it, returning a status code
 * the C# side turns into errors. RevizyonYazSql and TeklifAdaySql return SQL text that other
 * batches embed, so those callers must declare the parameters they reference.
 * RevizyonSnapshotOkuAsync rebuilds a stored revision, joining current stock, order and cost data
 * onto the saved line values.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using static IsYeriApi.Common.SqlDataReaderExtensions;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    public async Task<FiyatlamaIslemYanit> OnayIptalAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi, bool tamErisim, string temsilciKodlari)
    {
        // Null key parts become empty strings and are trimmed, so a whitespace-only series or
        // customer code is rejected before any connection is opened.
        var seri = (req.Seri ?? "").Trim();
        var cari = (req.CariKod ?? "").Trim();
        if (seri.Length == 0 || cari.Length == 0)
            throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");
        // Only the date part is kept, so a time component in the request does not affect the
        // lookup.
        var t = req.Tarih.Date;

        await using var conn = await _factory.CreateOpenConnectionAsync();
        // A document that cannot be resolved is an error here, whereas GetRevizyonlarAsync answers
        // the same case with an empty list.
        var belge = await BelgeCozAsync(conn, seri, req.Sira, cari, t, true)
            ?? throw new GecersizIrsaliyeException("Fatura bulunamadı.");

        // Only the salesperson from the header is needed; the scope check runs before anything is
        // written.
        var (plasiyer, _, _) = await BaslikBilgiAsync(conn, belge);
        ScopeKontrol(tamErisim, temsilciKodlari, plasiyer);

        // A document already sent to the e-invoice/e-archive system cannot lose its approval, and
        // this is checked before the update batch runs.
        if (await SistemeGonderildiMiAsync(conn, belge))
            throw new GecersizIrsaliyeException($"{belge.Seri}-{belge.Sira} e-Fatura/e-Arşiv sistemine gönderilmiş — onayı iptal edilemez.");

        // The batch returns one scalar: -1 when no pricing row exists, 0 when the row is not in
        // GONDERILDI, and 1 after the reset and log insert. The durum filter on the UPDATE makes
        // the change conditional, so a repeated cancel gets 0 instead of a second log row.
        // Approval and sending fields are cleared while prices stay. Doubled quotes are turned
        // back into single quotes before the text is sent.
        using var cmd = new SqlCommand(@"
SET XACT_ABORT ON; SET NOCOUNT ON;
DECLARE @fid bigint;
SELECT @fid = id FROM dbo.APP_IRSALIYE_FIYATLAMA
 WHERE seri = @seri AND sira = @sira AND cari_kod = @cari AND tarih = @tarih;

IF @fid IS NULL
    SELECT -1 AS sonuc;
ELSE
BEGIN
    UPDATE dbo.APP_IRSALIYE_FIYATLAMA
       SET durum         = N''FIYATLANDI'',
           onaylayan_id  = NULL, onaylayan_adi = NULL, onay_t     = NULL,
           gonderen_id   = NULL, gonderen_adi  = NULL, gonderim_t = NULL,
           guncelleme_t  = SYSUTCDATETIME()
     WHERE id = @fid AND durum = N''GONDERILDI'';

    IF @@ROWCOUNT = 0
        SELECT 0 AS sonuc;
    ELSE
    BEGIN
        INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG
            (fatura_guid, seri, sira, aksiyon, detay, kullanici_id, kullanici_adi)
        VALUES (@fat, @seri, @sira, ''onay-iptal'', @det, @kid, @kadi);
        SELECT 1 AS sonuc;
    END
END".Replace("''", "'"), conn) { CommandTimeout = 60 };

        // The GUID parameter is typed explicitly; the others take their SQL type from
        // AddWithValue's inference.
        cmd.Parameters.Add("@fat", SqlDbType.UniqueIdentifier).Value = belge.FaturaGuid;
        cmd.Parameters.AddWithValue("@seri", belge.Seri);
        cmd.Parameters.AddWithValue("@sira", belge.Sira);
        cmd.Parameters.AddWithValue("@tarih", belge.Tarih);
        cmd.Parameters.AddWithValue("@cari", belge.Cari);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        // A null user name has to be sent as DBNull, because a parameter whose Value is null is
        // treated as not supplied.
        cmd.Parameters.AddWithValue("@kadi", (object)kullaniciAdi ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@det", "onay iptal edildi (fiyatlar korundu, Mikro'ya dokunulmadı)");

        var sonuc = await cmd.ExecuteScalarAsync();
        // A null or DBNull result is handled like -1, so it produces the "no approval record"
        // error.
        var durum = sonuc is null or DBNull ? -1 : Convert.ToInt32(sonuc);
        if (durum == -1)
            throw new GecersizIrsaliyeException("Bu faturanın onay kaydı yok.");
        if (durum == 0)
            throw new GecersizIrsaliyeException("Bu fatura zaten onaylanmamış durumda.");

        return new FiyatlamaIslemYanit
        {
            Durum = "FIYATLANDI",
            Mesaj = "Onay iptal edildi — fiyatlar olduğu gibi kaldı, Mikro'ya hiçbir şey yazılmadı."
        };
    }

    private static async Task<bool> SistemeGonderildiMiAsync(SqlConnection conn, Belge belge)
    {
        using var cmd = new SqlCommand(@"
            SELECT TOP 1 CASE WHEN ISNULL(cha.cha_MikroSpecial1, N'') = N'EFR'
                               OR EXISTS (SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                                           WHERE efi.efi_uuid = cha.cha_uuid
                                             AND efi.efi_iptal = 0
                                             AND ISNULL(efi.efi_gonderildi_fl, 0) = 1)
                              THEN 1 ELSE 0 END
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_evrakno_seri = @seri
              AND cha.cha_evrakno_sira = @sira
              AND cha.cha_satir_no     = 0
              AND cha.cha_evrak_tip    = 63
            ORDER BY cha.cha_iptal;", conn);
        cmd.Parameters.AddWithValue("@seri", belge.Seri);
        cmd.Parameters.AddWithValue("@sira", belge.Sira);

        var v = await cmd.ExecuteScalarAsync();
        return v is not null and not DBNull && Convert.ToInt32(v) == 1;
    }

    /// <summary>
    /// Reads the header movement by invoice GUID: the flag is 0 when its kind is 6 and 1 otherwise.
    /// The total sums amounts over the leg set restricted to the listed kinds, and defaults to 0
    /// when nothing matches. With no header row, the result is (false, 0).
    /// </summary>
    private static async Task<(bool Stoksuz, decimal Toplam)> StoksuzOzetOkuAsync(SqlConnection conn, Belge belge)
    {
        using var cmd = new SqlCommand($@"
            SELECT CASE WHEN capa.cha_cinsi = 6 THEN 0 ELSE 1 END AS stoksuz,
                   ISNULL((SELECT SUM(b.cha_meblag)
                             FROM dbo.CARI_HESAP_HAREKETLERI b
                            WHERE b.cha_Guid IN {StoksuzBacakSetSql}
                              AND b.cha_cinsi IN ({StoksuzCinsSql})), 0) AS toplam
            FROM dbo.CARI_HESAP_HAREKETLERI capa
            WHERE capa.cha_Guid = @fat", conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);

        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            return (false, 0m);
        return (Convert.ToInt32(r["stoksuz"]) == 1, r.GetDecimalOrZero("toplam"));
    }

    /// <summary>
    /// Best-effort stamp: a SqlException is logged and swallowed so the caller's pricing work goes
    /// on, and zero affected rows is only a warning. Other exception types still propagate.
    /// </summary>
    private async Task EfaturaOnayIsaretleAsync(SqlConnection conn, Guid faturaGuid, short mikroKulNo, DateTime simdi)
    {
        try
        {
            using var cmd = new SqlCommand(EfaturaOnaySql, conn) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@fat", faturaGuid);
            cmd.Parameters.AddWithValue("@mu", mikroKulNo);
            cmd.Parameters.AddWithValue("@simdi", simdi);

            var etkilenen = await cmd.ExecuteNonQueryAsync();
            if (etkilenen == 0)
                _logger.LogWarning("e-Fatura onay damgası atlandı, eşleşen efi kaydı yok: {FaturaGuid}", faturaGuid);
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "e-Fatura onay damgası yazılamadı (fiyatlama etkilenmedi): {FaturaGuid}", faturaGuid);
        }
    }

    public async Task<IReadOnlyList<IrsaliyeFiyatLogDto>> GetAuditAsync(string seri, int? sira, int? limit)
    {
        await using var conn = await _factory.CreateOpenConnectionAsync();
        // Example: a null limit gives 200, 0 gives 1, and 5000 gives 1000. Because top is a
        // clamped int computed here, it is inlined into the SQL.
        var top = Math.Clamp(limit ?? 200, 1, 1000);

        var kosullar = new List<string>();
        if (!string.IsNullOrWhiteSpace(seri)) kosullar.Add("seri = @seri");
        if (sira.HasValue) kosullar.Add("sira = @sira");

        // A log row matches either by its own series/number or by a fatura_guid whose header has
        // that series/number. Example: series "A" with no number gives WHERE (seri = @seri) OR
        // l.fatura_guid IN (... AND cha.cha_evrakno_seri = @seri). With no filters, the newest
        // rows overall are returned.
        var where = kosullar.Count > 0
            ? $@"WHERE ({string.Join(" AND ", kosullar)})
                    OR l.fatura_guid IN (SELECT cha.cha_Guid FROM dbo.CARI_HESAP_HAREKETLERI cha
                                          WHERE {FaturaBaslikBase}
                                            {(string.IsNullOrWhiteSpace(seri) ? "" : "AND cha.cha_evrakno_seri = @seri")}
                                            {(sira.HasValue ? "AND cha.cha_evrakno_sira = @sira" : "")})"
            : "";

        using var cmd = new SqlCommand($@"
            SELECT TOP {top} l.id, l.seri, l.sira, l.satirno, l.stok_kod, l.aksiyon, l.detay,
                   l.kullanici_adi, l.olusturma_t
            FROM dbo.APP_IRSALIYE_FIYAT_LOG l {where}
            ORDER BY l.id DESC", conn);
        // Parameters are added under the same conditions that put them into the WHERE text, so the
        // two stay in step.
        if (!string.IsNullOrWhiteSpace(seri)) cmd.Parameters.AddWithValue("@seri", seri);
        if (sira.HasValue) cmd.Parameters.AddWithValue("@sira", sira.Value);

        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<IrsaliyeFiyatLogDto>();
        while (await r.ReadAsync())
        {
            // Text columns are trimmed except Detay, which is kept as stored.
            list.Add(new IrsaliyeFiyatLogDto
            {
                Id = Convert.ToInt64(r["id"]),
                Seri = r["seri"]?.ToString()?.Trim(),
                Sira = r.GetInt32OrZero("sira"),
                SatirNo = r.GetInt32OrNull("satirno"),
                StokKod = r["stok_kod"]?.ToString()?.Trim(),
                Aksiyon = r["aksiyon"]?.ToString()?.Trim(),
                Detay = r["detay"]?.ToString(),
                KullaniciAdi = r["kullanici_adi"]?.ToString()?.Trim(),
                Zaman = UtcOrNull(r["olusturma_t"])
            });
        }
        return list;
    }

    private static string OncekiFiyatSrmrkSuzgeci(string cariKod, string srmrkKodu) =>
        MusteriGrCiftleri.GrBelgeMi(cariKod, srmrkKodu)
            ? " AND LTRIM(RTRIM(ISNULL(sth.sth_cari_srm_merkezi, N''))) = @srmrk"
            : string.Empty;

    /// <summary>
    /// A missing date falls back to today, and the time part is dropped either way.
    /// </summary>
    private static DateTime OncekiFiyatTavani(DateTime? aktifTarih) =>
        (aktifTarih ?? DateTime.Today).Date;

    /// <summary>
    /// Passes the amounts and their count to IskontoKademe.Yuzdeler, then drops every zero
    /// percentage from the result.
    /// </summary>
    internal static IReadOnlyList<decimal> KademeOranlari(decimal baz, params decimal[] tutarlar) =>
        IskontoKademe.Yuzdeler(baz, tutarlar, tutarlar.Length).Where(o => o != 0m).ToList();

    private static string RevizyonYazSql(string aksiyon, string durumLiteral) => $@"
        DECLARE @rno int = (SELECT ISNULL(MAX(revizyon_no), 0) + 1
                            FROM dbo.APP_IRSALIYE_FIYAT_REVIZYON WHERE fiyatlama_id = @fid);
        INSERT INTO dbo.APP_IRSALIYE_FIYAT_REVIZYON
            (fiyatlama_id, revizyon_no, aksiyon, durum, toplam_tutar, vade_override_gun,
             degisen_satir, kullanici_id, kullanici_adi)
        VALUES (@fid, @rno, '{aksiyon}', {durumLiteral}, @toplam, @vadeov, @rvds, @kid, @kadi);
        DECLARE @rid bigint = CAST(SCOPE_IDENTITY() AS bigint);
        INSERT INTO dbo.APP_IRSALIYE_FIYAT_REVIZYON_SATIR
            (revizyon_id, sth_guid, satirno, stok_kod, miktar, birim_fiyat,
             isk1_yuzde, isk2_yuzde, isk3_yuzde, net_tutar, kdv_tutar, kdv_orani)
        SELECT @rid, s.sth_guid, s.satirno, s.stok_kod, sth.sth_miktar, s.birim_fiyat,
               s.isk1_yuzde, s.isk2_yuzde, s.isk3_yuzde, s.net_tutar, s.kdv_tutar,
               CASE WHEN s.net_tutar > 0 THEN ROUND(s.kdv_tutar / s.net_tutar * 100.0, 2) ELSE 0 END
        FROM dbo.APP_IRSALIYE_FIYAT_SATIR s
        INNER JOIN dbo.STOK_HAREKETLERI sth
                ON sth.sth_Guid = s.sth_guid
               -- ÇIPAYA kırpılı kalırsa kardeş bacakların kalemleri snapshot'tan SESSİZCE düşer
               -- (INNER JOIN — hata yok, satır sayısı guard'ı yok, sadece eksik revizyon) ve geçmiş
               -- kağıt eksik yeniden basılır; oysa snapshot'ın sözü tam tersi.
               AND sth.sth_fat_uid IN {FaturaBacakSetSql}
               AND sth.sth_iptal = 0
        WHERE s.fiyatlama_id = @fid;";

    /// <summary>
    /// Returns an empty list instead of throwing when the document or its header cannot be found,
    /// and lists revisions newest first.
    /// </summary>
    public async Task<IReadOnlyList<FiyatlamaRevizyonDto>> GetRevizyonlarAsync(string seri, int sira, string cariKod, DateTime tarih, bool tamErisim, string temsilciKodlari)
    {
        await using var conn = await _factory.CreateOpenConnectionAsync();
        var belge = await BelgeCozAsync(conn, seri, sira, cariKod, tarih.Date, true);
        if (belge == null)
            return Array.Empty<FiyatlamaRevizyonDto>();

        var baslik = await BaslikOkuAsync(conn, belge);
        if (baslik == null)
            return Array.Empty<FiyatlamaRevizyonDto>();

        // A null salesperson is checked as an empty code.
        ScopeKontrol(tamErisim, temsilciKodlari, baslik.Plasiyer ?? string.Empty);

        using var cmd = new SqlCommand(@"
            SELECT rv.id, rv.revizyon_no, rv.aksiyon, rv.durum, rv.toplam_tutar, rv.degisen_satir,
                   rv.kullanici_adi, rv.olusturma_t
            FROM dbo.APP_IRSALIYE_FIYAT_REVIZYON rv
            INNER JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.id = rv.fiyatlama_id
            WHERE f.fatura_guid=@fat
            ORDER BY rv.revizyon_no DESC", conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);

        using var r = await cmd.ExecuteReaderAsync();
        var list = new List<FiyatlamaRevizyonDto>();
        while (await r.ReadAsync())
        {
            list.Add(new FiyatlamaRevizyonDto
            {
                Id = Convert.ToInt64(r["id"]),
                RevizyonNo = Convert.ToInt32(r["revizyon_no"]),
                Aksiyon = r["aksiyon"]?.ToString()?.Trim(),
                Durum = r["durum"]?.ToString()?.Trim(),
                ToplamTutar = r.GetDecimalOrZero("toplam_tutar"),
                DegisenSatir = r.GetInt32OrZero("degisen_satir"),
                KullaniciAdi = r["kullanici_adi"]?.ToString()?.Trim(),
                Zaman = UtcOrNull(r["olusturma_t"])
            });
        }
        return list;
    }

    /// <summary>
    /// The LEFT JOIN to revision lines means a revision with no lines still returns one row, which
    /// yields a snapshot with an empty line list. A revision number that does not exist yields
    /// null. Saved prices and quantities come from the revision tables, while names, quote numbers,
    /// withholding type and unit cost are read live.
    /// </summary>
    private static async Task<RevizyonSnapshot> RevizyonSnapshotOkuAsync(SqlConnection conn, Belge belge, int revizyonNo)
    {
        using var cmd = new SqlCommand($@"
            -- Maliyet yedeği için güncel kur (bkz. BirimMaliyetSql).
            DECLARE @guncelKur decimal(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);

            SELECT rv.durum, rv.kullanici_adi, rv.olusturma_t,
                   rs.sth_guid, rs.satirno, rs.stok_kod, rs.miktar, rs.birim_fiyat,
                   rs.isk1_yuzde, rs.isk2_yuzde, rs.isk3_yuzde, rs.net_tutar, rs.kdv_tutar, rs.kdv_orani,
                   sto.sto_isim AS stok_isim, sto.sto_birim1_ad AS birim,
                   sip.sip_evrakno_seri AS teklif_seri, sip.sip_evrakno_sira AS teklif_sira,
                   -- Tekliften-geldi bayrağı HAM FK'den okunur, SIPARISLER join'inden DEĞİL: sipariş
                   -- sonradan iptal edilirse (sip_iptal=1) join tutmaz, teklif no boş gelir — ama satır
                   -- yine de tekliftendir. Bayrağı teklif no'nun varlığından türetmek o kaleme kağıtta
                   -- kırmızı YOK (teklifsiz satış alarmı) bastırırdı; canlı kağıt aynı kaleme tire basıyor.
                   CASE WHEN sth.sth_Guid IS NULL THEN NULL
                        WHEN sth.sth_sip_uid <> CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier) THEN 1
                        ELSE 0 END AS siparisten,
                   -- Tevkifat türü canlı satırdan; sıfırlanmış ya da silinmiş satırda 0 (tekil kağıtla
                   -- AYNI ifade, bkz. SatirlariOkuAsync).
                   CASE WHEN sth.sth_Guid IS NULL OR ISNULL(sth.sth_tevkifat_sifirlandi_fl,0) <> 0 THEN 0
                        ELSE CAST(ISNULL(sth.sth_Tevkifat_turu,0) AS int) END AS tevkifat_turu,
                   {BirimMaliyetSql} AS birimMaliyet
            FROM dbo.APP_IRSALIYE_FIYAT_REVIZYON rv
            INNER JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.id = rv.fiyatlama_id
            LEFT JOIN dbo.APP_IRSALIYE_FIYAT_REVIZYON_SATIR rs ON rs.revizyon_id = rv.id
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = rs.stok_kod
            -- Teklif bağı snapshot'lanmaz (fiyat/miktar snapshot'lanır); Mikro satırından okunur.
            -- Satır sonradan silinmişse teklif no boş kalır — geçmiş kağıdın geri kalanı yine basılır.
            LEFT JOIN dbo.STOK_HAREKETLERI sth ON sth.sth_Guid = rs.sth_guid
            LEFT JOIN dbo.SIPARISLER sip ON sip.sip_Guid = sth.sth_sip_uid AND sip.sip_iptal = 0
            -- Birim TL maliyet — maliyet-altı uyarısı için; canlı kağıtla aynı kaynak (log değer-temelli
            -- reconcile edildiği için snapshot'lanmaz, hep güncel okunur). Yedek de canlı kağıtla aynı:
            -- log boşsa stok kartının güncel kilidi (dm) devreye girer.
            LEFT JOIN dbo.STOK_MALIYET_HAREKET_LOG lg ON lg.sth_guid = rs.sth_guid
            LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = rs.stok_kod
            WHERE f.fatura_guid=@fat AND rv.revizyon_no=@rno
            ORDER BY rs.satirno, rs.id", conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);
        cmd.Parameters.AddWithValue("@rno", revizyonNo);

        using var r = await cmd.ExecuteReaderAsync();
        RevizyonSnapshot snap = null;
        while (await r.ReadAsync())
        {
            // Header values come from the first row only, and a null status falls back to
            // FIYATLANDI.
            snap ??= new RevizyonSnapshot(
                Metin("durum") ?? "FIYATLANDI",
                Metin("kullanici_adi"),
                UtcOrNull(r["olusturma_t"]),
                new List<RevizyonSatir>());

            // A row without a line GUID is the lone row of a revision that has no lines, so
            // nothing is added.
            if (r["sth_guid"] is not DBNull)
            {
                snap.Satirlar.Add(new RevizyonSatir(
                    (Guid)r["sth_guid"],
                    r.GetInt32OrZero("satirno"),
                    Metin("stok_kod"),
                    Metin("stok_isim"),
                    Metin("birim"),
                    Sayi("miktar"),
                    Sayi("birim_fiyat"),
                    Sayi("isk1_yuzde"),
                    Sayi("isk2_yuzde"),
                    Sayi("isk3_yuzde"),
                    Sayi("net_tutar"),
                    Sayi("kdv_tutar"),
                    Sayi("kdv_orani"),
                    Metin("teklif_seri"),
                    r.GetInt32OrNull("teklif_sira"),
                    r.GetInt32OrNull("siparisten").GetValueOrDefault() == 1,
                    Sayi("birimMaliyet"),
                    r.GetInt32OrZero("tevkifat_turu")));
            }
        }
        return snap;

        // These local helpers read from the reader's current row. DBNull becomes null for text and
        // zero for numbers.
        string Metin(string kolon) => r[kolon] is DBNull ? null : r[kolon]?.ToString()?.Trim();
        decimal Sayi(string kolon) => r.GetDecimalOrZero(kolon);
    }

    private static string TeklifAdayOlcutuSql() => @"s.sip_iptal = 0
   AND " + SiparisBelgeTipi.KosulFor("s") + @"
   AND LTRIM(RTRIM(s.sip_musteri_kod)) = @cari
   AND LTRIM(RTRIM(s.sip_stok_kod)) = @stok
   AND s.sip_OnaylayanKulNo > 0
   AND ISNULL(s.sip_kapat_fl, 0) = 0
   AND s.sip_miktar - ISNULL(s.sip_teslim_miktar, 0) > 0
   AND (@srmrk = N'' OR LTRIM(RTRIM(ISNULL(s.sip_cari_sormerk, N''))) IN (N'', @srmrk))";

    internal static string TeklifAdaySql() => @"
SELECT TOP (@azami + 1)
       CAST(s.sip_Guid AS nvarchar(50)) AS sipGuid,
       s.sip_evrakno_seri AS seri, s.sip_evrakno_sira AS sira, s.sip_satirno AS satirno,
       s.sip_tarih AS tarih, s.sip_miktar AS miktar, ISNULL(s.sip_teslim_miktar, 0) AS teslim,
       s.sip_b_fiyat AS bfiyat, s.sip_satici_kod AS plasiyer
  FROM dbo.SIPARISLER s
 WHERE " + TeklifAdayOlcutuSql() + @"
   AND CAST(s.sip_tarih AS date) <= @fatTarih
 ORDER BY CASE WHEN s.sip_miktar - ISNULL(s.sip_teslim_miktar, 0) >= @miktar THEN 0 ELSE 1 END,
          s.sip_tarih DESC, s.sip_evrakno_sira DESC, s.sip_satirno";
}
