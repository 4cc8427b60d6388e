/*
 * Reads a one-row health snapshot from SQL Server for the pulse alerts and keeps the open/closed
 * state of those alerts. GirdiGetirAsync sends one T-SQL batch that gathers the e-Irsaliye
 * settings, gap and order-drift counts, GIB-number mismatches on outgoing invoices, invoice-queue
 * stall and blocker data, and recent 5xx counts, then maps that row into a NabizUyariGirdisi. The
 * other methods work on dbo.APP_NABIZ_UYARI, keyed by kod: AcikDurumlarAsync lists open alerts
 * with their fingerprints, BildirildiYazAsync opens or reopens an alert after a notification,
 * TazeleAsync and IzGuncelleAsync touch an open alert, and KapatAsync closes it. Each method opens
 * its own connection. The alert-table methods catch the SQL errors that TabloYok matches, so a
 * database without that table yields null, false or a silent no-op.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Stateless apart from its injected dependencies, so calls do not depend on each other's order.
/// </summary>
public class NabizUyariRepository : INabizUyariRepository
{
    /// <summary>
    /// Every method asks this factory for a fresh open connection and disposes it through await
    /// using before it returns.
    /// </summary>
    readonly SqlConnectionFactory cf;
    /// <summary>
    /// Supplies GibNoPenceresiSaat, the look-back window in hours for the GIB-number check.
    /// </summary>
    readonly IOptions<NabizUyariOptions> ayar;
    /// <summary>
    /// Optional configuration passed to FaturaGonderimOptions.Oku to build the list of series open
    /// for sending; it may be null when the constructor is called without it.
    /// </summary>
    readonly Microsoft.Extensions.Configuration.IConfiguration? yapilandirma;

    public NabizUyariRepository(SqlConnectionFactory connectionFactory, IOptions<NabizUyariOptions> ayar,
        Microsoft.Extensions.Configuration.IConfiguration? yapilandirma = null)
    {
        cf = connectionFactory;
        this.ayar = ayar;
        this.yapilandirma = yapilandirma;
    }

    /// <summary>
    /// Runs the whole health batch in one round trip and turns its single result row into the input
    /// for the alert decision. The settings, queue and GIB sections each fall back to their
    /// declared defaults when their tables or conditions are missing, so callers always get a
    /// populated object.
    /// </summary>
    public async Task<NabizUyariGirdisi> GirdiGetirAsync(CancellationToken ct = default)
    {
        // Limits the window to 0–720 hours. A setting of 1000 becomes 720 and −5 becomes 0, and 0
        // turns the GIB-number section off in SQL.
        var pencere = Math.Clamp(ayar.Value.GibNoPenceresiSaat, 0, 720);
        // The series list depends on the current year from TrZaman.Simdi(), so the set of series
        // checked changes when that year changes.
        var gibSeriler = FaturaGonderimOptions.Oku(yapilandirma).BaglamaSerileri(TrZaman.Simdi().Year);
        // With no series, a zero window makes the SQL skip its IF @gibPencere > 0 block. The
        // mismatch counts then stay 0 and the last-document fields stay null, and the same window
        // value is returned as PencereSaat.
        if (gibSeriler.Count == 0) pencere = 0; // aktif seri yok → kural atlanır

        // One connection serves the whole batch. The table variable and the local variables live
        // only for this single execution.
        await using var cn = await cf.CreateOpenConnectionAsync(ct);
        // Runs as one batch that returns exactly one row. The settings and queue tables are read
        // through sp_executesql behind OBJECT_ID checks, so the batch still compiles when they are
        // absent, and their variables keep defaults such as 0 and NULL. The e-Irsaliye gap and
        // drift counts are computed only when a settings row, a series and a threshold all exist.
        // The reader below looks columns up by name, so renaming a column alias in the final
        // SELECT needs the matching change in C#.
        await using var cmd = new SqlCommand(@"
SET NOCOUNT ON;

DECLARE @ayarVar BIT = 0, @aktif BIT = 0, @barajSeri NVARCHAR(20) = NULL, @baraj INT = NULL,
        @duraklatildi BIT = 0, @neden NVARCHAR(500) = NULL,
        @duraklatmaT DATETIME2(0) = NULL, @sonKosuT DATETIME2(0) = NULL,
        @sonKosuSonuc NVARCHAR(500) = NULL;

-- OBJECT_ID + sp_executesql: tablo YOKSA (kurulum betiği koşmamış) toplu iş DERLENMEZ bile,
-- IF bloğu içinde olması kurtarmaz. Nabız kartı da aynı sarmalayıcıyı kullanıyor.
IF OBJECT_ID('dbo.APP_EIRSALIYE_AYAR', 'U') IS NOT NULL
BEGIN
    EXEC sp_executesql
        N'SELECT TOP 1 @v = 1, @a = aktif, @bs = baraj_seri, @b = baraj_sira,
                 @d = duraklatildi, @dn = duraklatma_nedeni,
                 @dt = duraklatma_t, @sk = son_kosu_t, @sks = son_kosu_sonuc
             FROM dbo.APP_EIRSALIYE_AYAR WHERE id = 1;',
        N'@v BIT OUTPUT, @a BIT OUTPUT, @bs NVARCHAR(20) OUTPUT, @b INT OUTPUT,
          @d BIT OUTPUT, @dn NVARCHAR(500) OUTPUT,
          @dt DATETIME2(0) OUTPUT, @sk DATETIME2(0) OUTPUT, @sks NVARCHAR(500) OUTPUT',
        @v = @ayarVar OUTPUT, @a = @aktif OUTPUT, @bs = @barajSeri OUTPUT, @b = @baraj OUTPUT,
        @d = @duraklatildi OUTPUT, @dn = @neden OUTPUT,
        @dt = @duraklatmaT OUTPUT, @sk = @sonKosuT OUTPUT, @sks = @sonKosuSonuc OUTPUT;
END

-- Seri SABİT DEĞİL: en son kesilen irsaliyenin serisi (yıl dönünce TIR26 -> TIR27 kendiliğinden
-- kayar). Nabız kartıyla BİREBİR aynı kural; iki yer farklı seri seçseydi sayılar tutmazdı.
DECLARE @seri NVARCHAR(20) = ISNULL((
    SELECT TOP 1 e.eir_evrakno_seri
    FROM dbo.E_IRSALIYE_DETAYLARI e
    WHERE e.eir_evrak_tip = 1 AND e.eir_stok_konsinye = 0
      AND e.eir_normal_iade = 0 AND e.eir_tip = 1
    ORDER BY e.eir_create_date DESC), @barajSeri);

DECLARE @bosluk INT = 0, @siraUyumsuz INT = 0, @boslukEsigi INT = NULL;

IF @ayarVar = 1 AND @seri IS NOT NULL AND @baraj IS NOT NULL
BEGIN
    -- BOŞLUK EŞİĞİ = MAX(baraj, sonGib + 1) -- BOŞLUK NÖBETİNİN KENDİ EŞİĞİ (25.08.2026).
    -- Nabız KARTI boşluğu barajdan itibaren sayıyor; nöbetçi SAYMAZ, çünkü bildirim ATILACAK
    -- bir şey olmalı. Eşiğin altındaki boşluk TARİHTİR: komşuları çoktan gönderilmiştir,
    -- IrsaliyeBoslukPlani zinciri reddeder ve boşluk KAPATILAMAZ. Nöbetin kendisi de o
    -- boşluklara ""hiç bakmaz"" ve kapatamadığı boşluk için kuyruğu DURAKLATMAZ (""kaçırılmış
    -- fırsat, arıza değil"").
    --
    -- Canlıda ölçüldü (07.09.2026): TIR26-8952 barajın (8845) üstünde ama cephenin çok
    -- altında -- 27.08'de gönderilmeden silinmiş, komşuları hizalı (8951->8951, 8953->8953),
    -- GİB sayacı kesintisiz, yani HASAR YOK. Kart bunu 11 gündür ""boşluk 1"" diye gösteriyor.
    -- Barajdan saysaydık nöbetçi ilk koşuda kapatılamaz bir boşluk için bildirim atar ve o
    -- uyarı sonsuza dek açık kalırdı -- bu kod tabanının iki kez düzelttiği ""kalıcı kırmızı""
    -- hatasının üçüncüsü.
    SELECT @boslukEsigi = ISNULL(
        (SELECT MAX(e.eir_gib_sira) + 1
         FROM dbo.E_IRSALIYE_DETAYLARI e
         WHERE e.eir_evrakno_seri = @seri AND ISNULL(e.eir_gib_sira, 0) > 0), 0);
    IF @boslukEsigi < @baraj SET @boslukEsigi = @baraj;

    -- Kaynak bilinçli olarak STOK_HAREKETLERI: sorulan soru ""bu numara DOLU mu"", ""e-belge
    -- kaydı var mı"" değil. İade irsaliyesi numarayı doldurur ama e-belge tarafından öksüz
    -- görünür ve BOŞLUK sanılırdı (25.08.2026, TIR26-8871).
    SELECT @bosluk = ISNULL(
               (MAX(s.sth_evrakno_sira) - MIN(s.sth_evrakno_sira) + 1)
               - COUNT(DISTINCT s.sth_evrakno_sira), 0)
    FROM dbo.STOK_HAREKETLERI s
    WHERE s.sth_evrakno_seri = @seri
      AND s.sth_evraktip     = 1
      AND s.sth_evrakno_sira >= @boslukEsigi;

    -- SIRA KAYMASI ölçütü 22.08.2026'da değişti: ""gib_sira <> sira"" GÖNDERİLMEDEN SİLİNMİŞ
    -- evrakla da oluşur ve KALICIDIR -> sayaç kalıcı kırmızı kalır, YENİ sapmayı gizler.
    -- Kaymayı ÜRETEN durum tektir: belge gönderilmiş görünüp numara ALMAMIŞTIR.
    -- Pay guard ile aynı 60 dk; damgasız belge sayılmaz.
    SELECT @siraUyumsuz = COUNT(*)
    FROM dbo.E_IRSALIYE_DETAYLARI e
    WHERE e.eir_evrak_tip     = 1
      AND e.eir_stok_konsinye = 0
      AND e.eir_normal_iade   = 0
      AND e.eir_tip           = 1
      AND e.eir_evrakno_seri  = @seri
      AND ISNULL(e.eir_iptal, 0) = 0
      AND e.eir_evrakno_sira >= @baraj
      AND ISNULL(e.eir_gonderildi_fl, 0) = 1
      AND ISNULL(e.eir_gib_sira, 0) = 0
      AND NULLIF(e.eir_gonderim_tarihi, CONVERT(datetime, '1899-12-30')) IS NOT NULL
      AND DATEDIFF(MINUTE, e.eir_gonderim_tarihi, GETDATE()) >= 60;
END

-- ---- FATURA GİB NUMARASI <-> EVRAK NUMARASI UYUŞMAZLIĞI ----
--
-- Beklenen numara belgenin KENDİ evrak numarasından türetilir: seri 'TEK26' -> 'TEK2026',
-- sıra 4754 -> '000004754'. Biçim canlıda 6.694/6.809 belgede birebir doğrulandı
-- (11.09.2026, 2026 yılı); temiz serilerde tek YANLIŞ POZİTİF yok (TEK25 240/240,
-- TKN25 60/60, TEA25 14/14, TMH26 11/11).
--
-- ÖLÇÜT 17.09.2026'DA DEĞİŞTİ: SAPMA DEĞİL, SAPMANIN DOĞDUĞU AN.
-- İlk sürüm ""gib <> beklenen"" diyordu. Bir belge BAŞKA SERİNİN numarasını yediğinde
-- (02.09.2026: TKA26-41 -> TKN2026000001170) o serinin sayacı KALICI kayar: TKN26'nın
-- 1170'ten 1221'e kadarki 52 belgesinin hepsi +1 oldu ve yıl dönene kadar öyle kalacak.
-- Eski ölçütle bu 52 belgenin HER BİRİ uyuşmaz sayılıyordu; parmak izi ""en son uyuşmayan
-- BELGE"" olduğu için gönderilen her yeni fatura yeni parmak izi üretip uyarıyı yeniden
-- açıyordu -> her fatura turunda bir push. 17.09.2026'da kullanıcı bunu ""gereksiz bildirim""
-- diye bildirdi; bu kod tabanının DÖRDÜNCÜ ""kalıcı kırmızı"" vakasıydı (öncekiler:
-- e-irsaliye sıra kayması 22.08, boşluk eşiği 25.08, 5xx kovası 07.09).
--
-- YENİ ÖLÇÜT: her belgenin OFSETİ (gib sırası - evrak sırası) hesaplanır ve AYNI SERİDEKİ
-- BİR ÖNCEKİ belgenin ofsetiyle kıyaslanır; uyarı yalnız ofset DEĞİŞİRSE açılır. Yani haber
-- ""numara yanlış"" değil, ""sayaçlar BU BELGEDE ayrıştı"" -- sabit ofset tarihtir, susar.
-- Seri farkı (başka serinin numarası) ofset zincirinden BAĞIMSIZ, her hâlükârda haberdir.
--
-- Zincirde ayrıca ""gib <> beklenen"" şartı var: ofseti tabana GERİ DÖNDÜREN belge
-- (11.09'da TEK26-4756, ofset -1 -> 0) numarası DOĞRU olan bir belgedir; onu bildirmek
-- ""TEK26-4756 -> ...4756 (beklenen ...4756)"" gibi kendi kendini yalanlayan bir metin
-- üretir ve parmak izini sağlam bir belgeye bağlardı.
--
-- CANLIDA GERİYE DÖNÜK DOĞRULANDI (17.09.2026): 11.09 TEK26-4754/4755 TAKASI iki belgeyle
-- hâlâ yakalanıyor; 02.09 TKA26-41 seri çalınması + onun bir arkaya ittiği TKA26-42
-- yakalanıyor; 08.09 TKN26-1170 (ofsetin doğduğu belge) yakalanıyor; ondan sonraki 51 TKN26
-- belgesi SUSUYOR. 2026 tamamı: eski ölçüt 131 belge -> yeni ölçüt 36 (15 seri + 21 sıra).
--
-- efi_tip=0 + efi_evrak_tipi=63 = BİZİM kestiğimiz fatura. Ölçüldü: tabloda 82.312 böyle
-- satır var ve gönderim damgası olanların TAMAMI (81.972) burada; gelen faturalar
-- (efi_tip=1, evrak_tipi=0, 26.921 satır) hiç damgalı değil. Süzgeç şart — gelen faturada
-- ""beklenen numara"" tedarikçinin serisinden hesaplanır ve hepsi yanlış pozitif olurdu.
--
-- ZAMAN TABANI YEREL: efi_gonderim_tarihi Mikro'nun damgası, bu yüzden GETDATE()
-- (yukarıdaki 60 dakikalık pay ile aynı gerekçe; 5xx penceresi GETUTCDATE() ile ölçülür).
--
-- MALİYET: 12 ms, yani ölçüt değişikliği turun bütçesine DOKUNMADI (11.09 ölçümü 12-14 ms).
-- Bedava değildi: ofseti tüm tarih boyunca LAG ile yürüten ilk deneme canlıda 400 ms sürdü
-- (17.09.2026 ölçüldü, 82 bin satırın sıralanması) -- pencere zincire uygulanamıyor, çünkü
-- penceredeki belgenin ÖNCEKİSİ günler önce gönderilmiş olabilir. Aşağıdaki OUTER APPLY aynı
-- sonucu veriyor (2026 tamamı: iki kurgu da 36 = 15 seri + 21 sıra) ama tabanı yalnız
-- pencerede kalan birkaç belge için, indeks seek'iyle arıyor. Tarih kolonunda indeks YOK
-- (mevcut dördü: efi_Guid / evrak_tipi+seri+sıra / gib_seri_sira / uuid+evrak_tipi) ve
-- gerekmiyor da; seek bunlardan ikincisinden geliyor.
DECLARE @gibSeriFarkli INT = 0, @gibSiraFarkli INT = 0,
        @gibSonBelge NVARCHAR(40) = NULL, @gibSonNo NVARCHAR(40) = NULL,
        @gibSonBeklenen NVARCHAR(40) = NULL;

-- IF dışında: koşullu DECLARE, pencere kapalıyken değişkeni tanımsız bırakırdı.
DECLARE @gibUyusmaz TABLE (
    belge NVARCHAR(40), gib NVARCHAR(40), beklenen NVARCHAR(40),
    seri_farkli BIT, gt DATETIME);

IF @gibPencere > 0
BEGIN
    DECLARE @gibBas DATETIME = DATEADD(HOUR, -@gibPencere, GETDATE());

    INSERT INTO @gibUyusmaz (belge, gib, beklenen, seri_farkli, gt)
    SELECT f.seri + N'-' + CAST(f.sira AS NVARCHAR(20)), f.gib, f.beklenen, f.seri_farkli, f.gt
    FROM (
        SELECT g.seri, g.sira, g.gib, g.onek, g.beklenen, g.gt,
               -- Seri mi sıra mı ayrıştı: numaranın son 9 hanesi sıra, öncesi seri. Sınır
               -- SABİT DEĞİL, beklenen numaradan ölçülür -- seri adları 5 ve 6 karakterli
               -- olabiliyor (TEK26 -> TEK2026, 7 hane; altı harfli bir seri 8 hane verir).
               CASE WHEN LEFT(g.gib, LEN(g.beklenen) - 9) <> LEFT(g.beklenen, LEN(g.beklenen) - 9)
                    THEN 1 ELSE 0 END AS seri_farkli,
               -- OFSET = GİB sayacı ile evrak sayacı arasındaki fark. TRY_CONVERT: son 9 hane
               -- rakam değilse NULL kalır ve belge kıyasa girmeden, doğrudan uyuşmaz sayılır.
               TRY_CONVERT(INT, RIGHT(g.gib, 9)) - g.sira AS ofset
        FROM (
            SELECT LTRIM(RTRIM(e.efi_evrakno_seri)) AS seri,
                   e.efi_evrakno_sira               AS sira,
                   LTRIM(RTRIM(e.efi_gib_seri_sira)) AS gib,
                   LEFT(LTRIM(RTRIM(e.efi_evrakno_seri)), LEN(LTRIM(RTRIM(e.efi_evrakno_seri))) - 2)
                     + N'20' + RIGHT(LTRIM(RTRIM(e.efi_evrakno_seri)), 2) AS onek,
                   LEFT(LTRIM(RTRIM(e.efi_evrakno_seri)), LEN(LTRIM(RTRIM(e.efi_evrakno_seri))) - 2)
                     + N'20' + RIGHT(LTRIM(RTRIM(e.efi_evrakno_seri)), 2)
                     + RIGHT(N'000000000' + CAST(e.efi_evrakno_sira AS NVARCHAR(20)), 9) AS beklenen,
                   e.efi_gonderim_tarihi AS gt
            FROM dbo.E_FATURA_ISLEMLERI e
            WHERE e.efi_iptal       = 0
              AND e.efi_tip         = 0
              AND e.efi_evrak_tipi  = 63
              -- YALNIZ KURULUMUN GÖNDERİME AÇIK SERİLERİ (FaturaGonderim:Seriler; 25.09.2026).
              -- Türetme kuralı yalnız o serilerde ölçüldü; başka düzenle numaralanan bir seri
              -- burada KALICI yanlış alarm üretirdi. Liste C# tarafında parametreyle kurulur.
              AND LTRIM(RTRIM(e.efi_evrakno_seri)) IN (/*GIB_SERILER*/)
              -- 'TEK26' -> LEFT(...,3) için en az 3 karakter şart; kısa/bozuk seride
              -- LEFT negatif uzunlukla patlardı.
              AND LEN(LTRIM(RTRIM(e.efi_evrakno_seri))) > 2
              AND ISNULL(LTRIM(RTRIM(e.efi_gib_seri_sira)), N'') <> N''
              AND NULLIF(e.efi_gonderim_tarihi, CONVERT(datetime, '1899-12-30')) IS NOT NULL
              AND e.efi_gonderim_tarihi >= @gibBas
        ) g
    ) f
    -- AYNI SERİDEKİ BİR ÖNCEKİ belgenin ofseti = serinin o andaki TABANI.
    -- Pencere zaten daralttığı için burada en fazla birkaç satır kalır ve her biri
    -- evrak_tipi+seri+sıra indeksinden TEK seek ile çözülür; ofseti tüm tarih boyunca
    -- LAG ile yürütmek de aynı sonucu verir ama canlıda 400 ms sürdü (ölçüldü 17.09.2026),
    -- bu kurgu 12 ms. Nöbetçi 15 dakikada bir koşuyor, ucuz olan kazandı.
    OUTER APPLY (
        SELECT TOP 1 TRY_CONVERT(INT, RIGHT(LTRIM(RTRIM(o.efi_gib_seri_sira)), 9))
                     - o.efi_evrakno_sira AS ofset
        FROM dbo.E_FATURA_ISLEMLERI o
        WHERE o.efi_evrak_tipi  = 63
          AND o.efi_tip         = 0
          AND o.efi_iptal       = 0
          AND o.efi_evrakno_seri = f.seri
          AND o.efi_evrakno_sira < f.sira
          AND ISNULL(LTRIM(RTRIM(o.efi_gib_seri_sira)), N'') <> N''
          -- Kendi serisinin numarasını TAŞIMAYAN belge taban olamaz: TKA26-41'in ofseti
          -- +1129'dur (TKN numarası yemiş), taban sayılsaydı ardındaki sağlam belge sahte
          -- bir sapma üretirdi.
          AND LTRIM(RTRIM(o.efi_gib_seri_sira)) LIKE f.onek + N'%'
          AND TRY_CONVERT(INT, RIGHT(LTRIM(RTRIM(o.efi_gib_seri_sira)), 9)) IS NOT NULL
        ORDER BY o.efi_evrakno_sira DESC
    ) onceki
    -- ""gib <> beklenen"" ŞART: ofseti tabana GERİ DÖNDÜREN belge (11.09'da TEK26-4756,
    -- ofset -1 -> 0) numarası DOĞRU olan bir belgedir; onu bildirmek ""TEK26-4756 -> ...4756
    -- (beklenen ...4756)"" gibi kendi kendini yalanlayan bir metin üretir ve parmak izini
    -- sağlam bir belgeye bağlardı.
    WHERE f.gib <> f.beklenen
      AND (f.seri_farkli = 1            -- seri farkı: taban ne olursa olsun HABERDİR
           OR f.ofset IS NULL           -- numara okunamadı: kıyaslanamaz, haber
           -- ISNULL(...,0): serinin İLK belgesi; taban 0'dır, yani seri daha ilk
           -- belgesinde kaymışsa o da haberdir.
           OR f.ofset <> ISNULL(onceki.ofset, 0));

    SELECT @gibSeriFarkli = ISNULL(SUM(CASE WHEN seri_farkli = 1 THEN 1 ELSE 0 END), 0),
           @gibSiraFarkli = ISNULL(SUM(CASE WHEN seri_farkli = 0 THEN 1 ELSE 0 END), 0)
    FROM @gibUyusmaz;

    -- EN SON GÖNDERİLEN uyuşmaz belge = uyarının parmak izi. Sıra DESC ikincil anahtar:
    -- aynı saniyede iki belge gönderilirse parmak izi turdan tura zıplamasın.
    SELECT TOP 1 @gibSonBelge = belge, @gibSonNo = gib, @gibSonBeklenen = beklenen
    FROM @gibUyusmaz ORDER BY gt DESC, belge DESC;
END

-- ---- e-FATURA KUYRUĞU İLERLİYOR MU (22.09.2026, V-4954) ----
--
-- Sorulan soru ""servis uyanıyor mu"" DEĞİL, ""İŞ ÇIKIYOR MU"". APP_FATURA_GONDERIM_AYAR'ın
-- son_kosu_t'si e-İrsaliye'dekiyle AYNI ADI taşır ama BAŞKA şeyi ölçer: FaturaKuyrukService
-- damgayı yalnız (a) en az bir fatura gidince, (b) sızıntı, (c) SQL kilidi ertelemesinde atar.
-- Guard'a takılan tur damga ATMAZ — V-4954'te kuyruk 23 saat bu yüzden sessiz kaldı.
--
-- Bu yüzden bayat damga TEK BAŞINA arıza değildir; bekleyen satır şartıyla birlikte arızadır.
-- Kuyruk boşken damga tanımı gereği ilerlemez ve uyarı açılmamalıdır (karar C#'ta: .Var).
--
-- APP tablolarında NOLOCK YOK ve olmamalı: Mikro'nun kilitleri bunlara değmiyor (aynı gerekçe
-- FaturaKuyrukService'te de yazılı), sızan transaction sırasında da bu okuma geçiyor.
DECLARE @fkVar BIT = 0, @fkAktif BIT = 0, @fkDurakladi BIT = 0, @fkDurakNeden NVARCHAR(500) = NULL,
        @fkSonKosuT DATETIME2(0) = NULL, @fkBekleyen INT = 0,
        @fkBelge NVARCHAR(40) = NULL, @fkNeden NVARCHAR(500) = NULL, @fkKullanici BIT = 0,
        @fkEngelBelge NVARCHAR(40) = NULL, @fkEngelTur NVARCHAR(30) = NULL,
        @fkEngelT DATETIME2(0) = NULL, @fkEngelArka INT = 0, @fkEngelNeden NVARCHAR(500) = NULL;

-- İKİ tablo da şart: ayar var ama kuyruk tablosu yoksa bekleyen sayısı okunamaz ve
-- ""0 bekleyen"" yanlış bir sağlık raporu olurdu.
IF OBJECT_ID('dbo.APP_FATURA_GONDERIM_AYAR', 'U') IS NOT NULL
   AND OBJECT_ID('dbo.APP_FATURA_GONDERIM_KUYRUK', 'U') IS NOT NULL
BEGIN
    EXEC sp_executesql
        N'SELECT TOP 1 @v = 1, @a = aktif, @d = duraklatildi, @dn = duraklatma_nedeni, @sk = son_kosu_t
             FROM dbo.APP_FATURA_GONDERIM_AYAR WHERE id = 1;',
        N'@v BIT OUTPUT, @a BIT OUTPUT, @d BIT OUTPUT, @dn NVARCHAR(500) OUTPUT,
          @sk DATETIME2(0) OUTPUT',
        @v = @fkVar OUTPUT, @a = @fkAktif OUTPUT, @d = @fkDurakladi OUTPUT,
        @dn = @fkDurakNeden OUTPUT, @sk = @fkSonKosuT OUTPUT;

    EXEC sp_executesql
        N'SELECT @n = COUNT(*) FROM dbo.APP_FATURA_GONDERIM_KUYRUK WHERE durum = N''SIRADA'';',
        N'@n INT OUTPUT', @n = @fkBekleyen OUTPUT;

    -- Kuyruğu BEKLETEN satır = bir SERİNİN BAŞI (en küçük SIRADA sıra). Kuyruk seri başına
    -- yalnız baştaki satıra bakar; arkadakiler onun yüzünden bekler ve bekleme_nedeni'leri
    -- BAYAT kalabilir (25.09.2026: TEK26-5046 iki gündür ""Önce TEK26-5045"" taşıyordu, seri
    -- ise 5016'da duruyordu). Nedeni YAZILI olan baş öne alınır: bildirimdeki tek eylem bilgisi
    -- o metin.
    --
    -- KULLANICININ SIRASI ELENİR (25.09.2026). Başın tek engeli sıra kuralıysa (""Önce X
    -- gönderilmeli"") ve X kuyrukta takılı durmuyorsa (HATA/BELİRSİZ/uçuşta), X henüz sıraya
    -- alınmamış ya da geri çekilmiştir: bekleyen sistem değil KULLANICIDIR, runbook F5 de ""hata
    -- değildir"" der. 23-24.09'daki dört ""Fatura kuyruğu ilerlemiyor"" bildiriminin dördü de
    -- buydu (5046←5045, 5009←5008, 4996←4995; kullanıcı ara belgeleri günler sonra aldı).
    -- Metnin iki ucu C#'tan parametreyle gelir (FaturaGonderimPlani.SiraBekleyisiOnek/Sonek):
    -- burada yeniden yazılsaydı ilk metin değişikliğinde ayrışırdı. Duraklamış kuyrukta eleme
    -- YOK — orada haber duraklamanın kendisidir.
    EXEC sp_executesql
        N'WITH bas AS (
              SELECT seri, sira, bekleme_nedeni,
                     ROW_NUMBER() OVER (PARTITION BY seri ORDER BY sira) AS rn
              FROM dbo.APP_FATURA_GONDERIM_KUYRUK
              WHERE durum = N''SIRADA'')
          SELECT TOP 1 @b = b.seri + N''-'' + CAST(b.sira AS NVARCHAR(20)), @bn = b.bekleme_nedeni
          FROM bas b
          WHERE b.rn = 1
            AND (@d = 1
                 OR ISNULL(b.bekleme_nedeni, N'''') NOT LIKE @onek + N''%'' + @sonek
                 OR EXISTS (SELECT 1 FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
                            WHERE o.seri = b.seri
                              AND o.durum IN (N''HATA'', N''BELIRSIZ'', N''GONDERILIYOR'')
                              AND b.bekleme_nedeni = @onek + o.seri + N''-''
                                  + CAST(o.sira AS NVARCHAR(20)) + @sonek))
          ORDER BY CASE WHEN ISNULL(b.bekleme_nedeni, N'''') <> N'''' THEN 0 ELSE 1 END,
                   b.seri, b.sira;',
        N'@d BIT, @onek NVARCHAR(40), @sonek NVARCHAR(80),
          @b NVARCHAR(40) OUTPUT, @bn NVARCHAR(500) OUTPUT',
        @d = @fkDurakladi, @onek = @siraOnek, @sonek = @siraSonek,
        @b = @fkBelge OUTPUT, @bn = @fkNeden OUTPUT;

    -- KUYRUĞU TUTAN İNSAN ENGELİ (24.10.2026, TEK26-5456 + TEK26-5464): 10 dakikalık hızlı
    -- bildirimin girdisi. Yukarıdaki TOP 1 seçimine BAĞLANMADI: o sıralama başka bir serinin başını
    -- öne alıp engeli gölgeleyebilir. İki dal; EN ESKİ başlangıç kazanır. Süre eşiği ve duraklama
    -- kapısı C#'ta (NabizUyariKarari kural 1c).
    --   (1) GEREKÇE: seri başının bekleme_nedeni'si Mikro'da düzelecek bir guard'ın imzasını taşıyor
    --       (e-fatura kaydı yok / cari kartı eksik / şube-seri / muhasebe fişi). İmzalar C#'tan
    --       parametreyle gelir (FaturaGonderimPlani.*Imzasi) -- burada yeniden yazılsaydı gerekçe
    --       metni değiştiği gün hızlı bildirim sessizce kör kalırdı. Süre = satırın lastup_t'si:
    --       bekleme_nedeni yalnız metin DEĞİŞİNCE yazıldığından bekleyişin BAŞINDA donar.
    --   (2) HATA: seri başı ""Önce X gönderilmeli"" diyor ve X kuyrukta HATA'da (yukarıdaki ""sistem
    --       bekliyor"" ayrımının aynısı). Engel X'in KENDİSİ; süre = X'in lastup_t'si (son hata:
    --       otomatik tekrar 5 dk sonra BİR kez, ardından HATA'da kalır). Arkasında bekleyen yoksa
    --       engel de yok: eski bir HATA satırı tek başına alarm üretmesin.
    -- ""arka"" = engel belgesinin ARKASINDAKİ (aynı seride daha büyük sıralı) SIRADA satırları;
    -- belgenin kendisi sayılmaz.
    EXEC sp_executesql
        N'WITH bas AS (
              SELECT seri, sira, bekleme_nedeni, lastup_t,
                     ROW_NUMBER() OVER (PARTITION BY seri ORDER BY sira) AS rn
              FROM dbo.APP_FATURA_GONDERIM_KUYRUK
              WHERE durum = N''SIRADA''),
          engel AS (
              SELECT b.seri, b.sira,
                     CASE WHEN b.bekleme_nedeni LIKE N''%'' + @iKayit + N''%'' THEN N''EFaturaKaydiYok''
                          WHEN b.bekleme_nedeni LIKE N''%'' + @iCari + N''%'' THEN N''CariAdresiEksik''
                          WHEN b.bekleme_nedeni LIKE N''%'' + @iSube + N''%'' THEN N''SubeSeriUyumsuz''
                          WHEN b.bekleme_nedeni LIKE N''%'' + @iFis + N''%'' THEN N''MuhasebeFisiUyumsuz''
                     END AS tur,
                     b.bekleme_nedeni AS neden, b.lastup_t AS bas_t
              FROM bas b
              WHERE b.rn = 1
              UNION ALL
              SELECT h.seri, h.sira, N''Hata'', h.son_hata, h.lastup_t
              FROM bas b
              JOIN dbo.APP_FATURA_GONDERIM_KUYRUK h
                ON h.seri = b.seri AND h.durum = N''HATA''
               AND b.bekleme_nedeni = @onek + h.seri + N''-'' + CAST(h.sira AS NVARCHAR(20)) + @sonek
              WHERE b.rn = 1)
          SELECT TOP 1 @eb = e.seri + N''-'' + CAST(e.sira AS NVARCHAR(20)),
                       @et = e.tur, @ez = e.bas_t, @en = e.neden,
                       @ea = (SELECT COUNT(*) FROM dbo.APP_FATURA_GONDERIM_KUYRUK s
                              WHERE s.seri = e.seri AND s.durum = N''SIRADA'' AND s.sira > e.sira)
          FROM engel e
          WHERE e.tur IS NOT NULL
          ORDER BY e.bas_t, e.seri, e.sira;',
        N'@iKayit NVARCHAR(80), @iCari NVARCHAR(80), @iSube NVARCHAR(80), @iFis NVARCHAR(80),
          @onek NVARCHAR(40), @sonek NVARCHAR(80),
          @eb NVARCHAR(40) OUTPUT, @et NVARCHAR(30) OUTPUT, @ez DATETIME2(0) OUTPUT,
          @en NVARCHAR(500) OUTPUT, @ea INT OUTPUT',
        @iKayit = @imzaKayit, @iCari = @imzaCari, @iSube = @imzaSube, @iFis = @imzaFis,
        @onek = @siraOnek, @sonek = @siraSonek,
        @eb = @fkEngelBelge OUTPUT, @et = @fkEngelTur OUTPUT, @ez = @fkEngelT OUTPUT,
        @en = @fkEngelNeden OUTPUT, @ea = @fkEngelArka OUTPUT;

    -- Bekleyen var ama bekleten baş yok = bütün seriler kullanıcının sırasını bekliyor.
    IF @fkBekleyen > 0 AND @fkBelge IS NULL AND @fkDurakladi = 0 SET @fkKullanici = 1;
END

-- 5xx: son 24 saat. IX_API_KULLANIM_LOG_TARIH (tarih_saat DESC) üzerinden aralık taraması.
-- 4xx BİLEREK YOK: 401/403 normal trafiktir, sayaca katmak nöbetçiyi kalıcı kırmızıda bırakır.
DECLARE @besYuz INT = 0;
SELECT @besYuz = COUNT(*)
FROM dbo.APP_API_KULLANIM_LOG l
WHERE l.tarih_saat >= DATEADD(HOUR, -24, GETUTCDATE())
  AND l.status_code >= 500;

SELECT @ayarVar AS ayar_var, @aktif AS aktif, @baraj AS baraj, @seri AS seri,
       @duraklatildi AS duraklatildi, @neden AS duraklatma_nedeni,
       @duraklatmaT AS duraklatma_t, @sonKosuT AS son_kosu_t,
       @siraUyumsuz AS sira_uyumsuz, @bosluk AS bosluk, @boslukEsigi AS bosluk_esigi,
       @besYuz AS bes_yuz,
       @sonKosuSonuc AS son_kosu_sonuc,
       @gibSeriFarkli AS gib_seri_farkli, @gibSiraFarkli AS gib_sira_farkli,
       @gibSonBelge AS gib_son_belge, @gibSonNo AS gib_son_no,
       @gibSonBeklenen AS gib_son_beklenen,
       @fkVar AS fk_var, @fkAktif AS fk_aktif, @fkDurakladi AS fk_durakladi,
       @fkDurakNeden AS fk_durak_neden, @fkSonKosuT AS fk_son_kosu_t,
       @fkBekleyen AS fk_bekleyen, @fkBelge AS fk_belge, @fkNeden AS fk_neden,
       @fkKullanici AS fk_kullanici,
       @fkEngelBelge AS fk_engel_belge, @fkEngelTur AS fk_engel_tur, @fkEngelT AS fk_engel_t,
       @fkEngelArka AS fk_engel_arka, @fkEngelNeden AS fk_engel_neden;", cn);

        // Hours back from local GETDATE() for the GIB-number scan. Inside that window, the offset
        // is the last nine digits of the GIB number minus the document sequence. For example,
        // TEK26-1170 carrying TEK2026000001171 has offset +1. If the previous same-series document
        // with its own prefix has offset 0, the document is reported. Later documents that also
        // have +1 are not reported.
        cmd.Parameters.AddWithValue("@gibPencere", pencere);

        // IN (...) içine türetilen adlar, değerler parametre olarak.
        var adlar = gibSeriler.Select((_, i) => "@gs" + i).ToArray();
        // Fills the IN list with generated parameter names, never with the series text itself. Two
        // series give "@gs0, @gs1". With none, N'' is used because an empty IN () is a syntax
        // error, and the batch is compiled as a whole even when the window is 0.
        cmd.CommandText = cmd.CommandText.Replace("/*GIB_SERILER*/",
            adlar.Length == 0 ? "N''" : string.Join(", ", adlar));
        // Each name gets an NVarChar(20) value, the same width the SQL uses for series names. It
        // is compared with the trimmed efi_evrakno_seri.
        for (var i = 0; i < adlar.Length; i++)
            cmd.Parameters.Add(adlar[i], System.Data.SqlDbType.NVarChar, 20).Value = gibSeriler[i];

        // The prefix and suffix must reproduce the queue's wait text exactly. The SQL builds @onek
        // + seri + '-' + sira + @sonek, for example "Önce TEK26-5045 gönderilmeli — sıra
        // atlanamaz." If the texts differ, the user-order filter and the HATA branch match
        // nothing. The declared sizes match the NVARCHAR(40) and NVARCHAR(80) parameters in
        // sp_executesql.
        cmd.Parameters.Add("@siraOnek", System.Data.SqlDbType.NVarChar, 40).Value = "Önce ";
        cmd.Parameters.Add("@siraSonek", System.Data.SqlDbType.NVarChar, 80).Value = " gönderilmeli — sıra atlanamaz.";
        // The four signatures are matched as substrings with LIKE '%' + text + '%' and tried in
        // CASE order: record, account card, branch/series, then journal voucher. The first one
        // that matches sets the blocker type, and a wait reason with none of them yields a NULL
        // type that is filtered out.
        cmd.Parameters.Add("@imzaKayit", System.Data.SqlDbType.NVarChar, 80).Value = "e-fatura kaydı yok";
        cmd.Parameters.Add("@imzaCari", System.Data.SqlDbType.NVarChar, 80).Value = "alıcı cari kartında";
        cmd.Parameters.Add("@imzaSube", System.Data.SqlDbType.NVarChar, 80).Value = "şube/seri uyumsuz";
        cmd.Parameters.Add("@imzaFis", System.Data.SqlDbType.NVarChar, 80).Value = "muhasebe fişi";

        // The batch's intermediate statements return no result sets (NOCOUNT is on and the other
        // SELECTs only assign variables), so the reader's first result set is the final summary
        // row.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Fallback for a batch that returns no row: every flag false, counts zero and all optional
        // parts null.
        if (!await r.ReadAsync(ct)) return new NabizUyariGirdisi(false, false, false, null, null, null, 0, 0, null, 0, null, null, null, null, null, null);

        // ayar_var is declared as 0 and becomes 1 only when the settings row is actually read.
        var ayarVar = r.GetBoolean(r.GetOrdinal("ayar_var"));
        var aktif = r.GetBoolean(r.GetOrdinal("aktif"));
        // A null threshold skips the e-Irsaliye block. When present, it is the floor of the gap
        // threshold MAX(baraj, highest GIB sequence + 1). With baraj 8845 and highest 8960,
        // counting starts at 8961, and sequences 8961, 8962, 8964 give (8964 − 8961 + 1) − 3 = 1
        // gap.
        var baraj = Deger<int>("baraj");

        // The second argument is true only when the settings row exists, its aktif flag is set and
        // a threshold is present. The SQL computes gap and drift without looking at aktif, so this
        // flag is what tells an inactive setup apart from an active one. Argument order must
        // follow the NabizUyariGirdisi constructor.
        return new NabizUyariGirdisi(
            ayarVar,
            ayarVar && aktif && baraj.HasValue,
            r.GetBoolean(r.GetOrdinal("duraklatildi")),
            Str("duraklatma_nedeni"),
            Deger<DateTime>("duraklatma_t"),
            Deger<DateTime>("son_kosu_t"),
            r.GetInt32(r.GetOrdinal("sira_uyumsuz")),
            r.GetInt32(r.GetOrdinal("bosluk")),
            Str("seri"),
            r.GetInt32(r.GetOrdinal("bes_yuz")),
            Str("son_kosu_sonuc"),
            null,
            new GibNoUyusmazligi(
                SeriFarkli: r.GetInt32(r.GetOrdinal("gib_seri_farkli")),
                SiraFarkli: r.GetInt32(r.GetOrdinal("gib_sira_farkli")),
                SonBelge: Str("gib_son_belge"),
                SonGibNo: Str("gib_son_no"),
                SonBeklenen: Str("gib_son_beklenen"),
                PencereSaat: pencere),
            Deger<int>("bosluk_esigi"),
            null,
            new FaturaKuyrukDurgunlugu(
                AyarVar: r.GetBoolean(r.GetOrdinal("fk_var")),
                Aktif: r.GetBoolean(r.GetOrdinal("fk_aktif")),
                Duraklatildi: r.GetBoolean(r.GetOrdinal("fk_durakladi")),
                Bekleyen: r.GetInt32(r.GetOrdinal("fk_bekleyen")),
                SonKosuUtc: Deger<DateTime>("fk_son_kosu_t"),
                Belge: Str("fk_belge"),
                BeklemeNedeni: Str("fk_neden"),
                DuraklatmaNedeni: Str("fk_durak_neden"),
                KullaniciBekliyor: r.GetBoolean(r.GetOrdinal("fk_kullanici")),
                Engel: FkEngel()));

        // Reads a nullable value type by column name. The cast is an unboxing, so T must be
        // exactly the CLR type of the SQL column: int for INT, DateTime for DATETIME2. Any other T
        // throws InvalidCastException.
        T? Deger<T>(string ad) where T : struct
        {
            var o = r.GetOrdinal(ad);
            // DBNull becomes null rather than default(T), so a missing timestamp or threshold
            // stays distinguishable from zero.
            return r.IsDBNull(o) ? null : (T)r.GetValue(o);
        }

        // Reads a text column by name, returning null for DBNull and trimming the value, so padded
        // series or document names come back without spaces.
        string? Str(string ad)
        {
            var o = r.GetOrdinal(ad);
            return r.IsDBNull(o) ? null : r.GetString(o).Trim();
        }

        // Belge, zaman ya da tanımlı bir tür gelmediyse engel yok sayılır.
        FaturaKuyrukEngeli? FkEngel()
        {
            // Blocker document such as "TEK26-5456", built in SQL from seri, '-' and sira.
            var belge = Str("fk_engel_belge");
            // Start of the blocking wait: the head row's lastup_t for a reason-based blocker, or
            // the failed row's lastup_t for the HATA branch.
            var t = Deger<DateTime>("fk_engel_t");
            // TryParse is case-sensitive by default, so the SQL labels (EFaturaKaydiYok,
            // CariAdresiEksik, SubeSeriUyumsuz, MuhasebeFisiUyumsuz, Hata) must match the member
            // names exactly. TryParse also accepts numeric text such as "7", which can give an
            // undefined value, and IsDefined rejects that.
            if (string.IsNullOrWhiteSpace(belge) || t is null ||
                !Enum.TryParse<FaturaKuyrukEngelTuru>(Str("fk_engel_tur"), out var x) ||
                !Enum.IsDefined(x)) return null;
            // The count behind the blocker covers only SIRADA rows of the same series with a
            // higher sequence, so a blocker with nothing waiting behind it reports 0.
            return new FaturaKuyrukEngeli(x, belge, t.Value, r.GetInt32(r.GetOrdinal("fk_engel_arka")), Str("fk_engel_neden"));
        }
    }

    /// <summary>
    /// Returns open alerts as kod → fingerprint, where a null fingerprint comes back as an empty
    /// string. An empty dictionary means no alert is open. Null means the alert table could not be
    /// read (one of TabloYok's error numbers), so callers can tell "nothing open" apart from "no
    /// table".
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> AcikDurumlarAsync(CancellationToken ct = default)
    {
        try
        {
            await using var cn = await cf.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"
SELECT kod, ISNULL(parmak_izi, '') AS parmak_izi
FROM dbo.APP_NABIZ_UYARI
WHERE kapanma_t IS NULL", cn);

            // Keys are compared ordinally, so codes differ by case. If the same code appears on
            // two open rows, the indexer assignment keeps the last row read.
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) sonuc[r.GetString(0).Trim()] = r.GetString(1).Trim();
            // Codes and fingerprints are trimmed before storage, so comparisons with in-memory
            // values ignore padding from the column.
            return sonuc;
        }
        catch (SqlException ex) when (TabloYok(ex)) { return null; }
    }

    /// <summary>
    /// Keeps at most the first sinir characters: a 620-character detail becomes 500, and a shorter
    /// one is passed through as is.
    /// </summary>
    static string Kes(string metin, int sinir) => metin.Length <= sinir ? metin : metin[..sinir];

    /// <summary>
    /// Matches the SQL Server error numbers that the alert-table methods treat as "table not
    /// usable". Any other SqlException still propagates to the caller.
    /// </summary>
    static bool TabloYok(SqlException ex) => ex.Number is 208 or 229 or 262;

    /// <summary>
    /// Records that an alert was notified, using an update-then-insert upsert keyed by kod. Returns
    /// true after the write and false when the table is not usable.
    /// </summary>
    public async Task<bool> BildirildiYazAsync(NabizUyarisi uyari, int cihaz, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await cf.CreateOpenConnectionAsync(ct);
            // An existing row, open or closed, is updated: a closed one is reopened with a fresh
            // acilma_t, while an open one keeps its opening time. @@ROWCOUNT is read right after
            // the UPDATE, so the INSERT runs only when no row has that kod. Every timestamp comes
            // from SYSUTCDATETIME().
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_NABIZ_UYARI
   SET parmak_izi = @iz, detay = @detay,
       -- Kapalıyken yeniden açılıyorsa açılış anı TAZELENİR: ""kaç gündür açık"" sorusunun
       -- cevabı bu olaya ait olmalı, bir önceki epizoda değil.
       acilma_t   = CASE WHEN kapanma_t IS NULL THEN acilma_t ELSE SYSUTCDATETIME() END,
       kapanma_t  = NULL,
       son_gorulme_t = SYSUTCDATETIME(),
       bildirim_t    = SYSUTCDATETIME(),
       bildirilen_cihaz = @cihaz,
       lastup_t = SYSUTCDATETIME()
 WHERE kod = @kod;

IF @@ROWCOUNT = 0
    INSERT INTO dbo.APP_NABIZ_UYARI
        (kod, parmak_izi, detay, acilma_t, son_gorulme_t, bildirim_t, bildirilen_cihaz)
    VALUES
        (@kod, @iz, @detay, SYSUTCDATETIME(), SYSUTCDATETIME(), SYSUTCDATETIME(), @cihaz);", cn);

            // kod is the key in both branches, so an alert has a single row whose history is
            // reused across openings.
            cmd.Parameters.AddWithValue("@kod", uyari.Kod);
            cmd.Parameters.AddWithValue("@iz", uyari.ParmakIzi);
            // The detail is cut to 500 characters here and in IzGuncelleAsync, so both writers
            // store the same length limit.
            cmd.Parameters.AddWithValue("@detay", Kes(uyari.Detay, 500));
            // The device that received the notification is overwritten on every call, so only the
            // latest recipient is kept.
            cmd.Parameters.AddWithValue("@cihaz", cihaz);
            await cmd.ExecuteNonQueryAsync(ct);
            return true;
        }
        catch (SqlException ex) when (TabloYok(ex)) { return false; }
    }

    /// <summary>
    /// Marks an open alert as still seen without changing its fingerprint, detail or notification
    /// time. A closed or unknown kod updates no rows and raises no error.
    /// </summary>
    public async Task TazeleAsync(string kod, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await cf.CreateOpenConnectionAsync(ct);
            // The kapanma_t IS NULL filter means this never reopens a closed alert; only
            // BildirildiYazAsync does that.
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_NABIZ_UYARI
   SET son_gorulme_t = SYSUTCDATETIME(), lastup_t = SYSUTCDATETIME()
 WHERE kod = @kod AND kapanma_t IS NULL;", cn);
            cmd.Parameters.AddWithValue("@kod", kod);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (TabloYok(ex)) { }
    }

    /// <summary>
    /// Replaces the fingerprint and detail of an open alert without stamping bildirim_t, the device
    /// or acilma_t. The alert then tracks the new state without recording a new notification.
    /// </summary>
    public async Task IzGuncelleAsync(NabizUyarisi uyari, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await cf.CreateOpenConnectionAsync(ct);
            // Updates no rows for closed or unknown codes, so it cannot create or reopen an alert.
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_NABIZ_UYARI
   SET parmak_izi = @iz, detay = @detay,
       son_gorulme_t = SYSUTCDATETIME(), lastup_t = SYSUTCDATETIME()
 WHERE kod = @kod AND kapanma_t IS NULL;", cn);
            cmd.Parameters.AddWithValue("@kod", uyari.Kod);
            cmd.Parameters.AddWithValue("@iz", uyari.ParmakIzi);
            cmd.Parameters.AddWithValue("@detay", Kes(uyari.Detay, 500));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (TabloYok(ex)) { }
    }

    /// <summary>
    /// Closes an open alert by stamping kapanma_t. Calling it again is harmless, because the filter
    /// skips rows that are already closed and so keeps the first closing time.
    /// </summary>
    public async Task KapatAsync(string kod, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await cf.CreateOpenConnectionAsync(ct);
            // Only kapanma_t and lastup_t change. The fingerprint and detail stay on the row, and
            // BildirildiYazAsync overwrites them when the alert reopens.
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_NABIZ_UYARI
   SET kapanma_t = SYSUTCDATETIME(), lastup_t = SYSUTCDATETIME()
 WHERE kod = @kod AND kapanma_t IS NULL;", cn);
            cmd.Parameters.AddWithValue("@kod", kod);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (TabloYok(ex)) { }
    }
}
