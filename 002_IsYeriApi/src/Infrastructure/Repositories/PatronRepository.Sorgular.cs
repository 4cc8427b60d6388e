using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// <see cref="PatronRepository"/> partial'ı: bağlantı fabrikası ve okuma metotlarının sorgu metinleri.
/// Her sorgu, okuyan metodun beklediği sonuç kümelerini aynı sırada ve aynı kolon adlarıyla döndürür.
/// </summary>
public partial class PatronRepository : IPatronRepository
{
    private readonly SqlConnectionFactory ebd;

    /// <summary>Çok sonuç kümeli, toplamalı okumaların komut zaman aşımı (saniye).</summary>
    private const int AgirOkumaSaniye = 60;

    /// <summary>
    /// Muhasebe paneli: hesap bakiyeleri (bugüne kadar), hesap adları, akış penceresinin aylık
    /// borç/alacağı (açılış ve kapanış fişleri hariç) ve defterin son fiş tarihi. {F} ve {H} panel
    /// süzgeçleridir.
    /// </summary>
    internal const string HesapPaneliSql = @"
        SET NOCOUNT ON;

        SELECT f.fis_hesap_kod AS kod, SUM(f.fis_meblag0) AS bakiye, MAX(f.fis_tarih) AS son_tarih
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_tarih < @yarin AND ({F})
        GROUP BY f.fis_hesap_kod;

        SELECT h.muh_hesap_kod AS kod, h.muh_hesap_isim1 AS ad
        FROM dbo.MUHASEBE_HESAP_PLANI h
        WHERE ({H});

        SELECT YEAR(f.fis_tarih) AS yil, MONTH(f.fis_tarih) AS ay,
               SUM(CASE WHEN f.fis_meblag0 > 0 THEN f.fis_meblag0 ELSE 0 END)  AS borc,
               SUM(CASE WHEN f.fis_meblag0 < 0 THEN -f.fis_meblag0 ELSE 0 END) AS alacak
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_tur NOT IN (3, 4)
          AND f.fis_tarih >= @akisBaslangic AND f.fis_tarih < @yarin AND ({F})
        GROUP BY YEAR(f.fis_tarih), MONTH(f.fis_tarih);

        SELECT MAX(f.fis_tarih) AS son
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_tarih < @yarin;";

    /// <summary>Muavin: dönem öncesi devir, dönem satırları (fiş sırasıyla, @sinir kadar) ve hesap adı.</summary>
    internal const string HesapHareketleriSql = @"
        SET NOCOUNT ON;

        SELECT SUM(f.fis_meblag0) AS devir
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_hesap_kod = @hesap AND f.fis_tarih < @baslangic;

        SELECT TOP (@sinir) f.fis_tarih, f.fis_yevmiye_no, f.fis_tur, f.fis_aciklama1, f.fis_tic_belgeno, f.fis_meblag0
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_hesap_kod = @hesap
          AND f.fis_tarih >= @baslangic AND f.fis_tarih < @bitisSonrasi
        ORDER BY f.fis_tarih, f.fis_yevmiye_no, f.fis_sira_no, f.fis_satir_no;

        SELECT h.muh_hesap_isim1 AS ad
        FROM dbo.MUHASEBE_HESAP_PLANI h
        WHERE h.muh_hesap_kod = @hesap;";

    /// <summary>
    /// Kalanı olan çek/senetler. Vadesi geçmiş ciro edilmiş müşteri evrakı ve ödemede kapanmış
    /// firma evrakı hesaba girmediği için baştan okunmaz; gerisini PatronCekSenetHesabi sınıflar.
    /// </summary>
    internal const string CekSenetSql = @"
        SET NOCOUNT ON;

        SELECT sck.sck_tip, sck.sck_sonpoz, sck.sck_tutar, ISNULL(sck.sck_odenen, 0) AS sck_odenen, sck.sck_vade,
               sck.sck_no, sck.sck_borclu,
               sck.sck_sahip_cari_cins, sck.sck_sahip_cari_kodu,
               COALESCE(sc.cari_unvan1, sb.ban_ismi, sk.kas_isim) AS sahip_ad,
               sck.sck_nerede_cari_cins, sck.sck_nerede_cari_kodu,
               COALESCE(nc.cari_unvan1, nb.ban_ismi, nk.kas_isim) AS nerede_ad,
               CAST(sck.sck_Guid AS nvarchar(50)) AS sck_Guid,
               sck.sck_srmmrk AS merkez_kod, som.som_isim AS merkez_ad
        FROM dbo.ODEME_EMIRLERI sck
        LEFT JOIN dbo.CARI_HESAPLAR sc ON sck.sck_sahip_cari_cins = 0 AND sc.cari_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.BANKALAR sb      ON sck.sck_sahip_cari_cins = 2 AND sb.ban_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.KASALAR sk       ON sck.sck_sahip_cari_cins = 4 AND sk.kas_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.CARI_HESAPLAR nc ON sck.sck_nerede_cari_cins = 0 AND nc.cari_kod = sck.sck_nerede_cari_kodu
        LEFT JOIN dbo.BANKALAR nb      ON sck.sck_nerede_cari_cins = 2 AND nb.ban_kod = sck.sck_nerede_cari_kodu
        LEFT JOIN dbo.KASALAR nk       ON sck.sck_nerede_cari_cins = 4 AND nk.kas_kod = sck.sck_nerede_cari_kodu
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = sck.sck_srmmrk AND som.som_iptal = 0
        WHERE sck.sck_iptal = 0
          AND sck.sck_tip IN (0, 1, 2, 3)
          AND sck.sck_tutar - ISNULL(sck.sck_odenen, 0) > 0
          AND NOT (sck.sck_tip IN (0, 1) AND sck.sck_sonpoz = 1 AND sck.sck_vade < @bugun)
          AND NOT (sck.sck_tip IN (2, 3) AND sck.sck_sonpoz IN (4, 10));";

    /// <summary>
    /// Kredi sözleşmeleri (kalan, bu aya kadarki özet bakiyeden: TL sözleşmede ana, dövizlide orijinal
    /// döviz) ve taksit planları (ödenen, sözleşmenin dövizinde).
    /// </summary>
    internal const string KrediSql = @"
        SET NOCOUNT ON;

        SELECT s.krsoz_kodu, s.krsoz_aciklama, s.krsoz_sozbankakodu, b.ban_ismi AS banka_ad,
               s.krsoz_tipi, s.krsoz_taksittipi, s.krsoz_taksitaraligi, s.krsoz_taksitsayisi,
               s.krsoz_kullanimtarihi, s.krsoz_kreditutari,
               ISNULL(CASE WHEN ISNULL(s.krsoz_dovizcinsi, 0) = 0 THEN oz.ana ELSE oz.orj END, 0) AS kalan,
               CAST(s.krsoz_dovizcinsi AS int) AS krsoz_dovizcinsi, s.krsoz_faizorani, s.krsoz_kapanistarihi
        FROM dbo.KREDI_SOZLESMESI_TANIMLARI s
        LEFT JOIN dbo.BANKALAR b ON b.ban_kod = s.krsoz_sozbankakodu
        OUTER APPLY (SELECT SUM(ISNULL(o.cho_Ana_Alacak, 0) - ISNULL(o.cho_Ana_Borc, 0)) AS ana,
                            SUM(ISNULL(o.cho_Orj_Alacak, 0) - ISNULL(o.cho_Orj_Borc, 0)) AS orj
                     FROM dbo.CARI_HESAP_HAREKETLERI_OZET o
                     WHERE o.cho_Cinsi = 11 AND o.cho_CariKodu = s.krsoz_kodu
                       AND (o.cho_MaliYil * 100 + o.cho_Donem) <= @buAy) oz
        WHERE s.krsoz_iptal = 0;

        SELECT t.krsoztaksit_sozkodu, t.krsoztaksit_taksitno, t.krsoztaksit_vade, t.krsoztaksit_taksit,
               t.krsoztaksit_anapara,
               ISNULL(CASE WHEN ISNULL(s.krsoz_dovizcinsi, 0) = 0 THEN t.krsoztaksit_odenen_ana
                           ELSE t.krsoztaksit_odenen_orj END, 0) AS odenen,
               t.krsoztaksit_faiz, t.krsoztaksit_bsmv, t.krsoztaksit_kkdf, t.krsoztaksit_kalananapara,
               t.krsoztaksit_odemeevrakseri, t.krsoztaksit_odemeevraksira
        FROM dbo.KREDI_SOZLESMESI_TAKSIT_TANIMLARI t
        JOIN dbo.KREDI_SOZLESMESI_TANIMLARI s ON s.krsoz_kodu = t.krsoztaksit_sozkodu AND s.krsoz_iptal = 0
        WHERE t.krsoztaksit_iptal = 0
        ORDER BY t.krsoztaksit_sozkodu, t.krsoztaksit_taksitno;";

    /// <summary>Firma kredi kartlarının bu aya kadarki borcu (alacak − borç) ve hesap kesim günü.</summary>
    internal const string KrediKartiBorcSql = @"
        SET NOCOUNT ON;

        SELECT k.fkk_kod AS kod, k.fkk_isim AS ad,
               ISNULL(SUM(ISNULL(o.cho_Ana_Alacak, 0) - ISNULL(o.cho_Ana_Borc, 0)), 0) AS borc,
               MAX(k.fkk_hesap_kesim_gunu) AS kesim_gunu
        FROM dbo.FIRMA_KREDI_KARTI_TANIMLARI k
        LEFT JOIN dbo.CARI_HESAP_HAREKETLERI_OZET o
               ON o.cho_Cinsi = 13 AND o.cho_CariKodu = k.fkk_kod
              AND (o.cho_MaliYil * 100 + o.cho_Donem) <= @buAy
        WHERE k.fkk_iptal = 0
        GROUP BY k.fkk_kod, k.fkk_isim;";

    /// <summary>En güncel TCMB kaydının USD ve EUR alış (dalreza) ve satış kurları.</summary>
    internal const string DovizKuruSql = @"
        SELECT TOP 1 tarih, usd_dalreza, usd_satis, eur_dalreza, eur_satis
        FROM dbo.TCMB_DOVIZ_KURU
        ORDER BY tarih DESC;";

    /// <summary>GBP kolonları olan tabloda GBP'si dolu en güncel kayıt.</summary>
    internal const string GbpKuruSql = @"
        SELECT TOP 1 gbp_dalreza, gbp_satis
        FROM dbo.TCMB_DOVIZ_KURU
        WHERE gbp_satis IS NOT NULL
        ORDER BY tarih DESC;";

    /// <summary>
    /// Veri durumu: son 12 ayın cari hareket sayıları (proje, sorumluluk merkezi, döviz dolulukları),
    /// ardından muhasebe ve tanım sayıları.
    /// </summary>
    internal const string VeriSayimlariSql = @"
        SET NOCOUNT ON;

        SELECT COUNT(*) AS hareket,
               SUM(CASE WHEN ISNULL(h.cha_projekodu, N'') <> N'' THEN 1 ELSE 0 END) AS proje,
               SUM(CASE WHEN ISNULL(h.cha_srmrkkodu, N'') <> N'' THEN 1 ELSE 0 END) AS srm,
               SUM(CASE WHEN ISNULL(h.cha_d_cins, 0) <> 0 THEN 1 ELSE 0 END)         AS doviz
        FROM dbo.CARI_HESAP_HAREKETLERI h
        WHERE h.cha_iptal = 0 AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @yarin;

        SELECT (SELECT MAX(f.fis_tarih) FROM dbo.MUHASEBE_FISLERI f
                WHERE f.fis_iptal = 0 AND f.fis_tarih < @yarin)                              AS muhasebe_son,
               (SELECT COUNT(*) FROM dbo.MUHASEBE_FISLERI f
                WHERE f.fis_iptal = 0 AND f.fis_tarih >= @baslangic AND f.fis_tarih < @yarin) AS muhasebe_satir,
               (SELECT COUNT(*) FROM dbo.KREDI_SOZLESMESI_TANIMLARI s WHERE s.krsoz_iptal = 0)          AS kredi_sozlesmesi,
               (SELECT COUNT(*) FROM dbo.KREDI_SOZLESMESI_TAKSIT_TANIMLARI t WHERE t.krsoztaksit_iptal = 0) AS kredi_taksit,
               (SELECT COUNT(*) FROM dbo.FIRMA_KREDI_KARTI_TANIMLARI k WHERE k.fkk_iptal = 0)           AS firma_karti,
               (SELECT COUNT(*) FROM dbo.ODEME_EMIRLERI sck
                WHERE sck.sck_iptal = 0 AND sck.sck_tutar - ISNULL(sck.sck_odenen, 0) > 0
                  AND ((sck.sck_tip IN (0, 1) AND sck.sck_sonpoz IN (0, 2, 3, 9))
                    OR (sck.sck_tip IN (2, 3) AND sck.sck_sonpoz NOT IN (4, 10))))              AS acik_cek_senet,
               (SELECT COUNT(*) FROM dbo.MASRAF_HESAPLARI m WHERE m.his_iptal = 0)               AS masraf,
               (SELECT COUNT(*) FROM dbo.MASRAF_HESAPLARI m
                WHERE m.his_iptal = 0 AND ISNULL(m.his_grupkod, N'') <> N'')                    AS masraf_grup,
               (SELECT COUNT(*) FROM dbo.PROJELER p WHERE p.pro_iptal = 0)                       AS proje_tanimi;";

    /// <summary>
    /// Nakit akışına katılmayan kasalar. İşaret kolonu kurulumda eklenir; eklenmemişse sorgu 207
    /// verir ve liste boş kalır.
    /// </summary>
    internal const string KasaNakitAkisDisiSql = @"
        SELECT k.kas_kod AS kod
        FROM dbo.KASALAR k
        WHERE k.kas_nakit_akis_disi = 1;";

    /// <summary>
    /// Ticari kaynak: kasa (4), banka (2), kredi sözleşmesi (11), firma kredi kartı (13) ve {CK}
    /// öneklerindeki kredi carileri (0) kartları son hareket tarihleriyle; ardından aynı kartların
    /// bu aya kadarki aylık özet toplamları ({CO}).
    /// </summary>
    internal const string TicariHamSql = @"
        SET NOCOUNT ON;

        ;WITH kart AS (
            SELECT 4 AS cins, k.kas_kod AS kod, k.kas_isim AS ad, CAST(k.kas_tip AS int) AS tip,
                   k.kas_muh_kod AS muh_kod, CAST(k.kas_iptal AS int) AS iptal, CAST(k.kas_doviz_cinsi AS int) AS doviz
            FROM dbo.KASALAR k
            UNION ALL
            SELECT 2, b.ban_kod, b.ban_ismi, 0, b.ban_muh_kod, CAST(b.ban_iptal AS int), CAST(b.ban_doviz_cinsi AS int)
            FROM dbo.BANKALAR b
            UNION ALL
            SELECT 11, s.krsoz_kodu, s.krsoz_aciklama, CAST(s.krsoz_tipi AS int), CAST(NULL AS nvarchar(40)),
                   CAST(s.krsoz_iptal AS int), CAST(s.krsoz_dovizcinsi AS int)
            FROM dbo.KREDI_SOZLESMESI_TANIMLARI s
            UNION ALL
            SELECT 13, f.fkk_kod, f.fkk_isim, 0, CAST(NULL AS nvarchar(40)), CAST(f.fkk_iptal AS int), CAST(NULL AS int)
            FROM dbo.FIRMA_KREDI_KARTI_TANIMLARI f
            UNION ALL
            SELECT 0, c.cari_kod, c.cari_unvan1, 0, c.cari_muh_kod, CAST(c.cari_iptal AS int), CAST(c.cari_doviz_cinsi AS int)
            FROM dbo.CARI_HESAPLAR c
            WHERE ({CK})
        )
        SELECT kart.cins, kart.kod, kart.ad, kart.tip, kart.muh_kod, kart.iptal, kart.doviz,
               (SELECT MAX(x.tarih) FROM (
                    SELECT MAX(h.cha_tarihi) AS tarih FROM dbo.CARI_HESAP_HAREKETLERI h
                    WHERE h.cha_iptal = 0 AND h.cha_cari_cins = kart.cins AND h.cha_kod = kart.kod AND h.cha_tarihi < @yarin
                    UNION ALL
                    SELECT MAX(h.cha_tarihi) FROM dbo.CARI_HESAP_HAREKETLERI h
                    WHERE h.cha_iptal = 0 AND h.cha_kasa_hizmet = kart.cins AND h.cha_kasa_hizkod = kart.kod AND h.cha_tarihi < @yarin
                ) x) AS son_tarih
        FROM kart;

        SELECT o.cho_Cinsi AS cins, o.cho_CariKodu AS kod, o.cho_GrupNo AS grup,
               o.cho_MaliYil AS yil, o.cho_Donem AS ay,
               SUM(ISNULL(o.cho_Ana_Borc, 0)) AS ana_borc, SUM(ISNULL(o.cho_Ana_Alacak, 0)) AS ana_alacak,
               SUM(ISNULL(o.cho_Orj_Borc, 0)) AS orj_borc, SUM(ISNULL(o.cho_Orj_Alacak, 0)) AS orj_alacak
        FROM dbo.CARI_HESAP_HAREKETLERI_OZET o
        WHERE (o.cho_MaliYil * 100 + o.cho_Donem) <= @buAy
          AND (o.cho_Cinsi IN (2, 4, 11, 13) OR (o.cho_Cinsi = 0 AND ({CO})))
        GROUP BY o.cho_Cinsi, o.cho_CariKodu, o.cho_GrupNo, o.cho_MaliYil, o.cho_Donem;";

    /// <summary>
    /// Dönemin masraf hareketleri: masraf faturası (cins 8) ve masraf kartına dekont (cins 5,
    /// karşı hizmet 5), kart, grup, proje ve sorumluluk merkezi adlarıyla.
    /// </summary>
    internal const string MasrafSql = @"
        SET NOCOUNT ON;

        SELECT cha.cha_kasa_hizkod AS kod, his.his_isim AS ad,
               his.his_grupkod AS grup_kod, grp.hmgrp_ismi AS grup_ad,
               his.his_sinifkod AS sinif_kod, his.his_tipkod AS tip_kod,
               cha.cha_projekodu AS proje_kod, pro.pro_adi AS proje_ad,
               cha.cha_srmrkkodu AS sorumluluk_kod, som.som_isim AS sorumluluk_ad,
               cha.cha_tip AS tip, cha.cha_meblag * cha.cha_d_kur AS meblag, cha.cha_tarihi AS tarih,
               his.his_muh_kod AS muh_kod,
               cha.cha_evrak_tip AS evrak_tip, CAST(cha.cha_normal_Iade AS int) AS iade,
               (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, 0) + ISNULL(cha.cha_tevkifat_toplam, 0)) * cha.cha_d_kur AS kdv_haric,
               cha.cha_cari_cins AS cari_cins, cha.cha_kod AS cari_kod,
               cha.cha_aciklama AS aciklama, cha.cha_belge_no AS belge_no,
               cha.cha_evrakno_seri AS evrak_seri, cha.cha_evrakno_sira AS evrak_sira,
               cha.cha_miktari AS miktar, his.his_birim_ad AS birim
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        LEFT JOIN dbo.MASRAF_HESAPLARI his       ON his.his_kod = cha.cha_kasa_hizkod
        LEFT JOIN dbo.HIZMET_MASRAF_GRUPLARI grp ON grp.hmgrp_kod = his.his_grupkod
        LEFT JOIN dbo.PROJELER pro               ON pro.pro_kodu = cha.cha_projekodu
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som  ON som.som_kod = cha.cha_srmrkkodu AND som.som_iptal = 0
        WHERE cha.cha_iptal = 0
          AND cha.cha_tarihi >= @baslangic AND cha.cha_tarihi < @bitisSonrasi
          AND (cha.cha_cinsi = 8 OR (cha.cha_cinsi = 5 AND cha.cha_kasa_hizmet = 5));";

    /// <summary>
    /// This is shared as the first result set of ProjeSql and ProjeTicariSql, so its column order
    /// binds both readers. It has no SET NOCOUNT of its own, because it is pasted after the one
    /// each outer query sets. It reads cancelled projects too and returns pro_iptal, so any
    /// filtering happens after reading.
    /// </summary>
    private const string ProjeTanimlariSql = @"
        SELECT p.pro_kodu, p.pro_adi, CAST(p.pro_durumu AS int) AS pro_durumu, CAST(p.pro_iptal AS int) AS pro_iptal,
               p.pro_grupkodu, p.pro_sormerkodu
        FROM dbo.PROJELER p;";

    private const string ProjeCariStokSql = @"
        SELECT h.cha_projekodu AS proje_kod, h.cha_tip AS tip, h.cha_meblag * h.cha_d_kur AS meblag,
               h.cha_tarihi AS tarih, h.cha_kod AS cari_kod
        FROM dbo.CARI_HESAP_HAREKETLERI h
        WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND ISNULL(h.cha_projekodu, N'') <> N''
          AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi;

        SELECT sth.sth_proje_kodu AS proje_kod, sth.sth_tip AS tip,
               (sth.sth_tutar
                 - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                 - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0))
                 * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END) AS tutar,
               sth.sth_tarih AS tarih, CAST(sth.sth_cari_cinsi AS int) AS cari_cins, sth.sth_cari_kodu AS cari_kod
        FROM dbo.STOK_HAREKETLERI sth
        WHERE sth.sth_iptal = 0 AND ISNULL(sth.sth_proje_kodu, N'') <> N''
          AND sth.sth_tarih >= @baslangic AND sth.sth_tarih < @bitisSonrasi;";

    /// <summary>
    /// Muhasebe kaynaklı proje: tanımlar, {ONEK} gelir/gider hesaplarına düşen dönem fiş satırları
    /// (projesizler de; doluluk ölçülür, açılış ve kapanış fişleri hariç), proje kodlu cari ve stok hareketleri.
    /// </summary>
    internal const string ProjeSql = @"
        SET NOCOUNT ON;
        " + ProjeTanimlariSql + @"

        SELECT f.fis_proje_kodu AS proje_kod, f.fis_hesap_kod AS hesap_kod, f.fis_tur,
               f.fis_meblag0 AS meblag, f.fis_tarih AS tarih
        FROM dbo.MUHASEBE_FISLERI f
        WHERE f.fis_iptal = 0 AND f.fis_tur NOT IN (3, 4)
          AND f.fis_tarih >= @baslangic AND f.fis_tarih < @bitisSonrasi
          AND ({ONEK});
        " + ProjeCariStokSql;

    /// <summary>
    /// Ticari kaynaklı proje: tanımlar, dönemin alış (0) ve satış (63) faturaları KDV hariç TL
    /// (projesizler de; doluluk ölçülür), proje kodlu cari ve stok hareketleri.
    /// </summary>
    internal const string ProjeTicariSql = @"
        SET NOCOUNT ON;
        " + ProjeTanimlariSql + @"

        SELECT cha.cha_projekodu AS proje_kod, cha.cha_evrak_tip AS evrak_tip, CAST(cha.cha_normal_Iade AS int) AS iade,
               cha.cha_tip AS tip, cha.cha_cinsi AS cinsi,
               (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, 0) + ISNULL(cha.cha_tevkifat_toplam, 0)) * cha.cha_d_kur AS kdv_haric,
               cha.cha_tarihi AS tarih, cha.cha_cari_cins AS cari_cins, cha.cha_kod AS cari_kod
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        WHERE cha.cha_iptal = 0 AND cha.cha_evrak_tip IN (0, 63)
          AND cha.cha_tarihi >= @baslangic AND cha.cha_tarihi < @bitisSonrasi;
        " + ProjeCariStokSql;
}
