/*
 * Builds one invoice's full detail DTO from a GUID by trying SQL lookups in turn: stock movements,
 * then e-invoice records, then current-account movements, until one yields a header. The header
 * variables are declared up front and filled by whichever path matches; later branches run only
 * while isStok is still false or the GIB number is still missing. Once a header exists, buyer,
 * bank, line, return, note and order data load in parallel. Totals and the VAT breakdown are then
 * rebuilt from the lines, and the number, scenario, type and QR content are derived. Null comes
 * back only when no path finds a header.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Banka;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Application.Options;
using QRCoder;
using Microsoft.Extensions.Options;
using static IsYeriApi.Common.SqlDataReaderExtensions;

namespace IsYeriApi.Infrastructure.Repositories
{
    public partial class FaturaRepository : IFaturaRepository
    {
        /// <summary>
        /// The guid may be an invoice's sth_fat_uid, an e-invoice uuid or a cha_Guid, and each
        /// branch below tries one of these readings. The method may call itself once with an
        /// internal invoice GUID found through the e-invoice seri/sıra.
        /// </summary>
        public async Task<FaturaDetayDto?> GetFaturaDetayAsync(string guid)
        {
            // This connection serves every header query below, each run one after another. The
            // totals query on the cha-only path opens its own connection.
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // Stok hareketinden temel bilgileri al (fatura uuid = sth_fat_uid)
            const string stokSql = @"
            SELECT
                CAST(MIN(sth.sth_fat_uid) AS NVARCHAR(50))   AS fatGuid,
                MAX(CAST(efi.efi_uuid AS NVARCHAR(50)))       AS ettn,
                MAX(CAST(cha.cha_uuid AS NVARCHAR(50)))        AS chaUuid,
                MAX(efi.efi_gib_seri_sira)                    AS gibSeriSira,
                MAX(efi.efi_tip)                               AS efiTip,
                MAX(cha.cha_ebelge_Islemturu)                  AS chaIslemturu,
                MAX(CAST(cha.cha_ebelge_turu AS int))          AS chaEbelgeTuru,
                MAX(cha.cha_belge_no)                          AS chaBelgeNo,
                -- Faturanın KENDİ evrak no'su. sth_evrakno_* stok hareketinin (irsaliyenin)
                -- evrak no'sudur; GİB numarası henüz yokken fatura no buradan türetilir.
                MAX(cha.cha_evrakno_seri)                      AS chaSeri,
                MAX(cha.cha_evrakno_sira)                      AS chaSira,
                MAX(cha.cha_vade)                              AS chaVade,
                MAX(cha.cha_subeno)                            AS chaSubeNo,
                MAX(CAST(ISNULL(cha.cha_normal_Iade, 0) AS int))     AS chaIade,
                MAX(ISNULL(cha.cha_tevkifat_toplam, 0))             AS chaTevkifat,
                MAX(cha.cha_MikroSpecial1)                     AS mikroSpecial1,
                MIN(sth.sth_aciklama)                         AS aciklama,
                MIN(sth.sth_evrakno_seri)    AS seri,
                MIN(sth.sth_evrakno_sira)    AS sira,
                -- Fatura tarihi = cari hareket (CARI_HESAP_HAREKETLERI) tarihidir; sth_tarih stok
                -- hareketinin (sevk/irsaliye) tarihini taşır ve fatura tarihinden farklı olabilir.
                ISNULL(MAX(cha.cha_tarihi), MIN(sth.sth_tarih)) AS faturaTarihi,
                MIN(sth.sth_belge_tarih)     AS irsaliyeTarihi,
                -- ALIŞ/SATIŞ ayrımının OTORİTESİ cari başlıktır (cha_evrak_tip: 0=alış, 63=satış).
                -- sth_evraktip'in kod uzayı AÇIK UÇLU: EvrakTipToFaturaTipi bir zamanlar yalnız
                -- 3/4'ü tanıyordu, oysa üretimde 13 (2.894 belge) ve 16 (4 belge) de var ve İKİSİ DE
                -- GİRİŞ (alış) — switch'in _ => SATIS varsayılanına düşüp alış faturasını bizim
                -- kestiğimiz belge sayıyorlardı. Sonuç kozmetik değildi: satıcı/alıcı TERS
                -- basılıyordu (01.08.2026: KO12026-10002358, ORNEKTED'den 71.566,93 TL'lik alış,
                -- PDF'te satıcı=ORNEKSAT / alıcı=ORNEKTED + GİB karekodu). 2025'ten beri alış
                -- faturalarının %56'sı bu yoldan DalrezaFaturasiMi korumasını atlıyordu.
                -- CASE'in ELSE kolu 3'e (=ALIŞ) düşüyor: bilinmeyen kodda hata yönü PDF
                -- ÜRETMEME olur, yanlış PDF üretme değil. Aynı ifade bu dosyada zaten iki
                -- sorguda kullanılıyor; cha LEFT JOIN olduğu için ISNULL ile sth'ye düşülür.
                ISNULL(MAX(CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END),
                       MIN(sth.sth_evraktip)) AS evrakTip,
                MIN(sth.sth_belge_no)        AS irsaliyeNo,
                MIN(sth.sth_cari_kodu)       AS cariKodu,
                MIN(sth.sth_har_doviz_cinsi) AS dovizCinsi,
                MIN(sth.sth_har_doviz_kuru)  AS dovizKuru,
                MAX(CASE WHEN sth.sth_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                         THEN sth.sth_sip_uid ELSE NULL END) AS sipUid,
                SUM(sth.sth_tutar)           AS toplamMalHizmet,
                SUM(ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                  + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0)) AS toplamIskonto,
                SUM(ISNULL(sth.sth_vergi, 0)) AS toplamKdv,
                SUM(sth.sth_tutar
                  - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                  - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                  + ISNULL(sth.sth_vergi, 0)) AS genelToplam
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.E_FATURA_ISLEMLERI efi
                ON  CAST(efi.efi_uuid AS NVARCHAR(50)) = CAST(sth.sth_fat_uid AS NVARCHAR(50))
                AND efi.efi_iptal = 0
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI cha
                ON  cha.cha_Guid     = sth.sth_fat_uid
                AND cha.cha_satir_no = 0
                AND cha.cha_iptal    = 0
            WHERE sth.sth_fat_uid = CAST(@guid AS uniqueidentifier)
              AND sth.sth_iptal   = 0
            GROUP BY sth.sth_fat_uid";

            // The stock query groups by sth_fat_uid, so it returns at most one row however many
            // stock lines the invoice has. The values are MIN/MAX-aggregated header fields plus
            // summed amounts.
            using var stokCmd = new SqlCommand(stokSql, conn);
            stokCmd.Parameters.AddWithValue("@guid", guid);

            // isStok records that a stock-movement header was found; it gates the GIB fallbacks
            // and the irsaliye-number rebuild later. efiKaydiVar records that an e-invoice row was
            // seen.
            bool isStok = false, isEarsiv = false, efiKaydiVar = false, eBelgeGonderildi = false;
            string? ettn = null, seri = null, cariKodu = null, irsaliyeNo = null, gibSeriSira = null, aciklama = null;
            string? chaSeri = null;
            int chaSira = 0;
            int chaIslemturu = 0;
            int? chaEbelgeTuru = null;
            int sira = 0, evrakTip = 0, dovizCinsi = 0;
            int chaNormalIade = 0;
            int chaVade = 0;
            int chaSubeNo = 0;
            decimal tevkifatToplam = 0m;
            DateTime? faturaTarihi = null, irsaliyeTarihi = null, vadeTarihi = null;
            Guid sipUid = Guid.Empty;
            decimal dovizKuru = 1m, toplamMalHizmet = 0, toplamIskonto = 0, toplamKdv = 0, genelToplam = 0;
            // Defaults to the requested GUID. The e-invoice path swaps in the stock invoice's
            // sth_fat_uid, and the return, note and buyer-identity lookups read this value.
            string? faturaChaUid = guid;
            string? iadeEdilenFaturaNo = null;

            // With no row the reader block is skipped, isStok stays false, and the e-invoice and
            // cha-only paths below take over.
            using (var r = await stokCmd.ExecuteReaderAsync())
            {
                if (await r.ReadAsync())
                {
                    isStok = true;
                    // efiTip is non-null only when the LEFT JOIN matched a non-cancelled e-invoice
                    // row, so this marks that such a record exists.
                    efiKaydiVar = r["efiTip"] != DBNull.Value;
                    // The ETTN prefers the e-invoice uuid and falls back to the invoice GUID. A
                    // cha_uuid that is set and not the all-zero GUID then overrides both.
                    ettn = r["ettn"] == DBNull.Value ? r["fatGuid"]?.ToString() : r["ettn"].ToString();
                    var chaUuid = r.GetStringOrNull("chaUuid");
                    if (!string.IsNullOrWhiteSpace(chaUuid) && chaUuid != "00000000-0000-0000-0000-000000000000")
                        ettn = chaUuid;
                    gibSeriSira = r.GetStringOrNull("gibSeriSira");
                    chaSeri = r["chaSeri"]?.ToString()?.Trim();
                    chaSira = r.GetInt32OrZero("chaSira");
                    chaIslemturu = r.GetInt32OrZero("chaIslemturu");
                    // cha_ebelge_Islemturu 2 means e-archive directly. With 0 the decision falls
                    // to the e-invoice type, where efi_tip 1 counts as e-archive.
                    isEarsiv = chaIslemturu == 2 || (chaIslemturu == 0 && efiKaydiVar && Convert.ToInt32(r["efiTip"]) == 1);

                    // The document counts as already sent as an e-document only when
                    // cha_MikroSpecial1, trimmed, is exactly "EFR".
                    eBelgeGonderildi = r["mikroSpecial1"]?.ToString()?.Trim() == "EFR";

                    var chaBelgeNo = r["chaBelgeNo"]?.ToString()?.Trim();

                    // GİB No varsa koru (uygun formatta)
                    var gibVar = !string.IsNullOrWhiteSpace(gibSeriSira);
                    // The cha_belge_no becomes the GIB number only when none came from the
                    // e-invoice row and BelgeNoFaturaninMi accepts it for this invoice's own
                    // series.
                    if (!gibVar && BelgeNoFaturaninMi(chaBelgeNo, chaSeri, gibVar))
                        gibSeriSira = chaBelgeNo;

                    var aciklamaRaw = r.GetStringOrNull("aciklama")?.Trim();
                    aciklama = string.IsNullOrEmpty(aciklamaRaw) ? null : aciklamaRaw;

                    if (r["irsaliyeTarihi"] != DBNull.Value)
                    {
                        var dt = Convert.ToDateTime(r["irsaliyeTarihi"]);
                        // Dates before 1900 are dropped as empty placeholders, so an irsaliye date
                        // of 1899-12-30 becomes null.
                        irsaliyeTarihi = dt.Year >= 1900 ? dt : null;
                    }
                    // The SQL already turns the all-zero order GUID into NULL, so Guid.Empty here
                    // means the header carries no order link.
                    sipUid = r["sipUid"] == DBNull.Value ? Guid.Empty : (Guid)r["sipUid"];
                    seri = r["seri"]?.ToString();
                    sira = r.GetInt32OrZero("sira");
                    faturaTarihi = r["faturaTarihi"] != DBNull.Value ? Convert.ToDateTime(r["faturaTarihi"]) : null;
                    evrakTip = r.GetInt32OrZero("evrakTip");
                    irsaliyeNo = r["irsaliyeNo"]?.ToString();
                    cariKodu = r["cariKodu"]?.ToString();
                    dovizCinsi = r.GetInt32OrZero("dovizCinsi");
                    dovizKuru = r["dovizKuru"] == DBNull.Value ? 1m : Convert.ToDecimal(r["dovizKuru"]);
                    toplamMalHizmet = r.GetDecimalOrZero("toplamMalHizmet");
                    toplamIskonto = r.GetDecimalOrZero("toplamIskonto");
                    toplamKdv     = r.GetDecimalOrZero("toplamKdv");
                    genelToplam   = r.GetDecimalOrZero("genelToplam");
                    chaNormalIade = r.GetInt32OrZero("chaIade");
                    // Rounded to two decimals because tevkifatToplam > 0 later decides the
                    // TEVKIFAT type and feeds the QR and totals.
                    tevkifatToplam = Math.Round(r.GetDecimalOrZero("chaTevkifat"), 2);
                    chaVade = r.GetInt32OrZero("chaVade");
                    chaSubeNo = r.GetInt32OrZero("chaSubeNo");
                    chaEbelgeTuru = r.GetInt32OrNull("chaEbelgeTuru");

                    // Vade tarihi = Fatura tarihi + vade gün sayısı
                    if (faturaTarihi.HasValue && chaVade <= 0)
                        vadeTarihi = faturaTarihi.Value.AddDays(Math.Abs(chaVade));
                }
            }

            // Pozitif vade: gün sayısı ödeme planından alınır
            if (chaVade > 0 && faturaTarihi.HasValue)
            {
                // A positive vade is passed to GetOrderPlanMaturityDaysAsync as a key. If that
                // yields 60 days, the due date is the invoice date plus 60; if it yields null,
                // vadeTarihi stays null.
                var gunSayisi = await GetOrderPlanMaturityDaysAsync(chaVade);
                if (gunSayisi.HasValue)
                    vadeTarihi = faturaTarihi.Value.AddDays(gunSayisi.Value);
            }

            // EFI'den gib_seri_sira al (STH'de bulunamadıysa)
            if (isStok && string.IsNullOrEmpty(gibSeriSira))
            {
                // The lookup matches either the invoice GUID or the resolved ETTN. The ORDER BY
                // puts the row whose uuid equals the ETTN first, so that row wins when both exist.
                const string efiCheckSql = @"
                SELECT TOP 1 efi_tip, efi_gib_seri_sira
                FROM dbo.E_FATURA_ISLEMLERI
                WHERE efi_uuid IN (CAST(@guid AS uniqueidentifier), CAST(@ettn AS uniqueidentifier))
                  AND efi_iptal = 0
                ORDER BY CASE WHEN efi_uuid = CAST(@ettn AS uniqueidentifier) THEN 0 ELSE 1 END";
                using var efiCheckCmd = new SqlCommand(efiCheckSql, conn);
                efiCheckCmd.Parameters.AddWithValue("@guid", guid);
                // When no ETTN was resolved, the GUID goes into both parameters, so the IN list
                // simply repeats it.
                efiCheckCmd.Parameters.AddWithValue("@ettn", string.IsNullOrWhiteSpace(ettn) ? guid : ettn);
                using var efiR = await efiCheckCmd.ExecuteReaderAsync();
                if (await efiR.ReadAsync())
                {
                    efiKaydiVar = true;
                    // The e-archive flag is re-derived from efi_tip only when the cha header did
                    // not already decide it with a nonzero Islemturu.
                    if (chaIslemturu == 0)
                        isEarsiv = efiR["efi_tip"] != DBNull.Value && Convert.ToInt32(efiR["efi_tip"]) == 1;
                    // A NULL efi_gib_seri_sira leaves the current value, which is empty here, so
                    // the cha fallback below still gets its chance.
                    gibSeriSira = efiR["efi_gib_seri_sira"] == DBNull.Value ? gibSeriSira : efiR["efi_gib_seri_sira"].ToString();
                }
            }

            // EFI kaydı yoksa CHA tablosundan kontrol et (cha_ebelge_Islemturu: 0=FATURA, 2=E-ARSIV)
            if (isStok && string.IsNullOrEmpty(gibSeriSira) && chaIslemturu == 0)
            {
                const string chaCheckSql = @"
                SELECT TOP 1 cha_ebelge_Islemturu, cha_belge_no, cha_evrakno_seri, cha_evrakno_sira,
                       cha_MikroSpecial1
                FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_Guid = CAST(@guid AS uniqueidentifier)
                  AND cha_satir_no = 0
                  AND cha_iptal = 0";
                using var chaCmd = new SqlCommand(chaCheckSql, conn);
                chaCmd.Parameters.AddWithValue("@guid", guid);
                using var chaR = await chaCmd.ExecuteReaderAsync();
                if (await chaR.ReadAsync())
                {
                    // This re-reads the header directly, so a genuine Islemturu of 2 now sets
                    // e-archive, and anything else clears it.
                    chaIslemturu = chaR.GetInt32OrZero("cha_ebelge_Islemturu");
                    isEarsiv = chaIslemturu == 2;
                    // The cha series and sequence are filled only if the stock query left them
                    // empty, so values already read are kept.
                    if (string.IsNullOrEmpty(chaSeri))
                    {
                        chaSeri = chaR["cha_evrakno_seri"]?.ToString()?.Trim();
                        chaSira = chaR.GetInt32OrZero("cha_evrakno_sira");
                    }
                    if (!eBelgeGonderildi)
                        eBelgeGonderildi = chaR["cha_MikroSpecial1"]?.ToString()?.Trim() == "EFR";
                    var chaBelgeNo2 = chaR["cha_belge_no"]?.ToString()?.Trim();
                    // Here the gibVar argument is fixed to false because this branch is only
                    // reached when no GIB number exists.
                    if (BelgeNoFaturaninMi(chaBelgeNo2, chaSeri, false))
                        gibSeriSira = chaBelgeNo2;
                }
            }

            // No stock invoice carries this GUID as sth_fat_uid, so the GUID is next treated as an
            // e-invoice uuid.
            if (!isStok)
            {
                const string efiCheckSql = @"
                SELECT efi_evrakno_seri, efi_evrakno_sira, efi_gib_seri_sira, efi_tip
                FROM dbo.E_FATURA_ISLEMLERI
                WHERE efi_uuid = CAST(@guid AS uniqueidentifier)
                  AND efi_iptal = 0";
                using var efiCheckCmd = new SqlCommand(efiCheckSql, conn);
                efiCheckCmd.Parameters.AddWithValue("@guid", guid);
                string? efiSeri = null;
                int? efiSira = null;
                string? efiGibSeriSira = null;
                using (var efiR = await efiCheckCmd.ExecuteReaderAsync())
                {
                    if (await efiR.ReadAsync())
                    {
                        // The e-invoice row's own series and sequence are the link to the internal
                        // invoice; without both, the whole block below is skipped.
                        efiSeri = efiR["efi_evrakno_seri"]?.ToString();
                        efiSira = efiR.GetInt32OrNull("efi_evrakno_sira");
                        efiGibSeriSira = efiR["efi_gib_seri_sira"]?.ToString();
                        isEarsiv = efiR["efi_tip"] != DBNull.Value && Convert.ToInt32(efiR["efi_tip"]) == 1;
                    }
                }

                if (efiSeri != null && efiSira.HasValue)
                {
                    // EFI'deki seri/sıra'ya karşılık gelen iç faturayı bul
                    string? icFaturaGuid = null;
                    // This looks up the current-account header that shares the e-invoice's series
                    // and sequence to find the internal invoice GUID.
                    using (var icGuidCmd = new SqlCommand(@"
                    SELECT TOP 1 CAST(cha_Guid AS NVARCHAR(50)) AS icGuid
                    FROM dbo.CARI_HESAP_HAREKETLERI
                    WHERE cha_evrakno_seri = @seri
                      AND cha_evrakno_sira = @sira
                      AND cha_satir_no     = 0
                      AND cha_iptal        = 0", conn))
                    {
                        icGuidCmd.Parameters.AddWithValue("@seri", efiSeri);
                        icGuidCmd.Parameters.AddWithValue("@sira", efiSira.Value);
                        var icGuidRaw = await icGuidCmd.ExecuteScalarAsync();
                        icFaturaGuid = icGuidRaw is null or DBNull ? null : icGuidRaw.ToString();
                    }

                    // The GUID comparison stops the method from calling itself with the same value
                    // it was given. A null redirect result falls through to the stock query below.
                    if (!string.IsNullOrEmpty(icFaturaGuid) &&
                        !string.Equals(icFaturaGuid, guid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Fatura bulundu — tam olarak onun detayını döndür
                        var redirect = await GetFaturaDetayAsync(icFaturaGuid);
                        if (redirect is not null) return redirect;
                    }

                    // This is the same header shape as the main stock query but keyed by series
                    // and sequence instead of GUID, and without the e-invoice join or the cha
                    // number fields.
                    const string stokCmd2Sql = @"
                    SELECT
                        CAST(MIN(sth.sth_fat_uid) AS NVARCHAR(50)) AS ettn,
                        MIN(sth.sth_evrakno_seri)    AS seri,
                        MIN(sth.sth_evrakno_sira)    AS sira,
                        -- Fatura tarihi = cari hareket tarihidir (sth_tarih = sevk/irsaliye tarihi).
                        ISNULL(MAX(cha.cha_tarihi), MIN(sth.sth_tarih)) AS faturaTarihi,
                        MIN(sth.sth_belge_tarih)     AS irsaliyeTarihi,
                        -- Otorite cari başlıktır; gerekçe yukarıdaki ana sorguda (aynı ifade).
                        ISNULL(MAX(CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END),
                               MIN(sth.sth_evraktip)) AS evrakTip,
                        MIN(sth.sth_belge_no)        AS irsaliyeNo,
                        MIN(sth.sth_cari_kodu)       AS cariKodu,
                        MIN(sth.sth_har_doviz_cinsi) AS dovizCinsi,
                        MIN(sth.sth_har_doviz_kuru)  AS dovizKuru,
                        MIN(sth.sth_aciklama)        AS aciklama,
                        MAX(CASE WHEN sth.sth_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                                 THEN sth.sth_sip_uid ELSE NULL END) AS sipUid,
                        MAX(cha.cha_vade)            AS chaVade,
                        MAX(CAST(ISNULL(cha.cha_normal_Iade, 0) AS int)) AS chaIade,
                        MAX(ISNULL(cha.cha_tevkifat_toplam, 0))     AS chaTevkifat,
                        SUM(sth.sth_tutar)           AS toplamMalHizmet,
                        SUM(ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                          + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0)) AS toplamIskonto,
                        SUM(ISNULL(sth.sth_vergi, 0)) AS toplamKdv,
                        SUM(sth.sth_tutar
                          - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                          - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                          + ISNULL(sth.sth_vergi, 0)) AS genelToplam
                    FROM dbo.STOK_HAREKETLERI sth
                    LEFT JOIN dbo.CARI_HESAP_HAREKETLERI cha
                        ON  cha.cha_Guid     = sth.sth_fat_uid
                        AND cha.cha_satir_no = 0
                        AND cha.cha_iptal    = 0
                    WHERE sth.sth_evrakno_seri = @seri
                      AND sth.sth_evrakno_sira = @sira
                      AND sth.sth_iptal = 0
                    GROUP BY sth.sth_fat_uid";
                    using var stokCmd2 = new SqlCommand(stokCmd2Sql, conn);
                    stokCmd2.Parameters.AddWithValue("@seri", efiSeri);
                    stokCmd2.Parameters.AddWithValue("@sira", efiSira.Value);
                    using var r2 = await stokCmd2.ExecuteReaderAsync();
                    if (await r2.ReadAsync())
                    {
                        isStok = true;
                        // The stock invoice's sth_fat_uid becomes the key for return, note and
                        // buyer lookups, while the requested e-invoice uuid stays as the ETTN.
                        faturaChaUid = r2["ettn"]?.ToString();
                        ettn = guid;
                        // The GIB number comes from the e-invoice row read above; it can be null,
                        // in which case the number is derived later from series and sequence.
                        gibSeriSira = efiGibSeriSira;
                        seri = r2["seri"]?.ToString();
                        sira = r2.GetInt32OrZero("sira");
                        faturaTarihi = r2["faturaTarihi"] != DBNull.Value ? Convert.ToDateTime(r2["faturaTarihi"]) : null;
                        // The same pre-1900 filter as the main path, written inline: 1899-12-30
                        // becomes null and 2024-05-02 is kept.
                        irsaliyeTarihi = r2["irsaliyeTarihi"] != DBNull.Value ? (Convert.ToDateTime(r2["irsaliyeTarihi"]) is DateTime _dt && _dt.Year >= 1900 ? _dt : (DateTime?)null) : null;
                        evrakTip = r2.GetInt32OrZero("evrakTip");
                        irsaliyeNo = r2["irsaliyeNo"]?.ToString();
                        cariKodu = r2["cariKodu"]?.ToString();
                        dovizCinsi = r2.GetInt32OrZero("dovizCinsi");
                        dovizKuru = r2["dovizKuru"] == DBNull.Value ? 1m : Convert.ToDecimal(r2["dovizKuru"]);
                        var aciklamaRaw2 = r2.GetStringOrNull("aciklama")?.Trim();
                        aciklama = string.IsNullOrEmpty(aciklamaRaw2) ? null : aciklamaRaw2;
                        sipUid = r2["sipUid"] == DBNull.Value ? Guid.Empty : (Guid)r2["sipUid"];
                        chaNormalIade = r2.GetInt32OrZero("chaIade");
                        tevkifatToplam = r2.GetDecimalOrZero("chaTevkifat");
                        var vade = r2.GetInt32OrZero("chaVade");
                        // On this path any vade value, positive or negative, is added to the
                        // invoice date as an absolute day count, with no payment-plan lookup.
                        if (faturaTarihi.HasValue)
                            vadeTarihi = faturaTarihi.Value.AddDays(Math.Abs(vade));
                        toplamMalHizmet = r2.GetDecimalOrZero("toplamMalHizmet");
                        toplamIskonto   = r2.GetDecimalOrZero("toplamIskonto");
                        toplamKdv       = r2.GetDecimalOrZero("toplamKdv");
                        genelToplam     = r2.GetDecimalOrZero("genelToplam");
                    }
                }
            }

            // Hâlâ bulunamadıysa → ettn doğrudan cha_Guid olabilir mi?
            if (!isStok)
            {
                // This is the last attempt, treating the GUID as a cha_Guid. It is limited to
                // cha_cinsi 8, 14 and 15 and to evrak tip 0 or 63.
                const string chaDetSql = @"
                SELECT TOP 1
                    CAST(cha.cha_Guid AS NVARCHAR(50)) AS ettn,
                    CAST(cha.cha_uuid AS NVARCHAR(50)) AS chaUuid,
                    cha.cha_evrakno_seri  AS seri,
                    cha.cha_evrakno_sira  AS sira,
                    cha.cha_tarihi        AS faturaTarihi,
                    cha.cha_evrak_tip     AS evrakTip,
                    cha.cha_belge_no      AS gibBelgeNo,
                    cha.cha_kod           AS cariKodu,
                    cha.cha_d_cins        AS dovizCinsi,
                    cha.cha_d_kur         AS dovizKuru,
                    cha.cha_sip_uid       AS sipUid,
                    cha.cha_vade          AS chaVade,
                    CAST(ISNULL(cha.cha_normal_Iade, 0) AS int) AS chaIade,
                    ISNULL(cha.cha_tevkifat_toplam, 0)     AS chaTevkifat,
                    cha.cha_MikroSpecial1 AS mikroSpecial1
                FROM dbo.CARI_HESAP_HAREKETLERI cha
                WHERE cha.cha_Guid = CAST(@guid AS uniqueidentifier)
                  AND cha.cha_iptal    = 0
                  AND cha.cha_cinsi    IN (8, 14, 15)
                  AND cha.cha_evrak_tip IN (0, 63)";
                using var chaCmd = new SqlCommand(chaDetSql, conn);
                chaCmd.Parameters.AddWithValue("@guid", guid);
                using var chaR = await chaCmd.ExecuteReaderAsync();
                // This is the only place where the method returns null: no stock, e-invoice or
                // current-account header matched the GUID.
                if (!await chaR.ReadAsync()) return null;

                {
                    var chaUuid = chaR["chaUuid"]?.ToString();
                    // The ETTN prefers a non-zero cha_uuid and otherwise uses the cha_Guid itself.
                    ettn = !string.IsNullOrWhiteSpace(chaUuid) && chaUuid != "00000000-0000-0000-0000-000000000000"
                        ? chaUuid
                        : chaR["ettn"]?.ToString();
                    seri = chaR["seri"]?.ToString();
                    sira = chaR.GetInt32OrZero("sira");
                    // Copying series and sequence into chaSeri/chaSira lets the invoice-number
                    // fallback below use the cha numbering when no GIB number exists.
                    chaSeri = seri?.Trim();
                    chaSira = sira;
                    faturaTarihi = chaR["faturaTarihi"] != DBNull.Value ? Convert.ToDateTime(chaR["faturaTarihi"]) : null;
                    evrakTip = chaR.GetInt32OrZero("evrakTip");
                    var _chaBelgeNo = chaR["gibBelgeNo"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(_chaBelgeNo))
                        gibSeriSira = _chaBelgeNo;
                    // A current-account-only invoice has no stock movement, so it has no dispatch
                    // (irsaliye) number; this later makes IrsaliyeYerineGecer true.
                    irsaliyeNo = null;
                    cariKodu = chaR["cariKodu"]?.ToString();
                    eBelgeGonderildi = chaR["mikroSpecial1"]?.ToString()?.Trim() == "EFR";
                    dovizCinsi = chaR.GetInt32OrZero("dovizCinsi");
                    dovizKuru = chaR["dovizKuru"] == DBNull.Value ? 1m : Convert.ToDecimal(chaR["dovizKuru"]);
                    sipUid = chaR["sipUid"] == DBNull.Value ? Guid.Empty : (Guid)chaR["sipUid"];
                    chaNormalIade = chaR.GetInt32OrZero("chaIade");
                    tevkifatToplam = chaR.GetDecimalOrZero("chaTevkifat");
                    var chaVadeGun = chaR.GetInt32OrZero("chaVade");
                    if (faturaTarihi.HasValue)
                        vadeTarihi = faturaTarihi.Value.AddDays(Math.Abs(chaVadeGun));
                }

                // Tutarlar gerçek cari hareket satırlarından hesapla (seri+sıra ile bağlıdır)
                await using var totConn = await _connectionFactory.CreateOpenConnectionAsync();
                // Where cha_kdv_toplam is NULL, VAT is taken as the amount minus unit price times
                // quantity. For example, meblag 120, unit price 10 and quantity 10 give VAT 20 and
                // a goods amount of 100.
                const string totSql = @"
                SELECT
                    SUM(cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - cha.cha_birimfiyat * cha.cha_miktari)) AS toplamMalHizmet,
                    SUM(ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - cha.cha_birimfiyat * cha.cha_miktari))                  AS toplamKdv,
                    SUM(cha.cha_meblag)                                              AS genelToplam
                FROM dbo.CARI_HESAP_HAREKETLERI cha
                WHERE cha.cha_evrakno_seri = @seri
                  AND cha.cha_evrakno_sira = @sira
                  AND cha.cha_iptal = 0
                  AND cha.cha_cinsi IN (8, 14, 15)";
                using var totCmd = new SqlCommand(totSql, totConn);
                // A null series is sent as DBNull; the equality filter then matches no rows, and
                // the totals keep their earlier values.
                totCmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
                totCmd.Parameters.AddWithValue("@sira", sira);
                using var totR = await totCmd.ExecuteReaderAsync();
                if (await totR.ReadAsync())
                {
                    toplamMalHizmet = totR.GetDecimalOrZero("toplamMalHizmet");
                    toplamKdv       = totR.GetDecimalOrZero("toplamKdv");
                    genelToplam     = totR.GetDecimalOrZero("genelToplam");
                }
            }

            // The six lookups start together and are awaited with WhenAll; the awaits that follow
            // only read results that are already complete.
            var aliciTask    = AliciBilgileriAsync(cariKodu);
            var bankaTask    = BankaHesaplariniCozAsync();
            var satirlarTask = GetFaturaSatirlariAsync(guid, seri, sira);
            var iadeTask     = IadeEdilenFaturaAsync(faturaChaUid);
            var notTask      = FaturaNotuAsync(faturaChaUid);
            var efdTask      = BelgedekiAliciKimligiAsync(faturaChaUid);
            await Task.WhenAll(aliciTask, bankaTask, satirlarTask, iadeTask, notTask, efdTask);
            var alici    = await aliciTask;
            var bankalar = await bankaTask;
            var satirlar = await satirlarTask;
            (iadeEdilenFaturaNo, var iadeEdilenFaturaTarihi) = await iadeTask;
            var faturaNotu = await notTask;
            // A non-null invoice note replaces the stock-line description as the invoice's
            // explanation text.
            if (faturaNotu != null) aciklama = faturaNotu;

            var belgeAliciKimligi = await efdTask;
            // The buyer read from the account master is adjusted with the identity recorded on the
            // document itself.
            alici = AliciKimliginiBelgeyeGoreDuzelt(alici, belgeAliciKimligi);

            var siparisUids = satirlar.Satirlar.Select(s => s.SiparisUid).ToList();
            if (sipUid != Guid.Empty) siparisUids.Add(sipUid.ToString());
            // Order GUIDs come from every line plus the header. Empty entries are dropped, and
            // duplicates that differ only in letter case collapse into one.
            var siparisUidsClean = siparisUids.Where(u => !string.IsNullOrEmpty(u)).Select(u => u!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var siparisler = await ResolveSiparislerAsync(siparisUidsClean);

            // The amounts the DTO reports are these line-level sums, so header totals and line
            // details always agree.
            toplamMalHizmet = satirlar.Satirlar.Sum(s => s.BrutTutar);
            toplamIskonto   = satirlar.Satirlar.Sum(s => s.IskontoToplamTutar);
            toplamKdv       = satirlar.Satirlar.Sum(s => s.KdvTutar);
            genelToplam     = satirlar.Satirlar.Sum(s => s.GenelTutar);

            // İrsaliye no = satırlardaki belge no'ları
            if (isStok)
            {
                // The dispatch number becomes the distinct trimmed line document numbers joined
                // with commas. For example, lines with A1, A1 and A2 give "A1, A2".
                var belgeNoCtx = string.Join(", ", satirlar.Satirlar.Select(s => s.BelgeNo?.Trim())
                                              .Where(b => !string.IsNullOrEmpty(b))
                                              .Distinct());
                if (!string.IsNullOrEmpty(belgeNoCtx)) irsaliyeNo = belgeNoCtx;
            }

            // Satır seviyesinden KDV detayı hesapla (faturaya özel)
            var kdvDetay = satirlar.Satirlar
                .Where(s => s.KdvOrani > 0)
                .GroupBy(s => s.KdvOrani)
                .Select(g => new KdvDetayDto
                {
                    Oran   = g.Key,
                    Matrah = Math.Round(g.Sum(s => s.NetTutar), 2),
                    Tutar  = Math.Round(g.Sum(s => s.KdvTutar), 2)
                })
                .OrderBy(k => k.Oran)
                .ToList();

            // Worked example: goods 1000 and discount 100 give a base of 900. At 20 percent the
            // VAT is 180, so the grand total is 1000 - 100 + 180 = 1080.
            var kdvMatrahi  = Math.Round(toplamMalHizmet - toplamIskonto, 2);
            var kdvTutari   = Math.Round(toplamMalHizmet, 2);
            var isk         = Math.Round(toplamIskonto, 2);
            // The grand total is built from the rounded goods and discount values plus the
            // already-rounded per-rate VAT amounts, not from the line GenelTutar sum.
            var genelToplam2 = kdvTutari - isk + kdvDetay.Sum(k => k.Tutar);

            var tutarlar = new TutarlarDto
            {
                ToplamMalHizmet = kdvTutari,
                ToplamIskonto   = isk,
                KdvMatrahi      = kdvMatrahi,
                KdvDetay        = kdvDetay,
                GenelToplam     = genelToplam2,
                Tevkifat        = tevkifatToplam
            };

            // Withholding codes are resolved only when a withholding total exists. Unknown codes
            // are dropped, each code is kept once, and the list is sorted ordinally by code.
            var tevkifatBilgileri = tutarlar.Tevkifat > 0
                ? satirlar.Satirlar
                    .Select(s => TevkifatKodu.Coz(s.TevkifatTuru))
                    .Where(b => b is not null)
                    .DistinctBy(b => b!.Kod)
                    .OrderBy(b => b!.Kod, StringComparer.Ordinal)
                    .Select(b => b!)
                    .ToList()
                : new List<TevkifatKodu.Bilgi>();
            // The seller block always comes from configured options, not from the database.
            var opts       = _saticiOptions.Value;
            var satici = new SaticiDto
            {
                Unvan = opts.Unvan, Vkn = opts.Vkn, VergiDairesi = opts.VergiDairesi,
                Adres = opts.Adres, Ilce = opts.Ilce, Il = opts.Il,
                PostaKodu = opts.PostaKodu, Tel = opts.Tel, Faks = opts.Faks,
                Email = opts.Email, Web = opts.Web, LogoUrl = opts.LogoUrl
            };

            // GİB No yoksa tahmini üret: seri+sıra
            var faturaNo = string.IsNullOrEmpty(gibSeriSira)
                ? (TahminiGibNo(chaSeri, chaSira) ??
                   (!string.IsNullOrEmpty(chaSeri) && chaSira > 0 ? $"{chaSeri}-{chaSira}" : (string.IsNullOrEmpty(seri) ? $"{sira}" : $"{seri}{sira:D9}")))
                : gibSeriSira;

            // IrsaliyeNo = FaturaNo ise gereksiz tekrar — null yap
            if (!string.IsNullOrEmpty(irsaliyeNo) && !string.IsNullOrEmpty(faturaNo) &&
                string.Equals(irsaliyeNo.Trim(), faturaNo.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                irsaliyeNo = null;
                irsaliyeTarihi = null;
            }

            var paraBirimi   = DovizCinsiToIsoCode(dovizCinsi);
            var yaziylatutar = IsYeriApi.Common.YaziylaTutarHelper.ToYaziya(tutarlar.OdenecekTutar);
            // The scenario depends on the e-archive flag and the cha e-document type, which may be
            // null when no cha header was read.
            var senaryo      = ResolveSenaryo(isEarsiv, chaEbelgeTuru);

            var faturaYonu   = EvrakTipToFaturaTipi(evrakTip);
            var isIade       = chaNormalIade == 1 || !string.IsNullOrWhiteSpace(iadeEdilenFaturaNo);
            // Withholding takes precedence over return, and return over the plain direction. For
            // example, a returned invoice with withholding above zero is still typed TEVKIFAT.
            var faturaTipi   = tevkifatToplam > 0 ? "TEVKIFAT" : (isIade ? "IADE" : faturaYonu);
            // A negative branch number means no branch name is looked up, while zero is still
            // looked up.
            var subeAdi      = chaSubeNo < 0 ? null : await SubeAdiAsync(chaSubeNo);
            // The buyer's tax number is preferred, then the personal ID number, then an empty
            // string; a missing ETTN is passed as empty.
            var qrKodIcerigi = BuildQrKodIcerigi(opts.Vkn ?? "", alici.Vkn ?? alici.Tckn ?? "",
                senaryo, faturaTipi, faturaTarihi, faturaNo, ettn ?? "", paraBirimi, tutarlar);

            return new FaturaDetayDto
            {
                Ettn               = ettn,
                Aciklama           = aciklama,
                EBelgeGonderildi   = eBelgeGonderildi,
                FaturaNo           = faturaNo,
                FaturaTarihi       = faturaTarihi,
                Senaryo            = senaryo,
                IsEarsiv           = isEarsiv,
                FaturaTipi         = faturaTipi,
                FaturaYonu         = faturaYonu,
                IrsaliyeNo         = irsaliyeNo,
                IrsaliyeTarihi     = irsaliyeTarihi,
                IrsaliyeYerineGecer= string.IsNullOrWhiteSpace(irsaliyeNo),
                SubeAdi = subeAdi,
                TevkifatSebepleri  = tevkifatBilgileri.Select(b => b.SebepMetni).ToList(),
                TevkifatEtiketi    = tevkifatBilgileri.Count == 1
                    ? tevkifatBilgileri[0].OzetEtiketi
                    : "KDV Tevkifatı",
                IadeEdilenFaturaNo     = iadeEdilenFaturaNo,
                IadeEdilenFaturaTarihi = iadeEdilenFaturaTarihi,
                SiparisNo  = siparisler.Count > 0 ? string.Join(", ", siparisler.Select(s => s.SiparisNo)) : null,
                SiparisTarihi = siparisler.FirstOrDefault()?.SiparisTarihi,
                Siparisler = siparisler,
                VadeTarihi         = vadeTarihi,
                ParaBirimi         = paraBirimi,
                DovizKuru          = dovizKuru <= 0 ? 1 : dovizKuru,
                YaziylatuTutar     = yaziylatutar,
                QrKodIcerigi       = qrKodIcerigi,
                Satici             = satici,
                Alici              = alici,
                Tutarlar           = tutarlar,
                BankaHesaplari     = bankalar,
                Satirlar           = satirlar.Satirlar,
            };
        }
    }
}
