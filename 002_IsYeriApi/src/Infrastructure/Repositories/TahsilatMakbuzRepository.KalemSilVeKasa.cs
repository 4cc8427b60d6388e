/*
 * Builds the SQL script that adds a cheque or promissory-note line to a receipt that has already
 * been issued, deletes receipt lines, and reports open cash totals for each user. The add script
 * runs in one transaction. It locks the receipt row, runs its guards, and derives the evrak key,
 * row number, reference number and journal position from live rows. It then writes the movement,
 * the payment order, an optional pair of journal legs, a tracking row and an audit log row, and
 * returns one integer `sonuc` code. KalemSilAsync turns a code returned by the server into an
 * enum. The two cash methods sum only rows with a null `kapatma_id`, and compute NetNakit in C# as
 * Nakit − Masraf − Teslim + Devir.
 */
using System.Data;
using System.Data.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Pos;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Tahsilat makbuzu (çek/senet/nakit) deposu.
/// </summary>
public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    /// <summary>
    /// Returns the script that appends one line. Besides any code from the interpolated scope
    /// guard, the script can return these codes: 0 for a missing row, a receipt that is not KESILDI
    /// or has no sequence, or a type outside 1/2 or a non-positive amount. It returns 1 when the
    /// receipt is cash, 2 when it is MIKRODA_YOK or has no live non-cancelled movement row, 3 when
    /// a movement or journal row is locked, 5 when the journal does not balance, and 4 on success.
    /// Every non-4 path rolls back before it selects its code.
    /// </summary>
    private static string BuildKalemEkleSql()
    {
        // The column and value lists are interpolated into the INSERT statements. The script
        // itself reads parameters ending in `_0` (@cinsi_0, @tutarDec_0, @kasa_0, @vadeDate_0 and
        // others), so the caller must bind those names together with @id, @kullaniciId and
        // @duzeltenAdi.
        var (cha, chaVals, odm, odmVals, fis, fisVals, yevDegerler) = KolonListeleri();
        // XACT_ABORT makes any runtime error roll back the whole transaction. UPDLOCK/HOLDLOCK on
        // the receipt row, on the MAX row number, on the MAX reference number and on the MAX
        // journal row number keeps those locks until commit, so two concurrent adds cannot take
        // the same number. For example, existing rows 0,1,2 give row number 3, and an empty evrak
        // gives −1+1=0. The reference counter is read from character 9, after the prefix and year,
        // which are 'MC-'/'MS-' + four digits + '-'. A highest reference of MC-YYYY-00000041
        // yields MC-YYYY-00000042.
        return $@"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- 1) Hedef makbuz: verilen APP kalem satırından evrak anahtarı + sahiplik/teslim/dönem. UPDLOCK:
--    eş zamanlı iptal/düzeltme yarışı (guard'lar bu kilit altında atomik).
DECLARE @appSeri nvarchar(20), @appSira int, @durum nvarchar(20), @teslim nvarchar(20),
        @olusturan int, @olusturanAd nvarchar(64), @satici nvarchar(25), @kapatma bigint,
        @cari nvarchar(40), @cariUnvanApp nvarchar(120), @srm nvarchar(25), @olusturmaT datetime2(0),
        @teslimAlanId int, @teslimAlanAd nvarchar(64), @teslimT datetime2(0);

SELECT @appSeri = cha_seri, @appSira = cha_sira, @durum = durum, @teslim = teslim_durumu,
       @olusturan = olusturan_id, @olusturanAd = olusturan_adi, @satici = satici_kodu,
       @kapatma = kapatma_id, @cari = cari_kod, @cariUnvanApp = cari_unvan, @srm = srmrk_kodu,
       @olusturmaT = olusturma_t,
       @teslimAlanId = teslim_alan_id, @teslimAlanAd = teslim_alan_adi, @teslimT = teslim_t
FROM dbo.APP_TAHSILAT_MAKBUZ WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id;

IF @durum IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
{KapsamGuardSql}
IF @durum = N'MIKRODA_YOK' BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;
IF @durum <> N'KESILDI' OR @appSira IS NULL BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;
-- Tip/tutar service'te de doğrulanır; burada son savunma (nakit kalem eklenemez).
IF @cinsi_0 NOT IN (1, 2) OR @tutarDec_0 <= 0 BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END;

-- 2) Makbuzun kalem kümesi (aynı evrak + aynı yaşam döngüsü + aynı dönem — liste/detay gruplamasıyla
--    AYNI anahtar). Nakit makbuza kalem EKLENMEZ: nakit tek kalemliktir, ayrı kasa hesabı ve (tevsik
--    haddi/GR'de) genel muhasebe dışı 'X' serisi kullanır; üzerine çek/senet eklemek makbuzu iki
--    düzenin arasında bırakırdı.
IF EXISTS (SELECT 1 FROM dbo.APP_TAHSILAT_MAKBUZ
           WHERE cha_seri = @appSeri AND cha_sira = @appSira AND durum = N'KESILDI'
             AND kapatma_id IS NULL AND makbuz_tip = 0)
BEGIN ROLLBACK TRAN; SELECT 1 AS sonuc; RETURN; END;

DECLARE @kardes TABLE (guid uniqueidentifier PRIMARY KEY);
INSERT INTO @kardes (guid)
SELECT cha_guid FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE cha_seri = @appSeri AND cha_sira = @appSira AND durum = N'KESILDI'
  AND kapatma_id IS NULL AND cha_guid IS NOT NULL;

-- 3) Evrak kimliği CANLI cha satırından okunur (APP kopyasından DEĞİL): makbuz Mikro'dan elle başka
--    seri/sıraya taşınmış olabilir; yeni kalem kardeşlerinin gerçekte durduğu evraka düşmeli.
--    Çıpa = en küçük satır no'lu kardeş.
DECLARE @seri nvarchar(20), @sira int, @gun datetime, @chaSatici nvarchar(25), @chaSrm nvarchar(25);
SELECT TOP 1 @seri = c.cha_evrakno_seri, @sira = c.cha_evrakno_sira,
             @gun = CAST(CAST(c.cha_tarihi AS date) AS datetime),
             @chaSatici = c.cha_satici_kodu, @chaSrm = c.cha_srmrkkodu
FROM CARI_HESAP_HAREKETLERI c JOIN @kardes k ON k.guid = c.cha_Guid
WHERE c.cha_evrak_tip = 1 AND c.cha_iptal = 0
ORDER BY c.cha_satir_no;

IF @seri IS NULL BEGIN ROLLBACK TRAN; SELECT 2 AS sonuc; RETURN; END;

-- Satıcı/GR merkezi kardeş satırdan devralınır (cari kartı sonradan başka temsilciye geçmiş olabilir;
-- makbuzun tüm satırları kendi içinde tutarlı kalmalı).
SET @satici = LEFT(LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(@chaSatici)), N''), ISNULL(@satici, N'')))), 25);
SET @srm    = LEFT(LTRIM(RTRIM(ISNULL(NULLIF(LTRIM(RTRIM(@chaSrm)),    N''), ISNULL(@srm,    N'')))), 25);

-- 4) Kilit guard'ı: makbuzun cha satırı ya da fişi muhasebeleşmiş/kilitliyse yeni satır EKLENMEZ
--    (kapalı döneme hareket yazmak). Kardeşlerin sck_sonpoz'una BAKILMAZ: başka bir çekin ciro
--    edilmiş olması yeni bir kalem eklemeyi engellemez.
IF EXISTS (SELECT 1 FROM CARI_HESAP_HAREKETLERI c JOIN @kardes k ON k.guid = c.cha_Guid
           WHERE c.cha_kilitli = 1)
   OR EXISTS (SELECT 1 FROM MUHASEBE_FISLERI f JOIN @kardes k ON k.guid = f.fis_ticari_uid
              WHERE f.fis_kilitli = 1)
BEGIN ROLLBACK TRAN; SELECT 3 AS sonuc; RETURN; END;

-- 5) Türetilen ortak değerler
DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());     -- Mikro yerel TR (UTC+3)
DECLARE @tarihStr nvarchar(10) = CONVERT(nvarchar(10), @gun, 104);

DECLARE @mu smallint;
SELECT @mu = mikro_kullanici_no FROM APP_KULLANICILAR WHERE id = @kullaniciId;
SET @mu = ISNULL(@mu, 0);

DECLARE @cariUnvan nvarchar(80) = N'';
SELECT @cariUnvan = LEFT(LTRIM(RTRIM(ISNULL(cari_unvan1, N'') +
       CASE WHEN LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) NOT IN (N'', N'-') THEN N' - ' + cari_unvan2 ELSE N'' END)), 80)
FROM CARI_HESAPLAR WHERE cari_kod = @cari;
SET @cariUnvan = ISNULL(@cariUnvan, N'');

-- Satır no: evrakın SONUNA eklenir (0..N-1 boşluksuz dizinin devamı).
DECLARE @satirNo_0 int;
SELECT @satirNo_0 = ISNULL(MAX(cha_satir_no), -1) + 1
FROM CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
WHERE cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira AND cha_evrak_tip = 1;

-- trefno: kesimdeki MC-/MS- dizisinin devamı. YIL EVRAKTAN alınır (@gun) — makbuzun tüm referansları
-- aynı yıl serisinde kalsın (yıl dönümünde eklenen kalem kardeşlerinden kopmasın).
DECLARE @yilStr nvarchar(4) = CAST(YEAR(@gun) AS nvarchar(4));
DECLARE @refOnek nvarchar(3) = CASE WHEN @cinsi_0 = 1 THEN N'MC-' ELSE N'MS-' END;
DECLARE @refMax int = 0;
SELECT @refMax = ISNULL(MAX(TRY_CAST(SUBSTRING(cha_trefno, 9, 8) AS int)), 0)
FROM CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
WHERE cha_trefno LIKE @refOnek + @yilStr + N'-________';
DECLARE @trefno_0 nvarchar(40) = @refOnek + @yilStr + N'-' + RIGHT(N'00000000' + CAST(@refMax + 1 AS nvarchar(8)), 8);

-- 6) Yevmiye: makbuzun MEVCUT fişi (tarih + sıra + yevmiye no) devralınır, YENİ fiş açılmaz. Cari
--    bacağının hesap kodu da o fişten okunur (eksi meblağlı bacak) — cari kartının muhasebe kodu
--    sonradan değişmiş olsa bile fiş kendi içinde dengeli kalır. Fiş yoksa ('X' serisi ya da hesap
--    eşlemesi olmayan makbuz) GL hiç yazılmaz.
DECLARE @fisGun datetime, @fisSira int, @yevmiye int, @cariMuh nvarchar(25);
SELECT TOP 1 @fisGun = f.fis_tarih, @fisSira = f.fis_sira_no, @yevmiye = f.fis_yevmiye_no
FROM MUHASEBE_FISLERI f JOIN @kardes k ON k.guid = f.fis_ticari_uid
ORDER BY f.fis_satir_no;

SELECT TOP 1 @cariMuh = f.fis_hesap_kod
FROM MUHASEBE_FISLERI f JOIN @kardes k ON k.guid = f.fis_ticari_uid
WHERE f.fis_meblag0 < 0
ORDER BY f.fis_satir_no;

DECLARE @bankaMuh_0 nvarchar(25) = LEFT(LTRIM(RTRIM(ISNULL(@kasa_0, N''))), 25);
DECLARE @banIsmi_0 nvarchar(64) = LEFT(LTRIM(RTRIM(ISNULL(@kasaIsmi_0, N''))), 64);
DECLARE @yevmiyeYaz_0 bit = CASE WHEN @fisSira IS NOT NULL AND LTRIM(RTRIM(ISNULL(@cariMuh, N''))) <> N''
                                  AND @bankaMuh_0 <> N'' THEN 1 ELSE 0 END;
SET @fisGun = ISNULL(@fisGun, @gun);
SET @fisSira = ISNULL(@fisSira, 0);
SET @yevmiye = ISNULL(@yevmiye, 0);
SET @cariMuh = ISNULL(@cariMuh, N'');
DECLARE @maliyil int = YEAR(@fisGun);

DECLARE @fisSatirCari_0 int = 0, @fisSatirBanka_0 int = 1;
IF @yevmiyeYaz_0 = 1
BEGIN
    SELECT @fisSatirCari_0 = ISNULL(MAX(fis_satir_no), -1) + 1
    FROM MUHASEBE_FISLERI WITH (UPDLOCK, HOLDLOCK)
    WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira;
    SET @fisSatirBanka_0 = @fisSatirCari_0 + 1;
END;

-- 7) Kalem (kesimdeki blokla AYNI türetmeler)
DECLARE @vadeGun_0 datetime = ISNULL(@vadeDate_0, @now);
DECLARE @vade_0 int = YEAR(@vadeGun_0) * 10000 + MONTH(@vadeGun_0) * 100 + DAY(@vadeGun_0);
DECLARE @tutar_0 float = @tutarDec_0;
DECLARE @scktip_0 int = CASE WHEN @cinsi_0 = 2 THEN 1 ELSE 0 END;       -- çek=0, senet=1
DECLARE @sckimza_0 int = CASE WHEN @cinsi_0 = 1 THEN 1 ELSE 0 END;      -- çekte imza=1
DECLARE @duzenTarih_0 datetime = CASE WHEN @cinsi_0 = 2 THEN @gun ELSE CAST('18991230' AS datetime) END;
DECLARE @guid_0 uniqueidentifier = NEWID();
DECLARE @sckguid_0 uniqueidentifier = NEWID();
DECLARE @yevGuidCari_0 uniqueidentifier = NEWID();
DECLARE @yevGuidBanka_0 uniqueidentifier = NEWID();
DECLARE @borclu_0 nvarchar(50) = LEFT(ISNULL(NULLIF(LTRIM(RTRIM(@borcluIn_0)), N''), @cariUnvan), 50);
DECLARE @aciklama_0 nvarchar(127) = LEFT(UPPER(LTRIM(RTRIM(ISNULL(@aciklamaIn_0, N''))) COLLATE Turkish_CI_AS), 127);
DECLARE @aciklamaCari_0  nvarchar(127) = LEFT(N'Tah.mak. : ' + @seri + N'-' + CAST(@sira AS nvarchar(10)) + N'/' + @tarihStr + N'/' + @aciklama_0 + N'/- ' + @cariUnvan, 127);
DECLARE @aciklamaBanka_0 nvarchar(127) = LEFT(N'Tah.mak. : ' + @seri + N'-' + CAST(@sira AS nvarchar(10)) + N'/' + @tarihStr + N'/' + @aciklama_0 + N'/' + @banIsmi_0 + N'/' + @cariUnvan, 127);

INSERT INTO CARI_HESAP_HAREKETLERI ({cha})
VALUES ({Suffix(chaVals, 0)});

INSERT INTO ODEME_EMIRLERI ({odm})
VALUES ({Suffix(odmVals, 0)});

IF @yevmiyeYaz_0 = 1
    INSERT INTO MUHASEBE_FISLERI ({fis})
    VALUES ({Suffix(fisVals, 0)}),
           ({Suffix(yevDegerler, 0)});

-- 7b) YEVMİYE DENGE DENETİMİ (para güvenliği): iki yeni bacak birbirini götürdüğü için fişin toplamı
--     SIFIR kalmalı. Kalmıyorsa fiş beklenmedik yapıda (ör. kardeş bacaklardan biri elle bozulmuş) →
--     mizanı sessizce bozmaktansa TÜM işlemi geri al.
IF @yevmiyeYaz_0 = 1
   AND ABS(ISNULL((SELECT SUM(fis_meblag0) FROM MUHASEBE_FISLERI
                   WHERE fis_tarih = @fisGun AND fis_sira_no = @fisSira), 1)) > 0.005
BEGIN ROLLBACK TRAN; SELECT 5 AS sonuc; RETURN; END;

-- 8) APP takip satırı: makbuzun KİMLİĞİNİ devralır (kesen, kesim zamanı, satıcı, GR, teslim durumu).
--    Bunlar makbuz bazlı gruplamanın (liste/detay/kasa/rol-kapsam) alanları — kalem satırları
--    arasında ayrışırsa makbuz ikiye bölünür ya da kapsam dışına düşer.
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ
    (makbuz_tip, cari_kod, cari_unvan, srmrk_kodu, satici_kodu, tutar, aciklama, vade,
     cek_senet_no, banka, sube, borclu, kesideyeri,
     cha_seri, cha_sira, cha_guid, cha_trefno, durum, olusturan_id, olusturan_adi, olusturma_t,
     teslim_durumu, teslim_alan_id, teslim_alan_adi, teslim_t)
VALUES
    (@cinsi_0, @cari, LEFT(COALESCE(NULLIF(@cariUnvanApp, N''), @cariUnvan), 120), NULLIF(@srm, N''), NULLIF(@satici, N''),
     @tutarDec_0, NULLIF(@aciklamaIn_0, N''), @vadeDate_0,
     NULLIF(@cekno_0, N''), NULLIF(@banka_0, N''), NULLIF(@sube_0, N''), NULLIF(@borclu_0, N''), NULLIF(@kesideyeri_0, N''),
     @seri, @sira, @guid_0, NULLIF(@trefno_0, N''), N'KESILDI', @olusturan, @olusturanAd, @olusturmaT,
     @teslim, @teslimAlanId, @teslimAlanAd, @teslimT);

DECLARE @yeniId bigint = CAST(SCOPE_IDENTITY() AS bigint);

-- 9) Denetim logu: EKLE satırında eski_* alanları NULL kalır (öncesi yok).
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ_DUZELTME_LOG
    (makbuz_id, cha_trefno, duzelten_id, duzelten_adi, islem, makbuz_tip,
     yeni_vade, yeni_tutar, yeni_cek_senet_no, yeni_banka, yeni_sube, yeni_borclu, yeni_kesideyeri)
VALUES
    (@yeniId, @trefno_0, @kullaniciId, NULLIF(@duzeltenAdi, N''), N'EKLE', @cinsi_0,
     @vadeDate_0, @tutarDec_0, NULLIF(@cekno_0, N''), NULLIF(@banka_0, N''), NULLIF(@sube_0, N''),
     NULLIF(@borclu_0, N''), NULLIF(@kesideyeri_0, N''));

COMMIT TRAN;
SELECT 4 AS sonuc;";
    }

    /// <summary>
    /// Tahsilat kalemini siler; betiğin tek satır tek kolon <c>sonuc</c> kodu
    /// <see cref="MakbuzKalemSilSonuc"/> değerine çevrilir (bilinmeyen kod = KalemYok).
    /// </summary>
    public async Task<MakbuzKalemSilSonuc> KalemSilAsync(long kalemId, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari, CancellationToken ct = default)
    {
        // The connection and command are disposed when the method returns, including when a
        // cancellation or SQL exception is thrown.
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(KalemSilSql, conn) { CommandTimeout = 60 };
        // @id identifies the line row to delete, not the receipt as a whole.
        cmd.Parameters.AddWithValue("@id", kalemId);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        // Binds the parameters used by the scope guard inside KalemSilSql. The user id is passed
        // here as well as being bound directly as @kullaniciId above.
        KapsamParametreleri(cmd, kullaniciId, tamErisim, temsilciKodlari);
        // The editor name is trimmed to 64 characters. A null name is sent as an empty string, so
        // the parameter always has a value.
        cmd.Parameters.AddWithValue("@duzeltenAdi", (object?)Kirp(kullaniciAdi, 64) ?? string.Empty);
        // The script reports its outcome as a single scalar.
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // An empty result set or a NULL cell becomes 0, which falls through to KalemYok below.
        var kod = sonuc == null || sonuc is DBNull ? 0 : Convert.ToInt32(sonuc);
        // Codes 1–11 map one-to-one to enum members. Any other value, including 0, is treated as a
        // missing line rather than raising an error.
        return kod switch
        {
            1 => MakbuzKalemSilSonuc.NakitKalem,
            2 => MakbuzKalemSilSonuc.MikrodaYok,
            3 => MakbuzKalemSilSonuc.Kilitli,
            4 => MakbuzKalemSilSonuc.Silindi,
            5 => MakbuzKalemSilSonuc.YevmiyeDengesiz,
            6 => MakbuzKalemSilSonuc.ErisimYok,
            7 => MakbuzKalemSilSonuc.Kapatilmis,
            8 => MakbuzKalemSilSonuc.TeslimEdilmis,
            9 => MakbuzKalemSilSonuc.SonKalem,
            10 => MakbuzKalemSilSonuc.AnahtarYok,
            11 => MakbuzKalemSilSonuc.PortfoyBelirsiz,
            _ => MakbuzKalemSilSonuc.KalemYok,
        };
    }

    /// <summary>
    /// Returns one user's open cash position: pending receipts they issued, plus expenses,
    /// hand-overs and carry-overs that have not yet been closed.
    /// </summary>
    public async Task<IsYeriApi.Contracts.Pos.KasaDurumDto> KasaDurumAsync(int kullaniciId, CancellationToken ct = default)
    {
        // The connection is opened per call and released when the method returns.
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        // The query is an aggregate without GROUP BY, so it returns exactly one row even when the
        // user has no pending receipts. In that case the ISNULL-wrapped sums give 0, the COUNTs
        // give 0, and MAX(olusturan_adi) is NULL. COUNT(CASE … THEN 1 END) counts only rows of
        // that type, because the missing ELSE yields NULL. The three subqueries are independent of
        // the receipt filter, so expenses still appear for a user whose receipts are all handed
        // over.
        await using var cmd = new SqlCommand(@"
SELECT
  ISNULL(SUM(CASE WHEN makbuz_tip=0 THEN tutar END),0) AS nakit,
  COUNT(CASE WHEN makbuz_tip=1 THEN 1 END) AS cekAdet,
  ISNULL(SUM(CASE WHEN makbuz_tip=1 THEN tutar END),0) AS cekTutar,
  COUNT(CASE WHEN makbuz_tip=2 THEN 1 END) AS senetAdet,
  ISNULL(SUM(CASE WHEN makbuz_tip=2 THEN tutar END),0) AS senetTutar,
  (SELECT ISNULL(SUM(tutar),0) FROM dbo.APP_TAHSILAT_MASRAF WHERE kullanici_id=@uid AND kapatma_id IS NULL) AS masraf,
  MAX(olusturan_adi) AS adi,
  (SELECT ISNULL(SUM(tutar),0) FROM dbo.APP_TAHSILAT_TESLIM WHERE kullanici_id=@uid AND kapatma_id IS NULL) AS teslim,
  (SELECT ISNULL(SUM(tutar),0) FROM dbo.APP_TAHSILAT_DEVIR  WHERE kullanici_id=@uid AND kapatma_id IS NULL) AS devir
FROM dbo.APP_TAHSILAT_MAKBUZ
WHERE durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND olusturan_id=@uid AND kapatma_id IS NULL;", conn) { CommandTimeout = 30 };
        // The same @uid drives both the outer receipt filter and all three subqueries.
        cmd.Parameters.AddWithValue("@uid", kullaniciId);
        // OlusturanId is set before reading, so the DTO carries the requested id even if no row is
        // read.
        var d = new IsYeriApi.Contracts.Pos.KasaDurumDto { OlusturanId = kullaniciId };
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // Because the query always yields one row, this branch runs whenever the query
            // succeeds; the if only guards against an empty reader.
            if (await r.ReadAsync(ct))
            {
                d.Nakit = r.GetDecimal(0);
                d.CekAdet = r.GetInt32(1);
                d.CekTutar = r.GetDecimal(2);
                d.SenetAdet = r.GetInt32(3);
                d.SenetTutar = r.GetDecimal(4);
                d.MasrafToplam = r.GetDecimal(5);
                // The name comes only from receipt rows, so a user with expenses but no pending
                // receipts gets a null name here.
                d.OlusturanAdi = r.IsDBNull(6) ? null : r.GetString(6);
                d.TeslimToplam = r.GetDecimal(7);
                d.DevirToplam = r.GetDecimal(8);
            }
        }
        // Net cash counts only cash receipts, not cheques or notes. For example, 1000 cash − 150
        // expense − 500 handed over + 200 carried over = 550.
        d.NetNakit = d.Nakit - d.MasrafToplam - d.TeslimToplam + d.DevirToplam;
        return d;
    }

    /// <summary>
    /// Returns one row per user who has anything open. A null id list means all users. An empty
    /// list means nobody, and returns an empty list without touching the database.
    /// </summary>
    public async Task<IReadOnlyList<IsYeriApi.Contracts.Pos.KasaDurumDto>> KasaPlasiyerlerAsync(IReadOnlyList<int>? kullaniciIdler, CancellationToken ct = default)
    {
        // The early return for an empty list keeps an `IN ()` clause, which is invalid SQL, from
        // ever being built.
        if (kullaniciIdler != null && kullaniciIdler.Count == 0) return new List<IsYeriApi.Contracts.Pos.KasaDurumDto>();
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        // The command text is set later, after the optional filter has been built.
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = 30 };
        var filtre = "";
        // Only a non-empty list adds a filter; a null list leaves `filtre` empty.
        if (kullaniciIdler != null && kullaniciIdler.Count > 0)
        {
            // Each id gets its own parameter @u0, @u1, …, so the values are bound as parameters
            // and never concatenated into the text.
            var parametreler = kullaniciIdler.Select((_, i) => $"@u{i}").ToList();
            // The WHERE clause is appended after the last LEFT JOIN, so it filters on the CTE's
            // uid, not on any single source table.
            filtre = " WHERE k.uid IN (" + string.Join(", ", parametreler) + ")";
            // Parameter i receives id i, matching the names generated above one for one.
            for (var i = 0; i < kullaniciIdler.Count; i++) cmd.Parameters.AddWithValue(parametreler[i], kullaniciIdler[i]);
        }
        // The `kul` CTE uses UNION, which removes duplicates, to collect every user id that has a
        // pending receipt, an open expense, an open hand-over or an open carry-over. Each user
        // therefore appears once, even with no receipts. Each LEFT JOIN source is pre-grouped per
        // user, so joining them cannot multiply sums. The name is taken from the first source that
        // has one. Rows are sorted by cash total, highest first.
        cmd.CommandText = @"
WITH kul AS (
    SELECT olusturan_id AS uid FROM dbo.APP_TAHSILAT_MAKBUZ
    WHERE durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL
    UNION SELECT kullanici_id FROM dbo.APP_TAHSILAT_MASRAF WHERE kapatma_id IS NULL
    UNION SELECT kullanici_id FROM dbo.APP_TAHSILAT_TESLIM WHERE kapatma_id IS NULL
    UNION SELECT kullanici_id FROM dbo.APP_TAHSILAT_DEVIR  WHERE kapatma_id IS NULL
)
SELECT k.uid,
  COALESCE(mk.adi, ms.adi, ts.adi, ds.adi) AS adi,
  ISNULL(mk.nakit,0) AS nakit,
  ISNULL(mk.cekAdet,0) AS cekAdet,
  ISNULL(mk.cekTutar,0) AS cekTutar,
  ISNULL(mk.senetAdet,0) AS senetAdet,
  ISNULL(mk.senetTutar,0) AS senetTutar,
  ISNULL(ms.masraf,0) AS masraf,
  ISNULL(ts.teslim,0) AS teslim,
  ISNULL(ds.devir,0) AS devir
FROM kul k
LEFT JOIN (
    SELECT olusturan_id, MAX(olusturan_adi) AS adi,
      ISNULL(SUM(CASE WHEN makbuz_tip=0 THEN tutar END),0) AS nakit,
      COUNT(CASE WHEN makbuz_tip=1 THEN 1 END) AS cekAdet,
      ISNULL(SUM(CASE WHEN makbuz_tip=1 THEN tutar END),0) AS cekTutar,
      COUNT(CASE WHEN makbuz_tip=2 THEN 1 END) AS senetAdet,
      ISNULL(SUM(CASE WHEN makbuz_tip=2 THEN tutar END),0) AS senetTutar
    FROM dbo.APP_TAHSILAT_MAKBUZ
    WHERE durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL
    GROUP BY olusturan_id) mk ON mk.olusturan_id = k.uid
LEFT JOIN (SELECT kullanici_id, MAX(kullanici_adi) AS adi, SUM(tutar) AS masraf FROM dbo.APP_TAHSILAT_MASRAF WHERE kapatma_id IS NULL GROUP BY kullanici_id) ms
  ON ms.kullanici_id = k.uid
LEFT JOIN (SELECT kullanici_id, MAX(kullanici_adi) AS adi, SUM(tutar) AS teslim FROM dbo.APP_TAHSILAT_TESLIM WHERE kapatma_id IS NULL GROUP BY kullanici_id) ts
  ON ts.kullanici_id = k.uid
LEFT JOIN (SELECT kullanici_id, MAX(kullanici_adi) AS adi, SUM(tutar) AS devir FROM dbo.APP_TAHSILAT_DEVIR WHERE kapatma_id IS NULL GROUP BY kullanici_id) ds
  ON ds.kullanici_id = k.uid" + filtre + @"
ORDER BY nakit DESC;";
        // The list fills in the server's sort order, by cash descending.
        var list = new List<IsYeriApi.Contracts.Pos.KasaDurumDto>();
        // The reader stays open until the method returns, so the connection is held for the whole
        // loop.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Each result row is one user.
        while (await r.ReadAsync(ct))
        {
            var dto = new IsYeriApi.Contracts.Pos.KasaDurumDto
            {
                OlusturanId = r.IsDBNull(0) ? 0 : r.GetInt32(0),
                OlusturanAdi = r.IsDBNull(1) ? null : r.GetString(1),
                Nakit = r.GetDecimal(2),
                CekAdet = r.GetInt32(3),
                CekTutar = r.GetDecimal(4),
                SenetAdet = r.GetInt32(5),
                SenetTutar = r.GetDecimal(6),
                MasrafToplam = r.GetDecimal(7),
                TeslimToplam = r.GetDecimal(8),
                DevirToplam = r.GetDecimal(9),
            };
            // This uses the same net-cash formula as KasaDurumAsync, so both views agree for the
            // same user.
            dto.NetNakit = dto.Nakit - dto.MasrafToplam - dto.TeslimToplam + dto.DevirToplam;
            list.Add(dto);
        }
        // The list may be empty when no user has anything open or when the filter matches nobody.
        return list;
    }
}
