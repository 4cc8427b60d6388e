/*
 * Builds the full printable detail of one outgoing delivery note, found by series and sequence
 * number, by running its queries one after another on a single open connection. The header query
 * decides whether the note exists and whether its e-delivery record is settled. A missing note
 * yields null, and a freshly created note without a UUID yields a stub marked not final. Otherwise
 * it reads the line items, the orders those lines point to, the carrier and drivers, the buyer and
 * the linked invoice number, and copies the seller block from configuration. All of this is
 * assembled into one IrsaliyeDetayDto marked final.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{
    /// <summary>
    /// Returns null when no live outgoing line exists for the series and number. It returns a
    /// not-final stub while a freshly created note still lacks its e-delivery UUID. Otherwise it
    /// returns a complete DTO with Kesinlesti set to true.
    /// </summary>
    public async Task<IrsaliyeDetayDto?> GetIrsaliyeDetayBySeriSiraAsync(string seri, int sira)
    {
        // All queries below share this one connection, so each reader is disposed before the next
        // command runs. Without multiple active result sets, a reader left open would make the
        // next ExecuteReaderAsync throw. The connection is disposed when the method returns.
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();

        // Header fields come only from the note's lowest-numbered line (TOP 1 ordered by line
        // number). If lines disagree on date, description or customer, the first line wins.
        const string headerSql = @"
            SELECT TOP 1
                sth.sth_evrakno_seri          AS seri,
                sth.sth_evrakno_sira          AS sira,
                sth.sth_belge_no              AS belgeNo,
                sth.sth_tarih                 AS tarih,
                sth.sth_create_date           AS createDate,
                sth.sth_malkbl_sevk_tarihi    AS sevkTarihi,
                sth.sth_aciklama              AS aciklama,
                sth.sth_cari_kodu             AS cariKodu,
                sth.sth_cari_srm_merkezi      AS srmKod,
                som.som_isim                  AS srmIsim,
                sth.sth_fat_uid               AS fatUid,
                CAST(sth.sth_fat_uid AS NVARCHAR(50)) AS fatUidStr,
                CAST(sth.sth_Guid AS NVARCHAR(50))    AS sthGuidStr,
                eir.eir_uuid                          AS eirUuid,
                eir.eir_gonderildi_fl                 AS eirGonderildi
            -- NOLOCK YOK (bilerek): irsaliye YENİ kesildiyse Mikro'nun insert'i commit olana
            -- kadar READ COMMITTED bekler → yarım okuma olmaz. Guard + istemci retry ile birlikte
            -- eksik irsaliye yazdırmasını kaynağında engeller (17/37 satır bug'ı).
            FROM dbo.STOK_HAREKETLERI sth
            -- Sorumluluk merkezi adı: Mikro e-İrsaliyesinde ayrı bir not satırı olarak görünür
            -- (sth_cari_srm_merkezi → som_isim). Bu kurulumda çoğu kayıtta som_kod = som_isim,
            -- yine de doğrusu addır; srm boş/taslaksa LEFT JOIN null döner ve not basılmaz.
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON som.som_kod = sth.sth_cari_srm_merkezi AND som.som_iptal = 0
            -- ETTN ve e-İrsaliye gönderim durumu, giden sevk irsaliyesinin e-İrsaliye kaydından
            -- gelir (eir_evrak_tip=1, eir_tip=1). eir_uuid gerçek GİB UUID'sidir (e-fatura'daki
            -- efi_uuid/cha_uuid muadili); sth_Guid iç STOK_HAREKETLERI satır GUID'idir, ETTN DEĞİL.
            -- eir_gonderildi_fl, irsaliyenin GİB'e gönderilip gönderilmediğidir — irsaliye
            -- faturalanmamış olsa da (sth_fat_uid boş) gönderilmiş olabilir, bu yüzden fatura
            -- kaydından değil buradan okunur.
            OUTER APPLY (
                SELECT TOP 1 e.eir_uuid, e.eir_gonderildi_fl
                FROM dbo.E_IRSALIYE_DETAYLARI e
                WHERE e.eir_evrakno_seri = sth.sth_evrakno_seri
                  AND e.eir_evrakno_sira = sth.sth_evrakno_sira
                  AND e.eir_iptal        = 0
                  AND e.eir_evrak_tip    = 1
                  AND e.eir_tip          = 1
            ) eir
            WHERE sth.sth_evrakno_seri = @seri
              AND sth.sth_evrakno_sira = @sira
              AND sth.sth_iptal        = 0
              AND sth.sth_evraktip     = 1
              AND sth.sth_tip          = 1
            ORDER BY sth.sth_satirno";

        // Parameters keep the series and number out of the SQL text; the same pair is bound again
        // for each later query.
        using var headerCmd = new SqlCommand(headerSql, connection);
        headerCmd.Parameters.AddWithValue("@seri", seri);
        headerCmd.Parameters.AddWithValue("@sira", sira);

        // These locals are filled from the header row and are then used after its reader has been
        // closed, both by the later queries and by the final DTO.
        string? belgeNo = null;
        string? aciklama = null;
        string? cariKodu = null;
        string? srmAdi = null;
        string? fatUid = null;
        string? ettn = null;
        DateTime? tarih = null, createDate = null, sevkTarihi = null;
        bool eIrsaliyeGonderildi = false;
        // satirVar records whether an e-delivery UUID was found, not whether lines exist. It
        // drives both the ETTN choice and the freshness check below.
        var satirVar = false;

        using (var headerReader = await headerCmd.ExecuteReaderAsync())
        {
            // No row means no live outgoing line has this series and number, so the method returns
            // null before any other query runs.
            if (!await headerReader.ReadAsync())
            {
                return null;
            }

            belgeNo  = headerReader["belgeNo"]?.ToString()?.Trim();
            aciklama = headerReader["aciklama"]?.ToString()?.Trim();
            // cariKodu is not trimmed and goes unchanged into the buyer query's parameter.
            cariKodu = headerReader["cariKodu"]?.ToString();
            // Sorumluluk merkezi adı varsa onu, yoksa kodunu kullan.
            var srmKod = headerReader["srmKod"]?.ToString()?.Trim();
            // srmIsim is null when the LEFT JOIN found no live responsibility centre. For example,
            // name "Depo" with code "D1" gives "Depo", a missing name with code "D1" gives "D1",
            // and both blank give null.
            var srmIsim = headerReader["srmIsim"] == DBNull.Value ? null : headerReader["srmIsim"]?.ToString()?.Trim();
            srmAdi = !string.IsNullOrWhiteSpace(srmIsim) ? srmIsim : (!string.IsNullOrWhiteSpace(srmKod) ? srmKod : null);
            // The GUID is cast to text in SQL. A NULL column comes through as an empty string, and
            // the invoice block further down skips both that and the empty-GUID text.
            fatUid   = headerReader["fatUidStr"]?.ToString(); // "00000000-..." = faturasız
            var eirUuid = headerReader["eirUuid"] == DBNull.Value ? null : headerReader["eirUuid"]?.ToString()?.Trim();
            satirVar = !string.IsNullOrWhiteSpace(eirUuid);
            // The ETTN is the e-delivery UUID in upper case when one exists; otherwise the line's
            // row GUID, also upper-cased, is used in its place.
            ettn     = satirVar ? eirUuid!.ToUpperInvariant() : headerReader["sthGuidStr"]?.ToString()?.ToUpperInvariant();
            // A NULL sent flag counts as not sent. This includes the case where OUTER APPLY found
            // no e-delivery record.
            eIrsaliyeGonderildi = headerReader["eirGonderildi"] != DBNull.Value
                                   && Convert.ToBoolean(headerReader["eirGonderildi"]);
            // Each date is kept only when present and in year 1900 or later. A stored value in
            // 1899, for example, leaves the field null.
            if (headerReader["tarih"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(headerReader["tarih"]);
                if (t.Year >= 1900) tarih = t;
            }
            if (headerReader["createDate"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(headerReader["createDate"]);
                if (t.Year >= 1900) createDate = t;
            }
            if (headerReader["sevkTarihi"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(headerReader["sevkTarihi"]);
                if (t.Year >= 1900) sevkTarihi = t;
            }
        }

        // e-İrsaliye UUID'si henüz yoksa ve kayıt 5 dakikadan yeniyse bu, taze kesilmiş bir
        // irsaliyedir; kesin sonuç olarak okunmaz. Daha eski kayıt kesin UUID'siz sayılır.
        if (!satirVar && createDate.HasValue
            && (DateTime.Now - createDate.Value) < TimeSpan.FromMinutes(5))
        {
            // Example: a note created at 10:00 and read at 10:03 with no UUID is 3 minutes old,
            // under 5, so this stub with only Seri, Sira and Kesinlesti=false is returned and
            // nothing else is queried. Read at 10:06, the method continues and the ETTN falls back
            // to the row GUID. A missing creation date also skips this stub.
            return new IrsaliyeDetayDto { Seri = seri, Sira = sira, Kesinlesti = false };
        }

        // Reads every live line of the note in line-number order. The LEFT JOIN to STOKLAR keeps a
        // line whose stock code has no stock card, so its name and unit become empty.
        const string satirSql = @"
            SELECT
                sth.sth_satirno   AS satirNo,
                sth.sth_stok_kod  AS stokKod,
                st.sto_isim       AS isim,
                sth.sth_aciklama  AS aciklama,
                sth.sth_miktar    AS miktar,
                st.sto_birim1_ad  AS birim,
                -- Satırın bağlı olduğu sipariş (varsa); boş GUID'leri ele. e-İrsaliye birden çok
                -- siparişi karşılayabildiğinden satır başına toplanır.
                CASE WHEN sth.sth_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(sth.sth_sip_uid AS NVARCHAR(50)) ELSE NULL END AS sipUid
            -- NOLOCK YOK (bilerek — üstteki header ile aynı gerekçe): satırlar Mikro'nun insert'i
            -- commit olana kadar beklenir, böylece hiçbir zaman satırların bir kısmı okunmaz.
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR st ON st.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_evrakno_seri = @seri
              AND sth.sth_evrakno_sira = @sira
              AND sth.sth_iptal        = 0
              AND sth.sth_evraktip     = 1
              AND sth.sth_tip          = 1
            ORDER BY sth.sth_satirno";

        using var satirCmd = new SqlCommand(satirSql, connection);
        satirCmd.Parameters.AddWithValue("@seri", seri);
        satirCmd.Parameters.AddWithValue("@sira", sira);

        var satirlar = new List<IrsaliyeSatirDto>();
        // The case-insensitive set makes several lines of the same order contribute its UID once;
        // three lines from two orders yield two UIDs.
        var siparisUidleri = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // SiraNo is a running count from 1 in the query's order, so printed line numbers are
        // consecutive whatever the stored line numbers are.
        int satirNo = 1;

        using (var satirReader = await satirCmd.ExecuteReaderAsync())
        {
            while (await satirReader.ReadAsync())
            {
                // Lines without an order read as DBNull here and add nothing to the set.
                var sipUid = satirReader["sipUid"] == DBNull.Value ? null : satirReader["sipUid"]?.ToString();
                if (!string.IsNullOrWhiteSpace(sipUid)) siparisUidleri.Add(sipUid);

                // The Aciklama pattern trims first, so a blank or whitespace-only description
                // becomes null rather than an empty string.
                satirlar.Add(new IrsaliyeSatirDto
                {
                    SiraNo = satirNo++,
                    StokKodu = satirReader["stokKod"]?.ToString()?.Trim(),
                    Isim = satirReader["isim"]?.ToString()?.Trim(),
                    Aciklama = (satirReader["aciklama"]?.ToString()?.Trim() is { Length: > 0 } s) ? s : null,
                    Miktar = satirReader.GetDecimalOrZero("miktar"),
                    Birim = satirReader["birim"]?.ToString()?.Trim()
                });
            }
        }

        // Satırların bağlı olduğu siparişleri çöz.
        var siparisler = await ResolveSiparislerAsync(siparisUidleri.ToList());

        // Ulaştırma bilgileri (taşıyıcı + 2. şoför), e-İrsaliye detayından.
        var tasiyici = new TasiyiciDto();
        // Carrier and drivers use the same seri, sira and type filters as the header's OUTER
        // APPLY. The carrier's title and tax fields are joined from the account table by the
        // carrier company code.
        const string tasiyiciSql = @"
            SELECT TOP 1
                eir.eir_tasiyici_firma_kodu  AS firmaKodu,
                eir.eir_tasiyici_arac_plaka  AS aracPlaka,
                eir.eir_sofor_adi            AS sofor1Adi,
                eir.eir_sofor_soyadi         AS sofor1Soyadi,
                eir.eir_sofor_tckn           AS sofor1Tckn,
                eir.eir_sofor_pasaportno     AS sofor1Pasaport,
                eir.eir_sofor2_adi           AS sofor2Adi,
                eir.eir_sofor2_soyadi        AS sofor2Soyadi,
                eir.eir_sofor2_tckn          AS sofor2Tckn,
                eir.eir_sofor2_pasaportno    AS sofor2Pasaport,
                c.cari_unvan1                AS tasiyiciUnvan,
                c.cari_VergiKimlikNo         AS tasiyiciVkn,
                c.cari_vdaire_no             AS tasiyiciVdaireNo
            -- NOLOCK YOK (bilerek): taşıyıcı/e-irsaliye kaydı da onay anında yazılır.
            FROM dbo.E_IRSALIYE_DETAYLARI eir
            LEFT JOIN dbo.CARI_HESAPLAR c
                ON c.cari_kod = eir.eir_tasiyici_firma_kodu
            WHERE eir.eir_evrakno_seri = @seri
              AND eir.eir_evrakno_sira = @sira
              AND eir.eir_iptal        = 0
              AND eir.eir_evrak_tip    = 1
              AND eir.eir_tip          = 1";

        using (var tasiyiciCmd = new SqlCommand(tasiyiciSql, connection))
        {
            tasiyiciCmd.Parameters.AddWithValue("@seri", seri);
            tasiyiciCmd.Parameters.AddWithValue("@sira", sira);
            using var tasiyiciReader = await tasiyiciCmd.ExecuteReaderAsync();

            // Only the first live outgoing e-delivery record is used, filtered on document and
            // record type. With no such record, the default empty TasiyiciDto is
            // returned.
            if (await tasiyiciReader.ReadAsync())
            {
                // VKN için sırayla iki alana bakılır; 10 (VKN) veya 11 (TCKN) haneli ilk değer alınır.
                string? tasiyiciVkn = null;
                // Example: a 9-character tax-number value is skipped and an 11-character value in
                // the second column is taken. If neither value has 10 or 11 characters, Vkn stays
                // null. A null candidate also fails, because aday?.Length is then null.
                foreach (var aday in new[]
                         {
                             KesinMetin(tasiyiciReader["tasiyiciVkn"]),
                             KesinMetin(tasiyiciReader["tasiyiciVdaireNo"])
                         })
                {
                    if (aday?.Length is 10 or 11)
                    {
                        tasiyiciVkn = aday;
                        break;
                    }
                }

                // Each driver is built by SoforDtoYap from name, surname, national ID and passport
                // values. The second driver is read the same way even when its columns are empty.
                tasiyici = new TasiyiciDto
                {
                    FirmaKodu = KesinMetin(tasiyiciReader["firmaKodu"]),
                    Unvan = KesinMetin(tasiyiciReader["tasiyiciUnvan"]),
                    Vkn = tasiyiciVkn,
                    AracPlaka = KesinMetin(tasiyiciReader["aracPlaka"]),
                    Sofor1 = SoforDtoYap(KesinMetin(tasiyiciReader["sofor1Adi"]), KesinMetin(tasiyiciReader["sofor1Soyadi"]),
                        KesinMetin(tasiyiciReader["sofor1Tckn"]), KesinMetin(tasiyiciReader["sofor1Pasaport"])),
                    Sofor2 = SoforDtoYap(KesinMetin(tasiyiciReader["sofor2Adi"]), KesinMetin(tasiyiciReader["sofor2Soyadi"]),
                        KesinMetin(tasiyiciReader["sofor2Tckn"]), KesinMetin(tasiyiciReader["sofor2Pasaport"]))
                };
            }
        }

        // Alıcı (müşteri) — cari kodu ve fatura adresi üzerinden.
        var alici = new AliciDto();
        // Without a customer code the buyer section stays an empty AliciDto. The same holds when
        // the code matches no account row.
        if (!string.IsNullOrEmpty(cariKodu))
        {
            // Address parts are joined with single spaces, skipping empty parts and prefixing the
            // apartment number with "No:", and the result is trimmed. With no live invoice address
            // row, adres comes back as an empty string and the other address columns as NULL.
            const string aliciSql = @"
                SELECT
                    c.cari_unvan1          AS unvan,
                    c.cari_VergiKimlikNo   AS vkn,
                    c.cari_vdaire_no       AS tckn,
                    c.cari_vdaire_adi      AS vergiDairesi,
                    LTRIM(RTRIM(
                        ISNULL(a.adr_cadde, '') +
                        CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                        CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                        CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                    ))                     AS adres,
                    a.adr_ilce             AS ilce,
                    a.adr_il               AS il,
                    a.adr_posta_kodu       AS postaKodu,
                    -- Telefon HAM kolonlar olarak okunur; tek numaraya indirgeme C# tarafinda
                    -- (CariTelefonu.TamNumara: adr_tel_no1, bossa cari_CepTel). Alan kodu cogu kayitta asil
                    -- numaranin icinde zaten gomulu (orn. bolge=212, no1=2120000000) ve o zaman yok sayilir;
                    -- ama alan kodunu ayri sutunda tutan eski kayitlarda (7 haneli no1, ~510 cari) alan kodu
                    -- numaraya BIRLESIK doner (10 hane) — eskiden alan kodsuz numara belgeye basiliyordu.
                    -- Bicimleme (0XXXXXXXXXX) PDF tarafinda (IrsaliyePdfService.TelefonFormatla).
                    a.adr_tel_no1          AS telNo1,
                    a.adr_tel_bolge_kodu   AS telBolge,
                    a.adr_tel_ulke_kodu    AS telUlke,
                    c.cari_CepTel          AS cepTel,
                    c.cari_EMail           AS email
                FROM dbo.CARI_HESAPLAR c
                LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                    ON  a.adr_cari_kod  = c.cari_kod
                    AND a.adr_adres_no  = c.cari_fatura_adres_no
                    AND a.adr_iptal     = 0
                WHERE c.cari_kod = @cariKod";

            using var aliciCmd = new SqlCommand(aliciSql, connection);
            aliciCmd.Parameters.AddWithValue("@cariKod", cariKodu);
            using var aliciReader = await aliciCmd.ExecuteReaderAsync();

            if (await aliciReader.ReadAsync())
            {
                // 10 haneli = vergi kimlik no, 11 haneli = TC kimlik no.
                var ham10 = aliciReader["vkn"]?.ToString()?.Trim();
                var ham11 = aliciReader["tckn"]?.ToString()?.Trim();
                string? vkn = null, tckn = null;
                // Values are sorted by length, not by column: the first 10-character value becomes
                // Vkn, the first 11-character value becomes Tckn, and other lengths are dropped.
                // So an 11-character vkn column and a 10-character tckn column swap places, and
                // two 10-character values keep only the first.
                foreach (var aday in new[] { ham10, ham11 })
                {
                    if (string.IsNullOrWhiteSpace(aday)) continue;
                    if (aday.Length == 10) { if (vkn == null) vkn = aday; }
                    else if (aday.Length == 11 && tckn == null) tckn = aday;
                }

                // NULL columns reach these properties and TamNumara as empty strings, since
                // DBNull's ToString returns an empty string.
                alici = new AliciDto
                {
                    Unvan = aliciReader["unvan"]?.ToString(),
                    Vkn = vkn,
                    Tckn = tckn,
                    VergiDairesi = aliciReader["vergiDairesi"]?.ToString(),
                    Adres = aliciReader["adres"]?.ToString(),
                    Ilce = aliciReader["ilce"]?.ToString(),
                    Il = aliciReader["il"]?.ToString(),
                    PostaKodu = aliciReader["postaKodu"]?.ToString(),
                    Tel = CariTelefonu.TamNumara(
                        aliciReader["telNo1"]?.ToString(),
                        aliciReader["telBolge"]?.ToString(),
                        aliciReader["telUlke"]?.ToString(),
                        aliciReader["cepTel"]?.ToString()),
                    Email = aliciReader["email"]?.ToString()
                };
            }
        }

        // faturaNo stays null for an uninvoiced note, or when no live invoice header row matches
        // the GUID.
        string? faturaNo = null;
        const string emptyGuid = "00000000-0000-0000-0000-000000000000";

        // Faturalanmış irsaliyede fatura numarası: önce GİB numarası, sonra belge no,
        // yoksa seri/sıradan tahmini numara.
        if (!string.IsNullOrEmpty(fatUid) && !fatUid.Equals(emptyGuid, StringComparison.OrdinalIgnoreCase))
        {
            // Reads the invoice row whose cha_satir_no is 0, found by GUID, and joins its live
            // e-invoice record by UUID.
            const string faturaSql = @"
                SELECT TOP 1
                    cha.cha_belge_no       AS chaBelgeNo,
                    cha.cha_evrakno_seri   AS faturaSeri,
                    cha.cha_evrakno_sira   AS faturaSira,
                    efi.efi_gib_seri_sira  AS efiGibNo
                FROM dbo.CARI_HESAP_HAREKETLERI cha
                LEFT JOIN dbo.E_FATURA_ISLEMLERI efi
                       ON efi.efi_uuid = cha.cha_uuid AND efi.efi_iptal = 0
                WHERE cha.cha_Guid     = CAST(@fatUid AS uniqueidentifier)
                  AND cha.cha_satir_no = 0
                  AND cha.cha_iptal    = 0";

            using var faturaCmd = new SqlCommand(faturaSql, connection);
            faturaCmd.Parameters.AddWithValue("@fatUid", fatUid);
            using var faturaReader = await faturaCmd.ExecuteReaderAsync();

            if (await faturaReader.ReadAsync())
            {
                var chaBelgeNo = faturaReader["chaBelgeNo"]?.ToString()?.Trim();
                var faturaSeri = faturaReader["faturaSeri"]?.ToString()?.Trim();
                var faturaSira = faturaReader.GetInt32OrZero("faturaSira");
                var efiGibNo = faturaReader["efiGibNo"]?.ToString()?.Trim();
                var gibNoVar = !string.IsNullOrWhiteSpace(efiGibNo);

                if (gibNoVar)
                {
                    faturaNo = efiGibNo;
                }
                else if (BelgeNoFaturaninMi(chaBelgeNo, faturaSeri, gibNoVar))
                {
                    faturaNo = chaBelgeNo;
                }
                else if (!string.IsNullOrEmpty(faturaSeri) && faturaSira > 0)
                {
                    // Example: with no e-invoice number and a rejected document number, series "A"
                    // and sequence 42 give TahminiGibNo's result or, if that is null, "A-42". An
                    // empty series or a sequence of 0 leaves FaturaNo null.
                    faturaNo = TahminiGibNo(faturaSeri, faturaSira) ?? $"{faturaSeri}-{faturaSira}";
                }
            }
        }

        // Seller data is not read from the database; it is copied field by field from the bound
        // options on every call.
        var saticiAyarlari = _saticiOptions.Value;
        var satici = new SaticiDto
        {
            Unvan = saticiAyarlari.Unvan,
            Vkn = saticiAyarlari.Vkn,
            VergiDairesi = saticiAyarlari.VergiDairesi,
            Adres = saticiAyarlari.Adres,
            Ilce = saticiAyarlari.Ilce,
            Il = saticiAyarlari.Il,
            PostaKodu = saticiAyarlari.PostaKodu,
            Tel = saticiAyarlari.Tel,
            Faks = saticiAyarlari.Faks,
            Email = saticiAyarlari.Email,
            Web = saticiAyarlari.Web,
            LogoUrl = saticiAyarlari.LogoUrl
        };

        // When the document number is blank, IrsaliyeNo is the series plus the sequence padded to
        // nine digits: series "IRS" and sequence 123 give "IRS000000123". SiparisNo joins the
        // resolved order numbers with ", " in the order they are returned, and SiparisTarihi comes
        // from the first order only.
        return new IrsaliyeDetayDto
        {
            Ettn = ettn,
            Kesinlesti = true,
            IrsaliyeNo = !string.IsNullOrEmpty(belgeNo) ? belgeNo : $"{seri}{sira:D9}",
            Seri = seri,
            Sira = sira,
            IrsaliyeTarihi = (tarih.HasValue && tarih.Value.Year >= 1900) ? tarih : null,
            IrsaliyeZamani = (createDate.HasValue && createDate.Value.Year >= 1900) ? createDate : null,
            SevkTarihi = (sevkTarihi.HasValue && sevkTarihi.Value.Year >= 1900) ? sevkTarihi : null,
            Aciklama = aciklama,
            SorumlulukMerkezi = srmAdi,
            FaturaNo = faturaNo,
            EBelgeGonderildi = eIrsaliyeGonderildi,
            Satici = satici,
            Alici = alici,
            Tasiyici = tasiyici,
            Satirlar = satirlar,
            Siparisler = siparisler,
            SiparisNo = siparisler.Count > 0 ? string.Join(", ", siparisler.Select(s => s.SiparisNo)) : null,
            SiparisTarihi = siparisler.FirstOrDefault()?.SiparisTarihi
        };
    }
}
