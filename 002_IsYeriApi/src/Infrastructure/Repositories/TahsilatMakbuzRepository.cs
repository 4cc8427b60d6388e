/*
 * Holds the T-SQL batches for collection receipts: reading and writing a per-receipt condition
 * text, reading a customer note, cancelling a whole receipt, editing one line, deleting one line,
 * closing a user's cash period, and reconciling the app tracking table with the ledger tables. The
 * class is partial and gets a SqlConnectionFactory through its primary constructor. Each writing
 * batch opens its own transaction with XACT_ABORT on, locks the app row with UPDLOCK and HOLDLOCK,
 * and runs its guards in a fixed order. It ends by selecting one integer code or row, so callers
 * must read the first result set to learn the outcome.
 */
namespace IsYeriApi.Infrastructure.Repositories;

using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

public sealed partial class TahsilatMakbuzRepository(SqlConnectionFactory factory) : ITahsilatMakbuzRepository {
    /// <summary>
    /// SQL Server error number 208, which the server raises when a statement names a table or view
    /// that does not exist. Comparing a SqlException's Number to this constant tells that case
    /// apart from other failures. Because the value is an int, a change on the server side would
    /// need a change here as well.
    /// </summary>
    private const int SqlNesneYok = 208;

    internal const string BaglantiSartiOkuSql = @"
SELECT metin, yazan_adi, yazma_t, guncelleyen_adi, guncelleme_t
FROM dbo.APP_TAHSILAT_BAGLANTI_SARTI
WHERE makbuz_olusturan_id = @oid AND makbuz_olusturma_t = @ot;";

    internal const string BaglantiSartiYazSql = @"
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRAN;

IF @metin IS NULL
BEGIN
    DELETE FROM dbo.APP_TAHSILAT_BAGLANTI_SARTI
    WHERE makbuz_olusturan_id = @oid AND makbuz_olusturma_t = @ot;
    COMMIT TRAN;
    SELECT 2 AS sonuc;
    RETURN;
END;

IF EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_BAGLANTI_SARTI WITH (UPDLOCK, HOLDLOCK)
           WHERE makbuz_olusturan_id = @oid AND makbuz_olusturma_t = @ot)
    UPDATE dbo.APP_TAHSILAT_BAGLANTI_SARTI
    SET metin = @metin, cari_kod = @cari, cha_seri = @seri, cha_sira = @sira,
        guncelleyen_id = @uid, guncelleyen_adi = NULLIF(@ad, N''), guncelleme_t = SYSUTCDATETIME()
    WHERE makbuz_olusturan_id = @oid AND makbuz_olusturma_t = @ot
      AND CAST(metin AS varbinary(max)) <> CAST(@metin AS varbinary(max));
ELSE
    INSERT INTO dbo.APP_TAHSILAT_BAGLANTI_SARTI
        (makbuz_olusturan_id, makbuz_olusturma_t, cari_kod, cha_seri, cha_sira, metin, yazan_id, yazan_adi)
    VALUES (@oid, @ot, @cari, @seri, @sira, @metin, @uid, NULLIF(@ad, N''));

COMMIT TRAN;
SELECT 1 AS sonuc;";

    internal const string CariNotSql = @"
SET NOCOUNT ON;
SET LOCK_TIMEOUT 3000;
DECLARE @notu nvarchar(max);
BEGIN TRY
    SELECT @notu = (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                    WHERE td.TableID = 31 AND td.Record_uid = c.cari_Guid)
    FROM dbo.CARI_HESAPLAR c
    WHERE c.cari_kod = @cari;
END TRY
BEGIN CATCH
    SET LOCK_TIMEOUT -1;
    IF ERROR_NUMBER() <> 1222 THROW;
END CATCH;
SET LOCK_TIMEOUT -1;
SELECT @notu;";

    private const string IptalSql = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) Makbuz kimliği: verilen APP satırından evrak anahtarı + durum + teslim/sahiplik. UPDLOCK: eş
--    zamanlı iptal/düzeltme yarışı (teslim guard'ı bu kilit altında atomik → TOCTOU yok).
DECLARE @seri nvarchar(20), @sira int, @durum nvarchar(20),
        @teslim nvarchar(20), @olusturan int, @satici nvarchar(40), @kapatma bigint;
SELECT @seri = cha_seri, @sira = cha_sira, @durum = durum,
       @teslim = teslim_durumu, @olusturan = olusturan_id, @satici = satici_kodu,
       @kapatma = kapatma_id
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL OR @durum = N'IPTAL' BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

-- 1b) Erişim/sahiplik: tam erişim yoksa yalnız KENDİ kestiği (@olusturan=@uid) ya da (müdür) EKİBİNİN
--     (satici_kodu, @team virgüllü listesinde) makbuzunu iptal edebilir. Kapsam dışı → hiç dokunma.
--     plasiyer/depocu'da @team NULL gelir → yalnız @olusturan=@uid dalı geçer (kendi kestiği).
IF @tamErisim = 0
   AND (@olusturan IS NULL OR @olusturan <> @uid)
   AND (@team IS NULL OR @satici IS NULL
        OR NOT EXISTS (SELECT 1 FROM STRING_SPLIT(@team, N',') s
                       WHERE LTRIM(RTRIM(s.value)) <> N''
                         AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI = @satici COLLATE Turkish_CI_AI))
BEGIN ROLLBACK TRAN; SELECT 6 AS sonuc; RETURN; END;

-- 1c) Kasa kapanışı guard'ı (HERKESE — yön/gel dahil): kasa sıfırlaması yapılmış (kapatma_id dolu)
--     makbuz kapanmış bir döneme aittir → geçmiş immutable (MutabakatSql/kasa filtreleriyle aynı kural).
--     Silinseydi APP_TAHSILAT_KASA_KAPATMA'daki dönem snapshot'ı (nakit/çek/senet toplamları) artık
--     dayandığı satırlarla tutmazdı. Teslim guard'ından (3b) BAĞIMSIZ olmalı: sıfırlama makbuzu
--     TESLIM_EDILDI de yapar ama yön/gel teslim işaretini geri alarak BEKLIYOR'a çekebilir
--     (TeslimIsaretleAsync kapatma_id'yi YALNIZ kümesini daraltmak için okur, kapanmış makbuzda
--     aksiyonu REDDETMEZ) → 3b tek başına kapanmış dönemi korumaz.
--     Erişim guard'ından SONRA: kapsam dışı kullanıcıya dönem durumu sızmasın (önce 6).
IF @kapatma IS NOT NULL BEGIN ROLLBACK TRAN; SELECT 7 AS sonuc; RETURN; END;

-- 2) Makbuzun TÜM kalem satırları = aynı evrak (seri+sıra) VE AYNI DURUM. durum ŞART: sıra yeniden
--    kullanıldığında aynı (seri,sıra) altında farklı yaşam döngüsünden makbuzlar bulunur (canlı: TM-1..4);
--    durumla kapsamak iptali tek makbuza indirir. cha_sira yoksa (normalde olmaz) yalnız verilen satır.
--    kapatma_id IS NULL ŞART: guard'lar (1b/1c/3b) YALNIZ @id satırını okur, aşağıdaki UPDATE ise bu
--    KÜMENİN TAMAMINI IPTAL'e çeker → küme, guard'ın denetlediği kapsamdan geniş olmamalı. Kapanmış
--    dönem satırı durum='KESILDI' olarak KALIR (MutabakatSql 'kapatma_id IS NULL' şartı yüzünden onu
--    MIKRODA_YOK'a çekmez), dolayısıyla Mikro'dan elle silinmiş KAPANMIŞ bir makbuzun sırası yeniden
--    dağıtılırsa aynı (seri,sıra,'KESILDI') anahtarında iki ayrı makbuz buluşabilir; bu filtre olmadan
--    yeni makbuzun iptali kapanmış dönem satırını da IPTAL yapar (1c guard'ı @id'de NULL gördüğü için
--    ateşlenmeden). 1c'den sonra @kapatma her zaman NULL olduğundan bu filtre normal makbuzda no-op'tur
--    (bir makbuzun tüm kalemleri tek sıfırlamada birlikte kapatılır: SifirlaSql tek UPDATE).
DECLARE @kalem TABLE (id bigint PRIMARY KEY, guid uniqueidentifier NULL);
INSERT INTO @kalem (id, guid)
SELECT id, cha_guid
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE durum = @durum
  AND kapatma_id IS NULL
  AND ((@sira IS NOT NULL AND cha_seri = @seri AND cha_sira = @sira) OR (@sira IS NULL AND id = @id));

-- 3) HAYALET (MIKRODA_YOK): makbuz Mikro'da ZATEN YOK (elle silinmiş; mutabakat işaretledi) → Mikro'ya
--    HİÇ DELETE GİTMEZ, yalnız APP satırı IPTAL'e çekilir ('Listeden Kaldır'). Eski kod burada da evrak
--    anahtarıyla siliyordu ve sırayı devralmış CANLI makbuzu yok edebiliyordu.
IF @durum = N'MIKRODA_YOK'
BEGIN
    -- 3a) Hayalet 'Listeden Kaldır' aşağıdaki teslim guard'ından (3b) MUAF — ama YALNIZ TAM ERİŞİMDE
    --     (yön/gel). TESLIM_EDILDI bir makbuzun Mikro satırının kaybolmuş olması bir DENETİM BULGUSUDUR;
    --     kaydı gizlemekte çıkarı olan taraf (makbuzu KESEN plasiyer/depocu ya da müdür) onu listeden
    --     düşürememeli. Bu dal eskiden yalnız {yonetici, mudur} kapsamındaydı, muafiyet o yüzden
    --     güvenliydi; iptal rol kümesi KesScope'a genişleyince kapsam burada geri daraltılır.
    --     3b'yi bu daldan ÖNCEYE TAŞIMAK ÇÖZÜM DEĞİL: TeslimIsaretleAsync durum=N'KESILDI' şart koşar →
    --     hayalette teslim işareti GERİ ALINAMAZ; guard herkese uygulansaydı teslim edilmiş hayaleti
    --     yön/gel dahil kimse kaldıramaz, kayıt listede sonsuza dek takılı kalırdı.
    IF @tamErisim = 0 AND (@teslim IS NULL OR @teslim <> N'BEKLIYOR')
    BEGIN ROLLBACK TRAN; SELECT 5 AS sonuc; RETURN; END;

    UPDATE m
    SET m.durum = N'IPTAL', m.iptal_t = SYSUTCDATETIME(), m.iptal_eden_id = @uid
    FROM dbo.APP_TAHSILAT_MAKBUZ m JOIN @kalem k ON k.id = m.id;

    COMMIT TRAN;
    SELECT 3 AS sonuc;   -- listeden kaldırıldı (Mikro'ya dokunulmadı)
    RETURN;
END;

-- 3b) Teslim guard (HERKESE — yön/gel dahil): fiziksel olarak teslim edilmiş (TESLIM_EDILDI) GERÇEK
--     makbuz silinemez; önce teslim işareti geri alınmalı. Yalnız KESILDI'ye uygulanır (MIKRODA_YOK
--     hayalet yukarıda döndü → hayalet 'Listeden Kaldır' bu guard'dan muaf).
IF @teslim IS NULL OR @teslim <> N'BEKLIYOR' BEGIN ROLLBACK TRAN; SELECT 5 AS sonuc; RETURN; END;

-- 4) Anahtar bütünlüğü: cha_guid NULL olan bir kalem varsa Mikro tarafı GÜVENLE çözülemez. Evrak
--    anahtarına düşmek (eski davranış) yabancı makbuzu sildirebileceğinden hiç dokunmayız (kod 4).
--    (cha_guid kesimden beri her satırda dolu; bu yalnız savunma amaçlı.)
IF EXISTS (SELECT 1 FROM @kalem WHERE guid IS NULL)
BEGIN
    ROLLBACK TRAN;
    SELECT 4 AS sonuc;
    RETURN;
END;

-- 5) Silinecek Mikro satırları YALNIZ cha_Guid ile çözülür. trefno da BU CANLI satırdan okunur
--    (APP kopyasından DEĞİL): APP'teki trefno/sıra geri dönüşümlü, canlı cha satırı değil.
DECLARE @cha TABLE (guid uniqueidentifier PRIMARY KEY, trefno nvarchar(40) NULL);
INSERT INTO @cha (guid, trefno)
SELECT c.cha_Guid, NULLIF(LTRIM(RTRIM(c.cha_trefno)), N'')
FROM CARI_HESAP_HAREKETLERI c
WHERE c.cha_Guid IN (SELECT guid FROM @kalem);

-- 5b) Çek/senet portföy satırları TEK SEFER çözülür ve sck_Guid'e sabitlenir; guard (6) ile DELETE (7)
--     BUNDAN SONRA aynı kümeye bakar → ikisinin ayrışması (guard başka satıra, DELETE başkasına)
--     yapısal olarak imkânsız. Anahtar: canlı cha satırının trefno'su + sck_iptal = 0. sck'nin
--     ilk-evrak kolonları JOIN'e BİLEREK girmez — kesimdeki evrakı dondururlar, Mikro'daki elle
--     seri/sıra değişimi onlara yansımaz (bkz. yukarıdaki gerekçe). sck_Guid canlı doğrulandı:
--     43.060 satır, 43.060 tekil, 0 NULL → satır kimliği olarak güvenli.
--     PK'nin NOT NULL'u BİLEREK filtrelenmiyor: guid'i olmayan bir portföy satırı (canlı veride yok)
--     buraya düşerse INSERT patlar, XACT_ABORT tüm tx'i geri alır → HİÇBİR ŞEY silinmez. Buraya
--     bir sck_Guid IS NOT NULL filtresi EKLEMEYİN: o satır guard'dan da DELETE'ten de sessizce düşerdi —
--     yani düzeltmeye çalıştığımız guard-atlanır + öksüz-kalır hatasının aynısı geri gelirdi.
DECLARE @sck TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @sck (guid)
SELECT DISTINCT s.sck_Guid
FROM ODEME_EMIRLERI s
JOIN @cha x ON s.sck_refno = x.trefno   -- x.trefno NULL (nakit) → hiçbir satır eşleşmez
WHERE s.sck_iptal = 0;

-- 5c) KARDİNALİTE DENETİMİ (para güvenliği): trefno sck tarafında bire-bir olduğundan çözülen satır
--     sayısı, trefno taşıyan cha satırı sayısını AŞAMAZ. Aşıyorsa varsayımımız o kayıt için çökmüştür
--     (ör. geri dönüşümlü numara + geride kalmış öksüz bir sck aynı refno'yu paylaşıyor) → YABANCI bir
--     portföy satırını silme riski var, HİÇ DOKUNMA (kod 8). Tek yönlü denetim: EKSİK eşleşme (sck
--     Mikro'dan silinmiş / sck_iptal=1) zararsızdır, fazlası değil.
IF (SELECT COUNT(*) FROM @sck) > (SELECT COUNT(*) FROM @cha WHERE trefno IS NOT NULL)
BEGIN
    ROLLBACK TRAN;
    SELECT 8 AS sonuc;   -- portföy satırı tekil çözülemedi → güvenlik için iptal edilmedi
    RETURN;
END;

-- 6) Kilit/portföy guard'ı — cha/GL guid-çapalı, sck adım 5b'de çözülmüş küme.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI c JOIN @cha x ON x.guid = c.cha_Guid
           WHERE c.cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI f JOIN @cha x ON x.guid = f.fis_ticari_uid
              WHERE f.fis_kilitli = 1)
   OR EXISTS (SELECT 1 FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid
              WHERE s.sck_kilitli = 1 OR s.sck_sonpoz <> 0)
BEGIN
    ROLLBACK TRAN;
    SELECT 2 AS sonuc;   -- muhasebeleşmiş/kilitli ya da çek/senet portföyde işlem görmüş
    RETURN;
END;

-- 7) Silme (sıra: GL → sck → cha; cha/GL guid-çapalı, sck adım 5b'nin sck_Guid kümesi).
DELETE f FROM MUHASEBE_FISLERI f JOIN @cha x ON x.guid = f.fis_ticari_uid;

DELETE s FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid;

DELETE c FROM CARI_HESAP_HAREKETLERI c JOIN @cha x ON x.guid = c.cha_Guid;

-- 8) APP takip satırları AYNI tx'te IPTAL'e çekilir (Mikro silme + APP IPTAL atomik).
UPDATE m
SET m.durum = N'IPTAL', m.iptal_t = SYSUTCDATETIME(), m.iptal_eden_id = @uid
FROM dbo.APP_TAHSILAT_MAKBUZ m JOIN @kalem k ON k.id = m.id;

COMMIT TRAN;
SELECT 1 AS sonuc;   -- Mikro satırları silindi (zaten yoksa da APP IPTAL'e çekildi)";

    private const string KapsamGuardSql = @"
IF @tamErisim = 0
   AND (@olusturan IS NULL OR @olusturan <> @uid)
   AND (@team IS NULL OR @satici IS NULL
        OR NOT EXISTS (SELECT 1 FROM STRING_SPLIT(@team, N',') s
                       WHERE LTRIM(RTRIM(s.value)) <> N''
                         AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI = @satici COLLATE Turkish_CI_AI))
BEGIN ROLLBACK TRAN; SELECT 6 AS sonuc; RETURN; END;

IF @kapatma IS NOT NULL BEGIN ROLLBACK TRAN; SELECT 7 AS sonuc; RETURN; END;

IF @tamErisim = 0 AND (@teslim IS NULL OR @teslim <> N'BEKLIYOR')
BEGIN ROLLBACK TRAN; SELECT 8 AS sonuc; RETURN; END;
";

    private const string DuzeltSql = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) APP kalem satırı: evrak anahtarı + sahiplik/teslim + eski değerler (log için). UPDLOCK: eş
--    zamanlı düzeltme/iptal yarışı (guard'lar bu kilit altında atomik → TOCTOU yok).
DECLARE @guid uniqueidentifier, @tip tinyint, @durum nvarchar(20), @kapatma bigint, @cari nvarchar(40),
        @teslim nvarchar(20), @olusturan int, @satici nvarchar(40);
DECLARE @eskiVade date, @eskiTutar decimal(18,2), @eskiNo nvarchar(50), @eskiBanka nvarchar(64),
        @eskiSube nvarchar(64), @eskiBorclu nvarchar(80), @eskiKeside nvarchar(64);

SELECT @guid = cha_guid,
       @tip = makbuz_tip, @durum = durum, @kapatma = kapatma_id, @cari = cari_kod,
       @teslim = teslim_durumu, @olusturan = olusturan_id, @satici = satici_kodu,
       @eskiVade = vade, @eskiTutar = tutar, @eskiNo = cek_senet_no, @eskiBanka = banka,
       @eskiSube = sube, @eskiBorclu = borclu, @eskiKeside = kesideyeri
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

IF @tamErisim = 0
   AND (@olusturan IS NULL OR @olusturan <> @uid)
   AND (@team IS NULL OR @satici IS NULL
        OR NOT EXISTS (SELECT 1 FROM STRING_SPLIT(@team, N',') s
                       WHERE LTRIM(RTRIM(s.value)) <> N''
                         AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI = @satici COLLATE Turkish_CI_AI))
BEGIN ROLLBACK TRAN; SELECT 6 AS sonuc; RETURN; END;

IF @kapatma IS NOT NULL BEGIN ROLLBACK TRAN; SELECT 7 AS sonuc; RETURN; END;

IF @tamErisim = 0 AND (@teslim IS NULL OR @teslim <> N'BEKLIYOR')
BEGIN ROLLBACK TRAN; SELECT 8 AS sonuc; RETURN; END;

IF @tip NOT IN (1, 2)          BEGIN ROLLBACK TRAN; SELECT 1 AS sonuc; RETURN; END;
IF @durum = N'MIKRODA_YOK'     BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;
IF @durum <> N'KESILDI'        BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
-- Tutar > 0 (service de doğrular): sıfır tutar yevmiye bacaklarının işaretini yok eder ve
-- aşağıdaki bacak ayrımını (meblağ işareti) çökertirdi.
IF @tutarDec <= 0              BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

-- 2) Mikro cha satırı YALNIZ cha_Guid ile bulunur (kesimde biz ürettik; Mikro'nun yerinde düzenlemesi
--    korur, silmesi yok eder). trefno'ya ASLA düşülmez: kesim SQL'i trefno'yu canlı satırların MAX'ından
--    türettiği için silinen bir makbuzun numarası sonraki makbuza yeniden dağıtılır → trefno ile arama
--    BAŞKA bir cariye ait belgeyi bulup onu güncelleyebilirdi. Bulunamıyorsa MikrodaYok (kod 2).
--    Güncel trefno da cha satırından okunur (sck'yi onunla bulacağız).
DECLARE @chaGuid uniqueidentifier, @chaSeri nvarchar(20), @chaSira int, @chaTarih datetime,
        @chaTrefno nvarchar(40);

SELECT TOP 1 @chaGuid = cha_Guid, @chaSeri = cha_evrakno_seri, @chaSira = cha_evrakno_sira,
             @chaTarih = cha_tarihi, @chaTrefno = cha_trefno
FROM CARI_HESAP_HAREKETLERI
WHERE cha_Guid = @guid AND cha_evrak_tip = 1 AND cha_iptal = 0;

IF @chaGuid IS NULL BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;

-- 3) Kilit/portföy koruması (iptaldeki guard ile aynı): muhasebeleşmiş-kilitli ya da çek/senet
--    portföyden çıkmışsa (sck_sonpoz <> 0 = ciro/tahsil edilmiş) HİÇ DOKUNMA.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid AND cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid AND fis_kilitli = 1)
   OR EXISTS (SELECT 1 FROM ODEME_EMIRLERI
              WHERE sck_refno = @chaTrefno AND sck_iptal = 0 AND (sck_kilitli = 1 OR sck_sonpoz <> 0))
   -- Portföy satırı trefno ile TEKİL çözülmeli (iptal/kalem silme ile aynı kural): birden fazla
   -- eşleşme yabancı bir portföy satırının güncellenmesi demektir → hiç dokunma.
   OR (SELECT COUNT(*) FROM ODEME_EMIRLERI WHERE sck_refno = @chaTrefno AND sck_iptal = 0) > 1
BEGIN
    ROLLBACK TRAN;
    SELECT 3 AS sonuc;
    RETURN;
END;

-- 4) Türetilen değerler
DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());     -- Mikro yerel TR (UTC+3)
DECLARE @vadeInt int = YEAR(@vade) * 10000 + MONTH(@vade) * 100 + DAY(@vade);   -- cha_vade: çek/senette YYYYMMDD
DECLARE @tutarF float = @tutarDec;

DECLARE @mu smallint;
SELECT @mu = mikro_kullanici_no FROM APP_KULLANICILAR WHERE id = @kullaniciId;
SET @mu = ISNULL(@mu, 0);

-- GL açıklaması kesim SQL'indeki formülle YENİDEN kurulur (vade metni açıklamanın içindedir).
DECLARE @cariUnvan nvarchar(80) = N'';
SELECT @cariUnvan = LEFT(LTRIM(RTRIM(ISNULL(cari_unvan1, N'') +
       CASE WHEN LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) NOT IN (N'', N'-') THEN N' - ' + cari_unvan2 ELSE N'' END)), 80)
FROM CARI_HESAPLAR WHERE cari_kod = @cari;
SET @cariUnvan = ISNULL(@cariUnvan, N'');

-- Borçlu boş bırakılırsa KESİMDEKİ ile aynı davranış: cari ünvanına düşer (SQL'de
-- LEFT(ISNULL(NULLIF(@borcluIn,''), @cariUnvan), 50)). Aksi halde sck_borclu boşalır ama
-- açıklama cari ünvanını taşımaya devam eder → tutarsızlık.
DECLARE @borcluEf nvarchar(50) = LEFT(ISNULL(NULLIF(LTRIM(RTRIM(@borclu)), N''), @cariUnvan), 50);

DECLARE @tarihStr nvarchar(10) = CONVERT(nvarchar(10), CAST(CAST(@chaTarih AS date) AS datetime), 104);
DECLARE @evrakEtiket nvarchar(40) = @chaSeri + N'-' + CAST(@chaSira AS nvarchar(10));
DECLARE @aciklamaCari  nvarchar(127) = LEFT(N'Tah.mak. : ' + @evrakEtiket + N'/' + @tarihStr + N'/' + @aciklama + N'/- ' + @cariUnvan, 127);
DECLARE @aciklamaBanka nvarchar(127) = LEFT(N'Tah.mak. : ' + @evrakEtiket + N'/' + @tarihStr + N'/' + @aciklama + N'/' + @kasaAd + N'/' + @cariUnvan, 127);

-- 5) Mikro cha (vade + tutar + açıklama)
UPDATE CARI_HESAP_HAREKETLERI
SET cha_vade = @vadeInt, cha_meblag = @tutarF, cha_aratoplam = @tutarF, cha_aciklama = @aciklama,
    cha_lastup_user = @mu, cha_lastup_date = @now
WHERE cha_Guid = @chaGuid;

-- 6) Mikro sck (çek/senet portföy kaydı) — cha satırının GÜNCEL trefno'su ile (APP kopyası değil).
UPDATE ODEME_EMIRLERI
SET sck_vade = @vade, sck_tutar = @tutarF, sck_no = @cekno,
    sck_banka_adres1 = @banka, sck_sube_adres2 = @sube, sck_borclu = @borcluEf, sck_kesideyeri = @kesideyeri,
    sck_lastup_user = @mu, sck_lastup_date = @now
WHERE sck_refno = @chaTrefno AND sck_iptal = 0;

-- 7) Yevmiye: cari bacağı ALACAK (-tutar), kasa/portföy bacağı BORÇ (+tutar). Bacaklar meblağın
--    İŞARETİNDEN ayırt edilir — satır no'ya güvenilmez (Mikro elle düzenlemede yeniden numaralar).
--    Hesap eşlemesi yoksa GL hiç yazılmamıştır → 0 satır etkilenir, sorun değil.
UPDATE MUHASEBE_FISLERI
SET fis_meblag0 = -@tutarF, fis_meblag1 = -@tutarF, fis_meblag2 = -@tutarF,
    fis_aciklama1 = @aciklamaCari, fis_lastup_user = @mu, fis_lastup_date = @now
WHERE fis_ticari_uid = @chaGuid AND fis_meblag0 < 0;

UPDATE MUHASEBE_FISLERI
SET fis_meblag0 = @tutarF, fis_meblag1 = @tutarF, fis_meblag2 = @tutarF,
    fis_aciklama1 = @aciklamaBanka, fis_lastup_user = @mu, fis_lastup_date = @now
WHERE fis_ticari_uid = @chaGuid AND fis_meblag0 > 0;

-- 7b) YEVMİYE DENGE DENETİMİ (para güvenliği): bacaklar varsa güncellemeden sonra toplamları SIFIR
--     olmalı (cari alacak −T + kasa borç +T). Bir bacak eşleşmediyse (beklenmedik fiş yapısı) cha/sck
--     yeni tutara geçmiş, yevmiye eskide kalmış olurdu → mizan sessizce bozulurdu. Bu durumda TÜM
--     işlemi geri al. Hesap eşlemesi yoksa GL hiç yazılmamıştır (EXISTS false) → denetim atlanır.
IF EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid)
   AND ABS(ISNULL((SELECT SUM(fis_meblag0) FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid), 1)) > 0.005
BEGIN
    ROLLBACK TRAN;
    SELECT 5 AS sonuc;   -- yevmiye dengesizleşirdi -> hiç dokunma
    RETURN;
END;

-- 8) APP kopyası. Evrak anahtarı (cha_seri/cha_sira/cha_guid) DEĞİŞTİRİLMEZ: guid ile bulduğumuz
--    satır zaten aynı evraktır; ayrıca iptal (GeriAlSql) bu anahtarla toplu DELETE yaptığından
--    anahtarı yabancı bir evraka taşımak o evrakın tüm satırlarını sildirirdi.
UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET vade = @vade, tutar = @tutarDec, aciklama = NULLIF(@aciklama, N''),
    cek_senet_no = NULLIF(@cekno, N''), banka = NULLIF(@banka, N''), sube = NULLIF(@sube, N''),
    borclu = NULLIF(@borcluEf, N''), kesideyeri = NULLIF(@kesideyeri, N'')
WHERE id = @id;

-- 9) Denetim logu (kim, ne zaman, hangi değerden hangi değere)
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     eski_vade, yeni_vade, eski_tutar, yeni_tutar,
     eski_cek_senet_no, yeni_cek_senet_no, eski_banka, yeni_banka, eski_sube, yeni_sube,
     eski_borclu, yeni_borclu, eski_kesideyeri, yeni_kesideyeri)
VALUES
    (@id, @chaTrefno, @kullaniciId, NULLIF(@duzeltenAdi, N''), N'DUZELT', @tip,
     @eskiVade, @vade, @eskiTutar, @tutarDec,
     @eskiNo, NULLIF(@cekno, N''), @eskiBanka, NULLIF(@banka, N''), @eskiSube, NULLIF(@sube, N''),
     @eskiBorclu, NULLIF(@borcluEf, N''), @eskiKeside, NULLIF(@kesideyeri, N''));

COMMIT TRAN;
SELECT 4 AS sonuc;";

    private const string DuzeltSqlBas = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) APP kalem satırı: evrak anahtarı + sahiplik/teslim + eski değerler (log için). UPDLOCK: eş
--    zamanlı düzeltme/iptal yarışı (guard'lar bu kilit altında atomik → TOCTOU yok).
DECLARE @guid uniqueidentifier, @tip tinyint, @durum nvarchar(20), @kapatma bigint, @cari nvarchar(40),
        @teslim nvarchar(20), @olusturan int, @satici nvarchar(40);
DECLARE @eskiVade date, @eskiTutar decimal(18,2), @eskiNo nvarchar(50), @eskiBanka nvarchar(64),
        @eskiSube nvarchar(64), @eskiBorclu nvarchar(80), @eskiKeside nvarchar(64);

SELECT @guid = cha_guid,
       @tip = makbuz_tip, @durum = durum, @kapatma = kapatma_id, @cari = cari_kod,
       @teslim = teslim_durumu, @olusturan = olusturan_id, @satici = satici_kodu,
       @eskiVade = vade, @eskiTutar = tutar, @eskiNo = cek_senet_no, @eskiBanka = banka,
       @eskiSube = sube, @eskiBorclu = borclu, @eskiKeside = kesideyeri
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
";

    private const string DuzeltSqlGovde = @"
IF @tip NOT IN (1, 2)          BEGIN ROLLBACK TRAN; SELECT 1 AS sonuc; RETURN; END;
IF @durum = N'MIKRODA_YOK'     BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;
IF @durum <> N'KESILDI'        BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
-- Tutar > 0 (service de doğrular): sıfır tutar yevmiye bacaklarının işaretini yok eder ve
-- aşağıdaki bacak ayrımını (meblağ işareti) çökertirdi.
IF @tutarDec <= 0              BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

-- 2) Mikro cha satırı YALNIZ cha_Guid ile bulunur (kesimde biz ürettik; Mikro'nun yerinde düzenlemesi
--    korur, silmesi yok eder). trefno'ya ASLA düşülmez: kesim SQL'i trefno'yu canlı satırların MAX'ından
--    türettiği için silinen bir makbuzun numarası sonraki makbuza yeniden dağıtılır → trefno ile arama
--    BAŞKA bir cariye ait belgeyi bulup onu güncelleyebilirdi. Bulunamıyorsa MikrodaYok (kod 2).
--    Güncel trefno da cha satırından okunur (sck'yi onunla bulacağız).
DECLARE @chaGuid uniqueidentifier, @chaSeri nvarchar(20), @chaSira int, @chaTarih datetime,
        @chaTrefno nvarchar(40);

SELECT TOP 1 @chaGuid = cha_Guid, @chaSeri = cha_evrakno_seri, @chaSira = cha_evrakno_sira,
             @chaTarih = cha_tarihi, @chaTrefno = cha_trefno
FROM CARI_HESAP_HAREKETLERI
WHERE cha_Guid = @guid AND cha_evrak_tip = 1 AND cha_iptal = 0;

IF @chaGuid IS NULL BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;

-- 3) Kilit/portföy koruması (iptaldeki guard ile aynı): muhasebeleşmiş-kilitli ya da çek/senet
--    portföyden çıkmışsa (sck_sonpoz <> 0 = ciro/tahsil edilmiş) HİÇ DOKUNMA.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid AND cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid AND fis_kilitli = 1)
   OR EXISTS (SELECT 1 FROM ODEME_EMIRLERI
              WHERE sck_refno = @chaTrefno AND sck_iptal = 0 AND (sck_kilitli = 1 OR sck_sonpoz <> 0))
   -- Portföy satırı trefno ile TEKİL çözülmeli (iptal/kalem silme ile aynı kural): birden fazla
   -- eşleşme yabancı bir portföy satırının güncellenmesi demektir → hiç dokunma.
   OR (SELECT COUNT(*) FROM ODEME_EMIRLERI WHERE sck_refno = @chaTrefno AND sck_iptal = 0) > 1
BEGIN
    ROLLBACK TRAN;
    SELECT 3 AS sonuc;
    RETURN;
END;

-- 4) Türetilen değerler
DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());     -- Mikro yerel TR (UTC+3)
DECLARE @vadeInt int = YEAR(@vade) * 10000 + MONTH(@vade) * 100 + DAY(@vade);   -- cha_vade: çek/senette YYYYMMDD
DECLARE @tutarF float = @tutarDec;

DECLARE @mu smallint;
SELECT @mu = mikro_kullanici_no FROM APP_KULLANICILAR WHERE id = @kullaniciId;
SET @mu = ISNULL(@mu, 0);

-- GL açıklaması kesim SQL'indeki formülle YENİDEN kurulur (vade metni açıklamanın içindedir).
DECLARE @cariUnvan nvarchar(80) = N'';
SELECT @cariUnvan = LEFT(LTRIM(RTRIM(ISNULL(cari_unvan1, N'') +
       CASE WHEN LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) NOT IN (N'', N'-') THEN N' - ' + cari_unvan2 ELSE N'' END)), 80)
FROM CARI_HESAPLAR WHERE cari_kod = @cari;
SET @cariUnvan = ISNULL(@cariUnvan, N'');

-- Borçlu boş bırakılırsa KESİMDEKİ ile aynı davranış: cari ünvanına düşer (SQL'de
-- LEFT(ISNULL(NULLIF(@borcluIn,''), @cariUnvan), 50)). Aksi halde sck_borclu boşalır ama
-- açıklama cari ünvanını taşımaya devam eder → tutarsızlık.
DECLARE @borcluEf nvarchar(50) = LEFT(ISNULL(NULLIF(LTRIM(RTRIM(@borclu)), N''), @cariUnvan), 50);

DECLARE @tarihStr nvarchar(10) = CONVERT(nvarchar(10), CAST(CAST(@chaTarih AS date) AS datetime), 104);
DECLARE @evrakEtiket nvarchar(40) = @chaSeri + N'-' + CAST(@chaSira AS nvarchar(10));
DECLARE @aciklamaCari  nvarchar(127) = LEFT(N'Tah.mak. : ' + @evrakEtiket + N'/' + @tarihStr + N'/' + @aciklama + N'/- ' + @cariUnvan, 127);
DECLARE @aciklamaBanka nvarchar(127) = LEFT(N'Tah.mak. : ' + @evrakEtiket + N'/' + @tarihStr + N'/' + @aciklama + N'/' + @kasaAd + N'/' + @cariUnvan, 127);

-- 5) Mikro cha (vade + tutar + açıklama)
UPDATE CARI_HESAP_HAREKETLERI
SET cha_vade = @vadeInt, cha_meblag = @tutarF, cha_aratoplam = @tutarF, cha_aciklama = @aciklama,
    cha_lastup_user = @mu, cha_lastup_date = @now
WHERE cha_Guid = @chaGuid;

-- 6) Mikro sck (çek/senet portföy kaydı) — cha satırının GÜNCEL trefno'su ile (APP kopyası değil).
UPDATE ODEME_EMIRLERI
SET sck_vade = @vade, sck_tutar = @tutarF, sck_no = @cekno,
    sck_banka_adres1 = @banka, sck_sube_adres2 = @sube, sck_borclu = @borcluEf, sck_kesideyeri = @kesideyeri,
    sck_lastup_user = @mu, sck_lastup_date = @now
WHERE sck_refno = @chaTrefno AND sck_iptal = 0;

-- 7) Yevmiye: cari bacağı ALACAK (-tutar), kasa/portföy bacağı BORÇ (+tutar). Bacaklar meblağın
--    İŞARETİNDEN ayırt edilir — satır no'ya güvenilmez (Mikro elle düzenlemede yeniden numaralar).
--    Hesap eşlemesi yoksa GL hiç yazılmamıştır → 0 satır etkilenir, sorun değil.
UPDATE MUHASEBE_FISLERI
SET fis_meblag0 = -@tutarF, fis_meblag1 = -@tutarF, fis_meblag2 = -@tutarF,
    fis_aciklama1 = @aciklamaCari, fis_lastup_user = @mu, fis_lastup_date = @now
WHERE fis_ticari_uid = @chaGuid AND fis_meblag0 < 0;

UPDATE MUHASEBE_FISLERI
SET fis_meblag0 = @tutarF, fis_meblag1 = @tutarF, fis_meblag2 = @tutarF,
    fis_aciklama1 = @aciklamaBanka, fis_lastup_user = @mu, fis_lastup_date = @now
WHERE fis_ticari_uid = @chaGuid AND fis_meblag0 > 0;

-- 7b) YEVMİYE DENGE DENETİMİ (para güvenliği): bacaklar varsa güncellemeden sonra toplamları SIFIR
--     olmalı (cari alacak −T + kasa borç +T). Bir bacak eşleşmediyse (beklenmedik fiş yapısı) cha/sck
--     yeni tutara geçmiş, yevmiye eskide kalmış olurdu → mizan sessizce bozulurdu. Bu durumda TÜM
--     işlemi geri al. Hesap eşlemesi yoksa GL hiç yazılmamıştır (EXISTS false) → denetim atlanır.
IF EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid)
   AND ABS(ISNULL((SELECT SUM(fis_meblag0) FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid), 1)) > 0.005
BEGIN
    ROLLBACK TRAN;
    SELECT 5 AS sonuc;   -- yevmiye dengesizleşirdi -> hiç dokunma
    RETURN;
END;

-- 8) APP kopyası. Evrak anahtarı (cha_seri/cha_sira/cha_guid) DEĞİŞTİRİLMEZ: guid ile bulduğumuz
--    satır zaten aynı evraktır; ayrıca iptal (GeriAlSql) bu anahtarla toplu DELETE yaptığından
--    anahtarı yabancı bir evraka taşımak o evrakın tüm satırlarını sildirirdi.
UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET vade = @vade, tutar = @tutarDec, aciklama = NULLIF(@aciklama, N''),
    cek_senet_no = NULLIF(@cekno, N''), banka = NULLIF(@banka, N''), sube = NULLIF(@sube, N''),
    borclu = NULLIF(@borcluEf, N''), kesideyeri = NULLIF(@kesideyeri, N'')
WHERE id = @id;

-- 9) Denetim logu (kim, ne zaman, hangi değerden hangi değere)
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     eski_vade, yeni_vade, eski_tutar, yeni_tutar,
     eski_cek_senet_no, yeni_cek_senet_no, eski_banka, yeni_banka, eski_sube, yeni_sube,
     eski_borclu, yeni_borclu, eski_kesideyeri, yeni_kesideyeri)
VALUES
    (@id, @chaTrefno, @kullaniciId, NULLIF(@duzeltenAdi, N''), N'DUZELT', @tip,
     @eskiVade, @vade, @eskiTutar, @tutarDec,
     @eskiNo, NULLIF(@cekno, N''), @eskiBanka, NULLIF(@banka, N''), @eskiSube, NULLIF(@sube, N''),
     @eskiBorclu, NULLIF(@borcluEf, N''), @eskiKeside, NULLIF(@kesideyeri, N''));

COMMIT TRAN;
SELECT 4 AS sonuc;";

    // Tek MAKBUZ KALEMİ silme. İptalin (IptalSql — makbuzun TÜMÜNÜ iptal eder) daraltılmış kardeşi:
    // guid ile çözülen TEK Mikro cha satırı + karşı fiş bacakları + (varsa) çek/senet portföy satırı
    // silinir, APP satırı IPTAL'e çekilir (kim/ne zaman/hangi tutar denetim izi için — fiziksel silinmez).
    // Kardeş kalemlere dokunulmaz. Kapanmış dönem (kapatma_id) reddedilir; son kalem silinemez (9).
    private const string KalemSilSql = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) Silinecek APP kalem satırı: evrak anahtarı + sahiplik/teslim/dönem + eski değerler (log için).
DECLARE @guid uniqueidentifier, @tip tinyint, @durum nvarchar(20), @teslim nvarchar(20),
        @olusturan int, @satici nvarchar(40), @kapatma bigint, @seri nvarchar(20), @sira int;
DECLARE @eskiVade date, @eskiTutar decimal(18,2), @eskiNo nvarchar(50), @eskiBanka nvarchar(64),
        @eskiSube nvarchar(64), @eskiBorclu nvarchar(80), @eskiKeside nvarchar(64), @eskiTrefno nvarchar(40);

SELECT @guid = cha_guid, @tip = makbuz_tip, @durum = durum, @teslim = teslim_durumu,
       @olusturan = olusturan_id, @satici = satici_kodu, @kapatma = kapatma_id,
       @seri = cha_seri, @sira = cha_sira, @eskiTrefno = cha_trefno,
       @eskiVade = vade, @eskiTutar = tutar, @eskiNo = cek_senet_no, @eskiBanka = banka,
       @eskiSube = sube, @eskiBorclu = borclu, @eskiKeside = kesideyeri
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

IF @tamErisim = 0
   AND (@olusturan IS NULL OR @olusturan <> @uid)
   AND (@team IS NULL OR @satici IS NULL
        OR NOT EXISTS (SELECT 1 FROM STRING_SPLIT(@team, N',') s
                       WHERE LTRIM(RTRIM(s.value)) <> N''
                         AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI = @satici COLLATE Turkish_CI_AI))
BEGIN ROLLBACK TRAN; SELECT 6 AS sonuc; RETURN; END;

IF @kapatma IS NOT NULL BEGIN ROLLBACK TRAN; SELECT 7 AS sonuc; RETURN; END;

IF @tamErisim = 0 AND (@teslim IS NULL OR @teslim <> N'BEKLIYOR')
BEGIN ROLLBACK TRAN; SELECT 8 AS sonuc; RETURN; END;

IF @tip NOT IN (1, 2) BEGIN ROLLBACK TRAN; SELECT 1 AS sonuc; RETURN; END;
IF @durum = N'MIKRODA_YOK' BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;
IF @durum <> N'KESILDI' OR @sira IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
IF @guid IS NULL BEGIN ROLLBACK TRAN; SELECT 10 AS sonuc; RETURN; END;

-- 2) SON KALEM KORUMASI: tek kalemli makbuzda ""kalem sil"" makbuzu boş evraka çevirirdi (Mikro'da
--    satırsız evrak + APP'te hiç KESILDI satırı kalmayan makbuz). Bu durumda doğru aksiyon makbuzun
--    tamamını iptal etmektir (IptalSql: cha/sck/GL siler + APP satırını IPTAL yapar).
DECLARE @kalemAdet int;
SELECT @kalemAdet = COUNT(*)
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum = N'KESILDI' AND kapatma_id IS NULL;

IF @kalemAdet <= 1 BEGIN ROLLBACK TRAN; SELECT 9 AS sonuc; RETURN; END;

-- 3) Silinecek Mikro satırı YALNIZ cha_Guid ile çözülür (trefno geri dönüşümlüdür: silinen bir
--    makbuzun numarası sonrakine yeniden dağıtılır → yabancı belge silinebilirdi). trefno da bu CANLI
--    satırdan okunur, APP kopyasından değil.
DECLARE @chaGuid uniqueidentifier, @chaSeri nvarchar(20), @chaSira int, @trefno nvarchar(40);
SELECT TOP 1 @chaGuid = cha_Guid, @chaSeri = cha_evrakno_seri, @chaSira = cha_evrakno_sira,
             @trefno = NULLIF(LTRIM(RTRIM(cha_trefno)), N'')
FROM CARI_HESAP_HAREKETLERI
WHERE cha_Guid = @guid AND cha_evrak_tip = 1 AND cha_iptal = 0;

IF @chaGuid IS NULL BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;

-- 4) Çek/senet portföy satırı TEK SEFER çözülür ve sck_Guid'e sabitlenir; guard (5) ile DELETE (6)
--    aynı kümeye bakar. Tek kalem sildiğimiz için eşleşme EN FAZLA 1 olmalı; fazlası varsayımın
--    çöktüğü anlamına gelir (öksüz/paylaşılmış refno) → yabancı portföy satırı silinmesin, dokunma.
DECLARE @sck TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @sck (guid)
SELECT DISTINCT s.sck_Guid
FROM ODEME_EMIRLERI s
WHERE @trefno IS NOT NULL AND s.sck_refno = @trefno AND s.sck_iptal = 0;

IF (SELECT COUNT(*) FROM @sck) > 1 BEGIN ROLLBACK TRAN; SELECT 11 AS sonuc; RETURN; END;

-- 5) Kilit/portföy guard'ı (iptaldekiyle aynı): muhasebeleşmiş-kilitli ya da çek/senet portföyden
--    çıkmışsa (sck_sonpoz <> 0 = ciro/tahsil edilmiş) HİÇ DOKUNMA.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid AND cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid AND fis_kilitli = 1)
   OR EXISTS (SELECT 1 FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid
              WHERE s.sck_kilitli = 1 OR s.sck_sonpoz <> 0)
BEGIN ROLLBACK TRAN; SELECT 3 AS sonuc; RETURN; END;

-- 6) Fiş anahtarı ve KALAN kardeş kalemler silmeden ÖNCE saptanır (sonra bulunamazlar).
DECLARE @fisGun datetime, @fisSira int;
SELECT TOP 1 @fisGun = fis_tarih, @fisSira = fis_sira_no
FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid;

DECLARE @kalan TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @kalan (guid)
SELECT cha_guid FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum = N'KESILDI' AND kapatma_id IS NULL
  AND id <> @id AND cha_guid IS NOT NULL;

-- 7) Silme (sıra: GL → sck → cha; hepsi bu kalemin guid/sck kümesine çapalı).
DELETE FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid;

DELETE s FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid;

DELETE FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid;

-- 8) Satır numaralarını sıkıştır: evrakın cha_satir_no dizisi 0..N-1 BOŞLUKSUZ kalmalı. Mikro tarafı
--    evrakın ilk satırını (satir_no = 0) ""çıpa"" kabul eden sorgular içerir; ortadaki (ya da 0'ıncı)
--    satırın silinmesi belgeyi kısmi/belirsiz okutabilirdi. Pencere fonksiyonu UPDATE'ten ÖNCEKİ
--    kümeye göre hesaplanır, sıra korunur.
WITH sn AS (
    SELECT cha_satir_no, ROW_NUMBER() OVER (ORDER BY cha_satir_no) - 1 AS yeni
    FROM CARI_HESAP_HAREKETLERI
    WHERE cha_evrakno_seri = @chaSeri AND cha_evrakno_sira = @chaSira AND cha_evrak_tip = 1
)
UPDATE sn SET cha_satir_no = yeni WHERE cha_satir_no <> yeni;

-- 8b) Fişin satır numaraları da sıkıştırılır — AMA yalnız fiş TAMAMEN bu makbuza aitse. Yabancı bir
--     hareketin bacakları aynı fişe düşmüşse (beklenmez) onların numaralarına dokunmayız; boşluk
--     kalması, başkasının satırını yeniden numaralamaktan daha güvenlidir.
IF @fisSira IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM MUHASEBE_FISLERI f
                   WHERE f.fis_tarih = @fisGun AND f.fis_sira_no = @fisSira
                     AND (f.fis_ticari_uid IS NULL OR f.fis_ticari_uid NOT IN (SELECT guid FROM @kalan)))
BEGIN
    WITH fn AS (
        SELECT fis_satir_no, ROW_NUMBER() OVER (ORDER BY fis_satir_no) - 1 AS yeni
        FROM MUHASEBE_FISLERI
        WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira
    )
    UPDATE fn SET fis_satir_no = yeni WHERE fis_satir_no <> yeni;
END;

-- 8c) YEVMİYE DENGE DENETİMİ: kalan bacaklar kendi içinde dengeli olmalı (her kalem −T/+T çifti).
--     Değilse fiş beklenmedik yapıdaydı → silmeyi geri al, mizan bozulmasın.
IF @fisSira IS NOT NULL
   AND EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira)
   AND ABS(ISNULL((SELECT SUM(fis_meblag0) FROM MUHASEBE_FISLERI
                   WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira), 1)) > 0.005
BEGIN ROLLBACK TRAN; SELECT 5 AS sonuc; RETURN; END;

-- 9) APP satırı AYNI tx'te IPTAL'e çekilir (Mikro silme ⇄ APP IPTAL atomik). Satır silinmez: iz
--    (kim/ne zaman/hangi tutar) kalsın diye — makbuz gruplaması durum = 'KESILDI' filtreli olduğu
--    için IPTAL satırı listede/detayda/kasada görünmez.
UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET durum = N'IPTAL', iptal_t = SYSUTCDATETIME(), iptal_eden_id = @uid
WHERE id = @id;

INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     eski_vade, eski_tutar, eski_cek_senet_no, eski_banka, eski_sube, eski_borclu, eski_kesideyeri)
VALUES
    (@id, ISNULL(@trefno, @eskiTrefno), @kullaniciId, NULLIF(@duzeltenAdi, N''), N'SIL', @tip,
     @eskiVade, @eskiTutar, @eskiNo, @eskiBanka, @eskiSube, @eskiBorclu, @eskiKeside);

COMMIT TRAN;
SELECT 4 AS sonuc;";

    private const string KalemSilSqlBas = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) Silinecek APP kalem satırı: evrak anahtarı + sahiplik/teslim/dönem + eski değerler (log için).
DECLARE @guid uniqueidentifier, @tip tinyint, @durum nvarchar(20), @teslim nvarchar(20),
        @olusturan int, @satici nvarchar(40), @kapatma bigint, @seri nvarchar(20), @sira int;
DECLARE @eskiVade date, @eskiTutar decimal(18,2), @eskiNo nvarchar(50), @eskiBanka nvarchar(64),
        @eskiSube nvarchar(64), @eskiBorclu nvarchar(80), @eskiKeside nvarchar(64), @eskiTrefno nvarchar(40);

SELECT @guid = cha_guid, @tip = makbuz_tip, @durum = durum, @teslim = teslim_durumu,
       @olusturan = olusturan_id, @satici = satici_kodu, @kapatma = kapatma_id,
       @seri = cha_seri, @sira = cha_sira, @eskiTrefno = cha_trefno,
       @eskiVade = vade, @eskiTutar = tutar, @eskiNo = cek_senet_no, @eskiBanka = banka,
       @eskiSube = sube, @eskiBorclu = borclu, @eskiKeside = kesideyeri
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
";

    private const string KalemSilSqlGovde = @"
IF @tip NOT IN (1, 2) BEGIN ROLLBACK TRAN; SELECT 1 AS sonuc; RETURN; END;
IF @durum = N'MIKRODA_YOK' BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;
IF @durum <> N'KESILDI' OR @sira IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
IF @guid IS NULL BEGIN ROLLBACK TRAN; SELECT 10 AS sonuc; RETURN; END;

-- 2) SON KALEM KORUMASI: tek kalemli makbuzda ""kalem sil"" makbuzu boş evraka çevirirdi (Mikro'da
--    satırsız evrak + APP'te hiç KESILDI satırı kalmayan makbuz). Bu durumda doğru aksiyon makbuzun
--    tamamını iptal etmektir (IptalSql: cha/sck/GL siler + APP satırını IPTAL yapar).
DECLARE @kalemAdet int;
SELECT @kalemAdet = COUNT(*)
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum = N'KESILDI' AND kapatma_id IS NULL;

IF @kalemAdet <= 1 BEGIN ROLLBACK TRAN; SELECT 9 AS sonuc; RETURN; END;

-- 3) Silinecek Mikro satırı YALNIZ cha_Guid ile çözülür (trefno geri dönüşümlüdür: silinen bir
--    makbuzun numarası sonrakine yeniden dağıtılır → yabancı belge silinebilirdi). trefno da bu CANLI
--    satırdan okunur, APP kopyasından değil.
DECLARE @chaGuid uniqueidentifier, @chaSeri nvarchar(20), @chaSira int, @trefno nvarchar(40);
SELECT TOP 1 @chaGuid = cha_Guid, @chaSeri = cha_evrakno_seri, @chaSira = cha_evrakno_sira,
             @trefno = NULLIF(LTRIM(RTRIM(cha_trefno)), N'')
FROM CARI_HESAP_HAREKETLERI
WHERE cha_Guid = @guid AND cha_evrak_tip = 1 AND cha_iptal = 0;

IF @chaGuid IS NULL BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;

-- 4) Çek/senet portföy satırı TEK SEFER çözülür ve sck_Guid'e sabitlenir; guard (5) ile DELETE (6)
--    aynı kümeye bakar. Tek kalem sildiğimiz için eşleşme EN FAZLA 1 olmalı; fazlası varsayımın
--    çöktüğü anlamına gelir (öksüz/paylaşılmış refno) → yabancı portföy satırı silinmesin, dokunma.
DECLARE @sck TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @sck (guid)
SELECT DISTINCT s.sck_Guid
FROM ODEME_EMIRLERI s
WHERE @trefno IS NOT NULL AND s.sck_refno = @trefno AND s.sck_iptal = 0;

IF (SELECT COUNT(*) FROM @sck) > 1 BEGIN ROLLBACK TRAN; SELECT 11 AS sonuc; RETURN; END;

-- 5) Kilit/portföy guard'ı (iptaldekiyle aynı): muhasebeleşmiş-kilitli ya da çek/senet portföyden
--    çıkmışsa (sck_sonpoz <> 0 = ciro/tahsil edilmiş) HİÇ DOKUNMA.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid AND cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid AND fis_kilitli = 1)
   OR EXISTS (SELECT 1 FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid
              WHERE s.sck_kilitli = 1 OR s.sck_sonpoz <> 0)
BEGIN ROLLBACK TRAN; SELECT 3 AS sonuc; RETURN; END;

-- 6) Fiş anahtarı ve KALAN kardeş kalemler silmeden ÖNCE saptanır (sonra bulunamazlar).
DECLARE @fisGun datetime, @fisSira int;
SELECT TOP 1 @fisGun = fis_tarih, @fisSira = fis_sira_no
FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid;

DECLARE @kalan TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @kalan (guid)
SELECT cha_guid FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @seri AND cha_sira = @sira AND durum = N'KESILDI' AND kapatma_id IS NULL
  AND id <> @id AND cha_guid IS NOT NULL;

-- 7) Silme (sıra: GL → sck → cha; hepsi bu kalemin guid/sck kümesine çapalı).
DELETE FROM MUHASEBE_FISLERI WHERE fis_ticari_uid = @chaGuid;

DELETE s FROM ODEME_EMIRLERI s JOIN @sck y ON y.guid = s.sck_Guid;

DELETE FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @chaGuid;

-- 8) Satır numaralarını sıkıştır: evrakın cha_satir_no dizisi 0..N-1 BOŞLUKSUZ kalmalı. Mikro tarafı
--    evrakın ilk satırını (satir_no = 0) ""çıpa"" kabul eden sorgular içerir; ortadaki (ya da 0'ıncı)
--    satırın silinmesi belgeyi kısmi/belirsiz okutabilirdi. Pencere fonksiyonu UPDATE'ten ÖNCEKİ
--    kümeye göre hesaplanır, sıra korunur.
WITH sn AS (
    SELECT cha_satir_no, ROW_NUMBER() OVER (ORDER BY cha_satir_no) - 1 AS yeni
    FROM CARI_HESAP_HAREKETLERI
    WHERE cha_evrakno_seri = @chaSeri AND cha_evrakno_sira = @chaSira AND cha_evrak_tip = 1
)
UPDATE sn SET cha_satir_no = yeni WHERE cha_satir_no <> yeni;

-- 8b) Fişin satır numaraları da sıkıştırılır — AMA yalnız fiş TAMAMEN bu makbuza aitse. Yabancı bir
--     hareketin bacakları aynı fişe düşmüşse (beklenmez) onların numaralarına dokunmayız; boşluk
--     kalması, başkasının satırını yeniden numaralamaktan daha güvenlidir.
IF @fisSira IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM MUHASEBE_FISLERI f
                   WHERE f.fis_tarih = @fisGun AND f.fis_sira_no = @fisSira
                     AND (f.fis_ticari_uid IS NULL OR f.fis_ticari_uid NOT IN (SELECT guid FROM @kalan)))
BEGIN
    WITH fn AS (
        SELECT fis_satir_no, ROW_NUMBER() OVER (ORDER BY fis_satir_no) - 1 AS yeni
        FROM MUHASEBE_FISLERI
        WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira
    )
    UPDATE fn SET fis_satir_no = yeni WHERE fis_satir_no <> yeni;
END;

-- 8c) YEVMİYE DENGE DENETİMİ: kalan bacaklar kendi içinde dengeli olmalı (her kalem −T/+T çifti).
--     Değilse fiş beklenmedik yapıdaydı → silmeyi geri al, mizan bozulmasın.
IF @fisSira IS NOT NULL
   AND EXISTS (SELECT 1 FROM MUHASEBE_FISLERI WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira)
   AND ABS(ISNULL((SELECT SUM(fis_meblag0) FROM MUHASEBE_FISLERI
                   WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira), 1)) > 0.005
BEGIN ROLLBACK TRAN; SELECT 5 AS sonuc; RETURN; END;

-- 9) APP satırı AYNI tx'te IPTAL'e çekilir (Mikro silme ⇄ APP IPTAL atomik). Satır silinmez: iz
--    (kim/ne zaman/hangi tutar) kalsın diye — makbuz gruplaması durum = 'KESILDI' filtreli olduğu
--    için IPTAL satırı listede/detayda/kasada görünmez.
UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET durum = N'IPTAL', iptal_t = SYSUTCDATETIME(), iptal_eden_id = @uid
WHERE id = @id;

INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     eski_vade, eski_tutar, eski_cek_senet_no, eski_banka, eski_sube, eski_borclu, eski_kesideyeri)
VALUES
    (@id, ISNULL(@trefno, @eskiTrefno), @kullaniciId, NULLIF(@duzeltenAdi, N''), N'SIL', @tip,
     @eskiVade, @eskiTutar, @eskiNo, @eskiBanka, @eskiSube, @eskiBorclu, @eskiKeside);

COMMIT TRAN;
SELECT 4 AS sonuc;";

    private const string SifirlaSql = @"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

DECLARE @nakit decimal(18,2), @cekAd int, @cek decimal(18,2),
        @snAd int, @sn decimal(18,2), @masraf decimal(18,2), @teslim decimal(18,2), @devir decimal(18,2);

SELECT
  @nakit = ISNULL(SUM(CASE WHEN makbuz_tip=0 THEN tutar END),0),
  @cekAd = COUNT(CASE WHEN makbuz_tip=1 THEN 1 END),
  @cek   = ISNULL(SUM(CASE WHEN makbuz_tip=1 THEN tutar END),0),
  @snAd  = COUNT(CASE WHEN makbuz_tip=2 THEN 1 END),
  @sn    = ISNULL(SUM(CASE WHEN makbuz_tip=2 THEN tutar END),0)
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE olusturan_id=@uid AND durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL;

SELECT @masraf = ISNULL(SUM(tutar),0)
FROM dbo.APP_TAHSILAT_MASRAF WITH (UPDLOCK, HOLDLOCK)
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

SELECT @teslim = ISNULL(SUM(tutar),0)
FROM dbo.APP_TAHSILAT_TESLIM WITH (UPDLOCK, HOLDLOCK)
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

SELECT @devir = ISNULL(SUM(tutar),0)
FROM dbo.APP_TAHSILAT_DEVIR WITH (UPDLOCK, HOLDLOCK)
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

IF (NOT EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_MAKBUZ
                WHERE olusturan_id=@uid AND durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL)
    AND NOT EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_MASRAF WHERE kullanici_id=@uid AND kapatma_id IS NULL)
    AND NOT EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_TESLIM WHERE kullanici_id=@uid AND kapatma_id IS NULL)
    AND NOT EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_DEVIR  WHERE kullanici_id=@uid AND kapatma_id IS NULL))
BEGIN
    COMMIT TRAN;
    SELECT CAST(NULL AS bigint) AS id;   -- boş kasa → service null → 400
    RETURN;
END;

INSERT INTO dbo.APP_TAHSILAT_KASA_KAPATMA
    (kullanici_id, kullanici_adi, kapatan_id, kapatan_adi,
     nakit_toplam, cek_adet, cek_toplam, senet_adet, senet_toplam, masraf_toplam, teslim_toplam,
     devir_toplam, net_nakit)
VALUES
    (@uid, @kullaniciAdi, @kapatanId, @kapatanAdi,
     @nakit, @cekAd, @cek, @snAd, @sn, @masraf, @teslim, @devir, @nakit - @masraf - @teslim + @devir);

DECLARE @kapatmaId bigint = CAST(SCOPE_IDENTITY() AS bigint);

-- Dönemi kapatan damga: kapatma_id HER TİPE, teslim işareti YALNIZ ÇEK/SENETE. Nakitte teslim
-- takibi yoktur (yalnız çek/senet) → sıfırlama nakit satırına 'TESLIM_EDILDI' + 'teslim alan'
-- yazsaydı kaldırılan kavramı arka kapıdan geri getirir, ayrıca kasa sorgularının dayandığı
-- (açık nakit satırı ASLA TESLIM_EDILDI olmaz) invaryantını kırardı. Satır yine kapanır:
-- kapatma_id dolu ⇒ tüm kasa/liste filtreleri (kapatma_id IS NULL) onu zaten dışlar ve
-- KapatmaDetayAsync dönem kalemlerini teslim_durumu'na BAKMADAN (kapatma_id + durum) çeker.
-- WHERE'e DOKUNULMAZ: snapshot SELECT'i (yukarıda) ve boş-kasa testi aynı kümeyi kullanır;
-- yalnız UPDATE gevşetilseydi snapshot'a girmemiş satırlar damgalanır, dönem toplamı tutmazdı.
UPDATE dbo.APP_TAHSILAT_MAKBUZ
SET teslim_durumu   = CASE WHEN makbuz_tip IN (1,2) THEN N'TESLIM_EDILDI'  ELSE teslim_durumu   END,
    teslim_alan_id  = CASE WHEN makbuz_tip IN (1,2) THEN @kapatanId        ELSE teslim_alan_id  END,
    teslim_alan_adi = CASE WHEN makbuz_tip IN (1,2) THEN @kapatanAdi       ELSE teslim_alan_adi END,
    teslim_t        = CASE WHEN makbuz_tip IN (1,2) THEN SYSUTCDATETIME()  ELSE teslim_t        END,
    kapatma_id      = @kapatmaId
WHERE olusturan_id=@uid AND durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL;

UPDATE dbo.APP_TAHSILAT_MASRAF
SET kapatma_id=@kapatmaId
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

UPDATE dbo.APP_TAHSILAT_TESLIM
SET kapatma_id=@kapatmaId
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

UPDATE dbo.APP_TAHSILAT_DEVIR
SET kapatma_id=@kapatmaId
WHERE kullanici_id=@uid AND kapatma_id IS NULL;

COMMIT TRAN;

SELECT id, kullanici_id, kullanici_adi, kapatan_id, kapatan_adi, kapatma_t,
       nakit_toplam, cek_adet, cek_toplam, senet_adet, senet_toplam, masraf_toplam, net_nakit,
       teslim_toplam, devir_toplam
FROM dbo.APP_TAHSILAT_KASA_KAPATMA WHERE id=@kapatmaId;";

    private const string MutabakatSql = @"
SET NOCOUNT ON;
DECLARE @n int = 0;

-- 1) DEĞER SENKRONU: Mikro (gerçek kaynak) → APP kopyası. Değer-temelli karşılaştırma (lastup'a
--    güvenilmez); yazılan değer okunan değerle aynı biçimde (trim'li) olduğundan churn yapmaz.
--    Anahtar zinciri: APP.cha_guid → cha (tekil, dayanıklı) → cha.cha_trefno → sck.
UPDATE m
SET m.vade         = CAST(s.sck_vade AS date),
    m.tutar        = CAST(s.sck_tutar AS decimal(18,2)),
    m.cek_senet_no = NULLIF(LTRIM(RTRIM(s.sck_no)), N''),
    m.banka        = NULLIF(LTRIM(RTRIM(s.sck_banka_adres1)), N''),
    m.sube         = NULLIF(LTRIM(RTRIM(s.sck_sube_adres2)), N''),
    m.borclu       = NULLIF(LTRIM(RTRIM(s.sck_borclu)), N''),
    m.kesideyeri   = NULLIF(LTRIM(RTRIM(s.sck_kesideyeri)), N'')
FROM dbo.APP_TAHSILAT_MAKBUZ m
JOIN CARI_HESAP_HAREKETLERI c
  ON c.cha_Guid = m.cha_guid AND c.cha_evrak_tip = 1 AND c.cha_iptal = 0
JOIN ODEME_EMIRLERI s
  ON s.sck_refno = c.cha_trefno AND s.sck_iptal = 0
WHERE m.durum = N'KESILDI'
  AND m.kapatma_id IS NULL
  AND m.makbuz_tip IN (1, 2)
  AND m.cha_guid IS NOT NULL
  AND (   m.vade IS NULL
       OR m.vade  <> CAST(s.sck_vade AS date)
       OR m.tutar <> CAST(s.sck_tutar AS decimal(18,2))
       OR ISNULL(m.cek_senet_no, N'') <> ISNULL(NULLIF(LTRIM(RTRIM(s.sck_no)),           N''), N'')
       OR ISNULL(m.banka,        N'') <> ISNULL(NULLIF(LTRIM(RTRIM(s.sck_banka_adres1)), N''), N'')
       OR ISNULL(m.sube,         N'') <> ISNULL(NULLIF(LTRIM(RTRIM(s.sck_sube_adres2)),  N''), N'')
       OR ISNULL(m.borclu,       N'') <> ISNULL(NULLIF(LTRIM(RTRIM(s.sck_borclu)),       N''), N'')
       OR ISNULL(m.kesideyeri,   N'') <> ISNULL(NULLIF(LTRIM(RTRIM(s.sck_kesideyeri)),   N''), N''));
SET @n = @n + @@ROWCOUNT;

-- 1b) EVRAK ANAHTARI SENKRONU (cha_seri/cha_sira): makbuzun serisi/sırası Mikro'dan ELLE
--     değiştirilmişse (örn. TM-29 kaydı X serisine taşınmış) APP kopyası eski anahtarda kalırdı →
--     liste/detay yanlış numara gösterir ve PDF 404 döner (PDF cariKod+seri+sıra ile aranır).
--     Anahtar cha_Guid olduğu için evrakı CANLI satırdan yeniden okumak güvenlidir; guid → cha
--     eşlemesi tekildir, yabancı evraka bağlanma ihtimali yoktur.
--
--     İptal ve düzeltme bu senkrondan ETKİLENMEZ: GeriAlSql silinecek satırları guid ile çözer ve
--     trefno/evrak'ı APP kopyasından DEĞİL canlı cha satırından okur (bkz. adım 5); DuzeltSql ise
--     tamamen guid-çapalıdır. (Eskiden buradaki not evrak anahtarının ASLA yeniden yazılmadığını
--     söylerdi; o kısıt iptal APP kopyasına bakarken geçerliydi, artık geçerli değil.)
--
--     kapanmış dönem (kapatma_id) dışarıda: geçmiş immutable, adım 1/2 ile aynı kural.
UPDATE m
SET m.cha_seri = LTRIM(RTRIM(c.cha_evrakno_seri)),
    m.cha_sira = c.cha_evrakno_sira
FROM dbo.APP_TAHSILAT_MAKBUZ m
JOIN CARI_HESAP_HAREKETLERI c
  ON c.cha_Guid = m.cha_guid AND c.cha_evrak_tip = 1 AND c.cha_iptal = 0
WHERE m.durum = N'KESILDI'
  AND m.kapatma_id IS NULL
  AND m.cha_guid IS NOT NULL
  AND (   ISNULL(m.cha_seri, N'') <> LTRIM(RTRIM(c.cha_evrakno_seri))
       OR ISNULL(m.cha_sira, -1)  <> c.cha_evrakno_sira);
SET @n = @n + @@ROWCOUNT;

-- 2) HAYALET: Mikro cha satırı cha_Guid ile bulunamıyor → elle silinmiş.
--    (Kesim atomik olduğundan committed bir KESILDI satırın cha'sı yoksa gerçek silmedir.)
--    Anahtar GUID, evrak (seri,sıra) DEĞİL: Mikro sıra no'yu iptalden sonra yeniden kullandığından,
--    evrak anahtarı hayaletin sırasını devralmış YENİ makbuzun satırını bulur ve hayaleti CANLI
--    sanardı → makbuz KESILDI'de takılı kalır, tutarı kasa/plasiyer toplamlarını şişirirdi.
--    guid NULL ise (kesimden beri olmuyor) doğrulanamaz → dokunulmaz.
UPDATE m
SET m.durum = N'MIKRODA_YOK', m.iptal_t = SYSUTCDATETIME()
FROM dbo.APP_TAHSILAT_MAKBUZ m
WHERE m.durum = N'KESILDI'
  AND m.kapatma_id IS NULL
  AND m.cha_guid IS NOT NULL
  AND NOT EXISTS (
      SELECT 1 FROM CARI_HESAP_HAREKETLERI c WHERE c.cha_Guid = m.cha_guid);
SET @n = @n + @@ROWCOUNT;

-- 3) İÇERİ ALMA: app'in bildiği bir evrakta APP karşılığı OLMAYAN Mikro satırları APP kopyasına
--    eklenir — adım 2'nin (hayalet) ters yönü.
--    Sahadaki senaryo (22.08.2026, TM-60): makbuz app'ten kesilmeye başlanır, kalan kalemler
--    MİKRO'DAN elle girilir (4 çek app'ten, 9 çek Mikro'dan). O 9 satırın cha+sck karşılığı vardı
--    ama APP kopyası yoktu; liste/detay yalnız kendi yazdığı 4 çeki (₺6.000.000) sayıyor, makbuz
--    PDF'i ise canlı cha okuduğu için 13 çek (₺20.000.000) basıyordu — ve teslim takibi 9 fiziksel
--    çeki HİÇ izlemiyordu (özelliğin asıl amacı o).
--
--    ÇAPA (a) = makbuzun en küçük id'li APP satırı; liste başlığının okuduğu satırın ta kendisi
--    (ListAsync MIN(id)). Kimlik alanları — kesen, kesim zamanı, teslim durumu — ondan DEVRALINIR:
--    KalemEkleSql adım 8 ile aynı kural, bu alanlar kalemler arasında ayrışırsa makbuz gruplaması
--    bölünür ya da rol kapsamının dışına düşer. Teslim durumu da devralınır; liste
--    MAX(teslim_durumu) okuduğundan karışık durum zaten temsil edilemez (teslim edilmiş makbuza
--    'BEKLIYOR' satır eklemek, listede yine 'teslim edildi' görünen ama içi tutarsız bir kayıt olurdu).
--    Satıcı/GR merkezi ise ÖNCE Mikro satırının kendi değerinden alınır (faithful), boşsa çapadan.
--
--    KAPSAM BİLEREK DAR — yalnız app'in ZATEN sahiplendiği bir evraka eklenmiş satırlar:
--      • çapası olmayan evrak (tamamen Mikro'da açılmış TM/X makbuzu) İÇERİ ALINMAZ: kimin kestiği
--        bilinmeyen, teslim sorumlusu olmayan makbuz app listesine/kasasına düşmemeli;
--      • cha_kod = çapanın cari_kod'u: aynı evrakta başka cariye ait satır varsa atlanır ('X' serisi
--        Mikro ile PAYLAŞIMLI) — yabancı satırı çapanın carisi altında göstermek veri uydurmaktır;
--      • cha_cinsi IN (0,1,2) = nakit/çek/senet. makbuz_tip ile cha_cinsi'nin eşitliği kesim
--        yolundan gelir (KES INSERT'ü aynı @cinsi'yi iki kolona da yazar); kart (19) ve firma çeki
--        (3) makbuz_tip'e eşlenemediği için dışarıda kalır.
--    Çapanın cha_guid'i ŞART: evrak anahtarı (cha_seri/cha_sira) ancak guid varsa adım 1b'de CANLI
--    satırla doğrulanmış olur. Guid'siz çapanın (seri,sıra)'sı bayat olabilir → başka bir evrakın
--    satırları bu makbuzun altına alınırdı.
--
--    sck OUTER APPLY + TOP 1: trefno GERİ DÖNÜŞÜMLÜ ve öksüz portföy satırı bırakabiliyor (bkz.
--    adım 1 + IptalSql notu). Adım 1'de çok eşleşme yalnız hangi değerin yazıldığını belirsiz
--    bırakır; INSERT'te ise AYNI cha_Guid İKİ KEZ içeri alınır — yani makbuz kalemi çoğalırdı.
--    Tekrara dayanıklı: NOT EXISTS anahtarı cha_Guid ve TÜM tabloya bakar (kapanmış dönem satırı
--    dahil) → her Mikro satırı en fazla bir kez alınır. kapatma_id IS NULL: kapanmış döneme
--    (kasa sıfırlaması) satır eklenmez, geçmiş immutable — adım 1/2 ile aynı kural.
--
--    ⚠ NOT EXISTS'teki (UPDLOCK, HOLDLOCK) ŞART, süs değil. Canlıda kanıtlandı (22.08.2026 15:05):
--    ipuçsuz ilk sürümde Teslim Takibi sekmesi mutabakatı EŞ ZAMANLI çağırdı, üç bağlantı da
--    NOT EXISTS'i birbirinin yazdığını GÖRMEDEN değerlendirdi ve aynı 9 Mikro satırını 3'er kez
--    içeri aldı — TM-60 13 kalem/₺20.000.000 yerine 31 kalem/₺48.000.000 oldu (18 fazla satır
--    elle silindi). U kilidi iki probu birbirine bekletir, aralık kilidi hayalet satırı önler:
--    ikinci koşan artık birincinin satırlarını görür ve hiçbir şey yazmaz.
--
--    cha_guid'de artık filtreli TEKİL indeks DE var (UX_APP_TAHSILAT_MAKBUZ_cha_guid, WHERE
--    cha_guid IS NOT NULL — bkz. sql/tahsilat_makbuz.sql + Sema/Tablolar/APP_TAHSILAT_MAKBUZ.sql;
--    canlıda doğrulandı 08.09.2026. SSMS'ten elle kurulur: uygulama SQL girişinin ALTER/CREATE yetkisi hâlâ
--    yok). İndeks bu ipuçlarının YERİNE GEÇMEZ, ARKASINDA durur — ikisinin işi farklı:
--      • indeks TABLO GENELİNDE korur (kesim, kalem ekleme, buradaki içeri alma), ama yarışı
--        hata 2601 ile KESER: INSERT ... SELECT toplu olduğundan tek çakışan satır o turun TÜM
--        içeri almasını geri alır ve istisna çağırana kadar çıkar (MikroMutabakatAsync).
--      • ipuçları yalnız BU ifadeyi korur, ama aynı yarışı SESSİZ no-op'a çevirir: ikinci koşan
--        bekler, birincinin satırlarını görür, hiçbir şey yazmaz — mutabakat idempotent kalır.
--    Yani indeks veri bozulmasına karşı son savunma hattı, ipuçları ise normal çalışma yolu;
--    ikisi birden duruyor. 22.08.2026 kazası zaten indeks YOKKEN olmuş olmalı: indeks o gün
--    dursaydı ikinci/üçüncü koşu 2601 ile düşer, 18 fazla satır tabloya HİÇ yazılamazdı.
--    ORDER BY cha_satir_no: id'ler evrak sırasıyla dağılsın; kalem ekleme ekranının 'sıradaki çek'
--    tohumu makbuzun MAX(id)'li kalemine bakıyor, o da evrakın SON çeki olmalı (yoksa Mikro'da
--    zaten var olan bir çek numarasını önerir).
DECLARE @icerial TABLE (
    id bigint, tip tinyint, trefno nvarchar(40), vade date, tutar decimal(18,2),
    cekno nvarchar(50), banka nvarchar(64), sube nvarchar(64), borclu nvarchar(80), kesideyeri nvarchar(64));

INSERT INTO dbo.APP_TAHSILAT_MAKBUZ
    (makbuz_tip, cari_kod, cari_unvan, srmrk_kodu, satici_kodu, tutar, aciklama, vade,
     cek_senet_no, banka, sube, borclu, kesideyeri,
     cha_seri, cha_sira, cha_guid, cha_trefno, durum, olusturan_id, olusturan_adi, olusturma_t,
     teslim_durumu, teslim_alan_id, teslim_alan_adi, teslim_t)
OUTPUT inserted.id, inserted.makbuz_tip, inserted.cha_trefno, inserted.vade, inserted.tutar,
       inserted.cek_senet_no, inserted.banka, inserted.sube, inserted.borclu, inserted.kesideyeri
  INTO @icerial
SELECT
    c.cha_cinsi,
    a.cari_kod,
    a.cari_unvan,
    LEFT(NULLIF(LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(c.cha_srmrkkodu)),   N''), a.srmrk_kodu,  N''))), N''), 25),
    LEFT(NULLIF(LTRIM(RTRIM(COALESCE(NULLIF(LTRIM(RTRIM(c.cha_satici_kodu)), N''), a.satici_kodu, N''))), N''), 25),
    CAST(ABS(COALESCE(s.sck_tutar, c.cha_meblag)) AS decimal(18,2)),
    LEFT(NULLIF(LTRIM(RTRIM(c.cha_aciklama)), N''), 200),
    CAST(s.sck_vade AS date),
    NULLIF(LTRIM(RTRIM(s.sck_no)),           N''),
    NULLIF(LTRIM(RTRIM(s.sck_banka_adres1)), N''),
    NULLIF(LTRIM(RTRIM(s.sck_sube_adres2)),  N''),
    NULLIF(LTRIM(RTRIM(s.sck_borclu)),       N''),
    NULLIF(LTRIM(RTRIM(s.sck_kesideyeri)),   N''),
    a.cha_seri, a.cha_sira, c.cha_Guid, NULLIF(LTRIM(RTRIM(c.cha_trefno)), N''), N'KESILDI',
    a.olusturan_id, a.olusturan_adi, a.olusturma_t,
    a.teslim_durumu, a.teslim_alan_id, a.teslim_alan_adi, a.teslim_t
FROM (
    SELECT m.cari_kod, m.cari_unvan, m.srmrk_kodu, m.satici_kodu, m.cha_seri, m.cha_sira,
           m.olusturan_id, m.olusturan_adi, m.olusturma_t,
           m.teslim_durumu, m.teslim_alan_id, m.teslim_alan_adi, m.teslim_t,
           capa = ROW_NUMBER() OVER (PARTITION BY m.cha_seri, m.cha_sira ORDER BY m.id)
    FROM dbo.APP_TAHSILAT_MAKBUZ m
    WHERE m.durum = N'KESILDI'
      AND m.kapatma_id IS NULL
      AND m.cha_guid IS NOT NULL
      AND m.cha_sira IS NOT NULL
) a
JOIN CARI_HESAP_HAREKETLERI c
  ON c.cha_evrak_tip    = 1
 AND c.cha_evrakno_seri = a.cha_seri
 AND c.cha_evrakno_sira = a.cha_sira
 AND c.cha_iptal        = 0
 AND c.cha_kod          = a.cari_kod
 AND c.cha_cinsi IN (0, 1, 2)
OUTER APPLY (
    SELECT TOP 1 o.sck_no, o.sck_vade, o.sck_tutar, o.sck_banka_adres1, o.sck_sube_adres2,
                 o.sck_borclu, o.sck_kesideyeri
    FROM ODEME_EMIRLERI o
    WHERE c.cha_cinsi IN (1, 2)
      AND LTRIM(RTRIM(ISNULL(c.cha_trefno, N''))) <> N''
      AND o.sck_refno = c.cha_trefno
      AND o.sck_iptal = 0
    ORDER BY o.sck_create_date DESC
) s
WHERE a.capa = 1
  AND ABS(COALESCE(s.sck_tutar, c.cha_meblag, 0)) > 0
  AND NOT EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_MAKBUZ x WITH (UPDLOCK, HOLDLOCK)
                  WHERE x.cha_guid = c.cha_Guid)
ORDER BY a.cha_seri, a.cha_sira, c.cha_satir_no;
SET @n = @n + @@ROWCOUNT;

-- 3b) Denetim izi: içeri alınan satırlar app'in kendi kalem ekleme yolundaki 'EKLE' kaydının
--     eşdeğerini alır (islem = ICERIAL, düzelten = 0/sistem). Log yazma-amaçlı, hiçbir uç onu
--     okumuyor; buradaki tek işi 'bu satırı kim yarattı' sorusunu geri dönülebilir kılmak —
--     içeri alma yanlış davranırsa hangi satırların silineceği yalnız bu izden bilinir.
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     yeni_vade, yeni_tutar, yeni_cek_senet_no, yeni_banka, yeni_sube, yeni_borclu, yeni_kesideyeri)
SELECT id, trefno, 0, N'MIKRO SENKRON', N'ICERIAL', tip,
       vade, tutar, cekno, banka, sube, borclu, kesideyeri
FROM @icerial;

-- 4) PORTFÖY ÇIKIŞI ⇒ OTOMATİK TESLİM DAMGASI.
--    Sahadaki sorun (08.09.2026, kullanıcı): çek/senet bazen app'teki teslim adımı hiç işletilmeden
--    ofiste kullanılıyor (başka bir cariye ciro ediliyor). Makbuz sonsuza dek 'BEKLIYOR' kalıyor,
--    plasiyerin Kasam'ında ve Teslim Takibi'nin 'Bekleyen' çipinde hayalet olarak duruyor. Canlı
--    ölçüm o gün: 3 makbuz (TM-55/56/59, ornek.plasiyer) / 32 kalem / ₺4.100.000 cirolanmış ama
--    'BEKLIYOR'; gerçekten portföyde bekleyen yalnız 12 kalem / ₺535.000 idi.
--
--    ÇIKARIM: Mikro'da portföyden çıkarma muhasebe işlemidir ve fiziksel evrakı elinde tutan taraf
--    yapar (ciroda çekin arkası imzalanır, tahsile/teminata vermede evrak bankaya teslim edilir) →
--    çıkmış bir evrak plasiyerin cebinde OLAMAZ, teslim fiilen gerçekleşmiştir.
--
--    SONPOZ KÜMESİ — dahil: 1 cirolandı, 2 tahsilde, 3 teminatta, 6 ödenmedi/portföyde (bankaya
--    gidip döndü), 8 icrada, 9 kısmen ödendi, 10 ödendi. HARİÇ: 0 portföyde (hiç çıkmadı) ve
--    4/7 İADE EDİLDİ — iade sahaya, carinin kendisine yapılmış olabilir; ofis evrakı hiç görmeden
--    kayıt düşülür. Orada doğru son durum 'teslim' değil makbuzun İPTALİDİR, satır 'BEKLIYOR'
--    kalıp insana görünür olmalı. Yanlış yön ASİMETRİK: hatalı teslim damgası fiziken sahada
--    duran evrakı kasadan düşürür (izini kaybederiz), damgalamamak yalnız listeyi kalabalık bırakır.
--    Canlı dağılım (08.09.2026, 121 KESILDI çek/senet kalemi): sonpoz 0/1/2/3 dışında değer YOK ve
--    2 ile 3'ün TAMAMI zaten elle TESLIM_EDILDI işaretlenmiş → kural mevcut insan davranışını
--    kodluyor, ondan sapmıyor.
--
--    ANY SEMANTİĞİ (kullanıcı: 'çek senetlerin bi tanesi ... verildiğinde'): teslim MAKBUZ (evrak)
--    bazlıdır — TeslimSql da makbuzun TÜM kalemlerini birlikte işaretler — dolayısıyla evrakın
--    HERHANGİ bir kalemi çıkmışsa makbuzun tamamı damgalanır. Destenin bir çeki ciro edildiyse
--    deste ofise ulaşmıştır. Karışık durum zaten temsil edilemez: ListAsync MAX(teslim_durumu) okur.
--
--    KİMLİK: teslim_alan_id = 0 + ad alanında OTOMATİK etiketi — adım 3b'deki 'MIKRO SENKRON'
--    (duzelten_id 0) ile aynı kural. Gerçek bir insanın adını yazmak denetim izine yalan söylerdi;
--    detay ekranı 'Teslim alan: ...' satırını bu addan bastığı için damganın otomatik olduğu
--    İSTEMCİ DEĞİŞİKLİĞİ OLMADAN görünür (kullanıcının 'bunu anlayabilmek' isteği).
--
--    GERİ ALMA: yön/gel 'Teslim Geri Al' yaparsa satır BEKLIYOR'a döner ama sck hâlâ portföy dışı
--    olduğu için bir sonraki mutabakat aynı damgayı YENİDEN vurur. Bilinçli: bayrak bir olgunun
--    türevidir, Mikro'daki pozisyon değişmeden fikir değiştirmez. Kalıcı geri alma ancak Mikro'da
--    evrak portföye döndürülerek olur.
--
--    CARİ ÇAPASI YOK (bilinçli): sck'ye adım 1 ile AYNI zincirden ulaşılır (guid → cha → trefno);
--    ek bir 'sck_sahip_cari_kodu = cari_kod' şartı denendi ve ELENDİ — Mikro'da makbuzun carisi alt
--    hesaba taşınabiliyor (canlı: TM-45, 120.48.0265 → 120.48.0265.03) ve şart o 9 kalemi sessizce
--    kapsam dışı bırakıyordu. Zincir zaten 1:1 ölçüldü (08.09.2026: 121 kalemin 121'i tek sck).
--
--    kapatma_id IS NULL + durum='KESILDI': adım 1/2/3 ile aynı kural (geçmiş immutable, hayalete
--    damga yok). Adım 3'ten SONRA koşar ki içeri alınan kalemler de ANY testine girsin.
--    cha_seri NOT NULL (DDL default N'TM') olduğundan evrak eşleşmesi TeslimSql'deki gibi düz
--    eşitliktir; cha_sira'sı olmayan (patolojik) satır evrak bazlı damgalanamaz, dışarıda kalır.
UPDATE m
SET m.teslim_durumu   = N'TESLIM_EDILDI',
    m.teslim_alan_id  = 0,
    m.teslim_alan_adi = N'OTOMATİK · PORTFÖYDEN ÇIKTI',
    m.teslim_t        = SYSUTCDATETIME()
FROM dbo.APP_TAHSILAT_MAKBUZ m
WHERE m.durum         = N'KESILDI'
  AND m.kapatma_id    IS NULL
  AND m.makbuz_tip    IN (1, 2)
  AND m.teslim_durumu = N'BEKLIYOR'
  AND m.cha_sira      IS NOT NULL
  AND EXISTS (
      SELECT 1
      FROM dbo.APP_TAHSILAT_MAKBUZ k
      JOIN CARI_HESAP_HAREKETLERI c
        ON c.cha_Guid = k.cha_guid AND c.cha_evrak_tip = 1 AND c.cha_iptal = 0
      JOIN ODEME_EMIRLERI s
        ON s.sck_refno = c.cha_trefno AND s.sck_iptal = 0
      WHERE k.cha_seri      = m.cha_seri
        AND k.cha_sira      = m.cha_sira
        AND k.durum         = N'KESILDI'
        AND k.kapatma_id    IS NULL
        AND k.makbuz_tip    IN (1, 2)
        AND k.cha_guid      IS NOT NULL
        AND s.sck_sonpoz    IN (1, 2, 3, 6, 8, 9, 10));
SET @n = @n + @@ROWCOUNT;

SELECT @n;";
}
