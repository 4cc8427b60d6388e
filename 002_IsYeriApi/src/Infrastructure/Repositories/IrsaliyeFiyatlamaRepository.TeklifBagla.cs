/*
 * Links one invoice line (a STOK_HAREKETLERI row) to a quote line in SIPARISLER and supplies
 * related SQL and readers for the invoice pricing screen. TeklifBaglaAsync drives the link. It
 * first runs TeklifBaglamaKapilariAsync, which validates the input, opens the connection and
 * applies the invoice, scope, sent-status and line checks. It then reads the quote line, applies
 * TeklifBaglamaKurali, and runs the TeklifBaglaYazSql batch on that same connection. Afterwards it
 * re-reads the quote to report the remaining quantity. The rest of the file provides header,
 * status and due-day readers, the APP_IRSALIYE_FIYATLAMA upsert text and the price-change detail
 * text.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    internal static string TeklifTarihElenenSql() =>
        "\nSELECT TOP (50)\n" +
        "       s.sip_evrakno_seri AS seri, s.sip_evrakno_sira AS sira, CAST(s.sip_tarih AS date) AS tarih\n" +
        "  FROM dbo.SIPARISLER s\n" +
        " WHERE " + TeklifAdayOlcutuSql() + "\n" +
        "   AND CAST(s.sip_tarih AS date) > @fatTarih\n" +
        " GROUP BY s.sip_evrakno_seri, s.sip_evrakno_sira, CAST(s.sip_tarih AS date)\n" +
        " ORDER BY CAST(s.sip_tarih AS date) DESC, s.sip_evrakno_sira DESC";
    /// <summary>
    /// Joins the candidate query and the date-excluded query into one batch, so a single execution
    /// yields two result sets in that order.
    /// </summary>
    internal static string TeklifAdayBatchSql() =>
        TeklifAdaySql() + ";\n" + TeklifTarihElenenSql() + ";";

    // Kalemi teklife bağlar, teklifin teslim miktarını gerçek hareket toplamından yeniden hesaplar ve loglar — tek işlemde.
    internal static string TeklifBaglaYazSql() =>
        "\nSET XACT_ABORT ON; SET NOCOUNT ON;\n" +
        "BEGIN TRANSACTION;\n" +
        "\n" +
        "UPDATE dbo.STOK_HAREKETLERI\n" +
        "   SET sth_sip_uid = CAST(@sip AS uniqueidentifier), sth_lastup_user = @mu, sth_lastup_date = @now\n" +
        " WHERE sth_Guid = CAST(@sth AS uniqueidentifier)\n" +
        "   AND sth_sip_uid = CAST(@bos AS uniqueidentifier)\n" +
        "   AND sth_iptal = 0\n" +
        "   AND sth_fat_uid IN " + FaturaBacakSetSql + "\n" +
        "   AND (" + YazilabilirKosul + ");\n" +
        "IF @@ROWCOUNT <> 1 THROW 51000, N'teklif-bagla: satir yazilamadi', 1;\n" +
        "\n" +
        "UPDATE s SET s.sip_teslim_miktar = ISNULL(x.t, 0), s.sip_lastup_user = @mu, s.sip_lastup_date = @now\n" +
        "  FROM dbo.SIPARISLER s\n" +
        " OUTER APPLY (\n" +
        "     SELECT SUM(h.sth_miktar) AS t FROM dbo.STOK_HAREKETLERI h\n" +
        "      WHERE h.sth_sip_uid = s.sip_Guid AND h.sth_iptal = 0 AND h.sth_tip = 1 AND h.sth_evraktip IN (1,4)\n" +
        " ) x\n" +
        " WHERE s.sip_Guid = CAST(@sip AS uniqueidentifier);\n" +
        "IF @@ROWCOUNT <> 1 THROW 51001, N'teklif-bagla: teklif satiri yazilamadi', 1;\n" +
        "\n" +
        "INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG\n" +
        "    (fatura_guid, seri, sira, satirno, stok_kod, aksiyon, detay, kullanici_id, kullanici_adi)\n" +
        "VALUES (@fat, @seri, @sira, @satirno, @stok, 'teklif-bagla', @det, @kid, @kadi);\n" +
        "\n" +
        "COMMIT TRANSACTION;";

    /// <summary>
    /// Looks up the movement row by its GUID, and only if it is not cancelled and its sth_fat_uid
    /// falls in FaturaBacakSetSql; returns null when nothing matches. The stock code comes back
    /// trimmed, with empty meaning no code. The name is null when STOKLAR has no match or holds
    /// only blanks. A NULL sth_sip_uid is reported as BosGuid, so callers can treat it as unlinked.
    /// </summary>
    private static async Task<BaglanacakSatir?> BaglanacakSatirOkuAsync(SqlConnection conn, Belge belge, Guid sthGuid)
    {
        using var cmd = new SqlCommand(@"
            SELECT LTRIM(RTRIM(sth.sth_stok_kod)) AS stok, sto.sto_isim AS stokIsim, sth.sth_miktar AS miktar,
                   CAST(sth.sth_sip_uid AS nvarchar(50)) AS sipuid, sth.sth_satirno AS satirno
              FROM dbo.STOK_HAREKETLERI sth
              LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
             WHERE sth.sth_Guid = @sth AND sth.sth_iptal = 0
               AND sth.sth_fat_uid IN " + FaturaBacakSetSql, conn) { CommandTimeout = 30 };
        // FatEkle binds the invoice-side parameters that FaturaBacakSetSql refers to; @sth is
        // added separately below.
        FatEkle(cmd, belge);
        cmd.Parameters.Add("@sth", SqlDbType.UniqueIdentifier).Value = sthGuid;
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        var stok = r["stok"]?.ToString()?.Trim() ?? string.Empty;
        var isim = r["stokIsim"]?.ToString()?.Trim();
        return new BaglanacakSatir(
            stok,
            isim is { Length: > 0 } ? isim : null,
            SqlDataReaderExtensions.GetDecimalOrZero(r, "miktar"),
            r["sipuid"]?.ToString()?.Trim() ?? BosGuid,
            SqlDataReaderExtensions.GetInt32OrZero(r, "satirno"));
    }

    // Teklife bağlamanın ortak kapıları; başarıda açık bağlantıyı çağırana devreder, hatada kapatır.
    private async Task<(SqlConnection Conn, Belge Belge, BaglanacakSatir Satir)> TeklifBaglamaKapilariAsync(
        string seri, int sira, string cariKod, DateTime tarih, string sthGuid,
        bool tamErisim, string? temsilciKodlari)
    {
        // Null keys become empty strings here, so the emptiness check below covers both null and
        // whitespace-only input.
        seri = (seri ?? string.Empty).Trim();
        cariKod = (cariKod ?? string.Empty).Trim();
        if (seri.Length == 0 || cariKod.Length == 0)
            throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");
        // Malformed GUID text is rejected before any connection is opened.
        if (!Guid.TryParse(sthGuid, out var sth))
            throw new GecersizIrsaliyeException("Geçersiz kalem kimliği.");
        // The connection is opened only after the cheap input checks pass; every check below runs
        // on it.
        var conn = await _factory.CreateOpenConnectionAsync();
        try
        {
            // Only the date part of tarih takes part in resolving the invoice.
            var belge = await BelgeCozAsync(conn, seri, sira, cariKod, tarih.Date, false);
            if (belge is null) throw new GecersizIrsaliyeException("Fatura bulunamadı.");
            // If the header row is missing, BaslikBilgiAsync returns an empty seller code, and
            // ScopeKontrol then decides on that empty value.
            var baslik = await BaslikBilgiAsync(conn, belge);
            ScopeKontrol(tamErisim, temsilciKodlari, baslik.Satici);
            // gönderilmiş bir faturanın kalemi teklife bağlanamaz
            if (await SistemeGonderildiMiAsync(conn, belge))
                throw new GecersizIrsaliyeException(
                    $"{belge.Seri}-{belge.Sira} e-Fatura/e-Arşiv sistemine gönderilmiş — kalem teklife bağlanamaz.");
            // The line must be re-read from the database rather than taken from the client,
            // because it may have changed since the page was loaded.
            var satir = await BaglanacakSatirOkuAsync(conn, belge, sth)
                ?? throw new GecersizIrsaliyeException("Kalem bulunamadı (fatura Mikro'da değişmiş olabilir). Kağıdı yenileyin.");
            // The linked-quote GUID is compared as text, ordinal and case-insensitive, so letter
            // case in the GUID text cannot make a linked line look unlinked.
            if (!string.Equals(satir.SipUid, BosGuid, StringComparison.OrdinalIgnoreCase))
                throw new GecersizIrsaliyeException("Bu kalem zaten bir teklife bağlı.");
            if (satir.Stok.Length == 0)
                throw new GecersizIrsaliyeException("Bu kalemin stok kodu yok; teklife bağlanamaz.");
            return (conn, belge, satir);
        }
        catch
        {
            // Any failure, including the checks' own GecersizIrsaliyeException, disposes the
            // connection before rethrowing, so no open connection escapes on error.
            await conn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads one quote line by GUID, limited to the document type from SiparisBelgeTipi.KosulFor.
    /// Returns null when there is no such row. It packs the fields TeklifBaglamaKurali needs into
    /// SipSatiri and keeps series, numbers, date, price and salesperson alongside.
    /// </summary>
    private static async Task<TeklifSatirOkuma?> TeklifSatiriOkuAsync(SqlConnection conn, Guid sipGuid)
    {
        var sql = @"
            SELECT LTRIM(RTRIM(s.sip_musteri_kod)) AS cari, LTRIM(RTRIM(s.sip_stok_kod)) AS stok,
                   LTRIM(RTRIM(ISNULL(s.sip_cari_sormerk, N''))) AS srmrk,
                   s.sip_miktar AS miktar, ISNULL(s.sip_teslim_miktar, 0) AS teslim,
                   s.sip_OnaylayanKulNo AS onay, s.sip_kapat_fl AS kapali, s.sip_iptal AS iptal,
                   s.sip_evrakno_seri AS seri, s.sip_evrakno_sira AS sira, s.sip_satirno AS satirno,
                   s.sip_tarih AS tarih, s.sip_b_fiyat AS bfiyat, s.sip_satici_kod AS plasiyer
              FROM dbo.SIPARISLER s
             WHERE s.sip_Guid = @sip AND " + SiparisBelgeTipi.KosulFor("s");
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        cmd.Parameters.Add("@sip", SqlDbType.UniqueIdentifier).Value = sipGuid;
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // The date is cut to its date part, so rule checks compare days, not times.
        var tarih = Convert.ToDateTime(r["tarih"]).Date;
        // NULL approver, closed and cancelled flags read as false. The approval flag is true only
        // for an approver number above 0.
        var kural = new TeklifBaglamaKurali.SipSatiri(
            r["cari"]?.ToString()?.Trim() ?? string.Empty,
            r["stok"]?.ToString()?.Trim() ?? string.Empty,
            r["srmrk"]?.ToString()?.Trim() ?? string.Empty,
            SqlDataReaderExtensions.GetDecimalOrZero(r, "miktar"),
            SqlDataReaderExtensions.GetDecimalOrZero(r, "teslim"),
            r["onay"] != DBNull.Value && Convert.ToInt32(r["onay"]) > 0,
            r["kapali"] != DBNull.Value && Convert.ToBoolean(r["kapali"]),
            r["iptal"] != DBNull.Value && Convert.ToBoolean(r["iptal"]),
            tarih);
        // An empty series or salesperson code becomes null rather than an empty string.
        return new TeklifSatirOkuma(kural, r["seri"]?.ToString()?.Trim() is { Length: > 0 } s ? s : null,
            SqlDataReaderExtensions.GetInt32OrZero(r, "sira"),
            SqlDataReaderExtensions.GetInt32OrZero(r, "satirno"), tarih,
            SqlDataReaderExtensions.GetDecimalOrZero(r, "bfiyat"),
            r["plasiyer"]?.ToString()?.Trim() is { Length: > 0 } p ? p : null);
    }
    /// <summary>
    /// The order matters: user mapping, quote GUID, shared gates, quote read, rule check, the
    /// single-transaction write, then a best-effort re-read of the remaining quantity.
    /// </summary>
    public async Task<TeklifBaglaYanit> TeklifBaglaAsync(TeklifBaglaRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
    {
        // Without a Mikro user number there is no value for the lastup user columns, so the
        // request fails before any database work.
        if (mikroKulNo is null) throw new YetkiYokException("Mikro kullanıcı eşleşmeniz yok; kalemi teklife bağlayamazsınız. Beyaz kağıdı görüntüleyebilirsiniz.");
        // Guid.Empty is rejected as well, since it is the value that marks a movement as unlinked.
        if (!Guid.TryParse(req.SipGuid, out var sipGuid) || sipGuid == Guid.Empty)
            throw new GecersizIrsaliyeException("Geçersiz teklif satırı.");
        var (conn, belge, satir) = await TeklifBaglamaKapilariAsync(
            req.Seri, req.Sira, req.CariKod, req.Tarih, req.SthGuid, tamErisim, temsilciKodlari);
        // The connection handed over by the gate method is disposed here on every exit path.
        await using var _ = conn;
        var teklif = await TeklifSatiriOkuAsync(conn, sipGuid)
            ?? throw new GecersizIrsaliyeException("Teklif satırı bulunamadı (silinmiş olabilir).");
        // TeklifBaglamaKurali.Hata returns a message when the quote line does not fit this
        // invoice's customer, stock code, cost centre or date, and null when it fits.
        var hata = TeklifBaglamaKurali.Hata(teklif.Kural, belge.Cari, satir.Stok, belge.Srmrk, belge.Tarih);
        if (hata is not null) throw new GecersizIrsaliyeException(hata);
        var now = DateTime.Now;
        var teklifNo = TeklifNoMetni(teklif.Seri, teklif.Sira);
        // Yeterli only decides whether the log detail gets the "more than the quote's remainder"
        // note; the link is written either way.
        var tam = TeklifBaglamaKurali.Yeterli(teklif.Kural.Miktar, teklif.Kural.Teslim, satir.Miktar);
        // Invariant format "0.####" gives up to four decimals with no trailing zeros, e.g. 2.5000
        // becomes "2.5" and 3 becomes "3".
        var det = $"teklife bağlandı: {teklifNo} satır {teklif.SatirNo} · miktar {satir.Miktar.ToString("0.####", CultureInfo.InvariantCulture)}"
                  + (tam ? string.Empty : " (teklif kalanından fazla)");
        try
        {
            // The batch runs with XACT_ABORT inside one transaction. It sets sth_sip_uid only
            // while the row still holds @bos, is not cancelled, belongs to the invoice and passes
            // YazilabilirKosul. It then recomputes sip_teslim_miktar as the sum of active
            // movements with sth_tip 1 and evraktip 1 or 4 (0 when none), and finally writes the
            // log row.
            using var cmd = new SqlCommand(TeklifBaglaYazSql(), conn) { CommandTimeout = 60 };
            FatEkle(cmd, belge);
            // Guid.Parse cannot fail here, because the gate method already accepted the same text
            // with Guid.TryParse.
            cmd.Parameters.Add("@sth", SqlDbType.UniqueIdentifier).Value = Guid.Parse(req.SthGuid);
            cmd.Parameters.Add("@sip", SqlDbType.UniqueIdentifier).Value = sipGuid;
            cmd.Parameters.Add("@bos", SqlDbType.UniqueIdentifier).Value = Guid.Empty;
            cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo.Value;
            cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = now;
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = belge.Seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = belge.Sira;
            cmd.Parameters.Add("@satirno", SqlDbType.Int).Value = satir.SatirNo;
            cmd.Parameters.Add("@stok", SqlDbType.NVarChar, 25).Value = satir.Stok;
            cmd.Parameters.Add("@det", SqlDbType.NVarChar, 400).Value = det;
            cmd.Parameters.Add("@kid", SqlDbType.Int).Value = kullaniciId;
            // The user name is trimmed to the column's 64 characters by Kirp; a null result is
            // sent as DBNull.
            cmd.Parameters.Add("@kadi", SqlDbType.NVarChar, 64).Value =
                (object?)Kirp(kullaniciAdi, 64) ?? DBNull.Value;
            // If either guarded UPDATE touches a row count other than one, the batch throws 51000
            // or 51001, and XACT_ABORT rolls back everything it wrote.
            await cmd.ExecuteNonQueryAsync();
        }
        // 229/230: uygulamanın SQL girişinin yazma izni yok
        catch (SqlException yx) when (yx.Number is 229 or 230)
        {
            // The write-permission error is logged with the invoice key, then surfaced as its own
            // exception type so callers can tell it apart from a validation error.
            _logger.LogWarning(yx, "Kalem teklife bağlanamadı: uygulama SQL girişinde STOK_HAREKETLERI.sth_sip_uid yazma izni yok — {Seri}/{Sira}", belge.Seri, belge.Sira);
            throw new TeklifBaglamaYetkisiYokException(
                "Kalemin teklif bağı için veritabanı yetkisi verilmemiş. Veritabanı yöneticisi uygulamanın SQL girişine STOK_HAREKETLERI.sth_sip_uid için UPDATE izni vermeli; o zamana dek teklif bağı Mikro'dan kurulur.");
        }
        // çekirdek kapıları (51000..) — yazma sırasında yarışan değişiklik: dostça anlat, 500 gösterme
        catch (SqlException yx) when (yx.Number is >= 51000 and <= 51001)
        {
            // By the time this is thrown the transaction has already been rolled back, so the
            // message can say that nothing was written.
            throw new GecersizIrsaliyeException("Kalem teklife bağlanamadı: fatura bu arada değişmiş, kalem başka bir teklife bağlanmış ya da fatura gönderilmiş olabilir. Hiçbir şey yazılmadı — kağıdı yenileyip tekrar deneyin.");
        }
        // Logged only after the batch has committed, using the same detail text that went into
        // APP_IRSALIYE_FIYAT_LOG.
        _logger.LogWarning("Kalem teklife bağlandı — {Seri}/{Sira}: {Det}, kullanıcı {Kim}",
            belge.Seri, belge.Sira, det, kullaniciAdi ?? "?");
        // teklifin güncel kalanı ekrana dönsün (ayrı okuma; yazma asıl okumayla)
        var kalan = TeklifBaglamaKurali.Kalan(teklif.Kural.Miktar, teklif.Kural.Teslim + satir.Miktar);
        try
        {
            // The re-read sees sip_teslim_miktar as recomputed by the batch, so it also reflects
            // other linked movements.
            var g = await TeklifSatiriOkuAsync(conn, sipGuid);
            if (g is not null) kalan = TeklifBaglamaKurali.Kalan(g.Kural.Miktar, g.Kural.Teslim);
        }
        catch (Exception x) { _logger.LogWarning(x, "Teklif kalanı geri okunamadı — {Seri}/{Sira}", belge.Seri, belge.Sira); }
        // The message formats the remainder with the tr-TR culture, so 2.5 appears as "2,5".
        return new TeklifBaglaYanit
        {
            TeklifSeri = teklif.Seri,
            TeklifSira = teklif.Sira,
            Kalan = kalan,
            Mesaj = $"Kalem {TeklifNoMetni(teklif.Seri, teklif.Sira)} teklifine bağlandı; teklifin kalanı {kalan.ToString("0.####", CultureInfo.GetCultureInfo("tr-TR"))}.",
        };
    }
    /// <summary>
    /// Delegates quote-number formatting to TeklifBaglamaKurali so the log detail and the reply use
    /// the same text.
    /// </summary>
    private static string TeklifNoMetni(string? seri, int sira) => TeklifBaglamaKurali.TeklifNo(seri, sira);

    private static async Task<(string Satici, string Srmrk, string? CariUnvan)> BaslikBilgiAsync(SqlConnection conn, Belge belge)
    {
        using var cmd = new SqlCommand(@"
            SELECT TOP 1 ISNULL(cha.cha_satici_kodu, N'') AS satici, ISNULL(cha.cha_srmrkkodu, N'') AS srm,
                   ca.cari_unvan1 AS unvan
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR ca ON ca.cari_kod = cha.cha_kod
            WHERE cha.cha_Guid = @fat", conn);
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return ("", "", null);
        var satici = r["satici"]?.ToString()?.Trim() ?? "";
        var srm = r["srm"]?.ToString()?.Trim() ?? "";
        var u = r["unvan"]?.ToString()?.Trim();
        string? cariUnvan = u is { Length: > 0 } ? u : null;
        return (satici, srm, cariUnvan);
    }

    private static async Task<string?> DurumOkuAsync(SqlConnection conn, Belge belge)
    {
        // Returns null when the invoice has no APP_IRSALIYE_FIYATLAMA row, and also when durum is
        // NULL; callers cannot tell these cases apart.
        using var cmd = new SqlCommand("SELECT durum FROM dbo.APP_IRSALIYE_FIYATLAMA WHERE fatura_guid=@fat", conn);
        FatEkle(cmd, belge);
        var s = await cmd.ExecuteScalarAsync();
        return s is null or DBNull ? null : s.ToString()?.Trim();
    }

    private static async Task<int?> VadeOverrideOkuAsync(SqlConnection conn, Belge belge)
    {
        // Same pattern as the status reader: no row or NULL gives null, otherwise the value is
        // converted to int.
        using var cmd = new SqlCommand("SELECT vade_override_gun FROM dbo.APP_IRSALIYE_FIYATLAMA WHERE fatura_guid=@fat", conn);
        FatEkle(cmd, belge);
        var s = await cmd.ExecuteScalarAsync();
        return s is null or DBNull ? null : Convert.ToInt32(s);
    }

    /// <summary>Vade metni: gün>0→"N GÜN VADE", aksi halde "PEŞİN".</summary>
    private static string VadeMetni(int gun) => gun > 0 ? $"{gun} GÜN VADE" : "PEŞİN";
    /// <summary>cha_vade (PEŞİN 0, vadeli -gün) ↔ iskonto/vade eşleme günü (PEŞİN 0, vadeli +gün) dönüşümü.</summary>
    private static int VadeChaDegeri(int gun) => gun > 0 ? -gun : 0;
    /// <summary>Override 0-180 gün aralığına sıkıştırılır.</summary>
    private static int? VadeOverrideNormalize(int? gun) => gun.HasValue ? Math.Clamp(gun.Value, 0, 180) : null;

    private static string HeaderUpsertSql(string durumLiteral, bool fiyatlayan) {
        // When fiyatlayan is false, the UPDATE leaves the pricing user and time untouched, so an
        // earlier pricer stays recorded.
        var fiyatlaStmt = fiyatlayan ? ", fiyatlayan_id=@kid, fiyatlayan_adi=@kadi, fiyat_t=SYSUTCDATETIME()" : "";
        // On insert without fiyatlayan, the three pricing columns are filled with NULLs so the
        // VALUES list keeps its column count.
        var fiyatlaIns = fiyatlayan ? "@kid, @kadi, SYSUTCDATETIME()," : "NULL, NULL, NULL,";
        return $@"
            DECLARE @fid bigint;
            SELECT @fid = id FROM dbo.APP_IRSALIYE_FIYATLAMA WHERE fatura_guid=@fat;
            IF @fid IS NULL
            BEGIN
                INSERT INTO dbo.APP_IRSALIYE_FIYATLAMA
                    (fatura_guid, seri, sira, tarih, cari_kod, cari_unvan, srmrk_kodu, satici_kodu, durum, toplam_tutar, vade_override_gun,
                     fiyatlayan_id, fiyatlayan_adi, fiyat_t, guncelleme_t)
                VALUES
                    (@fat, @seri, @sira, @tarih, @cari, @cariUnvan, NULLIF(@srm,N''), NULLIF(@satici,N''), {durumLiteral}, @toplam, @vadeov,
                     {fiyatlaIns} SYSUTCDATETIME());
                SET @fid = CAST(SCOPE_IDENTITY() AS bigint);
            END
            ELSE
                UPDATE dbo.APP_IRSALIYE_FIYATLAMA
                   SET durum={durumLiteral}, toplam_tutar=@toplam, vade_override_gun=@vadeov,
                       seri=@seri, sira=@sira, tarih=@tarih, cari_kod=@cari, cari_unvan=@cariUnvan,
                       srmrk_kodu=NULLIF(@srm,N''), satici_kodu=NULLIF(@satici,N''),
                       guncelleme_t=SYSUTCDATETIME(){fiyatlaStmt}
                 WHERE id=@fid;";
    }

    /// <summary>
    /// Builds a "; "-joined list of old→new changes in quantity, price and the three discounts.
    /// Numbers are formatted with the current culture. For example, price 10→12 and isk1 5→7.5 give
    /// "fiyat 10.00→12.00; isk1 5.00→7.50" under a dot-decimal culture.
    /// </summary>
    private static string? FiyatDetay(decimal oBf,decimal oI1,decimal oI2,decimal oI3,decimal nBf,decimal nI1,decimal nI2,decimal nI3,bool vardiOnce,decimal? oMik=null,decimal? nMik=null)
    {
        var p=new List<string>();
        // Quantity is compared only when both old and new values are given, and only after R3 is
        // applied to each.
        if(oMik is not null && nMik is not null && R3(oMik.Value)!=R3(nMik.Value)) p.Add($"miktar {oMik:0.##}→{nMik:0.##}");
        if(oBf!=nBf) p.Add($"fiyat {oBf:0.00}→{nBf:0.00}");
        if(oI1!=nI1) p.Add($"isk1 {oI1:0.00##}→{nI1:0.00##}");
        if(oI2!=nI2) p.Add($"isk2 {oI2:0.00##}→{nI2:0.00##}");
        if(oI3!=nI3) p.Add($"isk3 {oI3:0.00##}→{nI3:0.00##}");
        // With no differences, a line that already had a price yields null (nothing to log). A
        // first-time price yields an "ilk fiyat" summary, e.g. price 10 with discounts 5/0/0 gives
        // "ilk fiyat: 10.00 (isk %5/%0/%0)".
        if(p.Count==0) return vardiOnce?null:$"ilk fiyat: {nBf:0.00} (isk %{nI1:0.##}/%{nI2:0.##}/%{nI3:0.##})";
        return string.Join("; ", p);
    }
    /// <summary>İlk-fiyat satırı gerçek değişiklik sayılmaz.</summary>
    private static bool GercekDegisim(string? detay) => detay is { Length: > 0 } && !detay.StartsWith(IlkFiyatOneki, StringComparison.OrdinalIgnoreCase);
}
