/*
 * Gathers per-customer data in bulk for pricing sheets, writes the returned-invoice reference into
 * the e-document movement table, and builds the SQL that lists candidate original invoices for a
 * return. The bulk readers take a list of customer codes, split it with Parcala, and turn each
 * chunk into a parameterised IN list with InListe. They then merge the rows into dictionaries that
 * callers look up by key. IadeReferansYazAsync runs its checks in a fixed order before any write:
 * user mapping, key, document lookup, scope, not already sent, is a return, rule validation, no-op
 * detection. The write itself is a single transaction built by IadeReferansYazSql.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using IsYeriApi.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// Müşteri-bazlı toplu veri çekimi — N+1 sorgu patlamasını önler:
    /// carilerin adres/iletişim/vergi künyesi+vade (<c>CARI_HESAPLAR</c>+<c>CARI_HESAP_ADRESLERI</c>+<c>ODEME_PLANLARI</c>)
    /// ve cari notu (<c>mye_TextData</c>). Sorgular in-parçalıdır ve DTO'lara yalnızca BİR kez yazılır.
    /// </summary>
    private static async Task<(Dictionary<string, FiyatlamaKagitDto>, Dictionary<string, string>)> CariKunyeToplu(
        SqlConnection conn, List<string> cariKodlari)
    {
        // Case-insensitive keys let callers look up a customer whatever the casing of the code
        // they hold. A later row with the same code overwrites the earlier one.
        var map = new Dictionary<string, FiyatlamaKagitDto>(StringComparer.OrdinalIgnoreCase);
        // Cari notu: mye_TextData (TableID=31), Record_uid = cari_Guid.
        var notMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each chunk runs as its own query with its own parameter list, so the dictionaries
        // accumulate across chunks.
        foreach (var chunk in Parcala(cariKodlari))
        {
            // The "ck" prefix names this query's placeholders; the fragment goes into the IN
            // clause and the name/value pairs are bound below.
            var (inSql, inParams) = InListe("ck", chunk);
            // MAX picks a single note when several text rows match. The address joins only
            // non-empty parts, so cadde "Atatürk Cd", empty mahalle, sokak "5. Sk" and Apt_No "12"
            // give "Atatürk Cd 5. Sk No:12". Vade: plan 0 gives PEŞİN, -30 gives "30 GÜN VADE",
            // and a positive plan gives the upper-cased plan name, or NULL when no non-cancelled
            // plan matches. Only the non-cancelled billing address is joined.
            using var cmd = new SqlCommand($@"
                SELECT c.cari_kod AS cariKod,
                       (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                        WHERE td.Record_uid = c.cari_Guid AND td.TableID = 31) AS cariNot,
                       LTRIM(RTRIM(
                           ISNULL(a.adr_cadde, '') +
                           CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                           CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                           CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                       ))                                AS cariAdres,
                       a.adr_ilce                        AS cariIlce,
                       a.adr_il                          AS cariIl,
                       a.adr_posta_kodu                  AS cariPostaKodu,
                       -- Telefon: KagitOkuAsync ile AYNI kural (ham kolonlar + C#'ta CariTelefonu.TamNumara).
                       a.adr_tel_no1 AS cariTelNo1, a.adr_tel_bolge_kodu AS cariTelBolge,
                       a.adr_tel_ulke_kodu AS cariTelUlke, c.cari_CepTel AS cariCepTel,
                       c.cari_vdaire_adi                 AS cariVergiDairesi,
                       c.cari_vdaire_no                  AS cariVergiDaireNo,
                       c.cari_VergiKimlikNo              AS cariVergiNo,
                       CASE
                           WHEN c.cari_odemeplan_no = 0 THEN N'PEŞİN'
                           WHEN c.cari_odemeplan_no < 0 THEN CAST(ABS(c.cari_odemeplan_no) AS NVARCHAR(10)) + N' GÜN VADE'
                           WHEN c.cari_odemeplan_no > 0 THEN UPPER(odp.odp_adi)
                           ELSE NULL
                       END                               AS vade
                FROM dbo.CARI_HESAPLAR c
                LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                       ON a.adr_cari_kod = c.cari_kod
                      AND a.adr_adres_no = c.cari_fatura_adres_no
                      AND a.adr_iptal    = 0
                LEFT JOIN dbo.ODEME_PLANLARI odp
                       ON odp.odp_no = c.cari_odemeplan_no AND odp.odp_iptal = 0
                WHERE c.cari_kod IN ({inSql})", conn);
            // The same timeout constant is used by every bulk query in this file.
            cmd.CommandTimeout = AppDamgaToleransSn;
            foreach (var (n, v) in inParams)
                cmd.Parameters.AddWithValue(n, v);
            using var rd = await cmd.ExecuteReaderAsync();
            // The as-cast turns DBNull, or any non-string value, into null, so every field below
            // is null rather than throwing when the column is empty.
            string? Oku(string kolon) => rd[kolon] as string;
            while (await rd.ReadAsync())
            {
                // A null code is stored under the empty-string key rather than skipped.
                var kod = Oku("cariKod") ?? "";
                // Vade and VadeVarsayilan start from the same computed value.
                map[kod] = new FiyatlamaKagitDto
                {
                    CariAdres = Oku("cariAdres"),
                    CariIlce = Oku("cariIlce"),
                    CariIl = Oku("cariIl"),
                    CariPostaKodu = Oku("cariPostaKodu"),
                    CariTel = CariTelefonu.TamNumara(
                        Oku("cariTelNo1"), Oku("cariTelBolge"),
                        Oku("cariTelUlke"), Oku("cariCepTel")),
                    CariVergiDairesi = Oku("cariVergiDairesi"),
                    CariVergiDaireNo = Oku("cariVergiDaireNo"),
                    CariVergiNo = Oku("cariVergiNo"),
                    Vade = Oku("vade"),
                    VadeVarsayilan = Oku("vade")
                };
                // A note is stored only when one exists, so a missing key in notMap means the
                // customer has no note.
                var nt = Oku("cariNot");
                if (nt != null) notMap[kod] = nt;
            }
        }
        // Codes with no CARI_HESAPLAR row are absent from both maps.
        return (map, notMap);
    }

    /// <summary>
    /// Toplu şube bakiyesi — N+1 önleme CariKunyeToplu örüntüsüyle aynı:
    /// CARI_HESAP_HAREKETLERI (cha_tip: 0=Borç/1=Alacak; cha_d_kur TL çeviri çarpanı), cari + cha_srmrkkodu bazında.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> BakiyeToplu(
        SqlConnection conn, List<string> cariKodlari)
    {
        // The plain customer key holds the sum over all groups. A Gr key holds only that group's
        // balance.
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in Parcala(cariKodlari))
        {
            var (inSql, inParams) = InListe("bk", chunk);
            // The balance is the debit total minus the credit total, each multiplied by cha_d_kur.
            // For example, a debit of 100 at kur 1 and a credit of 40 at kur 1 give 60. Rows are
            // grouped by customer and by trimmed cost-centre code, with NULL becoming ''.
            using var cmd = new SqlCommand($@"
                SELECT h.cha_kod AS cari, ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), N'') AS srmrk,
                       ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                     - ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS bakiye
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_iptal = 0 AND h.cha_kod IN ({inSql})
                GROUP BY h.cha_kod, ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), N'')", conn);
            cmd.CommandTimeout = AppDamgaToleransSn;
            foreach (var (n, v) in inParams)
                cmd.Parameters.AddWithValue(n, v);
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                var cari = rd["cari"]?.ToString()?.Trim();
                // Rows without a customer code cannot be keyed and are skipped.
                if (string.IsNullOrEmpty(cari)) continue;
                var srmrk = rd["srmrk"]?.ToString()?.Trim() ?? "";
                var b = rd.GetDecimalOrZero("bakiye");
                // Passing null for the centre asks for the plain customer key. GetValueOrDefault
                // starts it at 0, so a customer with groups '' = 60 and 'X' = 20 ends at 80.
                var anahtar = BakiyeAnahtar(cari, null);
                map[anahtar] = map.GetValueOrDefault(anahtar) + b;
                // Gr belgesinin bakiyesi ayrıca kendi anahtarına yazılır.
                var grAnahtar = BakiyeAnahtar(cari, srmrk);
                // A distinct key is produced only when BakiyeAnahtar treats the pair as a Gr
                // document. Plain assignment is enough because each (cari, srmrk) group appears
                // once.
                if (!string.Equals(grAnahtar, anahtar, StringComparison.Ordinal))
                    map[grAnahtar] = b;
            }
        }
        return map;
    }

    /// <summary>
    /// Returns the trimmed customer code. When MusteriGrCiftleri.GrBelgeMi accepts the pair, it
    /// appends BakiyeAyrac and the trimmed centre code, which is trimmed only in that branch.
    /// </summary>
    private static string BakiyeAnahtar(string cariKod, string srmrkKodu)
    {
        var c = (cariKod ?? "").Trim();
        return MusteriGrCiftleri.GrBelgeMi(c, srmrkKodu)
            ? c + BakiyeAyrac + srmrkKodu.Trim()
            : c;
    }

    /// <summary>
    /// Verilen tarihlerdeki MD (cha_evrak_tip=63) belgelerinin cari etkisi (TL; borç − alacak),
    /// seri/sıra/cari belge anahtarı başına.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> BelgeChaEtkiToplu(
        SqlConnection conn, List<string> cariKodlari, IReadOnlyList<DateTime> tarihler)
    {
        // Unlike the other maps this one uses the default, case-sensitive comparer, so keys must
        // match BelgeAnahtar's output exactly.
        var map = new Dictionary<string, decimal>();
        // With no dates the IN list would be empty and invalid SQL, so the method returns an empty
        // map without querying.
        if (tarihler.Count == 0) return map;
        // One placeholder per date (@bt0, @bt1, …). The same names are re-bound in every chunk's
        // command.
        var tarihPrm = tarihler.Select((_, i) => "@bt" + i).ToList();
        foreach (var chunk in Parcala(cariKodlari))
        {
            var (inSql, inParams) = InListe("bc", chunk);
            // Sums the debit-minus-credit effect per document (series, number, customer) for evrak
            // tip 63 only. The time part of cha_tarihi is cast away so it matches the date
            // parameters.
            using var cmd = new SqlCommand($@"
                SELECT h.cha_evrakno_seri AS seri, h.cha_evrakno_sira AS sira, h.cha_kod AS cari,
                       ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                     - ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS etki
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_iptal = 0 AND h.cha_evrak_tip = 63
                  AND h.cha_kod IN ({inSql}) AND CAST(h.cha_tarihi AS date) IN ({string.Join(", ", tarihPrm)})
                GROUP BY h.cha_evrakno_seri, h.cha_evrakno_sira, h.cha_kod", conn);
            cmd.CommandTimeout = AppDamgaToleransSn;
            foreach (var (n, v) in inParams)
                cmd.Parameters.AddWithValue(n, v);
            for (var i = 0; i < tarihler.Count; i++)
                cmd.Parameters.AddWithValue("@bt" + i, tarihler[i].Date);
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                // The key combines series, number and customer, matching how BelgeAnahtar is used
                // elsewhere for lookups.
                var key = BelgeAnahtar(rd["seri"]?.ToString(), rd.GetInt32OrZero("sira"), rd["cari"]?.ToString());
                map[key] = rd.GetDecimalOrZero("etki");
            }
        }
        return map;
    }

    /// <summary>
    /// İade edilen fatura bilgisini e-Belge hareketine (EBELGE_EVRAK_HAREKETLERI) yazan SQL: belgenin bacak
    /// kümesindeki satır güncellenir; satır yoksa ve numara doluysa yeni satır eklenir. İşlem loglanır.
    /// </summary>
    internal static string IadeReferansYazSql(bool stoksuz)
    {
        // The related-uid set differs for stockless documents, so the UPDATE targets the movement
        // rows tied to the right set of legs.
        var bacaklar = stoksuz ? StoksuzBacakSetSql : FaturaBacakSetSql;
        // XACT_ABORT rolls the whole transaction back on any error, so the e-document row and the
        // log row are written together or not at all. @@ROWCOUNT must be read right after the
        // UPDATE. An insert happens only when no row was updated and a number is given, so
        // clearing a missing row inserts nothing but is still logged. '18991230' fills the date
        // columns the insert does not use.
        return $@"
SET XACT_ABORT ON; SET NOCOUNT ON;
BEGIN TRANSACTION;

UPDATE e
   SET e.ebh_iade_fat_no1 = @no, e.ebh_iade_fat_tarihi1 = @rt,
       e.ebh_lastup_user = @mu, e.ebh_lastup_date = @now
  FROM dbo.EBELGE_EVRAK_HAREKETLERI e
 WHERE e.ebh_iptal = 0
   AND e.ebh_hareket_tipi = 1
   AND e.ebh_related_uid IN {bacaklar};

IF @@ROWCOUNT = 0 AND LEN(@no) > 0
    INSERT INTO dbo.EBELGE_EVRAK_HAREKETLERI
        (ebh_Guid, ebh_DBCno, ebh_SpecRecNo, ebh_iptal, ebh_fileid, ebh_hidden, ebh_kilitli, ebh_degisti,
         ebh_CheckSum, ebh_create_user, ebh_create_date, ebh_lastup_user, ebh_lastup_date,
         ebh_special1, ebh_special2, ebh_special3,
         ebh_MainProgramNo, ebh_VersionNo, ebh_MenuNo,
         ebh_MikroSpecial1, ebh_MikroSpecial2, ebh_MikroSpecial3,
         ebh_ExternalProgramType, ebh_ExternalProgramId, ebh_Hash,
         ebh_hareket_tipi, ebh_related_uid,
         ebh_odeme_sekli, ebh_odeme_aciklama, ebh_odeme_aracisi, ebh_satisin_webadresi,
         ebh_gonderi_tarihi, ebh_gonderi_tasiyan, ebh_gonderi_no,
         ebh_iade_fat_no1, ebh_iade_fat_tarihi1,
         ebh_ekli_dosya, ebh_mukellefiyetdosyano, ebh_mukellefiyetdonembasi, ebh_mukellefiyetdonemsonu,
         ebh_konaklamafaturasi_fl, ebh_ImeI_no, ebh_mac_no, ebh_enerjifaturatipi,
         ebh_arac_plakano, ebh_arac_kimlikno, ebh_sarjunite_serino, ebh_sarj_baslama, ebh_sarj_bitis,
         ebh_esurapor_id, ebh_esuRapor_tarihi, ebh_Internet_satis_fl,
         ebh_siparisno, ebh_siparistarihi, ebh_yatirimtesvikbelgeno, ebh_yatirimtesviktarihi,
         ebh_idisSevkiyatno, ebh_KDVkontrolyapilmasin_fl)
    VALUES
        (NEWID(), 0, 0, 0, 597, 0, 0, 0,
         0, @mu, @now, @mu, @now,
         N'', N'', N'',
         21, N'{EBelgeSurumEtiketi}', N'{EBelgeSatisFaturasiMenuNo}',
         N'', N'', N'',
         0, N'', 0,
         1, @fat,
         0, N'', N'', N'',
         '18991230', N'', N'',
         @no, @rt,
         N'', N'', '18991230', '18991230',
         0, N'', N'', 0,
         N'', N'', N'', '18991230', '18991230',
         N'', '18991230', 0,
         N'', '18991230', N'', '18991230',
         N'', 0);

INSERT INTO dbo.APP_IRSALIYE_FIYAT_LOG
    (fatura_guid, seri, sira, aksiyon, detay, kullanici_id, kullanici_adi)
VALUES (@fat, @seri, @sira, 'iade-referans', @det, @kid, @kadi);

COMMIT TRANSACTION;";
    }

    public async Task<IadeReferansYanit> IadeReferansYazAsync(
        IadeReferansRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string? temsilciKodlari)
    {
        // Rejected before opening a connection; the value is required later as the @mu user stamp.
        if (mikroKulNo == null)
            throw new YetkiYokException("Mikro kullanıcı eşleşmeniz yok; iade edilen faturayı yazamazsınız. Beyaz kağıdı görüntüleyebilirsiniz.");

        var seri = (req.Seri ?? "").Trim();
        var cari = (req.CariKod ?? "").Trim();
        // Series and customer are both required after trimming; Sira and Tarih come straight from
        // the request.
        if (seri.Length == 0 || cari.Length == 0)
            throw new GecersizIrsaliyeException("Geçersiz fatura anahtarı.");

        await using var conn = await _factory.CreateOpenConnectionAsync();

        // Only the date part of the requested date is used in resolving the document.
        var belge = await BelgeCozAsync(conn, seri, req.Sira, cari, req.Tarih.Date, true)
                    ?? throw new GecersizIrsaliyeException("Fatura bulunamadı.");

        var (baslikCari, _, _) = await BaslikBilgiAsync(conn, belge);
        // Scope is checked against the customer on the document header, not the code sent in the
        // request.
        ScopeKontrol(tamErisim, temsilciKodlari, baslikCari);

        // Once the invoice has been sent to the e-Invoice/e-Archive system, the reference is
        // frozen.
        if (await SistemeGonderildiMiAsync(conn, belge))
            throw new GecersizIrsaliyeException($"{belge.Seri}-{belge.Sira} e-Fatura/e-Arşiv sistemine gönderilmiş — iade edilen fatura bilgisi değiştirilemez.");

        // The stockless flag decides which leg set is read here and which is written by
        // IadeReferansYazSql.
        var (stoksuz, _) = await StoksuzOzetOkuAsync(conn, belge);
        // A fresh DTO is passed in only to be filled; the current return state is read from the
        // result.
        var mevcut = await SatisIadeBilgiAsync(conn, belge, stoksuz, new FiyatlamaKagitDto());
        if (!mevcut.Iade)
            throw new GecersizIrsaliyeException("Bu fatura iade faturası değil (Mikro'da \"Nor/İade\" alanı İade değil); iade edilen fatura yalnız iade faturasına yazılır.");

        // One timestamp feeds both the rule check and the @now audit columns, so they agree.
        var now = DateTime.Now;
        var k = IadeReferansKurali.Degerlendir(req.IadeFaturaNo, req.IadeFaturaTarihi, now, belge.Tarih);
        if (!k.Gecerli) throw new GecersizIrsaliyeException(k.Hata!);
        // Clearing turns both values to null, and the number and date are always set or cleared
        // together.
        string? yeniNo = k.Temizle ? null : k.No;
        DateTime? yeniTarih = k.Temizle ? null : k.Tarih;

        // If the stored value already matches, nothing is written or logged. Numbers are compared
        // ordinally and dates by day, with null equal to null. A stored "A1" at 14:30 and a
        // requested "A1" on the same day count as unchanged.
        if (string.Equals(mevcut.IadeFaturaNo, yeniNo, StringComparison.Ordinal)
            && (mevcut.IadeFaturaTarihi is { } ex0 ? ex0.Date : (DateTime?)null)
               == (yeniTarih is { } ey0 ? ey0.Date : (DateTime?)null))
            return new IadeReferansYanit { IadeFaturaNo = yeniNo, IadeFaturaTarihi = yeniTarih,
                Mesaj = k.Temizle ? "İade edilen fatura bilgisi zaten boş." : "İade edilen fatura bilgisi zaten böyle kayıtlı." };

        // The before/after text goes into the log row's detail column, which is bound as
        // NVarChar(400).
        var det = "iade edilen fatura: " + Tanim(mevcut.IadeFaturaNo, mevcut.IadeFaturaTarihi) + " → "
                + Tanim(yeniNo, yeniTarih);
        try
        {
            var sql = IadeReferansYazSql(stoksuz);
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
            cmd.Parameters.Add("@fat", SqlDbType.UniqueIdentifier).Value = belge.FaturaGuid;
            // Null becomes an empty string, so LEN(@no) in the SQL is 0 and no insert happens.
            cmd.Parameters.Add("@no", SqlDbType.NVarChar, 25).Value = yeniNo ?? string.Empty;
            // When there is no date, Mikro's empty-date value is written instead of NULL.
            cmd.Parameters.Add("@rt", SqlDbType.DateTime).Value = yeniTarih ?? IadeReferansKurali.MikroBosTarih;
            cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo.Value;
            cmd.Parameters.Add("@now", SqlDbType.DateTime).Value = now;
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = belge.Seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = belge.Sira;
            cmd.Parameters.Add("@det", SqlDbType.NVarChar, 400).Value = det;
            cmd.Parameters.Add("@kid", SqlDbType.Int).Value = kullaniciId;
            // The user name is trimmed to the 64-character column width, and null becomes DBNull.
            cmd.Parameters.Add("@kadi", SqlDbType.NVarChar, 64).Value = (object?)Kirp(kullaniciAdi, 64) ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }
        catch (SqlException ex) when (ex.Number is 229 or 230)
        {
            _logger.LogWarning(ex, "İade edilen fatura yazılamadı: uygulama SQL girişinde EBELGE_EVRAK_HAREKETLERI yazma izni yok — {Seri}/{Sira}", belge.Seri, belge.Sira);
            throw new EBelgeYazmaYetkisiYokException("Mikro'nun e-belge tablosuna (EBELGE_EVRAK_HAREKETLERI) yazma yetkisi verilmemiş. Veritabanı yöneticisi uygulamanın SQL girişine bu tablo için INSERT ve UPDATE (ebh_iade_fat_no1, ebh_iade_fat_tarihi1, ebh_lastup_user, ebh_lastup_date) izni vermeli; o zamana dek iade edilen fatura bilgisi Mikro'dan (faturanın e-Belge sekmesi) girilir.");
        }
        // Success is logged at warning level.
        _logger.LogWarning("İade edilen fatura yazıldı — {Seri}/{Sira}: {Det}, kullanıcı {Kim}", belge.Seri, belge.Sira, det, kullaniciAdi ?? "?");
        return new IadeReferansYanit { IadeFaturaNo = yeniNo, IadeFaturaTarihi = yeniTarih,
            Mesaj = k.Temizle ? "İade edilen fatura bilgisi temizlendi." : "İade edilen fatura Mikro'ya yazıldı." };
    }

    /// <summary>
    /// İade faturası aday sorgusu: carinin normal (iade olmayan), belge numaralı faturaları (cins 6 ve stoksuz cinsler),
    /// @son tarihine kadar. Stok listesi verilmişse ortak stok sayısı hesaplanır ve sıralamada öne alınır.
    /// </summary>
    internal static string IadeFaturaAdaySql(int stokSayisi, bool araVar)
    {
        // The stock-overlap logic is added only when stock codes are supplied.
        var stokluDal = stokSayisi > 0;
        // The optional filter matches either the trimmed document number or the "seri-sira" text
        // against @ara.
        var araKosul = araVar ? @"
       AND (LTRIM(RTRIM(a.cha_belge_no)) LIKE @ara
            OR a.cha_evrakno_seri + N'-' + CAST(a.cha_evrakno_sira AS nvarchar(12)) LIKE @ara)" : string.Empty;
        // Counts, per candidate invoice, how many distinct trimmed stock codes it shares with the
        // parameters @s0 to @s(n-1).
        var ortakCte = stokluDal ? $@",
ortak AS (
    SELECT s.sth_fat_uid AS guid, COUNT(DISTINCT LTRIM(RTRIM(s.sth_stok_kod))) AS ortak
      FROM dbo.STOK_HAREKETLERI s
      JOIN aday ON aday.guid = s.sth_fat_uid
     WHERE s.sth_iptal = 0
       AND LTRIM(RTRIM(s.sth_stok_kod)) IN ({string.Join(", ", Enumerable.Range(0, stokSayisi).Select(i => "@s" + i))})
     GROUP BY s.sth_fat_uid)" : string.Empty;
        // Without stock codes the overlap column is the constant 0, so ordering falls back to date
        // and number.
        var ortakKolon = stokluDal ? "ISNULL(ortak.ortak, 0)" : "0";
        var ortakJoin = stokluDal ? "LEFT JOIN ortak ON ortak.guid = aday.guid" : string.Empty;
        var orderBy = stokluDal ? "ISNULL(ortak.ortak, 0) DESC, aday.ref_tarih DESC, aday.sira DESC"
                                : "aday.ref_tarih DESC, aday.sira DESC";
        // Candidates are non-cancelled, non-return header rows (satir_no 0) of type 6 or a
        // stockless type, with a document number. Their reference date is the document date when
        // it is after 1900-01-01, otherwise the record date, and it must not be after @son. TOP
        // (@azami + 1) fetches one row past the limit. OUTER APPLY totals cha_meblag over the
        // invoice's rows on the same record day. The outer ORDER BY repeats the order, because the
        // derived table does not guarantee it.
        return $@"
WITH aday AS (
    SELECT a.cha_Guid AS guid, a.cha_evrakno_seri AS seri, a.cha_evrakno_sira AS sira, a.cha_cinsi AS cinsi,
           a.cha_tarihi AS kayit_t, LTRIM(RTRIM(a.cha_belge_no)) AS belge_no,
           CAST(CASE WHEN a.cha_belge_tarih > '19000101' THEN a.cha_belge_tarih ELSE a.cha_tarihi END AS date) AS ref_tarih
      FROM dbo.CARI_HESAP_HAREKETLERI a
     WHERE a.cha_kod = @cari AND a.cha_evrak_tip = 0 AND a.cha_iptal = 0 AND a.cha_satir_no = 0
       AND a.cha_cinsi IN (6, {StoksuzCinsSql})
       AND ISNULL(a.cha_normal_Iade, 0) = 0
       AND LTRIM(RTRIM(ISNULL(a.cha_belge_no, N''))) <> N''
       AND CAST(CASE WHEN a.cha_belge_tarih > '19000101' THEN a.cha_belge_tarih ELSE a.cha_tarihi END AS date) <= @son{araKosul}){ortakCte}
SELECT x.seri, x.sira, x.cinsi, x.belge_no, x.ref_tarih, x.ortak, ISNULL(t.toplam, 0) AS tutar
  FROM (SELECT TOP (@azami + 1) aday.seri, aday.sira, aday.cinsi, aday.belge_no, aday.ref_tarih, aday.kayit_t, {ortakKolon} AS ortak
          FROM aday {ortakJoin}
         ORDER BY {orderBy}) x
  OUTER APPLY (SELECT SUM(b.cha_meblag) AS toplam
                 FROM dbo.CARI_HESAP_HAREKETLERI b
                WHERE b.cha_kod = @cari AND b.cha_evrak_tip = 0 AND b.cha_iptal = 0
                  AND b.cha_evrakno_seri = x.seri AND b.cha_evrakno_sira = x.sira
                  AND b.cha_tarihi >= CAST(x.kayit_t AS date)
                  AND b.cha_tarihi < DATEADD(day, 1, CAST(x.kayit_t AS date))) t
 ORDER BY x.ortak DESC, x.ref_tarih DESC, x.sira DESC";
    }
}
