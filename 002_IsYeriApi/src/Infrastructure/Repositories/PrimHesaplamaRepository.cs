/*
 * Computes salesperson commission reports with raw SQL against the stock movement and
 * current-account movement tables. GetOzetAsync runs one combined query that returns, for each
 * salesperson, sales, correction and collection totals split at YeniSistemBaslangic. Olustur turns
 * each row into a summary, and GrubuUygula then rewrites the two shared-group members before the
 * list is sorted by total commission. GetDetayAsync reuses GetOzetAsync for its summary and runs
 * two more queries on one connection for per-item and per-collection-type lines. The SQL text is
 * built once from shared fragments, so the summary and detail queries filter sales the same way.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Prim;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Plasiyer prim raporu: stok hareketleri, düzeltme makbuzları ve tahsilatlar
/// plasiyer bazında özetlenir. Prim kuralları:
///   • Eski sistem (2026-08-01 öncesi): normal satış %1, seramik
///     (STOKLAR.sto_isim'de "SERAMİK" geçenler) %0,5
///   • Yeni sistem (2026-08-01 ve sonrası): ürün %0,5, tahsilat
///     (nakit, çek, senet, kredi kartı, havale) %0,5
///   • Düzeltmeler (İADE / FİYAT FARKI makbuzları) CARI_HESAP_HAREKETLERI'nde
///     (120 + cha_cinsi 6/8) yer alır; kaydın tarihine göre eski ya da yeni
///     sistem matrahından düşülür. Satıcı kodu boşsa cari temsilci kodu kullanılır.
///   • Ortak plasiyer grubunda iki üyenin matrahı birleştirilir ve her üyeye
///     kendi oranı uygulanır.
/// </summary>
public class PrimHesaplamaRepository : IPrimHesaplamaRepository
{
    /// <summary>
    /// Each public call opens its own connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly SqlConnectionFactory _db;

    private static readonly DateTime YeniSistemBaslangic = new(2026, 8, 1);

    // Eski sistem (tarih < YeniSistemBaslangic) oranları
    private const decimal EskiNormalOran = 0.01m;
    /// <summary>
    /// Applies only to old-system items, because new-system items all use YeniUrunOran whether or
    /// not they are ceramic.
    /// </summary>
    private const decimal EskiSeramikOran = 0.005m;
    // Yeni sistem (tarih >= YeniSistemBaslangic) oranları
    private const decimal YeniUrunOran = 0.005m;
    private const decimal YeniTahsilatOran = 0.005m;
    // Ortak plasiyer grubu: iki üyenin matrahı birleştirilir, oranlar
    // üyeye göre belirlenir.
    private const string GrupMurat = "KEMAL ARSLAN";
    /// <summary>
    /// Member codes are matched through EsitPlasiyer, so spaces around the code in the database do
    /// not prevent a match.
    /// </summary>
    private const string GrupTulay = "SEVGİ DEMİR";
    /// <summary>
    /// Written to GrupAdi on the two member summaries only; every other row leaves it unset.
    /// </summary>
    private const string GrupAdi = "Kemal + Sevgi";
    /// <summary>
    /// Each pair of member rates adds up to the single-seller rate: 0.008 + 0.002 equals
    /// EskiNormalOran, and 0.004 + 0.001 equals YeniUrunOran.
    /// </summary>
    private const decimal EskiMuratOran = 0.008m;
    private const decimal EskiTulayOran = 0.002m;
    private const decimal YeniMuratOran = 0.004m;
    private const decimal YeniTulayOran = 0.001m;

    // Satış net ifadesi: tutardan altı iskonto düşülür.
    private const string NetIfade = @"(sth.sth_tutar
            - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0) - ISNULL(sth.sth_iskonto3,0)
            - ISNULL(sth.sth_iskonto4,0) - ISNULL(sth.sth_iskonto5,0) - ISNULL(sth.sth_iskonto6,0))";

    /// <summary>
    /// The Turkish_CI_AI collation makes the name test ignore case and accents. Items with no
    /// STOKLAR row have a null name, so LIKE does not match and the line counts as normal.
    /// </summary>
    private const string SeramikIfade = @"CASE WHEN st.sto_isim COLLATE Turkish_CI_AI LIKE N'%SERAMİK%' THEN 1 ELSE 0 END";
    // Sürüm sınıflandırma: bu satır 2026-08-01 ve sonrası mı (yeni sistem)?
    private const string SatisYeniIfade = @"CASE WHEN sth.sth_tarih >= @yeniBas THEN 1 ELSE 0 END";

    // KDV düşülmüş cari hareket tutarı
    private const string ChaNetIfade = @"(cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, 0))";

    // Düzeltmelerin satıcısı: satıcı kodu boşsa cari temsilci kodu kullanılır.
    private const string DuzeltmePlasiyerIfade = @"ISNULL(NULLIF(LTRIM(RTRIM(cha.cha_satici_kodu)), N''),
                 NULLIF(LTRIM(RTRIM(c.cari_temsilci_kodu)), N''))";

    // İptal ve iade olmayan satış satırları; plasiyer kodu boş satırlar atlanır.
    private const string SatisWhere = @"WHERE sth.sth_iptal = 0
            AND sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4)
            AND ISNULL(sth.sth_normal_iade, 0) = 0
            AND sth.sth_tarih >= @bas AND sth.sth_tarih < @bitExclusive
            AND ISNULL(sth.sth_plasiyer_kodu, '') <> ''
            AND (@plasiyer IS NULL
                 OR sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI = @plasiyer COLLATE Turkish_CI_AI)";

    // 120 = Alıcılar; cha_cinsi 0=Nakit, 1=Çek, 2=Senet, 19=Kredi Kartı; evrak tipi 34 = Havale
    private const string TahsilatWhere = @"WHERE cha.cha_iptal = 0
            AND cha.cha_tip = 1
            AND cha.cha_kod LIKE '120%'
            AND ((cha.cha_evrak_tip = 1 AND cha.cha_cinsi IN (0, 1, 2, 19)) OR cha.cha_evrak_tip = 34)
            AND cha.cha_tarihi >= @bas AND cha.cha_tarihi < @bitExclusive
            AND cha.cha_tarihi >= @yeniBas
            AND ISNULL(cha.cha_satici_kodu, '') <> ''
            AND (@plasiyer IS NULL
                 OR cha.cha_satici_kodu COLLATE Turkish_CI_AI = @plasiyer COLLATE Turkish_CI_AI)";

    // Düzeltmeler (İADE / FİYAT FARKI makbuzları): cha_evrak_tip = 0; tutarlar
    // kaydın tarihine göre eski ve yeni sisteme ayrılır.
    private static readonly string DuzeltmeSql = $@"
        SELECT
            {DuzeltmePlasiyerIfade} COLLATE Turkish_CI_AI AS plasiyer,
            SUM(CASE WHEN cha.cha_cinsi = 6 AND cha.cha_tarihi <  @yeniBas THEN {ChaNetIfade} ELSE 0 END) AS eskiIade,
            SUM(CASE WHEN cha.cha_cinsi = 8 AND cha.cha_tarihi <  @yeniBas THEN {ChaNetIfade} ELSE 0 END) AS eskiFiyatFarki,
            SUM(CASE WHEN cha.cha_cinsi = 6 AND cha.cha_tarihi >= @yeniBas THEN {ChaNetIfade} ELSE 0 END) AS yeniIade,
            SUM(CASE WHEN cha.cha_cinsi = 8 AND cha.cha_tarihi >= @yeniBas THEN {ChaNetIfade} ELSE 0 END) AS yeniFiyatFarki
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = cha.cha_kod
        WHERE cha.cha_iptal = 0
            AND cha.cha_evrak_tip = 0 AND cha.cha_cinsi IN (6, 8)
            AND cha.cha_kod LIKE '120%'
            AND cha.cha_tarihi >= @bas AND cha.cha_tarihi < @bitExclusive
            AND {DuzeltmePlasiyerIfade} IS NOT NULL
            AND (@plasiyer IS NULL
                 OR {DuzeltmePlasiyerIfade} COLLATE Turkish_CI_AI = @plasiyer COLLATE Turkish_CI_AI)
        GROUP BY {DuzeltmePlasiyerIfade} COLLATE Turkish_CI_AI";

    // Tahsilat özeti: yalnız yeni sistem dönemi, satıcı kodu dolu hareketler.
    private static readonly string TahsilatOzetSql = $@"
        SELECT
            cha.cha_satici_kodu COLLATE Turkish_CI_AI AS plasiyer,
            SUM(cha.cha_meblag) AS toplam,
            COUNT(*)            AS adet
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        WHERE cha.cha_iptal = 0
            AND cha.cha_tip = 1
            AND cha.cha_kod LIKE '120%'
            AND ((cha.cha_evrak_tip = 1 AND cha.cha_cinsi IN (0, 1, 2, 19)) OR cha.cha_evrak_tip = 34)
            AND cha.cha_tarihi >= @bas AND cha.cha_tarihi < @bitExclusive
            AND cha.cha_tarihi >= @yeniBas
            AND ISNULL(cha.cha_satici_kodu, '') <> ''
            AND (@plasiyer IS NULL
                 OR cha.cha_satici_kodu COLLATE Turkish_CI_AI = @plasiyer COLLATE Turkish_CI_AI)
        GROUP BY cha.cha_satici_kodu COLLATE Turkish_CI_AI";

    /// <summary>
    /// The satis part groups filtered sales per salesperson into an old total, the ceramic share of
    /// that old total, and a new total; Olustur later subtracts the ceramic share. The plasiyerler
    /// union takes codes only from sales and collections, so a salesperson with corrections but no
    /// sales or collections gets no row. The final WHERE also drops rows whose sales and collection
    /// totals are all zero. Every code is forced into Turkish_CI_AI so that the union and the joins
    /// treat codes that differ only in case or accents as one.
    /// </summary>
    private static readonly string OzetSql = $@"
        WITH satis AS (
            SELECT
                s.plasiyer,
                SUM(CASE WHEN s.yeni = 0 THEN s.net ELSE 0 END)                      AS eskiToplam,
                SUM(CASE WHEN s.yeni = 0 AND s.seramik = 1 THEN s.net ELSE 0 END)    AS eskiSeramik,
                SUM(CASE WHEN s.yeni = 1 THEN s.net ELSE 0 END)                      AS yeniToplam,
                COUNT(*)                                                            AS satir
            FROM (
                SELECT sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI AS plasiyer, {NetIfade} AS net,
                       {SeramikIfade} AS seramik, {SatisYeniIfade} AS yeni
                FROM dbo.STOK_HAREKETLERI sth
                LEFT JOIN dbo.STOKLAR st ON st.sto_kod = sth.sth_stok_kod
                {SatisWhere}
            ) s
            GROUP BY s.plasiyer
        ),
        duzeltme AS ({DuzeltmeSql}),
        tahsilat AS ({TahsilatOzetSql}),
        plasiyerler AS (
            SELECT plasiyer COLLATE Turkish_CI_AI AS plasiyer FROM satis
            UNION
            SELECT plasiyer COLLATE Turkish_CI_AI AS plasiyer FROM tahsilat
        )
        SELECT
            p.plasiyer                          AS plasiyerKodu,
            ISNULL(satis.eskiToplam, 0)         AS eskiSatisToplam,
            ISNULL(satis.eskiSeramik, 0)        AS eskiSeramikMatrah,
            ISNULL(satis.yeniToplam, 0)         AS yeniSatisToplam,
            ISNULL(duzeltme.eskiIade, 0)        AS eskiIade,
            ISNULL(duzeltme.eskiFiyatFarki, 0)  AS eskiFiyatFarki,
            ISNULL(duzeltme.yeniIade, 0)        AS yeniIade,
            ISNULL(duzeltme.yeniFiyatFarki, 0)  AS yeniFiyatFarki,
            ISNULL(tahsilat.toplam, 0)          AS tahsilatToplam,
            ISNULL(tahsilat.adet, 0)            AS tahsilatAdet,
            ISNULL(satis.satir, 0)              AS satirSayisi
        FROM plasiyerler p
        LEFT JOIN satis    ON satis.plasiyer    COLLATE Turkish_CI_AI = p.plasiyer
        LEFT JOIN duzeltme ON duzeltme.plasiyer COLLATE Turkish_CI_AI = p.plasiyer
        LEFT JOIN tahsilat ON tahsilat.plasiyer COLLATE Turkish_CI_AI = p.plasiyer
        WHERE ISNULL(satis.eskiToplam, 0) <> 0
           OR ISNULL(satis.yeniToplam, 0) <> 0
           OR ISNULL(tahsilat.toplam, 0)  <> 0;";

    /// <summary>
    /// Sales are grouped by stock code, ceramic flag and system, so an item sold on both sides of
    /// the cut-off gives two rows. MAX picks one name when grouped rows disagree. Old-system rows
    /// come first, then normal before ceramic, then larger absolute amounts, so negative totals
    /// rank by size.
    /// </summary>
    private static readonly string KalemSql = $@"
        SELECT
            x.stokKodu,
            MAX(x.stokIsim)    AS stokIsim,
            x.seramik,
            x.yeni,
            SUM(x.net)         AS matrah,
            SUM(x.miktar)      AS miktar
        FROM (
            SELECT
                sth.sth_stok_kod                      AS stokKodu,
                ISNULL(st.sto_isim, sth.sth_stok_kod) AS stokIsim,
                {NetIfade}                            AS net,
                ISNULL(sth.sth_miktar, 0)             AS miktar,
                {SeramikIfade}                        AS seramik,
                {SatisYeniIfade}                      AS yeni
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR st ON st.sto_kod = sth.sth_stok_kod
            {SatisWhere}
        ) x
        GROUP BY x.stokKodu, x.seramik, x.yeni
        ORDER BY x.yeni, x.seramik, ABS(SUM(x.net)) DESC;";

    private static readonly string TahsilatKalemSql = $@"
        SELECT
            CASE
                WHEN cha.cha_evrak_tip = 34 THEN N'Havale'
                WHEN cha.cha_cinsi = 0  THEN N'Nakit'
                WHEN cha.cha_cinsi = 19 THEN N'Kredi Kartı'
                WHEN cha.cha_cinsi = 1  THEN N'Çek'
                ELSE N'Senet'
            END                  AS tur,
            COUNT(*)             AS adet,
            SUM(cha.cha_meblag)  AS tutar
        FROM dbo.CARI_HESAP_HAREKETLERI cha
        {TahsilatWhere}
        GROUP BY
            CASE
                WHEN cha.cha_evrak_tip = 34 THEN N'Havale'
                WHEN cha.cha_cinsi = 0  THEN N'Nakit'
                WHEN cha.cha_cinsi = 19 THEN N'Kredi Kartı'
                WHEN cha.cha_cinsi = 1  THEN N'Çek'
                ELSE N'Senet'
            END
        ORDER BY tutar DESC;";

    public PrimHesaplamaRepository(SqlConnectionFactory connectionFactory)
    {
        _db = connectionFactory;
    }

    /// <summary>
    /// Returns one summary per salesperson for the inclusive range from baslangic to bitis. A blank
    /// plasiyer returns all salespeople.
    /// </summary>
    public async Task<IReadOnlyList<PrimPlasiyerOzetDto>> GetOzetAsync(
        DateTime baslangic, DateTime bitis, string? plasiyer, CancellationToken ct)
    {
        await using var conn = await _db.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(OzetSql, conn);
        // Binds the four parameters that OzetSql and its embedded fragments reference.
        EkleTarihPlasiyer(cmd, baslangic, bitis, plasiyer);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        var list = new List<PrimPlasiyerOzetDto>();
        while (await reader.ReadAsync(ct))
        {
            // The arguments follow Olustur's parameter order, which interleaves old and new values
            // differently from the SELECT list, so a new column must be placed by name in both.
            list.Add(Olustur(
                reader["plasiyerKodu"]?.ToString()?.Trim() ?? string.Empty,
                Dec(reader["eskiSatisToplam"]),
                Dec(reader["eskiSeramikMatrah"]),
                Dec(reader["eskiIade"]),
                Dec(reader["eskiFiyatFarki"]),
                Dec(reader["yeniSatisToplam"]),
                Dec(reader["yeniIade"]),
                Dec(reader["yeniFiyatFarki"]),
                Dec(reader["tahsilatToplam"]),
                Convert.ToInt32(reader["tahsilatAdet"]),
                Convert.ToInt32(reader["satirSayisi"])));
        }
        // Runs after every row is built because each member's result needs the other member's
        // amounts. When the query was filtered to one salesperson, only that member's own amounts
        // form the group base.
        GrubuUygula(list);
        // Sorting comes after GrubuUygula so that group members rank by their adjusted ToplamPrim.
        return list.OrderByDescending(p => p.ToplamPrim).ToList();
    }

    public async Task<PrimDetayDto?> GetDetayAsync(
        string plasiyer, DateTime baslangic, DateTime bitis, CancellationToken ct)
    {
        // Grup üyesi istenirse özet filtresiz çekilir; grup hesabı iki üyenin
        // de özetini gerektirir.
        var grupluMu = EsitPlasiyer(plasiyer, GrupMurat) || EsitPlasiyer(plasiyer, GrupTulay);

        // Özet aynı formülle GetOzetAsync üzerinden hesaplanır; kayıt yoksa
        // boş özet döner.
        var ozetler = await GetOzetAsync(baslangic, bitis, grupluMu ? null : plasiyer, ct);
        // Picks the requested code out of a list that may be unfiltered. When nothing matches, an
        // otherwise empty summary carrying only the code is returned, and the line queries still
        // run.
        var ozet = ozetler.FirstOrDefault(p => EsitPlasiyer(p.PlasiyerKodu, plasiyer))
                   ?? new PrimPlasiyerOzetDto { PlasiyerKodu = plasiyer };

        var kalemler = new List<PrimKalemDto>();
        var tahsilatlar = new List<PrimTahsilatDto>();

        // This second connection opens after GetOzetAsync's connection is disposed. Both detail
        // commands run on it one after the other, and each reader is disposed at the end of its
        // using block before the next command starts.
        await using var conn = await _db.CreateOpenConnectionAsync(ct);

        using (var cmd = new SqlCommand(KalemSql, conn))
        {
            // Item lines are always filtered to the requested code, even for group members, so
            // they show that member's own sales at the standard item rates rather than at group
            // rates.
            EkleTarihPlasiyer(cmd, baslangic, bitis, plasiyer);
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var matrah = Dec(reader["matrah"]);
                var seramik = Convert.ToInt32(reader["seramik"]) == 1;
                var yeni = Convert.ToInt32(reader["yeni"]) == 1;
                // Example: an old ceramic line with matrah 4,000 gets 4,000 × 0.005 = 20.00, and
                // the same line after the cut-off gets YeniUrunOran.
                var oran = yeni ? YeniUrunOran : seramik ? EskiSeramikOran : EskiNormalOran;

                // FiyatFarki is always false because KalemSql reads only stock movements, and
                // corrections reach the summary only as totals. Each line's commission is rounded
                // separately, so the lines need not add up exactly to the summary figures, which
                // come from totals reduced by corrections.
                kalemler.Add(new PrimKalemDto
                {
                    StokKodu = reader["stokKodu"]?.ToString()?.Trim() ?? string.Empty,
                    StokIsim = reader["stokIsim"]?.ToString()?.Trim() ?? string.Empty,
                    Matrah = Math.Round(matrah, 2),
                    Miktar = Math.Round(Dec(reader["miktar"]), 2),
                    PrimOrani = oran,
                    Prim = Math.Round(matrah * oran, 2),
                    Seramik = seramik,
                    FiyatFarki = false,
                    YeniSistem = yeni
                });
            }
        }

        using (var cmd = new SqlCommand(TahsilatKalemSql, conn))
        {
            EkleTarihPlasiyer(cmd, baslangic, bitis, plasiyer);
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Every collection row uses YeniTahsilatOran, because TahsilatWhere only admits
                // rows from the new system. Group members also get the standard rate here.
                var tutar = Dec(reader["tutar"]);
                tahsilatlar.Add(new PrimTahsilatDto
                {
                    Tur = reader["tur"]?.ToString()?.Trim() ?? string.Empty,
                    Adet = Convert.ToInt32(reader["adet"]),
                    Tutar = Math.Round(tutar, 2),
                    Prim = Math.Round(tutar * YeniTahsilatOran, 2)
                });
            }
        }

        return new PrimDetayDto { Ozet = ozet, Kalemler = kalemler, Tahsilatlar = tahsilatlar };
    }

    // ---------------------------------------------------------------------
    // Yardımcılar
    // ---------------------------------------------------------------------

    private static PrimPlasiyerOzetDto Olustur(string plasiyerKodu,
        decimal eskiSatis, decimal eskiSeramik, decimal eskiIade, decimal eskiFiyatFarki,
        decimal yeniSatis, decimal yeniIade, decimal yeniFiyatFarki,
        decimal tahsilat, int tahsilatAdet, int satirSayisi)
    {
        // İade ve fiyat farkı, kaydın ait olduğu sistemin satış matrahından düşülür.
        var eskiNormalNet = eskiSatis - eskiSeramik - eskiIade - eskiFiyatFarki;
        // The old-system normal base is all old sales minus the ceramic share minus old
        // corrections, so corrections never reduce the ceramic base. Example: eskiSatis 10,000,
        // eskiSeramik 2,000, eskiIade 500 and no price difference give eskiNormalNet 7,500,
        // normalPrim 75.00 and seramikPrim 10.00.
        var normalPrim = Math.Round(eskiNormalNet * EskiNormalOran, 2);
        var seramikPrim = Math.Round(eskiSeramik * EskiSeramikOran, 2);
        // New-system sales have no ceramic split, so corrections dated after the cut-off reduce
        // the single product base; 6,000 in sales with 1,000 in returns gives 5,000 × 0.005 =
        // 25.00.
        var yeniUrunNet = yeniSatis - yeniIade - yeniFiyatFarki;
        var yeniUrunPrim = Math.Round(yeniUrunNet * YeniUrunOran, 2);
        // Corrections do not reduce collections; the collection total earns its own rate.
        var tahsilatPrim = Math.Round(tahsilat * YeniTahsilatOran, 2);
        // Each part is rounded before the parts are added, so totals are sums of rounded parts.
        var urunPrim = normalPrim + seramikPrim + yeniUrunPrim;

        // NetMatrah is old normal plus ceramic plus new product base. GrubuUygula depends on this
        // to recover the old-system share as NetMatrah minus YeniSistemMatrah. SatisToplam is
        // gross sales before corrections.
        return new PrimPlasiyerOzetDto
        {
            PlasiyerKodu = plasiyerKodu,
            SatisToplam = Math.Round(eskiSatis + yeniSatis, 2),
            SeramikMatrah = Math.Round(eskiSeramik, 2),
            YeniSistemMatrah = Math.Round(yeniUrunNet, 2),
            NormalMatrah = Math.Round(eskiNormalNet + yeniUrunNet, 2),
            NetMatrah = Math.Round(eskiNormalNet + eskiSeramik + yeniUrunNet, 2),
            IadeToplam = Math.Round(eskiIade + yeniIade, 2),
            FiyatFarkiToplam = Math.Round(eskiFiyatFarki + yeniFiyatFarki, 2),
            TahsilatToplam = Math.Round(tahsilat, 2),
            TahsilatAdet = tahsilatAdet,
            TahsilatPrimi = tahsilatPrim,
            UrunPrimi = urunPrim,
            NormalPrim = normalPrim,
            SeramikPrim = seramikPrim,
            ToplamPrim = urunPrim + tahsilatPrim,
            SatirSayisi = satirSayisi
        };
    }

    // Ortak plasiyer grubu: iki üyenin eski sistem matrahı, yeni sistem ürün
    // matrahı ve tahsilatı birleştirilir; her üyenin primi bu grup matrahı
    // üzerinden kendi oranıyla hesaplanır (eski sistemde %0,8/%0,2,
    // yeni sistemde %0,4/%0,1).
    private static void GrubuUygula(List<PrimPlasiyerOzetDto> list)
    {
        // Either member may be missing, for example when the list was filtered to one salesperson
        // or one member had no qualifying activity.
        var murat = list.FindIndex(p => EsitPlasiyer(p.PlasiyerKodu, GrupMurat));
        var tulay = list.FindIndex(p => EsitPlasiyer(p.PlasiyerKodu, GrupTulay));
        if (murat < 0 && tulay < 0) return;

        // Recovers each member's old-system base from the rounded summary fields; a missing member
        // contributes zero.
        decimal EskiPay(int i) => i < 0 ? 0m : list[i].NetMatrah - list[i].YeniSistemMatrah;
        decimal YeniUrunPay(int i) => i < 0 ? 0m : list[i].YeniSistemMatrah;
        decimal TahsilatPay(int i) => i < 0 ? 0m : list[i].TahsilatToplam;

        // Example: old bases of 10,000 and 5,000 give grupEski 15,000, so the first member gets
        // 15,000 × 0.008 = 120.00 and the second 15,000 × 0.002 = 30.00, the 150.00 one seller
        // would earn at EskiNormalOran.
        var grupEski = EskiPay(murat) + EskiPay(tulay);
        var grupYeniUrun = YeniUrunPay(murat) + YeniUrunPay(tulay);
        var grupTahsilat = TahsilatPay(murat) + TahsilatPay(tulay);

        // Only the member entries are replaced; all other rows keep Olustur's values.
        if (murat >= 0)
            list[murat] = GrupUye(list[murat], grupEski, grupYeniUrun, grupTahsilat, EskiMuratOran, YeniMuratOran);
        if (tulay >= 0)
            list[tulay] = GrupUye(list[tulay], grupEski, grupYeniUrun, grupTahsilat, EskiTulayOran, YeniTulayOran);
    }

    // Grup üyesinde tüm ürün primi NormalPrim'e yazılır, seramik primi 0 olur.
    private static PrimPlasiyerOzetDto GrupUye(PrimPlasiyerOzetDto p,
        decimal grupEski, decimal grupYeniUrun, decimal grupTahsilat,
        decimal eskiOran, decimal yeniOran)
    {
        // The pooled old base is charged at the member's old rate and the pooled new base at the
        // member's new rate, each rounded separately. Collections also use the member's new rate
        // instead of YeniTahsilatOran.
        var urunPrim = Math.Round(grupEski * eskiOran, 2) + Math.Round(grupYeniUrun * yeniOran, 2);
        var tahsilatPrim = Math.Round(grupTahsilat * yeniOran, 2);
        // The with expression copies the summary and replaces only the commission fields, so the
        // member's own totals, such as SatisToplam, NetMatrah and TahsilatToplam, keep their
        // Olustur values. GrupMatrah adds collections to both product bases. PrimOrani shows the
        // new rate as soon as any new product base or collection exists, and the old rate
        // otherwise.
        return p with
        {
            GrupAdi = GrupAdi,
            GrupMatrah = Math.Round(grupEski + grupYeniUrun + grupTahsilat, 2),
            PrimOrani = grupYeniUrun != 0m || grupTahsilat != 0m ? yeniOran : eskiOran,
            UrunPrimi = urunPrim,
            TahsilatPrimi = tahsilatPrim,
            ToplamPrim = urunPrim + tahsilatPrim,
            NormalPrim = urunPrim,
            SeramikPrim = 0m
        };
    }

    /// <summary>
    /// Both codes are trimmed before DbCollation.TurkishCiAi compares them, so database codes
    /// padded with spaces still match; a null first argument is passed on as null.
    /// </summary>
    private static bool EsitPlasiyer(string? a, string b)
        => DbCollation.TurkishCiAi.Equals(a?.Trim(), b?.Trim());

    private static void EkleTarihPlasiyer(SqlCommand cmd, DateTime baslangic, DateTime bitis, string? plasiyer)
    {
        cmd.Parameters.AddWithValue("@bas", NormalizeDate(baslangic));
        // The bound is midnight after the end day and is compared with <, so the whole end day is
        // included whatever time bitis carries; an end of 15:30 becomes 00:00 of the next day.
        cmd.Parameters.AddWithValue("@bitExclusive", NormalizeDate(bitis).AddDays(1));
        cmd.Parameters.AddWithValue("@yeniBas", YeniSistemBaslangic);
        // Null, empty or whitespace-only codes become DBNull, which the @plasiyer IS NULL test
        // treats as no salesperson filter. A non-blank value is sent untrimmed.
        cmd.Parameters.AddWithValue("@plasiyer", string.IsNullOrWhiteSpace(plasiyer) ? DBNull.Value : plasiyer);
    }

    /// <summary>
    /// A NULL column reads as zero; any other value, including integer sums, goes through
    /// Convert.ToDecimal.
    /// </summary>
    private static decimal Dec(object v) => v == DBNull.Value ? 0m : Convert.ToDecimal(v);

    private static DateTime NormalizeDate(DateTime value)
    {
        // UTC inputs are first moved to the server's local time, so a UTC timestamp near midnight
        // can fall on a different local day before the time part is dropped. Local and Unspecified
        // values are used as given.
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return local.Date;
    }
}
