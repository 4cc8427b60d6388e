/*
 * Loads one quote document, identified by series and sequence, for the line-items screen. It runs
 * four queries in order on one open connection: a grouped header over the order-lines table, then
 * the customer balance, then the document note, then the individual lines. The header query
 * decides whether the document exists; with no matching non-cancelled line it yields no row, and
 * the method returns null before any other query runs. Later steps add to the header through
 * `with` copies, and the lines query repeats the header's series, sequence, cancellation and
 * document-type filter so the totals and the lines describe the same rows.
 */
using System.Runtime.ExceptionServices;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    /// <summary>
    /// Returns null only when the header query finds no row. Otherwise it returns the enriched
    /// header plus the lines ordered by line number. CariBakiye and EvrakNotu stay at their
    /// defaults when their queries find nothing usable.
    /// </summary>
    public async Task<TeklifKalemlerResponseDto?> GetTeklifKalemleriAsync(string seri, int sira)
    {
        // The single connection is disposed when the method ends, so it outlives all four
        // commands. Each reader is closed before the next command runs, because a SqlConnection
        // without MARS allows only one open reader at a time.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // Grouping by series and sequence collapses all lines of the document into one row. Header
        // fields are repeated on every line, so they are wrapped in MIN; if lines disagree, the
        // smallest value wins. Amounts are summed across lines. Vade example: sip_opno = -30 gives
        // '30 GÜN VADE'. With sip_opno = 0 and the customer's plan also 0, the second CASE gives
        // 'PEŞİN'.
        await using var cmd = new SqlCommand($"""
            SELECT
                sip.sip_evrakno_seri              AS seri,
                sip.sip_evrakno_sira              AS sira,
                MIN(sip.sip_tarih)                AS tarih,
                MIN(sip.sip_belgeno)              AS belgeNo,
                MIN(sip.sip_aciklama)             AS aciklama,
                MIN(sip.sip_musteri_kod)          AS cariKodu,
                MIN(c.cari_unvan1)                AS cariUnvan,
                MIN(LTRIM(RTRIM(
                    ISNULL(a.adr_cadde, '') +
                    CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                    CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                    CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                )))                              AS cariAdres,
                MIN(a.adr_ilce)                   AS cariIlce,
                MIN(a.adr_il)                     AS cariIl,
                MIN(a.adr_posta_kodu)             AS cariPostaKodu,
                MIN(ISNULL(
                    NULLIF(LTRIM(RTRIM(
                        -- Yalniz gercek numara (adr_tel_no1) varsa birlestir; tek basina alan kodu
                        -- (258 gibi) telefon olarak gorunmesin, cari_CepTel fallback olsun.
                        CASE WHEN LTRIM(RTRIM(ISNULL(a.adr_tel_no1, ''))) <> ''
                             THEN ISNULL(a.adr_tel_bolge_kodu,'') + ' ' + ISNULL(a.adr_tel_no1,'')
                             ELSE '' END
                    )), ''),
                    c.cari_CepTel
                ))                                AS cariTel,
                MIN(c.cari_vdaire_adi)            AS cariVergiDairesi,
                MIN(c.cari_vdaire_no)             AS cariVergiDaireNo,
                MIN(c.cari_VergiKimlikNo)         AS cariVergiNo,
                MIN(sip.sip_satici_kod)           AS plasiyer,
                -- Bu Mikro kurulumunda sip_satici_kod zaten plasiyer ADINI tutuyor
                -- (örn. MEHMET DEMIR), kod değil. Ayrı bir SATICILAR/APP_KULLANICILAR
                -- join'i yapılmasına gerek yok; plasiyerIsim = plasiyer.
                MIN(sip.sip_satici_kod)           AS plasiyerIsim,
                MIN(sip.sip_cari_sormerk)         AS srmrkKodu,
                MIN(som.som_isim)                 AS srmrkIsim,
                -- Vade etiketi = ÖNCE EVRAĞIN kendi ödeme planı (sip_opno), yoksa carininki
                -- (cari_odemeplan_no). Ödeme planı no'nun firma konvansiyonu iki alanda da aynı:
                --   0 → plan yok, negatif → ABS(no) + ' GÜN VADE' (-120 = '120 GÜN VADE'),
                --   pozitif → ODEME_PLANLARI.odp_adi (büyük harf). PDF 'Ödeme Şekli' varsayılanı.
                --
                -- Neden evrak önce: sip_opno, Mikro'nun sipariş formundaki 'Ödeme planı' alanının
                -- ta kendisi; teklif PDF'i belgenin KENDİ şartını basmalı, carinin güncel
                -- varsayılanını değil. Vaka (01.09.2026): evrak 11899 sip_opno = -120 iken cari
                -- 120.20.2104'ün cari_odemeplan_no'su 0 → PDF 'PEŞİN' basıyordu; canlıda son 12 ayda
                -- 720 evrak bu durumda (evrakta plan var, caride yok ya da ikisi farklı).
                --
                -- Neden 0'da cariye düşülüyor: uygulamadan açılan teklifler 01.09.2026'ya kadar bu
                -- alana HER ZAMAN 0 yazdı (SiparisKolonlari sabiti; artık carinin planı yazılıyor),
                -- yani ESKİ TS evraklarında 0 'peşin' değil 'belirtilmemiş' demek — cariye
                -- düşmezsek vadeli müşterinin o tekliflerinde PEŞİN görünürdü (104 evrak).
                -- COALESCE ayrıca sip_opno > 0 ama ODEME_PLANLARI'nda karşılığı yoksa (iptal
                -- edilmiş plan) alanın boş kalmasını değil cariye düşmesini sağlar.
                MIN(COALESCE(
                    CASE
                        WHEN sip.sip_opno < 0 THEN CAST(ABS(sip.sip_opno) AS NVARCHAR(10)) + N' GÜN VADE'
                        WHEN sip.sip_opno > 0 THEN UPPER(odps.odp_adi)
                        ELSE NULL
                    END,
                    CASE
                        WHEN c.cari_odemeplan_no = 0 THEN N'PEŞİN'
                        WHEN c.cari_odemeplan_no < 0 THEN CAST(ABS(c.cari_odemeplan_no) AS NVARCHAR(10)) + N' GÜN VADE'
                        WHEN c.cari_odemeplan_no > 0 THEN UPPER(odp.odp_adi)
                        ELSE NULL
                    END))                         AS vade,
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
                SUM(CASE WHEN sip.sip_teslim_miktar > 0 THEN 1 ELSE 0 END)                                                        AS sevkliSatirSayisi,
                MAX(CASE WHEN sip.sip_kapat_fl = 1 THEN 1 ELSE 0 END)                                                             AS manuelKapatmaVar
            FROM dbo.SIPARISLER sip
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sip.sip_musteri_kod
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                ON  a.adr_cari_kod  = c.cari_kod
                AND a.adr_adres_no  = c.cari_fatura_adres_no
                AND a.adr_iptal     = 0
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON som.som_kod = sip.sip_cari_sormerk AND som.som_iptal = 0
            LEFT JOIN dbo.ODEME_PLANLARI odp
                ON odp.odp_no = c.cari_odemeplan_no AND odp.odp_iptal = 0
            -- Aynı tablonun EVRAK bacağı: sip_opno pozitifse plan adı buradan okunur
            -- (odp carinin planı için; ikisi farklı numaralar olabilir, tek join yetmez).
            LEFT JOIN dbo.ODEME_PLANLARI odps
                ON odps.odp_no = sip.sip_opno AND odps.odp_iptal = 0
            WHERE sip.sip_evrakno_seri = @seri
              AND sip.sip_evrakno_sira = @sira
              AND sip.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("sip")}
            GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira
            """, conn);
        // AddWithValue infers the SQL type from the C# value: the string binds as nvarchar and the
        // int as int. The same two values are bound again for the note and lines queries because
        // each SqlCommand has its own parameter collection.
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);

        // Stays null when the grouped query returns no row, and the check after the reader block
        // relies on that.
        TeklifDto? header = null;
        // The braces close this reader before the balance command is executed on the same
        // connection.
        await using (var rdr = await cmd.ExecuteReaderAsync())
        {
            // At most one row can come back, because the WHERE clause fixes both grouping keys.
            if (await rdr.ReadAsync())
            {
                // 1900 öncesi tarihler boş kabul edilir
                DateTime? tarih = null;
                // The aggregate is NULL when every line's date is NULL, so the DBNull check must
                // come before Convert.
                if (rdr["tarih"] != DBNull.Value)
                {
                    var dt = Convert.ToDateTime(rdr["tarih"]);
                    if (dt.Year >= 1900) tarih = dt;
                }
                // COUNT(*) is never NULL, so a plain conversion is used here, while the SUM/MAX
                // columns go through null-tolerant reads.
                var satirSayisi = Convert.ToInt32(rdr["satirSayisi"]);
                var kapaliSatirSayisi = rdr.GetInt32OrZero("kapaliSatirSayisi");
                var sevkliSatirSayisi = rdr.GetInt32OrZero("sevkliSatirSayisi");
                // MAX over 0/1 flags is 1 as soon as any single line was closed by hand.
                var manuelKapatma = rdr["manuelKapatmaVar"] != DBNull.Value && Convert.ToInt32(rdr["manuelKapatmaVar"]) == 1;

                // Each `Trim() is { Length: > 0 }` pattern turns NULL, empty and whitespace-only
                // values into null, so the client sees one "missing" value. Tamamlandi example: 3
                // lines, 2 delivered in full and 1 flagged closed gives kapaliSatirSayisi = 3,
                // which is >= 3, so the result is true.
                header = new TeklifDto
                {
                    Seri       = rdr["seri"]?.ToString(),
                    Sira       = Convert.ToInt32(rdr["sira"]),
                    Tarih      = tarih,
                    BelgeNo    = rdr["belgeNo"]?.ToString(),
                    Aciklama   = rdr["aciklama"]?.ToString(),
                    CariKodu   = rdr["cariKodu"]?.ToString(),
                    CariUnvan  = rdr["cariUnvan"]?.ToString(),
                    CariAdres  = rdr["cariAdres"]?.ToString()?.Trim() is { Length: > 0 } a ? a : null,
                    CariIlce   = rdr["cariIlce"]?.ToString()?.Trim() is { Length: > 0 } i ? i : null,
                    CariIl     = rdr["cariIl"]?.ToString()?.Trim() is { Length: > 0 } il ? il : null,
                    CariPostaKodu = rdr["cariPostaKodu"]?.ToString()?.Trim() is { Length: > 0 } pk ? pk : null,
                    CariTel    = rdr["cariTel"]?.ToString()?.Trim() is { Length: > 0 } t ? t : null,
                    CariVergiDairesi = rdr["cariVergiDairesi"]?.ToString()?.Trim() is { Length: > 0 } vd ? vd : null,
                    CariVergiDaireNo = rdr["cariVergiDaireNo"]?.ToString()?.Trim() is { Length: > 0 } vdn ? vdn : null,
                    CariVergiNo      = rdr["cariVergiNo"]?.ToString()?.Trim()      is { Length: > 0 } vkn ? vkn : null,
                    Plasiyer   = rdr["plasiyer"]?.ToString(),
                    PlasiyerIsim = rdr["plasiyerIsim"]?.ToString()?.Trim() is { Length: > 0 } pn ? pn : null,
                    SrmrkKodu    = rdr["srmrkKodu"]?.ToString()?.Trim() is { Length: > 0 } sk ? sk : null,
                    SrmrkIsim    = rdr["srmrkIsim"]?.ToString()?.Trim() is { Length: > 0 } si ? si : null,
                    Vade       = rdr["vade"]?.ToString()?.Trim() is { Length: > 0 } v ? v : null,
                    Cins       = rdr.GetInt32OrNull("cins"),
                    ToplamTutar      = rdr.GetDecimalOrZero("toplamTutar"),
                    IskontoTutar     = rdr.GetDecimalOrZero("iskontoTutar"),
                    KdvTutar         = rdr.GetDecimalOrZero("kdvTutar"),
                    GenelToplam      = rdr.GetDecimalOrZero("genelToplam"),
                    SatirSayisi      = satirSayisi,
                    KapaliSatirSayisi = kapaliSatirSayisi,
                    SevkliSatirSayisi = sevkliSatirSayisi,
                    Tamamlandi       = satirSayisi > 0 && kapaliSatirSayisi >= satirSayisi,
                    ManuelKapatma    = manuelKapatma,
                };
            }
        }
        // This is the only null return. The remaining queries assume a header exists and do not
        // run for an unknown or fully cancelled document.
        if (header is null) return null;

        // This flag chooses both the SQL text and whether @bakSrmrk is bound, so the two must stay
        // in step. A variant that references @bakSrmrk without the binding would fail at
        // execution.
        var grBelgesi = MusteriGrCiftleri.GrBelgeMi(header.CariKodu, header.SrmrkKodu);
        await using var bakiyeCmd = new SqlCommand(CariBakiyeSql(grBelgesi), conn);
        // A missing customer code is sent as an empty string rather than DBNull, so the balance
        // query still runs and simply matches no customer.
        bakiyeCmd.Parameters.AddWithValue("@bakCari", header.CariKodu ?? string.Empty);
        if (grBelgesi)
        {
            // The responsibility-centre code is trimmed before binding, because the header stores
            // it as the database returned it.
            bakiyeCmd.Parameters.AddWithValue("@bakSrmrk", header.SrmrkKodu!.Trim());
        }
        // ExecuteScalar reads the first column of the first row. No row gives null, and a NULL
        // aggregate gives DBNull; both leave CariBakiye unchanged.
        var bakiyeDeger = await bakiyeCmd.ExecuteScalarAsync();
        if (bakiyeDeger is not null && bakiyeDeger != DBNull.Value)
        {
            header = header with { CariBakiye = Convert.ToDecimal(bakiyeDeger) };
        }

        // Evrak notu — EVRAK_ACIKLAMALARI, dosya 21; boş satırlar atlanır.
        await using (var egkCmd = new SqlCommand($"""
            SELECT TOP 1 egk.egk_evracik1, egk.egk_evracik2, egk.egk_evracik3, egk.egk_evracik4,
                         egk.egk_evracik5, egk.egk_evracik6, egk.egk_evracik7, egk.egk_evracik8,
                         egk.egk_evracik9, egk.egk_evracik10
            FROM dbo.EVRAK_ACIKLAMALARI egk
            WHERE egk.egk_iptal = 0
              AND egk.egk_dosyano = 21
              AND egk.egk_evr_seri = @seri
              AND egk.egk_evr_sira = @sira
              AND EXISTS (SELECT 1 FROM dbo.SIPARISLER s
                          WHERE s.sip_evrakno_seri = egk.egk_evr_seri
                            AND s.sip_evrakno_sira = egk.egk_evr_sira
                            AND s.sip_iptal = 0
                            AND {SiparisBelgeTipi.KosulFor("s")}
                            AND s.sip_tip  = egk.egk_hareket_tip
                            AND s.sip_cins = egk.egk_evr_tip)
            ORDER BY egk.egk_lastup_date DESC
            """, conn))
        {
            // These are bound again here because this command has its own parameter collection,
            // separate from the header command.
            egkCmd.Parameters.AddWithValue("@seri", seri);
            egkCmd.Parameters.AddWithValue("@sira", sira);
            // The inner `await using` closes this reader at the end of the block, before the lines
            // command opens its own reader.
            await using var rdr = await egkCmd.ExecuteReaderAsync();
            // TOP 1 with ORDER BY egk_lastup_date DESC keeps the most recently updated note when
            // several rows match. The EXISTS clause accepts a note only when a non-cancelled line
            // of the same document has a matching movement type and cins.
            if (await rdr.ReadAsync())
            {
                var satirlar = new List<string>();
                // The loop builds column names from the index, so EvrakNotuSatirSayisi must not
                // exceed the number of egk_evracik columns selected above.
                for (int n = 1; n <= EvrakNotuSatirSayisi; n++)
                {
                    var satir = rdr[$"egk_evracik{n}"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(satir)) satirlar.Add(satir);
                }
                // When every note line is blank, EvrakNotu keeps its default instead of becoming
                // an empty string.
                if (satirlar.Count > 0)
                    header = header with { EvrakNotu = string.Join("\n", satirlar) };
            }
        }

        // Each output line is one SIPARISLER row under the same filter as the header, ordered by
        // line number. The four percentage columns come from SQL fragments produced by
        // IskontoKademe. kdvOrani divides tax by the net amount only when that net amount is
        // positive, which avoids division by zero. For example, tutar 1000, discounts 100 and
        // vergi 180 give ROUND(180 / 900 * 100, 0) = 20.
        var satirlarList = new List<TeklifSatirDto>();
        // Iskonto oranlari IskontoKademe ile kademe kademe yuzde olarak hesaplanir.
        await using var satirCmd = new SqlCommand($"""
            SELECT
                CAST(sip.sip_Guid AS NVARCHAR(50)) AS uid,
                sip.sip_satirno          AS satirNo,
                sip.sip_stok_kod         AS stokKodu,
                sto.sto_isim             AS stokIsim,
                sto.sto_birim1_ad        AS birimAdi,
                sip.sip_miktar           AS miktar,
                sip.sip_b_fiyat          AS birimFiyat,
                sip.sip_tutar            AS tutar,
                -- ISNULL: tek bir iskonto NULL ise toplam iskonto + satırToplam yanlış çıkar.
                (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                 + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0)) AS iskontoTutar,
                {IskontoKademe.SiparisYuzdeSql(0)} AS iskonto1Oran,
                {IskontoKademe.SiparisYuzdeSql(1)} AS iskonto2Oran,
                {IskontoKademe.SiparisYuzdeSql(2)} AS iskonto3Oran,
                {IskontoKademe.SiparisYuzdeSql(3)} AS iskonto4Oran,
                ISNULL(sip.sip_vergi, 0) AS kdvTutar,
                CASE
                    WHEN (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                          + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))) > 0
                    THEN ROUND(
                            ISNULL(sip.sip_vergi, 0)
                            / (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                               + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0)))
                            * 100, 0)
                    ELSE 0
                END                      AS kdvOrani,
                sip.sip_aciklama         AS aciklama,
                CASE WHEN sip.sip_kapat_fl = 1 OR sip.sip_teslim_miktar >= sip.sip_miktar
                     THEN 1 ELSE 0 END   AS kapali,
                CASE WHEN sip.sip_kapat_fl = 1 THEN 1 ELSE 0 END AS manuelKapatildi,
                -- Satır onaylı mı (teklif satırı siparişe döndü mü). Başlık projeksiyonu
                -- onaylananSatirSayisi'nı TAŞIMIYOR (yalnız liste sorgusu taşır), bu yüzden
                -- kalem ekranındaki satır bazlı aksiyon kapıları için satır seviyesinde gerekli.
                CASE WHEN ISNULL(sip.sip_OnaylayanKulNo, 0) > 0 THEN 1 ELSE 0 END AS onayli,
                ISNULL(sip.sip_teslim_miktar, 0) AS teslimMiktar
            FROM dbo.SIPARISLER sip
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sip.sip_stok_kod
            WHERE sip.sip_evrakno_seri = @seri
              AND sip.sip_evrakno_sira = @sira
              AND sip.sip_iptal = 0
              AND {SiparisBelgeTipi.KosulFor("sip")}
            ORDER BY sip.sip_satirno
            """, conn);
        // The same series and sequence values are bound again, because this is a separate command
        // from the header and note queries.
        satirCmd.Parameters.AddWithValue("@seri", seri);
        satirCmd.Parameters.AddWithValue("@sira", sira);

        // This is the last reader on the connection; it and the connection are disposed together
        // when the method returns.
        await using var satirRdr = await satirCmd.ExecuteReaderAsync();
        // Each row maps to exactly one TeklifSatirDto. No further filtering happens in C#, so the
        // list count matches the rows the query returns.
        while (await satirRdr.ReadAsync())
        {
            // These three values are read into locals once, because each is used both in its own
            // property and in SatirToplam.
            var tutar      = satirRdr.GetDecimalOrZero("tutar");
            var iskonto    = satirRdr.GetDecimalOrZero("iskontoTutar");
            var kdv        = satirRdr.GetDecimalOrZero("kdvTutar");

            // SatirToplam is computed here, not in SQL, using the same net-plus-tax formula as the
            // header's genelToplam. For example, 1000 - 100 + 180 = 1080. Kapali is true either
            // when the line is flagged closed or when the delivered quantity reaches the ordered
            // quantity, such as 5 of 5.
            satirlarList.Add(new TeklifSatirDto
            {
                Uid           = satirRdr["uid"]?.ToString(),
                SatirNo       = satirRdr.GetInt32OrZero("satirNo"),
                StokKodu      = satirRdr["stokKodu"]?.ToString()?.Trim(),
                StokIsim      = satirRdr["stokIsim"]?.ToString()?.Trim(),
                BirimAdi      = satirRdr["birimAdi"]?.ToString()?.Trim() is { Length: > 0 } ba ? ba : null,
                Miktar        = satirRdr.GetDecimalOrZero("miktar"),
                BirimFiyat    = satirRdr.GetDecimalOrZero("birimFiyat"),
                Tutar         = tutar,
                IskontoTutar  = iskonto,
                Iskonto1Oran  = satirRdr.GetDecimalOrZero("iskonto1Oran"),
                Iskonto2Oran  = satirRdr.GetDecimalOrZero("iskonto2Oran"),
                Iskonto3Oran  = satirRdr.GetDecimalOrZero("iskonto3Oran"),
                Iskonto4Oran  = satirRdr.GetDecimalOrZero("iskonto4Oran"),
                KdvTutar      = kdv,
                KdvOrani      = satirRdr.GetDecimalOrZero("kdvOrani"),
                SatirToplam   = tutar - iskonto + kdv,
                Aciklama      = satirRdr["aciklama"]?.ToString(),
                Kapali        = satirRdr["kapali"] != DBNull.Value &&
                                Convert.ToInt32(satirRdr["kapali"]) == 1,
                ManuelKapatildi = satirRdr["manuelKapatildi"] != DBNull.Value &&
                                  Convert.ToInt32(satirRdr["manuelKapatildi"]) == 1,
                Onayli          = satirRdr["onayli"] != DBNull.Value &&
                                  Convert.ToInt32(satirRdr["onayli"]) == 1,
                TeslimMiktar    = satirRdr.GetDecimalOrZero("teslimMiktar"),
            });
        }

        // The response pairs the header with its lines. The line totals are not checked against
        // the header sums.
        return new TeklifKalemlerResponseDto
        {
            Baslik  = header,
            Satirlar = satirlarList,
        };
    }
}
