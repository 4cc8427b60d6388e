/*
 * Computes the dashboard's current-account figures and builds the SQL behind one account's
 * statement. CariSql first totals each account's ledger balance, revalued at the passed
 * foreign-currency rates, and its pending waybill sales and returns into a temporary table. It
 * then reads that table for the summary, the top lists, the grup and ortak lists and the
 * foreign-currency list, in that order, and drops it at the end. TicariHareketlerSql returns an
 * opening balance and then the movement lines for one code. TicariHareketToplamSql returns totals
 * over the same rows. DovizKuruOkuAsync reads one row of exchange rates and adds GBP rates only
 * when the schema check passes.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class PatronRepository : IPatronRepository
{
    internal static readonly string CariSql = @"
        SET NOCOUNT ON;

        ;WITH {BEKLEYEN},
        defterHam AS (
            SELECT cha_kod AS kod,
                   SUM(CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) AS bakiye,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS usd,
                   SUM(CASE WHEN cha_d_cins = 1 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha_meblag) END) AS eur,
                   SUM(CASE WHEN cha_d_cins = 2 THEN (CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE -cha_meblag * cha_d_kur END) END) AS eur_tl
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_iptal = 0 AND cha_cari_cins = 0
            GROUP BY cha_kod
        ),
        defter AS (
            SELECT d.kod, 
            d.bakiye
            + CASE WHEN d.usd IS NOT NULL AND (CASE WHEN d.usd >= 0 THEN @usdVar ELSE @usdBorc END) > 0
                   THEN d.usd * (CASE WHEN d.usd >= 0 THEN @usdVar ELSE @usdBorc END) - d.usd_tl ELSE 0 END
            + CASE WHEN d.eur IS NOT NULL AND (CASE WHEN d.eur >= 0 THEN @eurVar ELSE @eurBorc END) > 0
                   THEN d.eur * (CASE WHEN d.eur >= 0 THEN @eurVar ELSE @eurBorc END) - d.eur_tl ELSE 0 END AS bakiye
            FROM defterHam d
            JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = d.kod
        ),
        irsaliye AS (
            SELECT cari_kod AS kod, bekleyenTutar AS satis, CAST(0 AS float) AS iade FROM bekSatis
            UNION ALL
            SELECT cari_kod AS kod, CAST(0 AS float) AS satis, iadeTutar AS iade FROM bekIade
        ),
        kaynak AS (
            SELECT kod, bakiye AS defter, CAST(0 AS float) AS satis, CAST(0 AS float) AS iade FROM defter
            UNION ALL
            SELECT kod, CAST(0 AS float) AS defter, satis, iade FROM irsaliye WHERE NOT ({GI})
        )
        SELECT kod,
               SUM(defter) + SUM(satis) - SUM(iade) AS bakiye,
               SUM(satis) AS irs_satis,
               SUM(iade)  AS irs_iade,
               CASE WHEN ({GI}) THEN 1 ELSE 0 END AS grup,
               CASE WHEN ({OR}) AND NOT ({GI}) THEN 1 ELSE 0 END AS ortak
        INTO #patron_cari
        FROM kaynak
        GROUP BY kod;

        SELECT SUM(CASE WHEN b.bakiye >= @esik THEN b.bakiye ELSE 0 END)   AS alacagimiz,
               SUM(CASE WHEN b.bakiye >= @esik THEN 1 ELSE 0 END)          AS borclu,
               SUM(CASE WHEN b.bakiye <= -@esik THEN -b.bakiye ELSE 0 END) AS borcumuz,
               SUM(CASE WHEN b.bakiye <= -@esik THEN 1 ELSE 0 END)         AS alacakli,
               SUM(CASE WHEN b.grup = 1 AND b.bakiye >= @esik THEN b.bakiye ELSE 0 END)   AS gi_alacak,
               SUM(CASE WHEN b.grup = 1 AND b.bakiye >= @esik THEN 1 ELSE 0 END)          AS gi_borclu,
               SUM(CASE WHEN b.grup = 1 AND b.bakiye <= -@esik THEN -b.bakiye ELSE 0 END) AS gi_borc,
               SUM(CASE WHEN b.grup = 1 AND b.bakiye <= -@esik THEN 1 ELSE 0 END)         AS gi_alacakli,
               SUM(CASE WHEN b.ortak = 0 THEN b.irs_satis ELSE 0 END) AS irs_satis,
               SUM(CASE WHEN b.ortak = 0 THEN b.irs_iade ELSE 0 END)  AS irs_iade,
               SUM(CASE WHEN b.ortak = 0 AND (b.irs_satis <> 0 OR b.irs_iade <> 0) THEN 1 ELSE 0 END) AS irs_cari
        FROM #patron_cari b
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod;

        SELECT TOP (@n) b.kod, c.cari_unvan1 AS unvan, b.bakiye
        FROM #patron_cari b JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        WHERE b.bakiye >= @esik AND b.grup = 0 AND b.ortak = 0
        ORDER BY b.bakiye DESC;

        SELECT TOP (@n) b.kod, c.cari_unvan1 AS unvan, -b.bakiye AS bakiye
        FROM #patron_cari b JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        WHERE b.bakiye <= -@esik AND b.grup = 0 AND b.ortak = 0
        ORDER BY b.bakiye ASC;

        SELECT b.kod, c.cari_unvan1 AS unvan, b.bakiye
        FROM #patron_cari b JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        WHERE b.grup = 1;

        SELECT b.kod, c.cari_unvan1 AS unvan, b.bakiye
        FROM #patron_cari b JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        WHERE b.ortak = 1 AND ABS(b.bakiye) >= @esik;

        -- Dövizli cariler (13.10.2026, SMİR/Kaan): carinin KENDİ döviz cinsindeki bakiyesi = ±cha_meblag toplamı,
        -- yalnız carinin döviz cinsindeki hareketlerden. ⚠ cha_meblag zaten o dövizdedir (28.10.2026 düzeltmesi): ilk
        -- sürüm bunu cha_d_kur'a BÖLÜYORDU (ÖRNEK KİŞİ 140.000 EUR yerine ~2.700 yazıyordu). Üç SMİR firmasında
        -- dövizli her cari için bu toplam Mikro özetinin Orj bakiyesiyle (cho_Orj_Borc − cho_Orj_Alacak) BİREBİR tuttu ve
        -- carinin döviz cinsinden başka cinste hareketi yok. TL bakiyesi (#patron_cari) panelin toplamıyla AYNI sayı
        -- (cha_meblag × cha_d_kur): bu liste toplamlara dokunmaz, yalnız onların kendi dövizini ve TL'si ~0 kalan
        -- (kur farkı) carileri gösterir. Şirketler arası ve ortak cariler toplamlardaki kapsamla aynı biçimde DIŞARIDA.
        -- ⚠⚠ TOPLAMIN İÇİNDE DIŞ REFERANS YOK (13.10.2026, 1.2.7 SMİR'de Cari ucunu 500'e düşürdü): ilk sürümde carinin döviz
        --   cinsi toplamın İÇİNDE dış sorgudan geliyordu ve SQL Server 8124 verdi (toplamın içinde dış referans + başka kolon).
        --   Çözüm: carinin döviz cinsi ara sorgunun JOIN'inde, toplam yalnız hareket kolonlarında.
        --   Birim testleri SQL'i ÇALIŞTIRMAZ: bu sorgu her değişiklikte canlı DB'de (scripts q.ps1) koşulmalı.
        SELECT b.kod, c.cari_unvan1 AS unvan, CAST(c.cari_doviz_cinsi AS int) AS doviz_cinsi,
               b.bakiye AS tl_bakiye, x.doviz AS doviz_bakiye
        FROM #patron_cari b
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = b.kod
        JOIN (
            SELECT h.cha_kod AS kod,
                   SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag ELSE -h.cha_meblag END) AS doviz
            FROM dbo.CARI_HESAP_HAREKETLERI h
            JOIN dbo.CARI_HESAPLAR k ON k.cari_kod = h.cha_kod AND k.cari_doviz_cinsi <> 0 AND h.cha_d_cins = k.cari_doviz_cinsi
            WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0
            GROUP BY h.cha_kod) x ON x.kod = c.cari_kod
        WHERE c.cari_doviz_cinsi <> 0 AND b.ortak = 0 AND b.grup = 0 AND ABS(ISNULL(x.doviz, 0)) >= @dovizEsik;

        DROP TABLE #patron_cari;".Replace("{BEKLEYEN}", CariRaporRepository.BekleyenCteler);

    internal static readonly string TicariHareketlerSql = @"
        SET NOCOUNT ON;

        SELECT SUM(x.tutar) AS devir
        FROM (
            SELECT CASE WHEN @dovizli = 1
                        THEN ISNULL(o.cho_Orj_Borc, 0) - ISNULL(o.cho_Orj_Alacak, 0)
                        ELSE ISNULL(o.cho_Ana_Borc, 0) - ISNULL(o.cho_Ana_Alacak, 0) END AS tutar
            FROM dbo.CARI_HESAP_HAREKETLERI_OZET o
            WHERE o.cho_Cinsi = @cins AND o.cho_CariKodu = @kod
              AND (o.cho_MaliYil * 100 + o.cho_Donem) < @baslangicAy
              AND (o.cho_MaliYil * 100 + o.cho_Donem) <= @buAy AND ({GO})
            UNION ALL
            SELECT CASE WHEN h.cha_tip = 0 THEN mt.tutar ELSE -mt.tutar END
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MA}
            WHERE h.cha_cari_cins = @cins AND h.cha_kod = @kod
              AND h.cha_tarihi >= @ayBasi AND h.cha_tarihi < @baslangic AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GA})
            UNION ALL
            SELECT CASE WHEN h.cha_tip = 1 THEN mt.tutar ELSE -mt.tutar END
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MK}
            WHERE h.cha_kasa_hizmet = @cins AND h.cha_kasa_hizkod = @kod
              AND h.cha_tarihi >= @ayBasi AND h.cha_tarihi < @baslangic AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GK})
        ) x;

        SELECT TOP (@sinir)
               x.tarih, x.evrak_tip, x.iade, x.cinsi, x.seri, x.sira, x.satir_no, x.belge_no, x.aciklama,
               x.karsi_cins, x.karsi_kod,
               COALESCE(c.cari_unvan1, b.ban_ismi, k.kas_isim, m.his_isim, s.krsoz_aciklama, f.fkk_isim) AS karsi_ad,
               x.tutar, x.merkez_kod, som.som_isim AS merkez_ad
        FROM (
            SELECT h.cha_tarihi AS tarih, h.cha_evrak_tip AS evrak_tip, CAST(h.cha_normal_Iade AS int) AS iade,
                   h.cha_cinsi AS cinsi, h.cha_evrakno_seri AS seri, h.cha_evrakno_sira AS sira,
                   h.cha_satir_no AS satir_no, h.cha_belge_no AS belge_no, h.cha_aciklama AS aciklama,
                   h.cha_kasa_hizmet AS karsi_cins, h.cha_kasa_hizkod AS karsi_kod,
                   CASE WHEN h.cha_tip = 0 THEN mt.tutar ELSE -mt.tutar END AS tutar,
                   h.cha_srmrkkodu AS merkez_kod
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MA}
            WHERE h.cha_cari_cins = @cins AND h.cha_kod = @kod
              AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GA})
            UNION ALL
            SELECT h.cha_tarihi, h.cha_evrak_tip, CAST(h.cha_normal_Iade AS int), h.cha_cinsi,
                   h.cha_evrakno_seri, h.cha_evrakno_sira, h.cha_satir_no, h.cha_belge_no, h.cha_aciklama,
                   h.cha_cari_cins, h.cha_kod,
                   CASE WHEN h.cha_tip = 1 THEN mt.tutar ELSE -mt.tutar END,
                   h.cha_srmrkkodu
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MK}
            WHERE h.cha_kasa_hizmet = @cins AND h.cha_kasa_hizkod = @kod
              AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GK})
        ) x
        LEFT JOIN dbo.CARI_HESAPLAR c                ON x.karsi_cins = 0  AND c.cari_kod   = x.karsi_kod
        LEFT JOIN dbo.BANKALAR b                     ON x.karsi_cins = 2  AND b.ban_kod    = x.karsi_kod
        LEFT JOIN dbo.KASALAR k                      ON x.karsi_cins = 4  AND k.kas_kod    = x.karsi_kod
        LEFT JOIN dbo.MASRAF_HESAPLARI m             ON x.karsi_cins = 5  AND m.his_kod    = x.karsi_kod
        LEFT JOIN dbo.KREDI_SOZLESMESI_TANIMLARI s   ON x.karsi_cins = 11 AND s.krsoz_kodu = x.karsi_kod
        LEFT JOIN dbo.FIRMA_KREDI_KARTI_TANIMLARI f  ON x.karsi_cins = 13 AND f.fkk_kod    = x.karsi_kod
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som     ON som.som_kod = x.merkez_kod AND som.som_iptal = 0
        ORDER BY x.tarih, x.evrak_tip, x.seri, x.sira, x.satir_no;".Replace("{MA}", PatronMikroTutari.Uygula(false)).Replace("{MK}", PatronMikroTutari.Uygula(true));

    internal static readonly string TicariHareketToplamSql = @"
        SET NOCOUNT ON;

        SELECT SUM(y.tutar) AS toplam,
               SUM(CASE WHEN y.tutar > 0 THEN y.tutar ELSE 0 END) AS borc,
               SUM(CASE WHEN y.tutar < 0 THEN -y.tutar ELSE 0 END) AS alacak
        FROM (
            SELECT CASE WHEN h.cha_tip = 0 THEN mt.tutar ELSE -mt.tutar END AS tutar
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MA}
            WHERE h.cha_cari_cins = @cins AND h.cha_kod = @kod
              AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GA})
            UNION ALL
            SELECT CASE WHEN h.cha_tip = 1 THEN mt.tutar ELSE -mt.tutar END
            FROM dbo.CARI_HESAP_HAREKETLERI h
            {MK}
            WHERE h.cha_kasa_hizmet = @cins AND h.cha_kasa_hizkod = @kod
              AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi AND h.cha_tarihi < @yarin
              AND h.cha_iptal = 0 AND ({GK})
        ) y;".Replace("{MA}", PatronMikroTutari.Uygula(false)).Replace("{MK}", PatronMikroTutari.Uygula(true));

    /// <summary>
    /// Returns null when the rate query yields no row. Otherwise it returns USD and EUR rates, and
    /// adds GBP rates only if GbpKolonlariVarMiAsync reports those columns and GbpKuruSql returns a
    /// row. In every other case the GBP fields keep the values the constructor gives them.
    /// </summary>
    internal static async Task<PatronDovizKuru?> DovizKuruOkuAsync(SqlConnection conn, CancellationToken ct = default)
    {
        // Declared outside the using block so the first row's values outlive the first reader.
        PatronDovizKuru kur;
        // Both statements on this connection run one after another. The first reader is disposed
        // before the second command starts, because a SqlConnection without MARS allows only one
        // open reader at a time.
        await using (var cmd = new SqlCommand(DovizKuruSql, conn) { CommandTimeout = 30 })
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // No rate row at all means there is no result, and the GBP step is skipped.
            if (!await r.ReadAsync(ct)) return null;
            // Only the first row is read. A NULL tarih becomes DateTime.MinValue, while each
            // missing rate stays null.
            kur = new PatronDovizKuru(r.GetDateTimeOrNull("tarih") ?? DateTime.MinValue, r.GetDecimalOrNull("usd_dalreza"), r.GetDecimalOrNull("usd_satis"), r.GetDecimalOrNull("eur_dalreza"), r.GetDecimalOrNull("eur_satis"));
        }

        // When the schema check says the GBP columns are absent, the USD/EUR result is returned as
        // is and GbpKuruSql is never run.
        if (!await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct)) return kur;
        // Runs with the same 30-second timeout as the first rate query.
        await using var gcmd = new SqlCommand(GbpKuruSql, conn) { CommandTimeout = 30 };
        // This reader is opened only after the first one is closed, which the using block above
        // guarantees.
        await using var gr = await gcmd.ExecuteReaderAsync(ct);
        // An empty GBP result is not a failure, so the USD/EUR rates are still returned.
        if (!await gr.ReadAsync(ct)) return kur;
        // The with expression builds a new record that keeps the USD/EUR fields and the date, and
        // sets only the two GBP fields. Each GBP value stays null when its column is NULL.
        return kur with { GbpDalreza = gr.GetDecimalOrNull("gbp_dalreza"), GbpSatis = gr.GetDecimalOrNull("gbp_satis") };
    }
}
