/*
 * Builds one SQL batch with several result sets and turns it into a quote sync response. The batch
 * returns the server's UTC time, then one aggregated header row per series/sequence pair, and in
 * delta mode a third set with every key still visible. SenkronizeAsync adds the SQL fragments that
 * depend on whether a known timestamp was given and binds each salesperson code as its own
 * numbered parameter. It then reads the result sets in the order the batch emits them and passes
 * each header row to MapTeklif, which turns out-of-range dates and blank cost-center values into
 * null. A static column-to-value-template table for order row inserts, a quantity ceiling and a
 * command record are declared alongside.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;
public partial class TeklifRepository : ITeklifRepository
{
    /// <summary>
    /// Teklif delta-senkron. <paramref name="bilinenZamanUtc"/> null ise TAM yükleme
    /// (zaman penceresi/lastup filtresi UYGULANMAZ, başlangıç tarihinden bu yana
    /// tüm aktif teklifler gelir). Doluysa <b>DeltaSenkron</b>: yalnız son senkrondan bu yana
    /// değişenler (<c>sip_lastup_date</c>) + onay/iptal aksiyon
    /// log (<c>APP_SIPARIS_AKSIYON_LOG</c>) gelir.
    /// Silinen evraklar delta ile kendiliğinden düşmez —
    /// sunucu delta cevabında görünen tüm aktif anahtarları döner
    /// (<see cref="TeklifSenkronResponse.AktifAnahtarlar"/>) ve istemci bilinen ama
    /// görünmeyeni yerelden ayıklar.
    /// </summary>
    public async Task<TeklifSenkronResponse> SenkronizeAsync(string? temsilciKodu, DateTime baslangic, DateTime? bilinenZamanUtc)
    {
        // The connection lives until the method returns, which covers the command and the reader.
        // Both are created and fully consumed within this scope.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Çok-kod (virgülle ayrık) destek: IN (@pk0, @pk1, ...).
        // Her kod ayrı bir parametreye bağlanır.
        var plasiyerKodlari = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',')
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .ToList();

        // An empty filter adds no salesperson restriction. For example, "A, B" parses to
        // ["A","B"], while null, "" or " , " give an empty list, so every salesperson's quotes are
        // returned.
        string plasiyerFilter = "";
        if (plasiyerKodlari.Count > 0)
        {
            // The parameter names are @pk0 to @pkN-1, using the same indexes that the binding loop
            // below uses. For two codes the filter reads " AND sip.sip_satici_kod COLLATE
            // Turkish_CI_AI IN (@pk0 COLLATE Turkish_CI_AI, @pk1 COLLATE Turkish_CI_AI)". The
            // collation on both sides makes the match case- and accent-insensitive.
            var paramlar = plasiyerKodlari.Select((_, i) => $"@pk{i}").ToList();
            plasiyerFilter = " AND sip.sip_satici_kod COLLATE Turkish_CI_AI IN ("
                + string.Join(", ", paramlar.Select(p => p + " COLLATE Turkish_CI_AI"))
                + ")";
        }
        // Alias'sız son sorguda 'sip.' prefix'i bulunamaz → strip et.
        var outSiparisPlasiyerFilter = plasiyerFilter.Replace("sip.sip_satici_kod", "sip_satici_kod");

        // Delta modunda degisen CTE'si: (A) kaynak değiştiren anahtarlar —
        // oluştur/düzenle/iptal lastup'ı günceller;
        // (B) aksiyon log — onayla/kapat/geri-aç/geri-çek lastup BUMPLEMEZ ama
        // log eklenir → o anahtarlar da teklif kümesinde çıkar.
        // Lastup yerel TR saatiyle yazılır: @bilinen UTC gelir → +3 saat.
        // Her iki pencerede 10 sn tampon vardır.
        string degisenCte = @"
            degisen AS (
                SELECT seri, sira FROM (
                    -- (A) lastup penceresi (YEREL TR): oluştur/düzenle/kalem-sil bump + Mikro edit. iptal DAHİL.
                    SELECT sip.sip_evrakno_seri AS seri, sip.sip_evrakno_sira AS sira
                    FROM dbo.SIPARISLER sip
                    WHERE sip.sip_tarih >= @baslangic
                      AND " + SiparisBelgeTipi.KosulFor("sip") + @"
                      AND sip.sip_lastup_date > DATEADD(SECOND, -10, DATEADD(HOUR, 3, @bilinen))" + plasiyerFilter + @"
                    GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira
                    UNION
                    -- (B) aksiyon log penceresi (UTC): onayla/kapat/geri-ac/geri-cevir (lastup bumplemez).
                    SELECT l.sip_seri AS seri, l.sip_sira AS sira
                    FROM dbo.APP_SIPARIS_AKSIYON_LOG l
                    WHERE l.olusturma_t > DATEADD(SECOND, -10, @bilinen)
                    GROUP BY l.sip_seri, l.sip_sira
                ) u
                GROUP BY seri, sira
            ),";

        // The reader below depends on the order of statements in this batch: first the time row,
        // then the quote rows, then (delta only) the visible keys.
        var sql = new System.Text.StringBuilder();
        // The time is taken at the start of the batch, before the quote queries run. A client that
        // sends it back as the known time therefore gets a window that begins no later than this
        // read.
        sql.AppendLine("DECLARE @nowUtc datetime2(3) = SYSUTCDATETIME();");
        sql.AppendLine("SELECT @nowUtc AS sunucuZamani;");
        // The WITH goes straight into teklif in full mode. In delta mode the degisen text comes
        // first, and its trailing comma joins it to teklif. The semicolon on the previous SELECT
        // is needed before a WITH.
        sql.AppendLine("WITH");
        // Window example: with @bilinen = 09:00:00 UTC, source rows qualify when lastup > 11:59:50
        // local time (09:00 + 3 h - 10 s). Log rows qualify when olusturma_t > 08:59:50 UTC.
        if (bilinenZamanUtc.HasValue) sql.AppendLine(degisenCte);
        sql.Append(@"
            teklif AS (
                SELECT
                    sip.sip_evrakno_seri              AS seri,
                    sip.sip_evrakno_sira              AS sira,
                    MIN(sip.sip_tarih)                AS tarih,
                    -- Teklifin gerçek oluşturulma anı (yerel TR, saat/saniye/ms). Liste sıralaması
                    -- bunun DESC'ine göre yapılır: gün bazlı sip_tarih + sira yerine gerçek giriş
                    -- kronolojisi (backdate ve çoklu seri karışımından etkilenmez).
                    MIN(sip.sip_create_date)          AS olusturma,
                    MIN(sip.sip_belgeno)              AS belgeNo,
                    MIN(sip.sip_aciklama)             AS aciklama,
                    MIN(sip.sip_musteri_kod)          AS cariKodu,
                    MIN(c.cari_unvan1)                AS cariUnvan,
                    MIN(sip.sip_satici_kod)           AS plasiyer,
                    MIN(sip.sip_cari_sormerk)         AS srmrkKodu,
                    MIN(som.som_isim)                 AS srmrkIsim,
                    MIN(sip.sip_cins)                 AS cins,
                    SUM(sip.sip_tutar)                                                                                                AS toplamTutar,
                    -- ISNULL: tek bir iskonto NULL ise toplama NULL girer ve satır SUM'dan düşerek
                    -- iskontoTutar/genelToplam küçük görünür. Her alanı 0'a düşür.
                    SUM(ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                        + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))           AS iskontoTutar,
                    SUM(ISNULL(sip.sip_vergi, 0))                                                                                  AS kdvTutar,
                    SUM(sip.sip_tutar
                        - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                           + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))
                        + ISNULL(sip.sip_vergi, 0))                                                                               AS genelToplam,
                    COUNT(*)                                                                                                          AS satirSayisi,
                    SUM(CASE WHEN sip.sip_kapat_fl = 1 OR sip.sip_teslim_miktar >= sip.sip_miktar THEN 1 ELSE 0 END)                    AS kapaliSatirSayisi,
                    -- Onaylanan satir sayisi: UI tarafinda Siparis butonunu disable etmek icin.
                    -- Tum satirlar onayli ise Siparis no-op olur, butonu gostermemeli.
                    SUM(CASE WHEN sip.sip_OnaylayanKulNo > 0 THEN 1 ELSE 0 END)                                                       AS onaylananSatirSayisi,
                    -- Kismi/tam sevk gormus satir sayisi (sip_teslim_miktar > 0). UI tarafinda
                    -- Onay Iptali butonunu disable etmek icin: > 0 ise evrak sevk gormus,
                    -- sadece Kapat yapilabilir (Mikro paritesi).
                    SUM(CASE WHEN sip.sip_teslim_miktar > 0 THEN 1 ELSE 0 END)                                                        AS sevkliSatirSayisi,
                    MAX(CASE WHEN sip.sip_kapat_fl = 1 THEN 1 ELSE 0 END)                                                             AS manuelKapatmaVar,
                    -- Evraktaki onaylayan (varsa). Rozetin ONCELIK-2 dali bunu kullanir: eskiden
                    -- ayri bir korelasyonlu SIPARISLER taramasiydi, artik zaten yapilan bu
                    -- agregasyondan bedavaya geliyor. WHERE sip_iptal = 0 yukarida — eski
                    -- alt sorgunun 's.sip_iptal = 0' kosuluyla ayni kapsam.
                    MAX(sip.sip_OnaylayanKulNo)                                                                                       AS onaylayanKulNo
                FROM dbo.SIPARISLER sip");
        // The INNER JOIN narrows the aggregation to changed keys. ISNULL on the series makes two
        // NULL series match, because NULL = NULL is not true in SQL and such documents would
        // otherwise never join.
        if (bilinenZamanUtc.HasValue) sql.Append(@"
                INNER JOIN degisen dch ON ISNULL(dch.seri, N'') = ISNULL(sip.sip_evrakno_seri, N'') AND dch.sira = sip.sip_evrakno_sira");
        // sip_iptal = 0 is applied here, after degisen may already have picked up a cancelled
        // document. A cancelled document therefore appears neither in the changed rows nor in the
        // visible key set, so the client drops it. Header columns use MIN, so if rows of one
        // document ever differ, the smallest value wins.
        sql.AppendLine(@"
                LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sip.sip_musteri_kod
                LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                    ON som.som_kod = sip.sip_cari_sormerk AND som.som_iptal = 0
                WHERE sip.sip_iptal = 0
                  AND " + SiparisBelgeTipi.KosulFor("sip") + @"
                  AND sip.sip_tarih >= @baslangic" + plasiyerFilter + @"
                GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira
            )");
        // Son aksiyon: log eşleşmesi varsa ('sil' ve 'diger' filtrede yok) o.
        // Log'da evrak YOK + evrakta onaylayan varsa → 'onayla' rozeti
        // (tarih NULL — onay tarihini tutmuyoruz, UI tarih satırını gizler).
        // Onaylayan Mikro adı KULLANICILAR_VIEW'den gelir; kullanıcı
        // view'de yoksa NULL kalır.
        sql.AppendLine("            SELECT t.*,");
        // The badge is chosen by priority. A matching log row wins. Otherwise an approver number
        // above zero yields 'onayla' with the approver's long name from the user view. Otherwise
        // both columns stay NULL.
        sql.AppendLine(@"                   CASE WHEN sonLog.eslesti = 1 THEN sonLog.aksiyon
                        WHEN t.onaylayanKulNo > 0 THEN N'onayla' END        AS sonAksiyon,
                   CASE WHEN sonLog.eslesti = 1 THEN sonLog.kullanici_adi
                        WHEN t.onaylayanKulNo > 0 THEN u.KULLANICI_UZUN_ADI END AS sonAksiyonKullanici,");
        // The date comes only from the log row, so it is NULL whenever the badge falls back to the
        // approver on the document.
        sql.AppendLine("                   sonLog.olusturma_t                                       AS sonAksiyonTarih");
        sql.AppendLine("            FROM teklif t");
        // ROW_NUMBER, partitioned per document and ordered by newest timestamp, leaves one latest
        // log row per key after the rn = 1 filter. The filter on 'sil' and 'diger' is applied
        // before ranking, so the latest remaining action is the one shown.
        sql.AppendLine(@"            LEFT JOIN (
                SELECT x.sip_seri, x.sip_sira, x.aksiyon, x.kullanici_adi, x.olusturma_t, 1 AS eslesti
                FROM (
                    -- 'sil' rozeti gösterme: bu liste yalnız aktif evrakları içerir; Mikro
                    -- 'kaydet' churn'ü (satır sil+yeniden-ekle) trigger'da sahte 'sil' ürettiği
                    -- için aktif bir evraktaki 'sil' kaydı daima yanıltıcıdır. Bir önceki
                    -- gerçek aksiyonu (onayla/kapat/geri-ac) rozet olarak göster.
                    -- 'diger' (zaten onaylı satırın onaylayan değişimi = yeniden-onay) da
                    -- yanıltıcı: ilk onay ayrı bir 'onayla' kaydında durur → onu rozetle.
                    SELECT l.sip_seri, l.sip_sira, l.aksiyon, l.kullanici_adi, l.olusturma_t,
                           ROW_NUMBER() OVER (PARTITION BY l.sip_seri, l.sip_sira
                                              ORDER BY l.olusturma_t DESC) AS rn
                    FROM dbo.APP_SIPARIS_AKSIYON_LOG l
                    WHERE l.aksiyon NOT IN ('sil', 'diger')
                ) x
                WHERE x.rn = 1
            ) sonLog ON sonLog.sip_seri = t.seri AND sonLog.sip_sira = t.sira
            -- Öncelik 2: audit tablosu 2026-05-25'te kuruldu, öncesindeki onaylar log'da YOK.
            -- Log eşleşmiyorsa evraktaki onaylayanı Mikro adıyla 'onayla' rozetine çevir
            -- (tarih NULL — onay tarihini tutmuyoruz, UI tarih kısmını gizler).
            -- Firma veritabanındaki görünüm; sabit veritabanı adı yazılmaz (bkz. AuthTokenRepository).
            LEFT JOIN dbo.KULLANICILAR_VIEW u ON u.KULLANICI_NO = t.onaylayanKulNo");
        // The newest entry comes first. Quotes created at the same moment fall back to document
        // date, then to sequence number, both descending.
        sql.AppendLine("            ORDER BY t.olusturma DESC, t.tarih DESC, t.sira DESC;");

        // Delta modunda 3. küme: şu anki TÜM görünür anahtarlar (lastup penceresi
        // YOK — istemci bunlarla bilinen ama görünmeyeni yerelden AYIKLAR).
        if (bilinenZamanUtc.HasValue) sql.AppendLine(@"
            SELECT sip_evrakno_seri AS seri, sip_evrakno_sira AS sira
            FROM dbo.SIPARISLER
            WHERE sip_iptal = 0 AND " + "sip_tip = 0 AND sip_cins = 0" + @"
              AND sip_tarih >= @baslangic" + outSiparisPlasiyerFilter + @"
            GROUP BY sip_evrakno_seri, sip_evrakno_sira;");

        // A single round trip executes every result set, so the 60-second timeout covers the whole
        // batch, not each query.
        using var cmd = new SqlCommand(sql.ToString(), conn) { CommandTimeout = 60 };

        // @baslangic is bound in both modes because every query references it. @bilinen is bound
        // only in delta mode, when the degisen CTE that uses it is present.
        cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
        // @bilinen UTC olarak bağlanır; yerel saate kaydırma SQL'de (DATEADD HOUR 3).
        if (bilinenZamanUtc.HasValue)
            cmd.Parameters.AddWithValue("@bilinen", bilinenZamanUtc.Value);
        // Each parsed code is bound once. The same @pk parameters serve every place the filter
        // text was inserted.
        for (var i = 0; i < plasiyerKodlari.Count; i++)
            cmd.Parameters.AddWithValue($"@pk{i}", plasiyerKodlari[i]);

        var teklifler = new List<TeklifDto>();
        // The list stays null in full mode so the response can tell "no pruning list" apart from
        // an empty one. An empty list in delta mode means no known key is still visible.
        List<string>? aktifAnahtarlar = bilinenZamanUtc.HasValue ? new List<string>() : null;
        string sunucuZamani;
        using var reader = await cmd.ExecuteReaderAsync();
        // This positions the reader on the single time row. The result of ReadAsync is not
        // checked.
        await reader.ReadAsync();
        // Sunucu UTC zamanı; Kind UTC olarak işaretlenip ISO-8601 ("O") biçiminde döner.
        var ham = Convert.ToDateTime(reader["sunucuZamani"]);
        // SqlClient returns datetime2 with Kind Unspecified. SpecifyKind marks it as UTC without
        // shifting the value, so the "O" format ends in 'Z'.
        var sunucuUtc = DateTime.SpecifyKind(ham, DateTimeKind.Utc);
        sunucuZamani = sunucuUtc.ToString("O");

        // This moves to the quote result set, and every row is mapped through MapTeklif.
        await reader.NextResultAsync();
        while (await reader.ReadAsync()) teklifler.Add(MapTeklif(reader));

        // In full mode the batch has no third set, so the loop is skipped. Keys take the form
        // "seri|sira": series "A" with sequence 15 gives "A|15", and a NULL series gives "|15"
        // because DBNull prints as an empty string.
        if (bilinenZamanUtc.HasValue && await reader.NextResultAsync())
            while (await reader.ReadAsync())
                aktifAnahtarlar!.Add($"{reader["seri"]?.ToString() ?? ""}|{Convert.ToInt32(reader["sira"])}");

        // TamYukleme is true exactly when no known time was supplied, which is the same condition
        // that left the time filters and the key set out of the batch.
        return new TeklifSenkronResponse
        {
            SunucuZamani = sunucuZamani,
            TamYukleme = bilinenZamanUtc == null,
            Degisenler = teklifler,
            AktifAnahtarlar = aktifAnahtarlar
        };
    }

    /// <summary>
    /// Every column name read here has to match an alias in the outer SELECT, t.* included. A
    /// renamed alias fails at read time.
    /// </summary>
    private static TeklifDto MapTeklif(SqlDataReader reader)
    {
        DateTime? tarih = null;
        if (reader["tarih"] != DBNull.Value)
        {
            var t = Convert.ToDateTime(reader["tarih"]);
            // Dates with a year before 1900 are treated as missing, so a value in 1899 maps to
            // null rather than to a real date.
            if (t.Year >= 1900) tarih = t;
        }
        DateTime? olusturma = null;
        if (reader["olusturma"] != DBNull.Value)
        {
            var o = Convert.ToDateTime(reader["olusturma"]);
            if (o.Year >= 1900) olusturma = o;
        }
        // COUNT(*) is never NULL for a grouped document, so the row count is converted directly
        // without a NULL check.
        var satirSayisi = Convert.ToInt32(reader["satirSayisi"]);
        var kapaliSatirSayisi = reader.GetInt32OrZero("kapaliSatirSayisi");
        var onaylananSatirSayisi = reader.GetInt32OrZero("onaylananSatirSayisi");
        var sevkliSatirSayisi = reader.GetInt32OrZero("sevkliSatirSayisi");
        // MAX of the per-row flag is 1 when at least one row has sip_kapat_fl = 1. A NULL or 0
        // result gives false.
        var manuelKapatma = reader["manuelKapatmaVar"] != DBNull.Value
                            && Convert.ToInt32(reader["manuelKapatmaVar"]) == 1;
        DateTime? sonAksiyonTarih = null;
        if (reader["sonAksiyonTarih"] != DBNull.Value)
        {
            var t = Convert.ToDateTime(reader["sonAksiyonTarih"]);
            // The log timestamp is compared against UTC in the delta window, so it is marked UTC
            // here. The document dates above keep their Kind unchanged.
            sonAksiyonTarih = DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }
        // Tamamlandi requires every row to be closed: 3 rows with 3 closed gives true, and 3 rows
        // with 2 closed gives false. The satirSayisi > 0 check means zero rows never count as
        // complete. The cost-center code and name are trimmed, and whitespace-only values become
        // null.
        return new TeklifDto
        {
            Seri = reader["seri"]?.ToString(),
            Sira = Convert.ToInt32(reader["sira"]),
            Tarih = tarih,
            Olusturma = olusturma,
            BelgeNo = reader["belgeNo"]?.ToString(),
            Aciklama = reader["aciklama"]?.ToString(),
            CariKodu = reader["cariKodu"]?.ToString(),
            CariUnvan = reader["cariUnvan"]?.ToString(),
            Plasiyer = reader["plasiyer"]?.ToString(),
            SrmrkKodu = (reader["srmrkKodu"]?.ToString()?.Trim()) is { Length: > 0 } sk ? sk : null,
            SrmrkIsim = (reader["srmrkIsim"]?.ToString()?.Trim()) is { Length: > 0 } si ? si : null,
            Cins = reader.GetInt32OrNull("cins"),
            ToplamTutar = reader.GetDecimalOrZero("toplamTutar"),
            IskontoTutar = reader.GetDecimalOrZero("iskontoTutar"),
            KdvTutar = reader.GetDecimalOrZero("kdvTutar"),
            GenelToplam = reader.GetDecimalOrZero("genelToplam"),
            SatirSayisi = satirSayisi,
            KapaliSatirSayisi = kapaliSatirSayisi,
            OnaylananSatirSayisi = onaylananSatirSayisi,
            SevkliSatirSayisi = sevkliSatirSayisi,
            Tamamlandi = satirSayisi > 0 && kapaliSatirSayisi >= satirSayisi,
            ManuelKapatma = manuelKapatma,
            SonAksiyon = reader["sonAksiyon"]?.ToString(),
            SonAksiyonKullanici = reader["sonAksiyonKullanici"]?.ToString(),
            SonAksiyonTarih = sonAksiyonTarih
        };
    }

    private static readonly (string Kolon, string DegerSablonu)[] SiparisKolonlari =
    {
        ("sip_Guid", "NEWID()"),
        ("sip_DBCno", "0"),
        ("sip_SpecRECno", "0"),
        ("sip_iptal", "0"),
        ("sip_fileid", "21"),
        ("sip_hidden", "0"),
        ("sip_kilitli", "0"),
        ("sip_degisti", "0"),
        ("sip_checksum", "0"),
        ("sip_create_user", "@mu"),
        ("sip_create_date", "@now"),
        ("sip_lastup_user", "@mu"),
        ("sip_lastup_date", "@now"),
        ("sip_special1", "N''"),
        ("sip_special2", "N''"),
        ("sip_special3", "N''"),
        ("sip_MainProgramNo", "21"),
        ("sip_VersionNo", "N'17.07a'"),
        ("sip_MenuNo", "N'31110'"),
        ("sip_MikroSpecial1", "N''"),
        ("sip_MikroSpecial2", "N''"),
        ("sip_MikroSpecial3", "N''"),
        ("sip_ExternalProgramType", "0"),
        ("sip_ExternalProgramId", "N''"),
        ("sip_Hash", "0"),
        ("sip_firmano", "0"),
        ("sip_subeno", "0"),
        ("sip_tarih", "@gun"),
        ("sip_teslim_tarih", "@gun"),
        ("sip_tip", "0"),
        ("sip_cins", "0"),
        ("sip_evrakno_seri", "{seri}"),
        ("sip_evrakno_sira", "@sira"),
        ("sip_satirno", "@satirno_{i}"),
        ("sip_belgeno", "N''"),
        ("sip_belge_tarih", "@gun"),
        ("sip_satici_kod", "@satici"),
        ("sip_musteri_kod", "@cari"),
        ("sip_stok_kod", "@stok_{i}"),
        ("sip_b_fiyat", "@bfiyat_{i}"),
        ("sip_miktar", "@miktar_{i}"),
        ("sip_birim_pntr", "1"),
        ("sip_teslim_miktar", "0"),
        ("sip_tutar", "@tutar_{i}"),
        ("sip_iskonto_1", "@isk1_{i}"),
        ("sip_iskonto_2", "@isk2_{i}"),
        ("sip_iskonto_3", "@isk3_{i}"),
        ("sip_iskonto_4", "@isk4_{i}"),
        ("sip_iskonto_5", "@isk5_{i}"),
        ("sip_iskonto_6", "@isk6_{i}"),
        ("sip_masraf_1", "0"),
        ("sip_masraf_2", "0"),
        ("sip_masraf_3", "0"),
        ("sip_masraf_4", "0"),
        ("sip_vergi_pntr", "@vpntr_{i}"),
        ("sip_vergi", "@vergi_{i}"),
        ("sip_masvergi_pntr", "0"),
        ("sip_masvergi", "0"),
        ("sip_opno", "@opno"),
        ("sip_aciklama", "@ack_{i}"),
        ("sip_aciklama2", "N''"),
        ("sip_depono", "@depo"),
        ("sip_OnaylayanKulNo", "0"),
        ("sip_vergisiz_fl", "0"),
        ("sip_kapat_fl", "0"),
        ("sip_promosyon_fl", "0"),
        ("sip_cari_sormerk", "@srm"),
        ("sip_stok_sormerk", "N''"),
        ("sip_cari_grupno", "0"),
        ("sip_doviz_cinsi", "0"),
        ("sip_doviz_kuru", "1"),
        ("sip_alt_doviz_kuru", "1"),
        ("sip_adresno", "1"),
        ("sip_teslimturu", "N''"),
        ("sip_cagrilabilir_fl", "0"),
        ("sip_prosip_uid", "'00000000-0000-0000-0000-000000000000'"),
        ("sip_iskonto1", "0"),
        ("sip_iskonto2", "1"),
        ("sip_iskonto3", "1"),
        ("sip_iskonto4", "1"),
        ("sip_iskonto5", "1"),
        ("sip_iskonto6", "1"),
        ("sip_masraf1", "1"),
        ("sip_masraf2", "1"),
        ("sip_masraf3", "1"),
        ("sip_masraf4", "1"),
        ("sip_isk1", "0"),
        ("sip_isk2", "0"),
        ("sip_isk3", "0"),
        ("sip_isk4", "0"),
        ("sip_isk5", "0"),
        ("sip_isk6", "0"),
        ("sip_mas1", "0"),
        ("sip_mas2", "0"),
        ("sip_mas3", "0"),
        ("sip_mas4", "0"),
        ("sip_Exp_Imp_Kodu", "N''"),
        ("sip_kar_orani", "0"),
        ("sip_durumu", "0"),
        ("sip_stal_uid", "'00000000-0000-0000-0000-000000000000'"),
        ("sip_planlananmiktar", "0"),
        ("sip_teklif_uid", "'00000000-0000-0000-0000-000000000000'"),
        ("sip_parti_kodu", "N''"),
        ("sip_lot_no", "0"),
        ("sip_projekodu", "N''"),
        ("sip_fiyat_liste_no", "@fln"),
        ("sip_Otv_Pntr", "0"),
        ("sip_Otv_Vergi", "0"),
        ("sip_otvtutari", "0"),
        ("sip_OtvVergisiz_Fl", "0"),
        ("sip_paket_kod", "N''"),
        ("sip_Rez_uid", "'00000000-0000-0000-0000-000000000000'"),
        ("sip_harekettipi", "0"),
        ("sip_yetkili_uid", "'00000000-0000-0000-0000-000000000000'"),
        ("sip_kapatmanedenkod", "N''"),
        ("sip_gecerlilik_tarihi", "'18991230'"),
        ("sip_onodeme_evrak_tip", "0"),
        ("sip_onodeme_evrak_seri", "N''"),
        ("sip_onodeme_evrak_sira", "0"),
        ("sip_rezervasyon_miktari", "0"),
        ("sip_rezerveden_teslim_edilen", "0"),
        ("sip_HareketGrupKodu1", "N''"),
        ("sip_HareketGrupKodu2", "N''"),
        ("sip_HareketGrupKodu3", "N''"),
        ("sip_Olcu1", "0"),
        ("sip_Olcu2", "0"),
        ("sip_Olcu3", "0"),
        ("sip_Olcu4", "0"),
        ("sip_Olcu5", "0"),
        ("sip_FormulMiktarNo", "0"),
        ("sip_FormulMiktar", "0"),
        ("sip_satis_fiyat_doviz_cinsi", "0"),
        ("sip_satis_fiyat_doviz_kuru", "1"),
        ("sip_eticaret_kanal_kodu", "N''"),
        ("sip_Tevkifat_turu", "0"),
        ("sip_otv_tevkifat_turu", "0"),
        ("sip_otv_tevkifat_tutari", "0"),
        ("sip_tevkifat_sifirlandi_fl", "0"),
        ("sip_miktar2", "@miktar2_{i}"),
        ("sip_avans_tutari", "0")
    };

    // Müşteri UI'ında yeni/edit teklif miktar girişi max bu değer.
    private static readonly decimal MusteriSiparisAzamiMiktar = 1_000_000m;

    /// <summary>Düzenleme komutu: çalıştırılacak SQL ve ona bağlanacak parametreler.</summary>
    private sealed partial record DuzenlemeIslemi(string Sql, IReadOnlyList<(string Ad, object Deger)> Parametreler);
}
