/*
 * Gathers API usage, device, e-dispatch and return-pricing health into one NabizDto from a single
 * SQL batch that yields eleven result sets in a fixed order. SqlKur joins the SQL sections and
 * puts a zero-row query in a disabled section's slot, so the number and order of result sets never
 * change. NabziGetirAsync walks one reader through those sets, calling NextResultAsync before each
 * block after the first. Table variables declared at the top of the batch (polling routes and
 * expected negative responses) are shared by the later usage and daily queries, so those sections
 * only work inside the same batch. The device sections can also run alone through
 * CihazlariGetirAsync, and both paths parse them with CihazlariOkuAsync, which merges push-token
 * rows and traffic-derived platform rows per user.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

// Geliştirici Nabız — sağlık + kullanım tek istek.
public class GelistiriciNabizRepository : IGelistiriciNabizRepository
{
    /// <summary>
    /// Hands out an opened connection on each call; every public method opens its own and disposes
    /// it with await using, so the repository holds no connection between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;

    public GelistiriciNabizRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // Kartın yaş eşiği; SQL'deki yasi_asan sayımıyla aynı değer (48 saat).
    private const int OlgunlasmaEsikSaat = 48;

    /// <summary>
    /// Full batch with every section enabled; its text is identical to SqlKur(true, true), so a
    /// section added to one must be added in the same place to the other or the two drift apart.
    /// </summary>
    internal const string Sql = NabizSqlBasi + CihazSql + NabizSqlGunluk + EIrsaliyeSql + IadeFiyatlamaSql;
    private const string NabizSqlBasi = "-- 0) POLLING ROTALARI — istemcinin ZAMANLAYICIYLA çağırdığı uçlar. Kullanıcı hiçbir\n"
        + "-- şey yapmasa da, uygulama açık kaldığı sürece sabit tempoda gelirler; ham çağrı\n"
        + "-- sayısına karışınca \"kullanım\" değil \"uygulama ne kadar açık kaldı\" ölçülür.\n"
        + "--\n"
        + "-- Liste tahminle değil ÖLÇÜMLE belirlendi (27.07.2026, 7 günlük log): ayıraç, gece\n"
        + "-- 01:00–05:00 TR arasında hâlâ akıyor olmak. Yalnız bu üçü akıyor (1735/1565/885\n"
        + "-- çağrı); dördüncü sıradaki uç 38'de kalıyor, yani zamanlayıcı değil ekran-açılışı.\n"
        + "-- Tempolar: onaylar ~31 sn, heartbeat ~47 sn, bekleyen-sayisi ~62 sn → cihaz başına\n"
        + "-- saatte ~251 çağrı. Yeni bir poller eklenirse aynı gece-testiyle doğrulayıp buraya ekle.\n"
        + "--\n"
        + "-- DIŞARIDA BIRAKILANLAR (bilerek): /messaging/conversations ve /geri-bildirim/okunmamis\n"
        + "-- yüksek hacimli ama gece susuyor (9 ve 12) → ekran yenileme; /presence/offline olay,\n"
        + "-- zamanlayıcı değil; /pos/komisyon-dahil/ayarlar ise poller DEĞİL 403 retry döngüsü\n"
        + "-- (istemci hatası, ayrı iş) — polling sayılırsa gerçek sorun panelde gizlenir.\n"
        + "--\n"
        + "-- COLLATE DATABASE_DEFAULT ŞART: tablo değişkeni tempdb'de yaşar, sunucu collation'ı\n"
        + "-- (SQL_Latin1_General_CP1_CI_AS) DB'ninkinden (Turkish_CI_AS) farklı → yazılmazsa\n"
        + "-- route karşılaştırması hata 468 ile patlar.\n"
        + "DECLARE @polling TABLE (route NVARCHAR(200) COLLATE DATABASE_DEFAULT PRIMARY KEY);\n"
        + "INSERT INTO @polling (route) VALUES\n"
        + "    ('/bildirimler/onaylar'),\n"
        + "    ('/presence/heartbeat'),\n"
        + "    ('/irsaliyeler/fiyatlandirma/bekleyen-sayisi');\n"
        + "\n"
        + "-- BEKLENEN NEGATİFLER — (uç, durum) çifti TASARIM GEREĞİ böyle cevaplıyor, arıza değil.\n"
        + "-- Hata panosundan ve bugünün hata sayacından düşülür; log'da satırlar DURUR.\n"
        + "--\n"
        + "-- /musteri/logom 404 = o müşteriye logo ATANMAMIŞ. Logoyu müşteri değil biz koyuyoruz\n"
        + "-- (bkz. MusteriEndpoints /musteri/logom notu) ve sahadaki oran ~100 firmada 2-3, yani\n"
        + "-- 404  İSTİSNA DEĞİL NORMAL HÂL. İstemci soğuk açılış başına bir kez soruyor; portal\n"
        + "-- yaygınlaştıkça bu satır panoyu kalıcı olarak domine eder ve gerçek hatayı gizlerdi.\n"
        + "--\n"
        + "-- ⚠ Bu satırı \"logo servisi sağlıklı mı\" sinyali sanma: 404 sayısı zaten çoğunluk\n"
        + "-- olduğu için bilgi taşımıyor. Klasör silinmesi (wwwroot\\logo_musteri) 404'lerin\n"
        + "-- ARTMASIYLA değil, logosu OLAN hesapların 200'lerinin kaybolmasıyla görünür.\n"
        + "DECLARE @beklenen TABLE (\n"
        + "    route       NVARCHAR(200) COLLATE DATABASE_DEFAULT,\n"
        + "    status_code INT,\n"
        + "    PRIMARY KEY (route, status_code));\n"
        + "--\n"
        + "-- GET / 401 = kök adrese api anahtarsız gelen yoklama (09.10.2026 log: 24 saatte 3 adet; ikisi\n"
        + "-- internetten \"Palo Alto Networks\" taraması, biri 127.0.0.1'den ajansız çağrı; 30 günde 46 adet,\n"
        + "-- hiçbirinde kullanıcı yok). Kök uç eşleşen bir uç olduğundan route LIKE '/%' süzgeci bunları\n"
        + "-- ayıklamıyordu. Api anahtarı kapısı bu cevabı TASARIM GEREĞİ veriyor.\n"
        + "--\n"
        + "-- /pos/cari-ara ve /pos/bin 499 = öneri kutusunda yazarken önceki isteğin istemcice iptali\n"
        + "-- (cari-ara 30 günde 750 çağrının 61'i, ortalama 216 ms). Ekran hızlı yanıtlıyor; bunlar\n"
        + "-- kullanıcının sabrı tükendi sinyali DEĞİL. ⚠ Bu iki satırı diğer uçlara GENELLEME:\n"
        + "-- /bekleyen-siparisler gibi uçlarda 499 uzun süreden sonra gelirse (10.09'da 72 sn) gerçek\n"
        + "-- yavaşlık sinyalidir ve panoda görünmeli.\n"
        + "INSERT INTO @beklenen (route, status_code) VALUES\n"
        + "    ('/musteri/logom', 404),\n"
        + "    ('/', 401),\n"
        + "    ('/pos/cari-ara', 499),\n"
        + "    ('/pos/bin/{prefix:regex(^[0-9]{{6,8}}$)}', 499);\n"
        + "\n"
        + "-- 1) ŞİMDİ — son 90 sn aktivite gösteren kullanıcılar\n"
        + "SELECT id, kullanici_adi, ad_soyad, son_aktiflik_tarihi\n"
        + "FROM APP_KULLANICILAR\n"
        + "WHERE son_aktiflik_tarihi > DATEADD(SECOND, -90, GETUTCDATE())\n"
        + "  AND (presence_durum IS NULL OR presence_durum <> 'gizli')\n"
        + "ORDER BY son_aktiflik_tarihi DESC;\n"
        + "\n"
        + "-- 2) BUGÜN (TR günü) özeti\n"
        + "DECLARE @bugunUtc DATETIME2 = DATEADD(HOUR, -3,\n"
        + "    CAST(CAST(SWITCHOFFSET(SYSDATETIMEOFFSET(), '+03:00') AS DATE) AS DATETIME2));\n"
        + "-- @polling LEFT JOIN ile eşleşir, IN (SELECT ...) ile DEĞİL: SQL Server toplama\n"
        + "-- fonksiyonunun içinde subquery kabul etmez (SUM(CASE WHEN route IN (SELECT ...))\n"
        + "-- \"Cannot perform an aggregate function on an expression containing a subquery\"\n"
        + "-- verir). route @polling'in PRIMARY KEY'i olduğu için join satır çoğaltmaz.\n"
        + "-- hata_sayisi, 6) numaralı panoyla AYNI ölçütü kullanmalı: sayaç 40 derken pano boş\n"
        + "-- görünürse ikisine de güven kalmaz. Bkz. aşağıdaki \"gerçek uç + beklenmeyen\" tanımı.\n"
        + "SELECT\n"
        + "    COUNT(DISTINCT l.kullanici_id) AS aktif_kullanici,\n"
        + "    COUNT(*)                       AS toplam_cagri,\n"
        + "    SUM(CASE WHEN p.route IS NULL THEN 0 ELSE 1 END)      AS polling_cagri,\n"
        + "    SUM(CASE WHEN l.status_code >= 400\n"
        + "              AND l.route LIKE '/%'\n"
        + "              AND b.route IS NULL THEN 1 ELSE 0 END)      AS hata_sayisi\n"
        + "FROM APP_API_KULLANIM_LOG l\n"
        + "LEFT JOIN @polling p ON p.route = l.route\n"
        + "LEFT JOIN @beklenen b ON b.route = l.route AND b.status_code = l.status_code\n"
        + "WHERE l.tarih_saat >= @bugunUtc;\n"
        + "\n"
        + "-- 3) SÜRÜM DAĞILIMI (son 7 gün) — sürüm + kullanıcı kırılımı.\n"
        + "-- Önce (sürüm, kullanıcı) bazında topla, sonra kullanıcı adını ekle. Sıralama\n"
        + "-- pencere fonksiyonlarıyla: sürümün kullanıcı sayısı DESC → bir sürümün tüm satırları\n"
        + "-- bitişik gelir (C# tek geçişte gruplar); sürüm içinde en çok çağıran kullanıcı başta.\n"
        + "-- LEFT JOIN: log'da kullanıcı_id var ama kullanıcı silinmişse ad_soyad NULL kalır.\n"
        + "WITH SurumKullanici AS (\n"
        + "    SELECT app_version,\n"
        + "           kullanici_id,\n"
        + "           COUNT(*)        AS cagri,\n"
        + "           MAX(tarih_saat) AS son_aktivite\n"
        + "    FROM APP_API_KULLANIM_LOG\n"
        + "    WHERE tarih_saat > DATEADD(DAY, -7, GETUTCDATE())\n"
        + "      AND app_version IS NOT NULL\n"
        + "      AND kullanici_id IS NOT NULL\n"
        + "    GROUP BY app_version, kullanici_id\n"
        + ")\n"
        + "SELECT sk.app_version,\n"
        + "       sk.kullanici_id,\n"
        + "       k.kullanici_adi,\n"
        + "       k.ad_soyad,\n"
        + "       sk.cagri,\n"
        + "       sk.son_aktivite\n"
        + "FROM SurumKullanici sk\n"
        + "LEFT JOIN APP_KULLANICILAR k ON k.id = sk.kullanici_id\n"
        + "ORDER BY COUNT(*)             OVER (PARTITION BY sk.app_version) DESC,\n"
        + "         MAX(sk.son_aktivite) OVER (PARTITION BY sk.app_version) DESC,\n"
        + "         sk.app_version,\n"
        + "         sk.cagri DESC;\n"
        + "\n"
        + "-- 4) ÇOK ÇAĞRILAN (son 1 saat, top 5). polling bayrağı: liste tepesini bu uçlar\n"
        + "-- domine eder; işaretlenmezse \"en çok çağrılan\" kullanım sinyali sanılır.\n"
        + "--\n"
        + "-- `route LIKE '/%'` = YALNIZ GERÇEK UÇLAR. Eşleşmeyen istekler route'a\n"
        + "-- ApiKullanimLoggingMiddleware.EslesmeyenRoute sabitini yazıyor ve o bilerek '/' ile\n"
        + "-- BAŞLAMIYOR — yani süzgeç sabitin metnine değil, \"rota şablonları hep / ile başlar\"\n"
        + "-- kuralına dayanıyor; sabit değişse de çalışır. Aynı süzgeç 5) ve 6)'da da var.\n"
        + "SELECT TOP 5\n"
        + "    l.method, l.route,\n"
        + "    COUNT(*)       AS cagri,\n"
        + "    AVG(l.sure_ms) AS ort_ms,\n"
        + "    MAX(l.sure_ms) AS max_ms,\n"
        + "    CAST(MAX(CASE WHEN p.route IS NULL THEN 0 ELSE 1 END) AS BIT) AS polling\n"
        + "FROM APP_API_KULLANIM_LOG l\n"
        + "LEFT JOIN @polling p ON p.route = l.route\n"
        + "WHERE l.tarih_saat > DATEADD(HOUR, -1, GETUTCDATE())\n"
        + "  AND l.route LIKE '/%'\n"
        + "GROUP BY l.method, l.route\n"
        + "ORDER BY cagri DESC;\n"
        + "\n"
        + "-- 5) YAVAŞ ENDPOINTLER (son 24 saat, top 5, en az 5 çağrı — gürültüyü ele)\n"
        + "SELECT TOP 5\n"
        + "    l.method, l.route,\n"
        + "    COUNT(*)       AS cagri,\n"
        + "    AVG(l.sure_ms) AS ort_ms,\n"
        + "    MAX(l.sure_ms) AS max_ms,\n"
        + "    CAST(MAX(CASE WHEN p.route IS NULL THEN 0 ELSE 1 END) AS BIT) AS polling\n"
        + "FROM APP_API_KULLANIM_LOG l\n"
        + "LEFT JOIN @polling p ON p.route = l.route\n"
        + "WHERE l.tarih_saat > DATEADD(HOUR, -24, GETUTCDATE())\n"
        + "  AND l.route LIKE '/%'\n"
        + "GROUP BY l.method, l.route\n"
        + "HAVING COUNT(*) >= 5\n"
        + "ORDER BY AVG(l.sure_ms) DESC;\n"
        + "\n"
        + "-- 6) HATA VEREN ENDPOINTLER (son 24 saat, top 10)\n"
        + "--\n"
        + "-- İKİ SÜZGEÇ, İKİ AYRI GEREKÇE — ikisi de \"panoyu temiz tut\" değil, \"sinyali koru\":\n"
        + "--  a) route LIKE '/%'  → istek bizim bir ucumuza düştüyse. İnternet tarayıcılarının\n"
        + "--     /graphql, /v1/graphql, /.well-known/jwks.json yoklamaları auth'a çarpıp 401\n"
        + "--     dönüyor ve bunlar DOĞRU cevaplar; 22.08.2026'da ilk 10 satırın 5'iydi. Yol\n"
        + "--     listesi tutmak işe yaramaz (tarayıcılar yol değiştirir), \"böyle bir uç var mı\"\n"
        + "--     sorusu ise kalıcı ayıraç.\n"
        + "--  b) @beklenen dışı  → (uç, durum) çifti tasarım gereği o cevabı vermiyor olmalı.\n"
        + "-- Her ikisi de log'dan SİLMİYOR; yalnız \"hata\" başlığı altında saymıyor.\n"
        + "SELECT TOP 10\n"
        + "    l.method, l.route, l.status_code,\n"
        + "    COUNT(*) AS adet\n"
        + "FROM APP_API_KULLANIM_LOG l\n"
        + "LEFT JOIN @beklenen b ON b.route = l.route AND b.status_code = l.status_code\n"
        + "WHERE l.tarih_saat > DATEADD(HOUR, -24, GETUTCDATE())\n"
        + "  AND l.status_code >= 400\n"
        + "  AND l.route LIKE '/%'\n"
        + "  AND b.route IS NULL\n"
        + "GROUP BY l.method, l.route, l.status_code\n"
        + "ORDER BY adet DESC;\n";
    internal const string CihazSql = "-- 7) AKTİF CİHAZLAR — kullanıcı bazında. INNER JOIN: cihazı olmayan kullanıcı\n"
        + "-- listede görünmez (kart \"aktif cihazlar\" — token yoksa zaten gösterilecek bir\n"
        + "-- şey yok). Sıralama: kullanıcıya göre asc, sonra cihaz son güncelleme desc.\n"
        + "--\n"
        + "-- ⚠ BU KÜME PUSH KAYDIDIR, KULLANIM DEĞİL. Windows istemcisi WNS kaydı uykuda\n"
        + "-- olduğu için /device-tokens'a HİÇ yazmıyor → burada bir tek Windows satırı yok\n"
        + "-- (canlıda 25 android + 11 ios + 0 windows). \"Kim hangi cihazla giriyor\" sorusunun\n"
        + "-- cevabı bu yüzden 7b ile TAMAMLANIR; ikisi repository'de birleştirilir.\n"
        + "SELECT\n"
        + "    dt.id,\n"
        + "    dt.kullanici_id,\n"
        + "    k.kullanici_adi,\n"
        + "    k.ad_soyad,\n"
        + "    dt.platform,\n"
        + "    dt.cihaz_adi,\n"
        + "    dt.os_surum,\n"
        + "    dt.son_guncelleme\n"
        + "FROM APP_DEVICE_TOKENS dt\n"
        + "INNER JOIN APP_KULLANICILAR k ON k.id = dt.kullanici_id\n"
        + "WHERE @cihazlarDahil = 1\n"
        + "  AND (@cihazGrubu IS NULL\n"
        + "       OR (@cihazGrubu = N'musteri'  AND k.rol = N'musteri')\n"
        + "       OR (@cihazGrubu = N'personel' AND (k.rol IS NULL OR k.rol <> N'musteri')))\n"
        + "ORDER BY k.kullanici_adi, dt.son_guncelleme DESC;\n"
        + "\n"
        + "-- 7b) PLATFORM KULLANIMI — kullanıcının SON 30 GÜNDE gerçekten çağrı attığı\n"
        + "-- platformlar. 7)'nin tersine kaynak trafik log'u, yani push kaydı olmayan istemci\n"
        + "-- (bugün: Windows) de görünür.\n"
        + "--\n"
        + "-- ⚠ NEDEN \"CİHAZ SAYISI\" DEĞİL DE PLATFORM: log'da cihaz kimliği YOK. user_agent\n"
        + "-- ayırt etmiyor — Android'de 24 kullanıcının hepsi 'okhttp/5.4.0', Windows'ta\n"
        + "-- 'MineDor-Windows/<sürüm>' (ölçüldü, 26.08.2026). ip de RDS'te paylaşımlı.\n"
        + "-- Yani bu kümenin dürüst çözünürlüğü (kullanıcı × platform); satırı \"cihaz\" diye\n"
        + "-- saymak, iki telefonu tek satıra indirip sayıyı SESSİZCE eksik gösterirdi.\n"
        + "-- Gerçek cihaz kırılımı yalnız 7)'de var (android/ios).\n"
        + "--\n"
        + "-- Pencere 30 gün: kartın sorusu \"kim BUGÜNLERDE hangi cihazla giriyor\". Daha geniş\n"
        + "-- pencere işten ayrılmış kullanıcıyı ve bırakılmış platformu diri gösterir.\n"
        + "-- platform IN (...) süzgeci: '' (mikro-teklif MCP) ve 'web' (PowerShell/curl) uygulama\n"
        + "-- istemcisi değil, kartta cihaz gibi görünmemeli.\n"
        + "--\n"
        + "-- app_surum, grubun EN SON çağrısının sürümü (MAX() lexical olur: '2.10.0' < '2.9.0').\n"
        + "-- OUTER APPLY grup başına tek seek; canlıda 57 grup var, maliyeti yok sayılır.\n"
        + "SELECT\n"
        + "    g.kullanici_id,\n"
        + "    k.kullanici_adi,\n"
        + "    k.ad_soyad,\n"
        + "    g.platform,\n"
        + "    g.cagri,\n"
        + "    g.son_kullanim,\n"
        + "    s.app_version AS app_surum\n"
        + "FROM (\n"
        + "    SELECT l.kullanici_id, l.platform,\n"
        + "           COUNT(*) AS cagri,\n"
        + "           MAX(l.tarih_saat) AS son_kullanim\n"
        + "    FROM APP_API_KULLANIM_LOG l\n"
        + "    WHERE l.tarih_saat > DATEADD(DAY, -30, GETUTCDATE())\n"
        + "      AND l.kullanici_id IS NOT NULL\n"
        + "      AND l.platform IN ('android', 'ios', 'windows')\n"
        + "      AND @cihazlarDahil = 1\n"
        + "    GROUP BY l.kullanici_id, l.platform\n"
        + ") g\n"
        + "INNER JOIN APP_KULLANICILAR k ON k.id = g.kullanici_id\n"
        + "OUTER APPLY (\n"
        + "    SELECT TOP 1 l2.app_version\n"
        + "    FROM APP_API_KULLANIM_LOG l2\n"
        + "    WHERE l2.kullanici_id = g.kullanici_id\n"
        + "      AND l2.platform = g.platform\n"
        + "      AND l2.tarih_saat = g.son_kullanim\n"
        + ") s\n"
        + "WHERE (@cihazGrubu IS NULL\n"
        + "       OR (@cihazGrubu = N'musteri'  AND k.rol = N'musteri')\n"
        + "       OR (@cihazGrubu = N'personel' AND (k.rol IS NULL OR k.rol <> N'musteri')))\n"
        + "ORDER BY k.kullanici_adi, g.son_kullanim DESC;\n";
    private const string NabizSqlGunluk = "-- 8) SON 7 GÜN — gün (TR) bazında, o gün aktif olan kullanıcılar.\n"
        + "-- TR günü: UTC tarih_saat + 3 saat → DATE. Pencere bugün dahil 6 gün geriye.\n"
        + "-- LEFT JOIN: log'da kullanıcı_id var ama kullanıcı silinmişse ad_soyad NULL kalır.\n"
        + "DECLARE @trBugun DATE = CAST(SWITCHOFFSET(SYSDATETIMEOFFSET(), '+03:00') AS DATE);\n"
        + "DECLARE @gunlukBaslangicUtc DATETIME2 =\n"
        + "    DATEADD(HOUR, -3, CAST(DATEADD(DAY, -6, @trBugun) AS DATETIME2));\n"
        + "-- Sıralama ETKİLEŞİME göre (toplam − polling), toplam yalnız eşitlik bozucu:\n"
        + "-- ham toplamla sıralamak listeyi \"uygulamayı en uzun açık bırakan\" kullanıcıya\n"
        + "-- göre dizer, sistemi en çok kullanana göre değil.\n"
        + "SELECT\n"
        + "    CAST(DATEADD(HOUR, 3, l.tarih_saat) AS DATE) AS tr_gun,\n"
        + "    l.kullanici_id,\n"
        + "    MAX(k.kullanici_adi) AS kullanici_adi,\n"
        + "    MAX(k.ad_soyad)      AS ad_soyad,\n"
        + "    COUNT(*)             AS cagri,\n"
        + "    SUM(CASE WHEN p.route IS NULL THEN 0 ELSE 1 END) AS polling_cagri,\n"
        + "    MAX(l.tarih_saat)    AS son_aktivite\n"
        + "FROM APP_API_KULLANIM_LOG l\n"
        + "LEFT JOIN APP_KULLANICILAR k ON k.id = l.kullanici_id\n"
        + "LEFT JOIN @polling p ON p.route = l.route\n"
        + "WHERE l.tarih_saat >= @gunlukBaslangicUtc\n"
        + "  AND l.kullanici_id IS NOT NULL\n"
        + "GROUP BY CAST(DATEADD(HOUR, 3, l.tarih_saat) AS DATE), l.kullanici_id\n"
        + "ORDER BY tr_gun DESC,\n"
        + "         SUM(CASE WHEN p.route IS NULL THEN 1 ELSE 0 END) DESC,\n"
        + "         cagri DESC;\n"
        + "\n";
    /// <summary>
    /// Section 9 always returns exactly one row, because its final SELECT aggregates without GROUP
    /// BY even when no document matches. It takes no command parameters: settings arrive through
    /// sp_executesql output parameters, and when the settings table is absent or has no row with id
    /// 1, every setting keeps its declared default. With no recent document and no stored series,
    /// seri comes back null, the gap block is skipped and the C# side drops the card. Gap example:
    /// numbers 10, 11, 13, 14 at or above the threshold give (14 − 10 + 1) − 4 = 1 missing number.
    /// </summary>
    private const string EIrsaliyeSql = "-- 9) e-İRSALİYE GÖNDERİM NABZI (Mikro tabloları).\n"
        + "--\n"
        + "-- BARAJ: sapma/boşluk sayımlarının başlangıç çizgisi. Baraj ÖNCESİ hasar\n"
        + "-- (17.08.2026 ölçümü: 291 sıra kayması + 51 boşluk) KAPATILAMAZ — aradaki belgeler\n"
        + "-- gönderilmiş, GİB numaraları sabit. Sayıma katmak chip'i kalıcı kırmızı bırakır ve\n"
        + "-- YENİ sapmayı görünmez kılar. Bu yüzden ikisi de baraj'dan itibaren sayılır.\n"
        + "--\n"
        + "-- ⚠ Ayar tablosu OLMAYABİLİR (SQL koşulmamış kurulum). Doğrudan referans, tablo yoksa\n"
        + "-- Msg 208 ile NABZIN TAMAMINI düşürürdü — bu yüzden OBJECT_ID kapısı + dinamik SQL.\n"
        + "--\n"
        + "-- DURAKLAMA da buradan okunur. Kuyruğun DURDUĞU 26.08.2026'ya kadar hiçbir ekranda\n"
        + "-- görünmüyordu: sıra kayması ve boşluk sayaçları 0 olduğu için kart YEŞİL görünürken\n"
        + "-- gönderim üç gün boyunca hiç çalışmadı ve 166 belge birikti. Sayaçlar \"hasar var mı\"\n"
        + "-- sorusunu ölçüyor; \"kuyruk çalışıyor mu\" sorusunun cevabı ise yalnız AYAR satırında.\n"
        + "DECLARE @eirBaraj INT = 0, @eirAktif BIT = 0, @eirBarajVar BIT = 0,\n"
        + "        @eirDuraklatildi BIT = 0, @eirDuraklatmaNedeni NVARCHAR(500) = NULL,\n"
        + "        @eirDuraklatmaT DATETIME2(0) = NULL,\n"
        + "        @eirSonKosuT DATETIME2(0) = NULL, @eirSonKosuSonuc NVARCHAR(500) = NULL,\n"
        + "        @eirBarajSeri NVARCHAR(20) = NULL;\n"
        + "IF OBJECT_ID('dbo.APP_EIRSALIYE_AYAR', 'U') IS NOT NULL\n"
        + "BEGIN\n"
        + "    EXEC sp_executesql\n"
        + "        N'SELECT @b = ISNULL(baraj_sira, 0),\n"
        + "                 @a = aktif,\n"
        + "                 @v = CASE WHEN baraj_sira IS NULL THEN 0 ELSE 1 END,\n"
        + "                 @d = duraklatildi,\n"
        + "                 @dn = duraklatma_nedeni,\n"
        + "                 @dt = duraklatma_t,\n"
        + "                 @sk = son_kosu_t,\n"
        + "                 @sks = son_kosu_sonuc,\n"
        + "                 @bs = baraj_seri\n"
        + "             FROM dbo.APP_EIRSALIYE_AYAR WHERE id = 1;',\n"
        + "        N'@b INT OUTPUT, @a BIT OUTPUT, @v BIT OUTPUT, @d BIT OUTPUT,\n"
        + "          @dn NVARCHAR(500) OUTPUT, @dt DATETIME2(0) OUTPUT,\n"
        + "          @sk DATETIME2(0) OUTPUT, @sks NVARCHAR(500) OUTPUT,\n"
        + "          @bs NVARCHAR(20) OUTPUT',\n"
        + "        @b = @eirBaraj OUTPUT, @a = @eirAktif OUTPUT, @v = @eirBarajVar OUTPUT,\n"
        + "        @d = @eirDuraklatildi OUTPUT, @dn = @eirDuraklatmaNedeni OUTPUT,\n"
        + "        @dt = @eirDuraklatmaT OUTPUT,\n"
        + "        @sk = @eirSonKosuT OUTPUT, @sks = @eirSonKosuSonuc OUTPUT,\n"
        + "        @bs = @eirBarajSeri OUTPUT;\n"
        + "END\n"
        + "\n"
        + "-- Seri SABİT DEĞİL: en son kesilen irsaliyenin serisi alınır, böylece yıl dönünce\n"
        + "-- (TIR26 → TIR27) kod değişmeden doğru seriyi izler.\n"
        + "--\n"
        + "-- baraj_seri'ye DÜŞÜŞ, kartın kimliği için değil DURAKLAMA GÖRÜNÜRLÜĞÜ için: C# tarafı\n"
        + "-- seri boşsa kartın TAMAMINI gizliyor, dolayısıyla e-belge tablosu boş bir kurulumda\n"
        + "-- \"kuyruk durdu\" uyarısı da kaybolurdu. Canlıda tetiklenmez (tablo dolu); burada olması,\n"
        + "-- kırmızı durumun gizlenebileceği tek yolu kapatmak içindir.\n"
        + "DECLARE @eirSeri NVARCHAR(20) = ISNULL((\n"
        + "    SELECT TOP 1 e.eir_evrakno_seri\n"
        + "    FROM dbo.E_IRSALIYE_DETAYLARI e\n"
        + "    WHERE e.eir_evrak_tip=1 AND e.eir_stok_konsinye=0\n"
        + "      AND e.eir_normal_iade=0 AND e.eir_tip=1\n"
        + "    ORDER BY e.eir_create_date DESC), @eirBarajSeri);\n"
        + "\n"
        + "-- BOŞLUK = eksik EVRAK NUMARASI. Kaynak bilinçli olarak E_IRSALIYE_DETAYLARI DEĞİL\n"
        + "-- STOK_HAREKETLERI: sorulan soru \"bu numara DOLU mu\", \"bu numaranın e-belge kaydı var mı\"\n"
        + "-- değil. İade irsaliyesi de numarayı doldurur ama e-belge tarafından bakınca öksüz görünür\n"
        + "-- ve BOŞLUK sanılırdı — canlıda görüldü (25.08.2026, TIR26-8871): boşluk nöbeti o numaraya\n"
        + "-- belge taşımaya kalktı, veritabanı guard'ı \"hedef DOLU\" diyerek durdurdu.\n"
        + "--\n"
        + "-- ⚠ BAŞLANGIÇ ÇİZGİSİ BARAJ DEĞİL, BOŞLUK EŞİĞİDİR (21.09.2026, V-8893): eşik = ERP'ye\n"
        + "-- yazılmış EN BÜYÜK GİB numarası + 1, yani gönderimin varacağı ilk numara. Altı\n"
        + "-- GÖNDERİLMİŞ bölgedir ve oradaki boşluk KAPATILAMAZ: komşuları GİB'e gitmiştir,\n"
        + "-- gönderilmiş belgenin numarası taşınamaz (IrsaliyeBoslukPlani) ve GİB sayacı o\n"
        + "-- numaraları çoktan tüketmiştir. Boşluk nöbeti de tam bu eşiği kullanıyor\n"
        + "-- (EIrsaliyeGonderimService.BoslukNobetiAsync + SonGibSiraAsync), nabız NÖBETÇİSİ de\n"
        + "-- (NabizUyariRepository) — kart tek başına barajdan sayıyordu ve chip KALICI KIRMIZI\n"
        + "-- kalıyordu: 21.09'da saydığı 9 numaranın 9'u da GİB'e gitmiş, sonra Mikro'dan silinmiş\n"
        + "-- belgelerdi (8893…9296; kuyrukta GONDERILDI + gib_sira var, ERP'de satır yok).\n"
        + "-- Kullanıcı kararı: boşluk YALNIZ gönderilmemiş bölgede, yani sıradaki numara ve\n"
        + "-- üstünde ölçülür. Eşik ayrıca DTO'ya (bosluk_esigi) gider ki kartın alt yazısı\n"
        + "-- \"boşluk hangi numaradan itibaren sayıldı\" sorusuna doğru cevap verebilsin.\n"
        + "DECLARE @eirBosluk INT = 0, @eirBoslukEsigi INT = NULL;\n"
        + "IF @eirSeri IS NOT NULL\n"
        + "BEGIN\n"
        + "    -- Seri GENELİNDE (baraj süzgeci YOK): ölçüm noktası ERP'ye yazılmış en büyük GİB\n"
        + "    -- numarasıdır. Hiç bağlanmış belge yoksa 0 → eşik baraja düşer (eski davranış).\n"
        + "    SELECT @eirBoslukEsigi = ISNULL(\n"
        + "        (SELECT MAX(e.eir_gib_sira) + 1\n"
        + "           FROM dbo.E_IRSALIYE_DETAYLARI e\n"
        + "          WHERE e.eir_evrak_tip = 1 AND e.eir_evrakno_seri = @eirSeri\n"
        + "            AND e.eir_stok_konsinye = 0 AND e.eir_normal_iade = 0 AND e.eir_tip = 1\n"
        + "            AND ISNULL(e.eir_gib_sira, 0) > 0), 0);\n"
        + "    IF @eirBoslukEsigi < @eirBaraj SET @eirBoslukEsigi = @eirBaraj;\n"
        + "\n"
        + "    SELECT @eirBosluk = ISNULL(\n"
        + "               (MAX(s.sth_evrakno_sira) - MIN(s.sth_evrakno_sira) + 1)\n"
        + "               - COUNT(DISTINCT s.sth_evrakno_sira), 0)\n"
        + "    FROM dbo.STOK_HAREKETLERI s\n"
        + "    WHERE s.sth_evrakno_seri = @eirSeri\n"
        + "      AND s.sth_evraktip     = 1\n"
        + "      AND s.sth_evrakno_sira >= @eirBoslukEsigi;\n"
        + "END\n"
        + "\n"
        + "-- Tek geçiş, koşullu agregasyon. \"Gönderildi mi\" sorusunun tek doğru cevabı\n"
        + "-- eir_gonderildi_fl'dir — gib alanları gönderilmemiş evrakta da dolu olabiliyor.\n"
        + "SELECT\n"
        + "    @eirSeri AS seri,\n"
        + "    SUM(CASE WHEN u.gonderilmis=0 THEN 1 ELSE 0 END)                          AS bekleyen,\n"
        + "    SUM(CASE WHEN u.gonderilmis=0 AND u.yas >= 48 THEN 1 ELSE 0 END)          AS yasi_asan,\n"
        + "    MIN(CASE WHEN u.gonderilmis=0 THEN u.sira END)                            AS siradaki_sira,\n"
        + "    MAX(CASE WHEN u.gonderilmis=0 THEN u.yas END)                             AS en_eski_saat,\n"
        + "    -- Sapma: YALNIZ baraj'dan itibaren (baraj öncesi 291 hasar kapatılamaz).\n"
        + "    -- Ölçüt 22.08.2026'da DEĞİŞTİ. Eskiden gib_sira <> sira sayılıyordu; o fark\n"
        + "    -- GÖNDERİLMEDEN SİLİNMİŞ evrak numarasıyla da oluşur ve KALICIDIR — sayaç kalıcı\n"
        + "    -- kırmızı kalır, YENİ sapmayı görünmez kılar (guard'ın aynı hatası, bkz.\n"
        + "    -- EIrsaliyeGonderimService GUARD A). Kaymayı ÜRETEN durum tektir: belge gönderilmiş\n"
        + "    -- görünüp numara ALMAMIŞTIR. Pay guard ile aynı 60 dk; damgasız belge sayılmaz.\n"
        + "    SUM(CASE WHEN u.sira >= @eirBaraj AND u.gonderilmis=1 AND u.gib_sira = 0\n"
        + "                  AND u.gonderim_t IS NOT NULL\n"
        + "                  AND DATEDIFF(MINUTE, u.gonderim_t, GETDATE()) >= 60\n"
        + "             THEN 1 ELSE 0 END)                                               AS sira_uyumsuz,\n"
        + "    MAX(CASE WHEN u.gonderilmis=1 THEN u.gonderim_t END)                      AS son_gonderim,\n"
        + "    -- Boşluk yukarıda, evrak numarası tablosundan hesaplandı (MAX-MIN+1 eksi\n"
        + "    -- COUNT(DISTINCT) tam olarak eksik numara sayısıdır). Eşik sonrası hiç belge yoksa 0.\n"
        + "    @eirBosluk                                                                AS bosluk,\n"
        + "    @eirBoslukEsigi                                                           AS bosluk_esigi,\n"
        + "    @eirBaraj    AS baraj_sira,\n"
        + "    @eirBarajVar AS baraj_var,\n"
        + "    @eirAktif    AS otomatik,\n"
        + "    -- Kartın en ağır alanı. Duraklama = \"yeni belge GİB'e GİTMİYOR ve kendiliğinden\n"
        + "    -- düzelmeyecek\"; sayaçlardan bağımsızdır ve onlar 0 iken de doğru olabilir.\n"
        + "    @eirDuraklatildi     AS duraklatildi,\n"
        + "    @eirDuraklatmaNedeni AS duraklatma_nedeni,\n"
        + "    @eirDuraklatmaT      AS duraklatma_t,\n"
        + "    -- Duraklamayla KARIŞTIRILMAMALI: duraklamış kuyruk da her 15 dakikada bir koşar\n"
        + "    -- (bağlama geçişi duraklamada da çalışır), yani bu damganın bayatlaması AYRI bir\n"
        + "    -- arızadır — servis hiç uyanmıyor demektir.\n"
        + "    @eirSonKosuT         AS son_kosu_t,\n"
        + "    @eirSonKosuSonuc     AS son_kosu_sonuc\n"
        + "FROM (\n"
        + "    SELECT\n"
        + "        e.eir_evrakno_sira                          AS sira,\n"
        + "        CAST(ISNULL(e.eir_gonderildi_fl,0) AS INT)  AS gonderilmis,\n"
        + "        ISNULL(e.eir_gib_sira, 0)                   AS gib_sira,\n"
        + "        NULLIF(e.eir_gonderim_tarihi,\n"
        + "               CONVERT(datetime,'1899-12-30'))      AS gonderim_t,\n"
        + "        DATEDIFF(HOUR, e.eir_create_date, GETDATE()) AS yas\n"
        + "    FROM dbo.E_IRSALIYE_DETAYLARI e\n"
        + "    WHERE e.eir_evrak_tip     = 1\n"
        + "      AND e.eir_stok_konsinye = 0\n"
        + "      AND e.eir_normal_iade   = 0\n"
        + "      AND e.eir_tip           = 1\n"
        + "      AND e.eir_evrakno_seri  = @eirSeri\n"
        + "      AND ISNULL(e.eir_iptal, 0) = 0\n"
        + "      -- Öksüz kayıt (kalemleri iptalli, stok hareketi kalmamış) BEKLEYEN sayılmaz;\n"
        + "      -- canlıda 277 bekleyenin 3'ü böyle. Gönderilmişlerde kontrol gereksiz.\n"
        + "      -- ⚠ İADE SÜZÜLMEZ (26.08.2026): iade irsaliyesi de kuyruğa girip gönderiliyor,\n"
        + "      -- dolayısıyla BEKLEYEN sayılmalı. Süzüldüğü sürece iade evrakı hem bekleyen\n"
        + "      -- listesinden hem de ekrandan görünmez oluyordu.\n"
        + "      AND (ISNULL(e.eir_gonderildi_fl,0) = 1\n"
        + "           OR EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI s\n"
        + "                      WHERE s.sth_evrakno_seri = e.eir_evrakno_seri\n"
        + "                        AND s.sth_evrakno_sira = e.eir_evrakno_sira\n"
        + "                        AND s.sth_evraktip     = 1\n"
        + "                        AND s.sth_iptal        = 0))\n"
        + ") u;\n"
        + "\n";
    private const string IadeFiyatlamaSql = "-- ---------- 10) İade fiyatlama süpürücüsünün nabzı ----------\n"
        + "-- İki ayrı soru, tek satır: (a) süpürücü bugün/bu ay ne yaptı → APP tablosu,\n"
        + "-- (b) elde ne kaldı → Mikro'da bekleyen iade satırları. İkisi de tek geçiş,\n"
        + "-- korelasyonsuz; prod'da ölçüldü (28.08.2026): log ~10 ms, sth agregası ~150 ms.\n"
        + "-- Bu batch'in tamamı CommandTimeout=15 ile koşuyor, ekleme o bütçeye sığar.\n"
        + "--\n"
        + "-- GÜN/AY SINIRI TR'ye göre ama kolon UTC: sabit +3 uygulanır (Türkiye 2016'dan beri\n"
        + "-- yaz saati uygulamıyor). Sunucunun yerel saatine GÜVENİLMEZ — modülün geri kalanı da\n"
        + "-- (süpürücünün iş listesi) aynı şekilde DateTime.UtcNow.AddHours(3) kullanıyor.\n"
        + "DECLARE @iadeTr  datetime2 = DATEADD(hour, 3, SYSUTCDATETIME());\n"
        + "DECLARE @iadeGun datetime2 = DATEADD(hour, -3, CAST(CAST(@iadeTr AS date) AS datetime2));\n"
        + "DECLARE @iadeAy  datetime2 = DATEADD(hour, -3,\n"
        + "                     CAST(DATEFROMPARTS(YEAR(@iadeTr), MONTH(@iadeTr), 1) AS datetime2));\n"
        + "DECLARE @iadeBos uniqueidentifier = '00000000-0000-0000-0000-000000000000';\n"
        + "\n"
        + "SELECT l.bugun_belge, l.bugun_fiyatlanan, l.bugun_fiyatlanmayan,\n"
        + "       l.ay_belge,    l.ay_fiyatlanan,    l.ay_fiyatlanmayan,\n"
        + "       l.son_islem_utc,\n"
        + "       m.bekleyen_satir, m.bekleyen_belge, m.kilitli_satir\n"
        + "FROM (\n"
        + "    -- Belge sayısı YALNIZ fiyat yazılan satırlardan: süpürücü işlediği her belgeyi\n"
        + "    -- (hiçbir satırı eşleşmese de) kilitleyip log'a bir satır düşüyor; o kayıtları\n"
        + "    -- saymak \"bugün N irsaliye fiyatlandı\" sözünü yalan yapardı.\n"
        + "    SELECT\n"
        + "      COUNT(DISTINCT CASE WHEN olusturma_t >= @iadeGun AND detay LIKE @iadeFiyatDeseni\n"
        + "            THEN CONCAT(ISNULL(seri, N''), N'|', sira) END)                        AS bugun_belge,\n"
        + "      SUM(CASE WHEN olusturma_t >= @iadeGun AND detay LIKE @iadeFiyatDeseni THEN 1 ELSE 0 END) AS bugun_fiyatlanan,\n"
        + "      SUM(CASE WHEN olusturma_t >= @iadeGun AND detay LIKE @iadeKdvDeseni   THEN 1 ELSE 0 END) AS bugun_fiyatlanmayan,\n"
        + "      COUNT(DISTINCT CASE WHEN olusturma_t >= @iadeAy  AND detay LIKE @iadeFiyatDeseni\n"
        + "            THEN CONCAT(ISNULL(seri, N''), N'|', sira) END)                        AS ay_belge,\n"
        + "      SUM(CASE WHEN olusturma_t >= @iadeAy  AND detay LIKE @iadeFiyatDeseni THEN 1 ELSE 0 END) AS ay_fiyatlanan,\n"
        + "      SUM(CASE WHEN olusturma_t >= @iadeAy  AND detay LIKE @iadeKdvDeseni   THEN 1 ELSE 0 END) AS ay_fiyatlanmayan,\n"
        + "      MAX(olusturma_t)                                                             AS son_islem_utc\n"
        + "    FROM dbo.APP_IRSALIYE_FIYAT_LOG\n"
        + "    WHERE aksiyon = 'iade-fiyatla'\n"
        + ") l\n"
        + "CROSS JOIN (\n"
        + "    -- Bekleyen = faturalanmamış satış iadesi satırı. Süzgeç süpürücününkiyle AYNI olmak\n"
        + "    -- zorunda (sth_tip=0 + normal_iade=1 + fat_uid boş + müşteri carisi); ayrışırsa kart\n"
        + "    -- süpürücünün hiç görmediği satırları \"bekliyor\" diye gösterir.\n"
        + "    SELECT COUNT(*)                                                  AS bekleyen_satir,\n"
        + "           COUNT(DISTINCT CONCAT(sth_evrakno_seri, N'|', sth_evrakno_sira)) AS bekleyen_belge,\n"
        + "           SUM(CAST(sth_kilitli AS int))                             AS kilitli_satir\n"
        + "    FROM dbo.STOK_HAREKETLERI\n"
        + "    WHERE sth_iptal = 0\n"
        + "      AND sth_tip = 0 AND ISNULL(sth_normal_iade, 0) = 1\n"
        + "      AND sth_fat_uid = @iadeBos\n"
        + "      AND sth_cari_kodu LIKE N'120.%'\n"
        + ") m;";

    /// <summary>
    /// Kapalı bölümlerin sorgusu batch'e hiç girmez; yerine aynı ilk sütunla boş küme dönen
    /// bir yer tutucu konur, böylece sonuç kümelerinin sırası bozulmaz.
    /// </summary>
    internal static string SqlKur(bool eIrsaliye, bool iadeFiyatlama)
    {
        // The order of concatenation fixes the result-set order, and NabziGetirAsync reads sets 9
        // and 10 last, so any new section must come after them or every NextResultAsync in between
        // shifts. Each disabled slot yields exactly one empty set, the same count as the real
        // section.
        return NabizSqlBasi + CihazSql + NabizSqlGunluk
            + (eIrsaliye ? EIrsaliyeSql : EIrsaliyeKapaliSql)
            + (iadeFiyatlama ? IadeFiyatlamaSql : IadeFiyatlamaKapaliSql);
    }

    /// <summary>
    /// Zero-row set carrying the seri column; ReadAsync returns false on it, so the e-dispatch card
    /// stays null, just as with a real section that finds no series.
    /// </summary>
    private const string EIrsaliyeKapaliSql =
        "-- 9) e-İRSALİYE: bölüm bu kurulumda KAPALI (Moduller:Irsaliye) — Mikro e-irsaliye tablolarına DOKUNULMAZ.\n"
        + "SELECT CAST(NULL AS NVARCHAR(20)) AS seri WHERE 1 = 0;\n";
    /// <summary>
    /// Zero-row set taking section 10's slot; ReadAsync returns false on it, so the return-pricing
    /// part of NabizDto stays null.
    /// </summary>
    private const string IadeFiyatlamaKapaliSql =
        "-- ---------- 10) İade fiyatlama: bölüm bu kurulumda KAPALI — APP_IRSALIYE_FIYAT_LOG ve STOK_HAREKETLERI'ne DOKUNULMAZ.\n"
        + "SELECT CAST(0 AS INT) AS bugun_belge WHERE 1 = 0;";

    /// <summary>
    /// Runs the whole batch on one connection and maps each result set into a part of NabizDto. A
    /// null bolumler turns both optional sections on, and cihazlarDahil false keeps the device sets
    /// but empties them. Reads must follow the batch's section order. An empty set simply gives an
    /// empty list, but a missing summary row in set 2 throws InvalidOperationException.
    /// </summary>
    public async Task<NabizDto> NabziGetirAsync(
        bool cihazlarDahil = true,
        NabizBolumKumesi? bolumler = null,
        CancellationToken ct = default)
    {
        // Declared before the command and reader, so disposal runs in reverse: reader first, then
        // command, then connection.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // A missing section set counts as enabled; these flags choose real or zero-row SQL for
        // sections 9 and 10.
        using var cmd = new SqlCommand(SqlKur(
            bolumler?.EIrsaliye ?? true, bolumler?.IadeFiyatlama ?? true), conn);
        // The timeout covers the whole batch, including the e-dispatch and return-pricing
        // sections; on expiry SqlClient throws and the exception propagates, so no partly filled
        // NabizDto is returned.
        cmd.CommandTimeout = 15;
        // Bound even when section 10 is disabled; when it runs, its LIKE filters read these
        // values, so their text decides which log lines count as priced or unpriced.
        cmd.Parameters.AddWithValue("@iadeFiyatDeseni", "fiyat %");
        cmd.Parameters.AddWithValue("@iadeKdvDeseni", "KDV %");
        // A null group keeps every user in sections 7 and 7b; filtering by group is reachable only
        // through CihazlariGetirAsync.
        CihazParametreleriniEkle(cmd, cihazlarDahil, grup: null);

        // One reader serves all eleven result sets, and only the current set can be read, so the
        // blocks below must run in batch order.
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // 1) Şimdi online
        var onlineler = new List<NabizOnlineKullaniciDto>();
        // Section 1 rows come newest activity first, already limited by SQL to the last 90 seconds
        // and to users not marked hidden.
        while (await reader.ReadAsync(ct))
        {
            onlineler.Add(new NabizOnlineKullaniciDto(
                Convert.ToInt32(reader["id"]),
                reader["kullanici_adi"] as string,
                reader["ad_soyad"] as string,
                Convert.ToDateTime(reader["son_aktiflik_tarihi"])));
        }
        // The count is taken from the list itself, so it always agrees with the rows shown.
        var simdi = new NabizSimdiDto(onlineler.Count, onlineler);

        // 2) Bugün
        if (!await reader.NextResultAsync(ct) || !await reader.ReadAsync(ct))
            throw new InvalidOperationException("Bugün özeti dönmedi.");
        // Section 2 aggregates without GROUP BY, so a row always comes back. On a day with no logs
        // COUNT gives 0 but SUM gives NULL, hence the DBNull checks. The window starts at TR
        // midnight in UTC: for TR date D, @bugunUtc is 21:00 UTC on the day before D.
        var bugun = new NabizBugunDto(
            reader["aktif_kullanici"] is DBNull ? 0 : Convert.ToInt32(reader["aktif_kullanici"]),
            reader["toplam_cagri"]    is DBNull ? 0 : Convert.ToInt32(reader["toplam_cagri"]),
            reader["polling_cagri"]   is DBNull ? 0 : Convert.ToInt32(reader["polling_cagri"]),
            reader["hata_sayisi"]     is DBNull ? 0 : Convert.ToInt32(reader["hata_sayisi"]));

        // 3) Sürüm dağılımı — bir sürümün satırları bitişik geliyor; grup başına bir NabizSurumDto.
        await reader.NextResultAsync(ct);
        // Section 3 rows are folded into one NabizSurumDto per version in a single pass over the
        // sorted set.
        var surumler = new List<NabizSurumDto>();
        // Version of the group being built; it is null only before the first row.
        string? mevcutSurum = null;
        var mevcutSurumKullanicilari = new List<NabizSurumKullaniciDto>();
        while (await reader.ReadAsync(ct))
        {
            // Section 3 filters app_version IS NOT NULL, so ToString never sees DBNull here.
            var surum = reader["app_version"].ToString()!;
            // A new group starts whenever the version differs from the previous row. This relies
            // on SQL keeping a version's rows adjacent, which the ORDER BY ensures by breaking
            // ties on app_version after user count and last activity. Example: rows 2.1, 2.1, 2.0
            // give two groups, whereas rows arriving 2.1, 2.0, 2.1 would give two separate 2.1
            // entries.
            if (mevcutSurum == null || mevcutSurum != surum)
            {
                // Closes the previous group before switching; a fresh list is then created, so the
                // finished DTO keeps its own list.
                if (mevcutSurum != null)
                    surumler.Add(SurumOlustur(mevcutSurum, mevcutSurumKullanicilari));
                mevcutSurum = surum;
                mevcutSurumKullanicilari = new List<NabizSurumKullaniciDto>();
            }
            // One row per user on this version, already ordered by call count within the version.
            mevcutSurumKullanicilari.Add(new NabizSurumKullaniciDto(
                Convert.ToInt32(reader["kullanici_id"]),
                reader["kullanici_adi"] as string,
                reader["ad_soyad"] as string,
                Convert.ToInt32(reader["cagri"]),
                Convert.ToDateTime(reader["son_aktivite"])));
        }
        // Flushes the last group, which the loop never closes; skipped when section 3 returned no
        // rows.
        if (mevcutSurum != null)
            surumler.Add(SurumOlustur(mevcutSurum, mevcutSurumKullanicilari));

        // 4) Çok çağrılan + 5) Yavaş + 6) Hata
        await reader.NextResultAsync(ct);
        // Sections 4 and 5 return the same columns, so one reader helper serves both.
        var cokCagrilan = await EndpointListeOkuAsync(reader, ct);
        await reader.NextResultAsync(ct);
        var yavas = await EndpointListeOkuAsync(reader, ct);
        await reader.NextResultAsync(ct);
        // Section 6 rows arrive with expected responses and non-route requests already removed by
        // the SQL.
        var hatalar = new List<NabizHataDto>();
        while (await reader.ReadAsync(ct))
        {
            hatalar.Add(new NabizHataDto(
                reader["method"].ToString()!,
                reader["route"].ToString()!,
                Convert.ToInt32(reader["status_code"]),
                Convert.ToInt32(reader["adet"])));
        }

        // 7) + 7b) Aktif cihazlar ve platform kullanımı
        await reader.NextResultAsync(ct);
        // Consumes sets 7 and 7b; CihazlariOkuAsync advances between them itself, so only one
        // NextResultAsync is needed here.
        var cihazlar = await CihazlariOkuAsync(reader, ct);

        // 8) Son 7 gün — SQL TR'ye göre grupladığı için ayrı UTC karşılaştırması yaparsak sınır sapar; C# günleri üretip dict'ten çekiyor.
        await reader.NextResultAsync(ct);
        // Groups section 8 rows by TR date, so the seven days can be built in calendar order
        // below, including days that have no rows.
        var gunlukMap = new Dictionary<DateTime, List<NabizGunlukKullaniciDto>>();
        while (await reader.ReadAsync(ct))
        {
            // tr_gun is a DATE; .Date normalizes it to midnight so the key matches the values
            // produced by bugunTr.AddDays.
            var tarih = Convert.ToDateTime(reader["tr_gun"]).Date;
            if (!gunlukMap.TryGetValue(tarih, out var liste))
            {
                liste = new List<NabizGunlukKullaniciDto>();
                gunlukMap[tarih] = liste;
            }
            // Rows arrive by day descending and interaction descending, so each day's list keeps
            // the SQL's ranking.
            liste.Add(new NabizGunlukKullaniciDto(
                Convert.ToInt32(reader["kullanici_id"]),
                reader["kullanici_adi"] as string,
                reader["ad_soyad"] as string,
                Convert.ToInt32(reader["cagri"]),
                Convert.ToInt32(reader["polling_cagri"]),
                Convert.ToDateTime(reader["son_aktivite"])));
        }

        // Uses the same fixed +3 offset the SQL applies for tr_gun, so the keys line up. Example:
        // at 22:30 UTC this is already the next calendar day.
        var bugunTr = DateTime.UtcNow.AddHours(3).Date;
        var gunluk = new List<NabizGunlukDto>(7);
        // i = 0 is today and i = 6 the oldest day, matching the SQL window that starts six TR days
        // back.
        for (var i = 0; i < 7; i++)
        {
            var gun = bugunTr.AddDays(-i);
            // Days with no logged user get an empty list, so the result always has seven entries.
            var kullanicilar = gunlukMap.TryGetValue(gun, out var liste) ? liste : new List<NabizGunlukKullaniciDto>();
            // Per-day totals are summed from the user rows, so they cover only calls with a user
            // id, the same filter section 8 applies.
            gunluk.Add(new NabizGunlukDto(
                gun.ToString("yyyy-MM-dd"),
                kullanicilar.Count,
                kullanicilar.Sum(u => u.Cagri),
                kullanicilar.Sum(u => u.PollingCagri),
                kullanicilar));
        }

        // 9) e-İrsaliye gönderim nabzı — seri yoksa kart gösterilmez (null).
        NabizEIrsaliyeDto? eIrsaliye = null;
        // Either call returns false when the set has no row, which happens for the
        // disabled-section set, and eIrsaliye then stays null.
        if (await reader.NextResultAsync(ct) && await reader.ReadAsync(ct))
        {
            // A null or blank series means neither a recent document nor a stored series was
            // found, and the card is omitted.
            var seri = reader["seri"] as string;
            if (!string.IsNullOrWhiteSpace(seri))
            {
                // baraj_var is 1 only when the settings row had a non-null baraj_sira, so it
                // separates having no baraj from a baraj of 0; ISNULL turned both into 0 in
                // baraj_sira.
                var barajVar = reader["baraj_var"] is not DBNull && Convert.ToBoolean(reader["baraj_var"]);

                // Gap threshold example: a highest linked number of 120 gives a threshold of 121,
                // and if the baraj is 150 the threshold is raised to 150. The 48-hour constant
                // passed here must match the literal used for yasi_asan in section 9. baraj_sira
                // is reported only when baraj_var is true, and otomatik is true only when the
                // setting is active and a baraj exists. Nullable fields stay null when nothing is
                // pending, because MIN and MAX over no matching rows return NULL.
                eIrsaliye = new NabizEIrsaliyeDto(
                    seri.Trim(),
                    reader["bekleyen"]          is DBNull ? 0 : Convert.ToInt32(reader["bekleyen"]),
                    reader["yasi_asan"]         is DBNull ? 0 : Convert.ToInt32(reader["yasi_asan"]),
                    OlgunlasmaEsikSaat,
                    reader["siradaki_sira"]     is DBNull ? null : Convert.ToInt32(reader["siradaki_sira"]),
                    reader["en_eski_saat"]      is DBNull ? null : Convert.ToInt32(reader["en_eski_saat"]),
                    reader["sira_uyumsuz"]      is DBNull ? 0 : Convert.ToInt32(reader["sira_uyumsuz"]),
                    reader["son_gonderim"]      is DBNull ? null : Convert.ToDateTime(reader["son_gonderim"]),
                    reader["bosluk"]            is DBNull ? 0 : Convert.ToInt32(reader["bosluk"]),
                    reader["bosluk_esigi"]      is DBNull ? null : Convert.ToInt32(reader["bosluk_esigi"]),
                    barajVar ? Convert.ToInt32(reader["baraj_sira"]) : null,
                    reader["otomatik"]          is not DBNull && Convert.ToBoolean(reader["otomatik"]) && barajVar,
                    reader["duraklatildi"]      is not DBNull && Convert.ToBoolean(reader["duraklatildi"]),
                    reader["duraklatma_nedeni"] as string,
                    reader["duraklatma_t"]      is DBNull ? null : Convert.ToDateTime(reader["duraklatma_t"]),
                    reader["son_kosu_t"]        is DBNull ? null : Convert.ToDateTime(reader["son_kosu_t"]),
                    reader["son_kosu_sonuc"]    as string);
            }
        }

        // 10) İade fiyatlama: süpürücünün nabzı + elde kalanlar.
        IsYeriApi.Contracts.Gelistirici.NabizIadeFiyatlamaDto? iadeFiyatlama = null;
        // When enabled, section 10 always yields one row and when disabled none, so a null
        // iadeFiyatlama means the section was off.
        if (await reader.NextResultAsync(ct) && await reader.ReadAsync(ct))
        {
            // IntOku turns NULL into 0. SUM over no rows is NULL, for example kilitli_satir when
            // nothing is pending, while COUNT still gives 0.
            var bugunBelge = IntOku("bugun_belge", reader);
            var bugunFiyat = IntOku("bugun_fiyatlanan", reader);
            var bugunBos   = IntOku("bugun_fiyatlanmayan", reader);
            var ayBelge    = IntOku("ay_belge", reader);
            var ayFiyat    = IntOku("ay_fiyatlanan", reader);
            var ayBos      = IntOku("ay_fiyatlanmayan", reader);
            var bekleyenS  = IntOku("bekleyen_satir", reader);
            var bekleyenB  = IntOku("bekleyen_belge", reader);
            var kilitliS   = IntOku("kilitli_satir", reader);
            // Null when the log holds no 'iade-fiyatla' row at all; the value stays in UTC as
            // stored.
            DateTime? sonIslem = reader["son_islem_utc"] is DBNull ? null : Convert.ToDateTime(reader["son_islem_utc"]);

            // Named arguments keep the nine integer counters from being passed in the wrong
            // positions.
            iadeFiyatlama = new IsYeriApi.Contracts.Gelistirici.NabizIadeFiyatlamaDto(
                BugunBelge: bugunBelge,
                BugunFiyatlanan: bugunFiyat,
                BugunFiyatlanmayan: bugunBos,
                AyBelge: ayBelge,
                AyFiyatlanan: ayFiyat,
                AyFiyatlanmayan: ayBos,
                BekleyenSatir: bekleyenS,
                BekleyenBelge: bekleyenB,
                KilitliSatir: kilitliS,
                SonIslemUtc: sonIslem);
        }

        // Argument order must follow NabizDto's constructor; the last value carries the keys of
        // bolumler, and it is null when no section set was given.
        return new NabizDto(
            simdi,
            bugun,
            surumler,
            cokCagrilan,
            yavas,
            hatalar,
            cihazlar,
            gunluk,
            eIrsaliye,
            iadeFiyatlama,
            null,
            bolumler?.Anahtarlar
        );
    }

    /// <summary>
    /// Runs only sections 7 and 7b, with devices always included and the group filter applied, and
    /// parses them with the same reader helper the full pulse uses.
    /// </summary>
    public async Task<IReadOnlyList<NabizKullaniciCihazlariDto>> CihazlariGetirAsync(string? grup, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // CihazSql uses none of the batch's table variables, so it can run as its own command.
        using var cmd = new SqlCommand(CihazSql, conn);
        cmd.CommandTimeout = 15;
        CihazParametreleriniEkle(cmd, cihazlarDahil: true, grup);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await CihazlariOkuAsync(reader, ct);
    }

    /// <summary>
    /// Binds the two parameters CihazSql needs; both of its queries test them, so any command whose
    /// text contains CihazSql must call this first.
    /// </summary>
    private static void CihazParametreleriniEkle(SqlCommand cmd, bool cihazlarDahil, string? grup)
    {
        // A value of 0 makes both device queries return zero rows while still producing both
        // result sets.
        cmd.Parameters.Add("@cihazlarDahil", System.Data.SqlDbType.Bit).Value = cihazlarDahil;
        // A null group is sent as DBNull, so the SQL's IS NULL branch keeps all users.
        cmd.Parameters.Add("@cihazGrubu", System.Data.SqlDbType.NVarChar, 20).Value =
            (object?)grup ?? DBNull.Value;
    }

    /// <summary>
    /// Expects the reader to be on set 7 and leaves it after set 7b has been fully read. Users are
    /// merged across both sets by id. A user seen only through traffic, such as a Windows client,
    /// appears with no devices, and a user with a token but no traffic in 30 days appears with no
    /// platforms.
    /// </summary>
    private static async Task<List<NabizKullaniciCihazlariDto>> CihazlariOkuAsync(SqlDataReader reader, CancellationToken ct)
    {
        // Keyed by user id; the dictionary's order is not used, because the result is re-sorted at
        // the end.
        var kullaniciCihazTablosu = new Dictionary<int, KullaniciCihazBirikimi>();

        // 1) Push token kümesi.
        while (await reader.ReadAsync(ct))
        {
            var kullaniciId = Convert.ToInt32(reader["kullanici_id"]);
            // Gets or creates the entry; the name fields come from whichever set first mentions
            // the user.
            var birikim = KullaniciBirikimiBul(
                kullaniciCihazTablosu,
                kullaniciId,
                reader["kullanici_adi"].ToString() ?? "",
                reader["ad_soyad"] as string);

            // AppSurum is left null here and filled at the end, once the platform rows of set 7b
            // are known.
            birikim.Cihazlar.Add(new NabizCihazDto(
                TokenId:        Convert.ToInt32(reader["id"]),
                Platform:       reader["platform"].ToString() ?? "android",
                CihazAdi:       reader["cihaz_adi"] as string,
                OsSurum:        reader["os_surum"]  as string,
                SonGuncellemeUtc: Convert.ToDateTime(reader["son_guncelleme"]),
                AppSurum:       null));
        }

        // 7b) Platform kullanımı — token yazmayan cihazlar (Windows) burada görünür.
        await reader.NextResultAsync(ct);
        // Set 7b rows; a user id that never appeared in set 7 creates a new entry here.
        while (await reader.ReadAsync(ct))
        {
            var kullaniciId = Convert.ToInt32(reader["kullanici_id"]);
            var birikim = KullaniciBirikimiBul(
                kullaniciCihazTablosu,
                kullaniciId,
                reader["kullanici_adi"].ToString() ?? "",
                reader["ad_soyad"] as string);
            var platform = reader["platform"].ToString() ?? "";
            // The last flag says whether the user also has a push token on the same platform. It
            // is correct only because every set 7 row has already been read into Cihazlar.
            // Example: a user with an android token and both android and windows traffic gets true
            // for android and false for windows.
            birikim.Platformlar.Add(new NabizPlatformKullanimDto(
                platform,
                Convert.ToInt32(reader["cagri"]),
                Convert.ToDateTime(reader["son_kullanim"]),
                reader["app_surum"] as string,
                birikim.Cihazlar.Any(c => string.Equals(c.Platform, platform, StringComparison.OrdinalIgnoreCase))));
        }

        // Users are sorted by name ignoring case. Each device is copied with the app version of
        // the matching platform row, and the version stays null when that platform had no traffic
        // in the last 30 days.
        return kullaniciCihazTablosu.Values
            .OrderBy(b => b.KullaniciAdi, StringComparer.OrdinalIgnoreCase)
            .Select(b => new NabizKullaniciCihazlariDto(
                b.KullaniciId, b.KullaniciAdi, b.AdSoyad,
                b.Cihazlar
                    .Select(c => c with { AppSurum = PlatformSurumu(b.Platformlar, c.Platform) })
                    .ToList(),
                b.Platformlar))
            .ToList();
    }

    /// <summary>
    /// The list is never empty, because a group is opened only when a row is read, so Max always
    /// has a value. Count equals the number of users on the version, since SQL returns one row per
    /// (version, user).
    /// </summary>
    private static NabizSurumDto SurumOlustur(string surum, List<NabizSurumKullaniciDto> kullanicilar)
        => new NabizSurumDto(
            surum,
            kullanicilar.Count,
            kullanicilar.Max(u => u.SonAktiviteUtc),
            kullanicilar);

    /// <summary>
    /// Returns the first platform row with the same name, ignoring case; 7b has one row per (user,
    /// platform), so at most one matches. Null when none matches.
    /// </summary>
    private static string? PlatformSurumu(List<NabizPlatformKullanimDto> platformlar, string platform)
        => platformlar
            .FirstOrDefault(p => string.Equals(p.Platform, platform, StringComparison.OrdinalIgnoreCase))
            ?.AppSurum;

    /// <summary>
    /// Creates the entry on first sight and reuses it afterwards; later rows carrying different
    /// name values for the same id do not overwrite it.
    /// </summary>
    private static KullaniciCihazBirikimi KullaniciBirikimiBul(
        Dictionary<int, KullaniciCihazBirikimi> tablo, int kullaniciId, string kullaniciAdi, string? adSoyad)
    {
        if (!tablo.TryGetValue(kullaniciId, out var birikim))
        {
            birikim = new KullaniciCihazBirikimi(kullaniciId, kullaniciAdi, adSoyad);
            tablo[kullaniciId] = birikim;
        }
        return birikim;
    }

    /// <summary>
    /// Reads the current set to its end and does not advance, so the caller must call
    /// NextResultAsync; an empty set returns an empty list.
    /// </summary>
    private static async Task<List<NabizEndpointDto>> EndpointListeOkuAsync(SqlDataReader reader, CancellationToken ct)
    {
        var liste = new List<NabizEndpointDto>();
        while (await reader.ReadAsync(ct))
        {
            liste.Add(new NabizEndpointDto(
                reader["method"].ToString()!,
                reader["route"].ToString()!,
                Convert.ToInt32(reader["cagri"]),
                Convert.ToInt32(reader["ort_ms"]),
                Convert.ToInt32(reader["max_ms"]),
                Convert.ToBoolean(reader["polling"])));
        }
        return liste;
    }

    /// <summary>
    /// NULL becomes 0 instead of throwing, as Convert.ToInt32 does on DBNull.
    /// </summary>
    private static int IntOku(string ad, SqlDataReader reader)
        => reader[ad] is DBNull ? 0 : Convert.ToInt32(reader[ad]);

    /// <summary>
    /// Mutable per-user accumulator, used only while reading sets 7 and 7b; its lists are filled in
    /// place and then turned into NabizKullaniciCihazlariDto.
    /// </summary>
    private sealed class KullaniciCihazBirikimi
    {
        public KullaniciCihazBirikimi(int kullaniciId, string kullaniciAdi, string? adSoyad)
        {
            KullaniciId = kullaniciId;
            KullaniciAdi = kullaniciAdi;
            AdSoyad = adSoyad;
            // Both lists start empty, so a user found only in one set has an empty list, never
            // null, for the other.
            Cihazlar = new List<NabizCihazDto>();
            Platformlar = new List<NabizPlatformKullanimDto>();
        }

        public int KullaniciId { get; }
        public string KullaniciAdi { get; }
        public string? AdSoyad { get; }
        public List<NabizCihazDto> Cihazlar { get; }
        public List<NabizPlatformKullanimDto> Platformlar { get; }
    }
}
