/*
 * Holds the SQL text for the cari group charts and the settings used by the query code in the
 * other part. Each chart template is a batch of two statements, and each statement repeats the
 * gkur CTE because a CTE lasts for one statement only. For each cari code and currency 1 or 2,
 * gkur sums cha_meblag, adding cha_tip 0 and subtracting other types, then picks one of four rate
 * parameters by currency and sign. Amounts use gk.k when it is above zero and cha_d_kur otherwise;
 * rows the LEFT JOIN leaves unmatched fall back to cha_d_kur too.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Patron uygulaması grafik uçlarının veri erişimi. Sorgu metinleri bu dosyada (string sabit),
/// sorguları yürüten taraf PatronGrafikRepository.DagilimRaporu.cs'de.
/// </summary>
public partial class PatronGrafikRepository : IPatronGrafikRepository
{
    /// <summary>
    /// Each query method gets an open connection from this factory and disposes it with await using
    /// when it returns, so no connection is kept between calls. Every command built on such a
    /// connection also gets AgirOkumaSaniye, 60 seconds, as its timeout.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;

    /// <summary>Grafik sorgularında komut zaman aşımı (saniye).</summary>
    private const int AgirOkumaSaniye = 60;

    /// <summary>Kapsamdaki en çok grup/önek ve cari kodu sayısı.</summary>
    public const int AzamiGrup = 20;
    public const int AzamiCari = 50;

    /// <summary>Hizmet masraf sınıfları (HIZMET_MASRAF_SINIFLARI).</summary>
    internal const string MasrafSinifSql = @"
        SET NOCOUNT ON;
        SELECT * FROM dbo.HIZMET_MASRAF_SINIFLARI;";

    /// <summary>İptal edilmemiş cari grupları (CARI_HESAP_GRUPLARI).</summary>
    internal const string CariGruplariSql = @"
        SET NOCOUNT ON;
        SELECT g.crg_kod AS kod, g.crg_isim AS ad FROM dbo.CARI_HESAP_GRUPLARI g WHERE g.crg_iptal = 0;";

    /// <summary>Güncel kur CTE'si: cari × döviz cinsi (1, 2) grubunda döviz bakiyesi hesaplanır;
    /// cins 2 için @eurVar/@eurBorc, diğerinde @usdVar/@usdBorc, bakiye ≥ 0 ise "Var", değilse "Borc" kuru.</summary>
    internal const string CariKurCtesi = @"
        WITH gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) AND ({KAPSAM}) {KODLAR}
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )";

    /// <summary>TL çarpanı: güncel kur varsa o, yoksa hareketin kendi kuru (cha_d_kur).</summary>
    internal const string TlCarpani = "(CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)";

    /// <summary>Devir (başlangıç öncesi borç − alacak) + güncel kurlu cari sayısı, ardından
    /// dönem içi ay kırılımı (borç/alacak).</summary>
    internal const string CariGrupAylariSablonu = @"
        SET NOCOUNT ON;

        WITH gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) AND ({KAPSAM}) {KODLAR}
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )
        SELECT SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE -h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) END) AS devir,
               (SELECT COUNT(DISTINCT kod) FROM gkur WHERE k > 0) AS guncel_kurlu
        FROM dbo.CARI_HESAP_HAREKETLERI h
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
        LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
        WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND ({KAPSAM}) {KODLAR}
          AND h.cha_tarihi < @baslangic;

        WITH gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) AND ({KAPSAM}) {KODLAR}
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )
        SELECT YEAR(h.cha_tarihi) AS yil, MONTH(h.cha_tarihi) AS ay,
               SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END) AS borc,
               SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END) AS alacak
        FROM dbo.CARI_HESAP_HAREKETLERI h
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
        LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
        WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND ({KAPSAM}) {KODLAR}
          AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi
        GROUP BY YEAR(h.cha_tarihi), MONTH(h.cha_tarihi);";

    /// <summary>Dönemdeki en yeni @sinir hareket (TL tutarıyla), ardından dönem borç/alacak
    /// toplamı, hareket adedi ve güncel kurlu cari sayısı.</summary>
    internal const string CariGrupHareketleriSablonu = @"
        SET NOCOUNT ON;

        WITH gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) AND ({KAPSAM}) {KODLAR}
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )
        SELECT TOP (@sinir)
               h.cha_kod AS cari_kod, c.cari_unvan1 AS unvan, h.cha_tarihi AS tarih,
               h.cha_evrak_tip AS evrak_tip, h.cha_normal_Iade AS iade,
               h.cha_evrakno_seri AS seri, h.cha_evrakno_sira AS sira, h.cha_belge_no AS belge_no,
               h.cha_aciklama AS aciklama, h.cha_tip AS tip, h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) AS meblag
        FROM dbo.CARI_HESAP_HAREKETLERI h
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
        LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
        WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND ({KAPSAM}) {KODLAR}
          AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi
        ORDER BY h.cha_tarihi DESC, h.cha_evrakno_sira DESC;

        WITH gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) AND ({KAPSAM}) {KODLAR}
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )
        SELECT SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END) AS borc,
               SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END) AS alacak,
               COUNT(*) AS adet,
               (SELECT COUNT(DISTINCT kod) FROM gkur WHERE k > 0) AS guncel_kurlu
        FROM dbo.CARI_HESAP_HAREKETLERI h
        JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
        LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
        WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND ({KAPSAM}) {KODLAR}
          AND h.cha_tarihi >= @baslangic AND h.cha_tarihi < @bitisSonrasi;";

    /// <summary>
    /// Takes the connection factory from the caller. No query runs and no connection opens until a
    /// method is called.
    /// </summary>
    public PatronGrafikRepository(SqlConnectionFactory connectionFactory)
    {
        // A null factory is stored as it is and fails only when a method tries to open a
        // connection.
        _connectionFactory = connectionFactory;
    }
}
