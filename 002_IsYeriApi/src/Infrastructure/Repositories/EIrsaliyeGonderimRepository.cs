/*
 * Reads and writes the e-waybill state held in the ERP tables (E_IRSALIYE_DETAYLARI,
 * STOK_HAREKETLERI, CARI_HESAPLAR, APP_IRSALIYE) and in the app's own single-row
 * APP_EIRSALIYE_AYAR settings and APP_EIRSALIYE_KUYRUK log, always for one seri at a time. Read
 * methods return lists ordered by sira: pending documents, sent-but-unbound ones,
 * attempted-but-unflagged ones, and a per-number summary for gap checks. Write methods repair data
 * before sending, flag a document as sent, bind its GİB seri/sira, lock it, or move it to another
 * sira inside one transaction. Each public method that reaches the database opens and disposes its
 * own connection, so any required order between calls is enforced only by the guards inside each
 * SQL statement, such as updating only unsent or unbound rows. Several methods turn chosen
 * SqlException numbers into false or an empty result instead of throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.EIrsaliye;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Every query here is plain SqlCommand text. Most of them repeat the same filter on
/// E_IRSALIYE_DETAYLARI (eir_evrak_tip = 1, eir_stok_konsinye = 0, eir_normal_iade = 0, eir_tip =
/// 1), and changing it in one query but not the others would make the lists disagree about which
/// records exist. ERP columns get local time from DATEADD(HOUR, 3, SYSUTCDATETIME()) or GETDATE(),
/// while the app tables get SYSUTCDATETIME().
/// </summary>
public class EIrsaliyeGonderimRepository : IEIrsaliyeGonderimRepository
{
    /// <summary>
    /// Each public method asks this factory for a fresh open connection and disposes it with await
    /// using before returning, so no connection or transaction is held between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through CurrentValue at each use instead of being copied in the constructor, so a
    /// reloaded configuration changes the stamped user number on the next call.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;
    public EIrsaliyeGonderimRepository(SqlConnectionFactory connectionFactory,
        IOptionsMonitor<MikroDamgaKurali> damga)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
    }

    /// <summary>Mikro eir_* tarih alanı: Mikro'nun "boş tarih" değeri 1899-12-30'dur.
    /// 1900 öncesi tarih boş sayılır.</summary>
    private static DateTime? BosTarih(DateTime d) => d.Year >= 1900 ? d : null;

    /// <summary>Mikro alanlarini doldurdugumuzda damgalanan kullanici kodu.</summary>
    private short MikroKullaniciNo => _damga.CurrentValue.Otomasyon();

    /// <summary>
    /// Returns at most one row for a seri+sira. The OUTER APPLY takes the account code from the
    /// lowest-numbered non-cancelled stock line, so a record whose lines are all cancelled or
    /// missing still comes back, with sth_cari_kodu NULL, instead of disappearing from the result.
    /// </summary>
    private const string DurumSql = """

        SELECT TOP 1
            e.eir_Guid, e.eir_evrakno_seri, e.eir_evrakno_sira,
            e.eir_gonderildi_fl, e.eir_gonderim_tarihi, e.eir_gonderenKulNo,
            e.eir_gib_seri, e.eir_gib_sira, e.eir_uuid,
            e.eir_iptal, e.eir_tipi, e.eir_eirs_olrk_gonderilsin,
            e.eir_tasiyici_firma_kodu, e.eir_tasiyici_arac_plaka, e.eir_sofor_adi,
            e.eir_mVkn, e.eir_asama_no,
            e.eir_create_date, e.eir_create_user, e.eir_lastup_date, e.eir_lastup_user,
            sh.sth_cari_kodu
        FROM dbo.E_IRSALIYE_DETAYLARI e
        OUTER APPLY (
            SELECT TOP 1 s.sth_cari_kodu
            FROM dbo.STOK_HAREKETLERI s
            WHERE s.sth_evrakno_seri = e.eir_evrakno_seri
              AND s.sth_evrakno_sira = e.eir_evrakno_sira
              AND s.sth_evraktip     = 1
              -- IADE SUZULMEZ: iade irsaliyesi de gonderilir (bkz. BekleyenlerSql notu).
              AND s.sth_iptal        = 0
            ORDER BY s.sth_satirno
        ) sh
        WHERE e.eir_evrak_tip     = 1
          AND e.eir_evrakno_seri  = @seri
          AND e.eir_evrakno_sira  = @sira
          AND e.eir_stok_konsinye = 0
          AND e.eir_normal_iade   = 0
          AND e.eir_tip           = 1;
        """;

    /// <summary>
    /// MIN over no matching rows yields one row holding NULL, not zero rows, which is why the
    /// caller checks for DBNull. The EXISTS clause leaves out records with no live stock line under
    /// the same seri+sira, comparable to the sh.cari IS NOT NULL condition in BekleyenlerSql.
    /// </summary>
    private const string EnKucukSiraSql = """

        SELECT MIN(e.eir_evrakno_sira)
        FROM dbo.E_IRSALIYE_DETAYLARI e
        WHERE e.eir_evrak_tip     = 1
          AND e.eir_evrakno_seri  = @seri
          AND e.eir_stok_konsinye = 0
          AND e.eir_normal_iade   = 0
          AND e.eir_tip           = 1
          AND ISNULL(e.eir_gonderildi_fl, 0) = 0
          AND ISNULL(e.eir_iptal, 0) = 0
          AND EXISTS (
                SELECT 1 FROM dbo.STOK_HAREKETLERI s
                WHERE s.sth_evrakno_seri = e.eir_evrakno_seri
                  AND s.sth_evrakno_sira = e.eir_evrakno_sira
                  AND s.sth_evraktip     = 1
                  AND s.sth_iptal        = 0);
        """;

    /// <summary>Seri icindeki EN KUCUK henuz gonderilmemis, iptalsiz ve stok hareketi olan
    /// sirayi dondurur; yoksa null.</summary>
    public async Task<int?> EnKucukGonderilmemisSiraAsync(string seri, CancellationToken ct = default)
    {
        // The connection and command are disposed when the method leaves, whether the query
        // returns or throws.
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(EnKucukSiraSql, cn);
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        var r = await cmd.ExecuteScalarAsync(ct);
        // Example: if sira 101 is already sent and 102 and 103 are both unsent with live lines,
        // the result is 102. A series with no such number gives null, never 0.
        return r is null or DBNull ? null : Convert.ToInt32(r);
    }

    /// <summary>Boşluk nöbetçisi için seri özeti: sıra başına tarih, gönderim durumu, GİB sırası,
    /// oluşturma damgası ve iade işareti.</summary>
    private const string SeriNumaralariSql = """
        SELECT h.sth_evrakno_sira AS sira,
               MIN(h.sth_tarih)   AS tarih,
               MAX(CAST(ISNULL(e.eir_gonderildi_fl, 0) AS INT)) AS gonderildi,
               MAX(ISNULL(e.eir_gib_sira, 0))                   AS gib,
               -- Belgenin EN SON eklenen satırının damgası: belge hâlâ elde mi sorusunun ölçüsü.
               -- Boşluk nöbetinin yerleşme payı bunu kullanır (bkz. IrsaliyeBoslukNobeti).
               MAX(h.sth_create_date)                           AS olusturma,
               MAX(CAST(h.sth_normal_iade AS INT))              AS iade
        -- ⚠ EN AGIR SORGU: serinin baraj sonrasi TAMAMINI tarar ve bosluk nobetinin her
        -- kosusunda ILK adimdir. 08.09.2026'da Mikro'nun acik transaction'lari yuzunden 120 sn'de
        -- zaman asimina dustu ve KOSUNUN TAMAMINI -- baglama gecisi dahil -- dusurdu. O gun NOLOCK'a
        -- cekilmisti; 09.09.2026 karariyla sokuldu. Tekrarlarsa care NOLOCK DEGIL, RCSI.
        FROM dbo.STOK_HAREKETLERI h
        LEFT JOIN dbo.E_IRSALIYE_DETAYLARI e
               ON e.eir_evrak_tip     = 1
              AND e.eir_evrakno_seri  = h.sth_evrakno_seri
              AND e.eir_evrakno_sira  = h.sth_evrakno_sira
              AND e.eir_stok_konsinye = 0
              AND e.eir_normal_iade   = 0
              AND e.eir_tip           = 1
        -- IADE SUZULMEZ. Bu sorgunun sordugu soru: bu numara DOLU MU? Iade irsaliyesi de numarayi
        -- doldurur; suzulurse numara BOSLUK sanilir ve nobet ustune belge tasimaya kalkar. Canlida
        -- gorundu (25.08.2026, TIR26-8871): tasima NumaraTasiSql guardina takildi (hedef DOLU).
        -- Gonderilebilirlik AYRI bir sorudur, BekleyenlerSql orada karar verir.
        WHERE h.sth_evrakno_seri = @seri
          AND h.sth_evraktip     = 1
          AND h.sth_evrakno_sira >= @min
        GROUP BY h.sth_evrakno_sira
        ORDER BY h.sth_evrakno_sira;
        """;

    /// <summary>Mikro "Belge Numarasını Taşı" muadili — TEK TRANSACTION (rollback güvenli).</summary>
    private const string NumaraTasiSql = """
        SET XACT_ABORT ON;
        BEGIN TRAN;

        DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());   -- Mikro yerel TR saat

        -- 1) Hedef GERÇEKTEN boş mu (kilitli okuma — yarış olmasın)
        IF EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
                   WHERE sth_evrakno_seri=@seri AND sth_evraktip=1 AND sth_evrakno_sira=@hedef)
        BEGIN
            ROLLBACK TRAN; SELECT -1 AS sonuc; RETURN;
        END

        -- 2) Kaynak var mı, gönderilmemiş mi, iptalsiz mi
        DECLARE @satir INT = (SELECT COUNT(*) FROM dbo.STOK_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
                              WHERE sth_evrakno_seri=@seri AND sth_evraktip=1 AND sth_evrakno_sira=@kaynak
                                AND sth_iptal = 0);
        IF ISNULL(@satir,0) = 0 BEGIN ROLLBACK TRAN; SELECT -2 AS sonuc; RETURN; END
        DECLARE @toplam INT = (SELECT COUNT(*) FROM dbo.STOK_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
                               WHERE sth_evrakno_seri=@seri AND sth_evraktip=1 AND sth_evrakno_sira=@kaynak);

        IF EXISTS (SELECT 1 FROM dbo.E_IRSALIYE_DETAYLARI
                   WHERE eir_evrak_tip=1 AND eir_evrakno_seri=@seri AND eir_evrakno_sira=@kaynak
                     AND eir_stok_konsinye=0 AND eir_normal_iade=0 AND eir_tip=1
                     AND (eir_gonderildi_fl = 1 OR ISNULL(eir_gib_sira,0) > 0))
        BEGIN
            ROLLBACK TRAN; SELECT -3 AS sonuc; RETURN;   -- gönderilmiş: numarası GİB'de sabit
        END

        -- 3) Taşı
        UPDATE dbo.STOK_HAREKETLERI
           SET sth_evrakno_sira = @hedef, sth_lastup_user = @mu, sth_lastup_date = @now
         WHERE sth_evrakno_seri = @seri AND sth_evraktip = 1 AND sth_evrakno_sira = @kaynak;
        IF @@ROWCOUNT <> @toplam BEGIN ROLLBACK TRAN; SELECT -4 AS sonuc; RETURN; END

        UPDATE dbo.E_IRSALIYE_DETAYLARI
           SET eir_evrakno_sira = @hedef, eir_lastup_user = @mu, eir_lastup_date = @now
         WHERE eir_evrak_tip=1 AND eir_evrakno_seri=@seri AND eir_evrakno_sira=@kaynak
           AND eir_stok_konsinye=0 AND eir_normal_iade=0 AND eir_tip=1;
        IF @@ROWCOUNT > 1 BEGIN ROLLBACK TRAN; SELECT -5 AS sonuc; RETURN; END

        -- APP_IRSALIYE yalnız app'ten kesilenlerde var; 0 satır normaldir.
        UPDATE dbo.APP_IRSALIYE
           SET sira = @hedef
         WHERE seri = @seri AND sira = @kaynak;

        COMMIT TRAN;
        SELECT @satir AS sonuc;
        """;

    // ⚠ NOLOCK YOK ve BU BILINCLI (08.09.2026, bkz. sinif aciklamasindaki KILIT GECMISI). Bu
    // liste neyin GIB'e GIDECEGINI belirliyor, plan sirayi tekillestirmiyor ve NOLOCK'un satir
    // CIFTLEME anomalisi burada MUKERRER e-irsaliye demek. Kilit dalgasinin kaynagi zaten bu tablo
    // degil. 09.09.2026 itibariyle repoda hicbir sorguda NOLOCK YOK; buraya da ASLA eklenmemeli.
    //
    // IADE IRSALIYESI DE GONDERILIR (26.08.2026). Eskiden bu APPLY sth_normal_iade=0 suzuyordu;
    // iade evraginin cari kodu NULL kaliyor ve asagidaki oksuz suzgeci onu kuyruktan atiyordu.
    // Oysa iade irsaliyesi de gercek bir e-irsaliyedir: TIR21-TIR26 arasinda 258 iade evraginin
    // 257'si GIB'e gonderilmis (hepsi Mikro masaustunden). Kuyrugun onlari atlamasi, sirasi onlara
    // geldiginde kuyrugu kilitliyordu. Ayni numarada hem normal hem iade satiri BULUNMUYOR
    // (tum tarihte 0 ornek) -> seri+sira+evraktip belgeyi tek basina tanimlar, karisma riski yok.
    //
    // Alicinin cari_unvan2'si: bos ise belge GONDERILMEDEN once tire yazilir (31.08.2026, TIR26-9010
    // -> UBL Person/FirstName uretilemedi, entegrator sema dogrulamasinda dusurdu).
    // Suzgec DEGIL, veri: bos gelen aday elenmez, ONARILIR.
    private const string BekleyenlerSql = """
        SELECT e.eir_evrakno_sira AS sira,
               -- YENIDEN KAYDEDILMIS YANIK BELGE ORIJINAL KESIM ZAMANINI MIRAS ALIR (16.09.2026).
               -- Sessiz dusen belgenin tek cozumu Mikroda silip aynen yeniden kaydetmek; yeni kaydin
               -- eir_create_date degeri BUGUN olur ve 48 saatlik olgunlasma onu da arkasindaki butun olgun
               -- belgeleri de iki gun bekletirdi. Yanik satir (son_hata_kodu = SESSIZ_DUSME) ayni
               -- seri+sirada, FARKLI eir_guid ile durur; kesim_t degeri o belgenin ilk kesimidir.
               -- Kucuk olan alinir: miras hicbir belgeyi olgunlastirmaktan GERI birakamaz.
               CASE WHEN yk.kesim IS NOT NULL AND yk.kesim < e.eir_create_date
                    THEN yk.kesim ELSE e.eir_create_date END AS kesim,
               e.eir_uuid AS uuid,
               sh.cari, sh.irs_tarih, sh.sevk_tarih, ch.unvan2, ISNULL(sh.iade, 0) AS iade,
               ISNULL(sh.matbu, 0) AS matbu,
               -- TASIMA BILGISI YOK (28.10.2026, TIR26-10515). Tasiyici firma, sofor adi/soyadi/TCKN
               -- hepsi bos ise Sematron DriverPerson veya CarrierParty alanlarindan en az biri dolu
               -- olmali der; API yolu hatayi gonderildi diye yutar. Suzgec DEGIL, veri: plan bu evrakta
               -- durur (atlamak siray kaydirir). Olculdu: 8845den beri numara almis hicbir belgede dortu
               -- birden bos degil.
               CASE WHEN ISNULL(LTRIM(RTRIM(e.eir_tasiyici_firma_kodu)), N'') = N''
                     AND ISNULL(LTRIM(RTRIM(e.eir_sofor_adi)), N'') = N''
                     AND ISNULL(LTRIM(RTRIM(e.eir_sofor_soyadi)), N'') = N''
                     AND ISNULL(LTRIM(RTRIM(e.eir_sofor_tckn)), N'') = N''
                    THEN 1 ELSE 0 END AS tasima_yok
        -- ⚠ SURUCU TARAMADA NOLOCK YOK ve BU BILINCLI (08.09.2026, bkz. sinif aciklamasindaki
        -- KILIT GECMISI): bu liste neyin GIB'e GIDECEGINI belirliyor, plan sirayi tekillestirmiyor
        -- ve NOLOCK'un satir CIFTLEME anomalisi burada MUKERRER e-irsaliye demek. Kilit dalgasinin
        -- kaynagi zaten bu tablo degil. 09.09.2026 itibariyle repoda hicbir sorguda NOLOCK YOK;
        -- buraya da ASLA eklenmemeli.
        FROM dbo.E_IRSALIYE_DETAYLARI e
        -- IADE IRSALIYESI DE GONDERILIR (26.08.2026). Eskiden bu APPLY sth_normal_iade=0 suzuyordu;
        -- iade evraginin cari kodu NULL kaliyor ve asagidaki oksuz suzgeci onu kuyruktan atiyordu.
        -- Oysa iade irsaliyesi de gercek bir e-irsaliyedir: TIR21-TIR26 arasinda 258 iade evraginin
        -- 257''si GIB''e gonderilmis (hepsi Mikro masaustunden). Kuyrugun onlari atlamasi, sirasi onlara
        -- geldiginde kuyrugu kilitliyordu. Ayni numarada hem normal hem iade satiri BULUNMUYOR
        -- (tum tarihte 0 ornek) -> seri+sira+evraktip belgeyi tek basina tanimlar, karisma riski yok.
        OUTER APPLY (
            SELECT MIN(s.sth_cari_kodu) AS cari,
                   MIN(s.sth_tarih)     AS irs_tarih,
                   NULLIF(MIN(s.sth_malkbl_sevk_tarihi), CONVERT(datetime, '1899-12-30')) AS sevk_tarih,
                   -- IADE ISARETI (21.09.2026). Evrak duzeyinde iade olup olmadigi YALNIZ burada okunur:
                   -- e.eir_normal_iade iade evraginda da 0 kaliyor (19 TIR26 iadesinin 19'unda olculdu),
                   -- ayrim sth_normal_iade ile eir_MenuNo=12310'da yasiyor. Suzgec DEGIL, veri:
                   -- iade evraki normal evrak gibi gonderilir; bayrak yalniz GERI YAZMA kararini besler.
                   MAX(CAST(s.sth_normal_iade AS int)) AS iade,
                   -- MATBU ISARETI (19.10.2026, TIR26-10380). Matbu (kagit) isaretli evragi Mikro
                   -- e-irsaliye olarak GONDERMEZ: 'E-Irsaliye Gonderimi Icin Uygun Evrak Degil!'.
                   -- Suzgec DEGIL, veri: plan bu evrakta durur (atlamak sirayi kaydirir).
                   MAX(CAST(s.sth_matbu_fl AS int)) AS matbu
            FROM dbo.STOK_HAREKETLERI s
            WHERE s.sth_evrakno_seri = e.eir_evrakno_seri AND s.sth_evrakno_sira = e.eir_evrakno_sira
              AND s.sth_evraktip = 1 AND s.sth_iptal = 0) sh
        -- Alicinin cari_unvan2'si: bos ise belge GONDERILMEDEN once tire yazilir (31.08.2026, TIR26-9010
        -- -> UBL Person/FirstName uretilemedi, entegrator sema dogrulamasinda dusurdu).
        -- Suzgec DEGIL, veri: bos gelen aday elenmez, ONARILIR.
        OUTER APPLY (
            SELECT TOP 1 c.cari_unvan2 AS unvan2
            FROM dbo.CARI_HESAPLAR c
            WHERE c.cari_kod = sh.cari) ch
        -- Yanik onceki kayit (bkz. kesim miras notu). Kendi tablomuz, kucuk; gib_sira dolu satir
        -- yanik olamaz (numara almis belge dusmemistir).
        OUTER APPLY (
            SELECT MIN(h.kesim_t) AS kesim
            FROM dbo.APP_EIRSALIYE_KUYRUK h
            WHERE h.seri = e.eir_evrakno_seri AND h.sira = e.eir_evrakno_sira
              AND h.eir_guid <> e.eir_Guid
              AND h.son_hata_kodu = N'SESSIZ_DUSME'
              AND h.gib_sira IS NULL) yk
        WHERE e.eir_evrak_tip = 1 AND e.eir_evrakno_seri = @seri AND e.eir_stok_konsinye = 0
          AND e.eir_normal_iade = 0 AND e.eir_tip = 1
          AND ISNULL(e.eir_gonderildi_fl, 0) = 0
          AND ISNULL(e.eir_iptal, 0) = 0
          AND sh.cari IS NOT NULL      -- öksüz eir kaydı gönderilmez
        ORDER BY e.eir_evrakno_sira;
        """;

    private const string GeriYazilmayanlarSql = """
        SELECT e.eir_evrakno_sira AS sira, e.eir_uuid AS uuid, e.eir_Guid AS eir_guid,
               sh.cari, e.eir_create_date AS kesim,
               DATEADD(HOUR, 3, k.ilk_deneme_t) AS ilk_deneme_yerel,
               ISNULL(sh.iade, 0) AS iade,
               -- MIKRO_REDDETTI isaretli satiri aday sayma karari serviste (EIrsaliyeGeriYazilmayan.MikroReddetti):
               -- Mikro belgeyi acikca reddettiyse (TIR26-10380, 19.10.2026) 'gonderdik ama bayrak yazilmadi'
               -- degildir. Suzgec burada DEGIL, veri olarak tasinir ki karar test edilebilir kalsin.
               k.son_hata_kodu AS son_hata_kodu
        FROM dbo.E_IRSALIYE_DETAYLARI e
        -- ⚠ INNER JOIN, bilerek: kuyruk gunlugunde DENEMESI OLAN belge araniyor. Hic gondermedigimiz
        -- evrak bu kumeye giremez; girseydi nobet, gonderilmemis bir evraga 'gonderildi' yazabilirdi.
        JOIN dbo.APP_EIRSALIYE_KUYRUK k
          ON k.eir_guid = e.eir_Guid AND k.deneme_sayisi >= 1
        OUTER APPLY (
            SELECT MIN(s.sth_cari_kodu) AS cari,
                   MAX(CAST(s.sth_normal_iade AS int)) AS iade
            FROM dbo.STOK_HAREKETLERI s
            WHERE s.sth_evrakno_seri = e.eir_evrakno_seri AND s.sth_evrakno_sira = e.eir_evrakno_sira
              AND s.sth_evraktip = 1 AND s.sth_iptal = 0) sh
        WHERE e.eir_evrak_tip = 1 AND e.eir_evrakno_seri = @seri AND e.eir_stok_konsinye = 0
          AND e.eir_normal_iade = 0 AND e.eir_tip = 1
          AND ISNULL(e.eir_gonderildi_fl, 0) = 0
          AND ISNULL(e.eir_iptal, 0) = 0
          AND e.eir_evrakno_sira >= @baraj
          AND LTRIM(RTRIM(ISNULL(e.eir_uuid, N''))) <> N''
        ORDER BY e.eir_evrakno_sira;
        """;

    /// <summary>GIB seri/sirasini gonderilmis e-irsaliye kaydina baglar ve belge numarasini
    /// bos olan stok hareketi satirlarina yazar.</summary>
    private const string BaglaSql = """
        SET XACT_ABORT ON;
        BEGIN TRAN;

        DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());   -- Mikro yerel TR saat

        -- GIB belge numarasi = seri (3 harf + 4 yil) + 9 haneli sifir dolgulu sira.
        DECLARE @belgeNo nvarchar(20) =
            @gibSeri + RIGHT(N'000000000' + CAST(@gibSira AS nvarchar(12)), 9);

        UPDATE dbo.E_IRSALIYE_DETAYLARI
           SET eir_gib_seri    = @gibSeri,
               eir_gib_sira    = @gibSira,
               -- App kullanicisi yoksa (arka plan servisi) damgayi SIFIR birakma: belgeyi
               -- gonderen kullaniciyi (Mikro'nun kendi yazdigi eir_gonderenKulNo) devral.
               -- Elle baglananlarin %100'unde bu alan dolu; bizde 0 kaliyordu.
               eir_lastup_user = ISNULL(NULLIF(@mu, 0), eir_gonderenKulNo),
               eir_lastup_date = @now
         WHERE eir_evrak_tip     = 1
           AND eir_evrakno_seri  = @seri
           AND eir_evrakno_sira  = @sira
           AND eir_stok_konsinye = 0
           AND eir_normal_iade   = 0
           AND eir_tip           = 1
           AND eir_gonderildi_fl = 1
           AND ISNULL(eir_gib_sira, 0) = 0;

        DECLARE @eirSatir INT = @@ROWCOUNT;
        IF @eirSatir = 0 BEGIN ROLLBACK TRAN; SELECT 0 AS sonuc; RETURN; END

        -- Irsaliye ekranindaki "Belge no" alani = STOK_HAREKETLERI.sth_belge_no ve belgenin
        -- TUM satirlarinda ayni deger durur. Elle "bagla" bunu da yaziyor (7.350 evrakta dolu,
        -- bizim API ile gonderdigimiz 166'sinda BOSTU -- 17.08.2026 olcumu). Bos olan satir
        -- guard'i sayesinde idempotent: elle doldurulmus bir belgeyi EZMEZ.
        UPDATE dbo.STOK_HAREKETLERI
           SET sth_belge_no = @belgeNo
         WHERE sth_evrakno_seri = @seri
           AND sth_evrakno_sira = @sira
           AND sth_evraktip     = 1
           AND LTRIM(RTRIM(ISNULL(sth_belge_no, N''))) = N'';

        -- sth_lastup BILEREK bumplanmiyor: belge no bir veri duzeltmesi degil, kimlik yazimidir
        -- ve lastup'a bakan senkron akislarimizi (maliyet, teklif delta) bosuna tetiklerdi.

        COMMIT TRAN;
        SELECT @eirSatir AS sonuc;
        """;

    /// <summary>
    /// BaglaSql binds the GİB number only after the sent flag is already set. It updates the record
    /// only when eir_gonderildi_fl = 1 and eir_gib_sira is still 0, so a call before the flag is
    /// set (for example by GonderildiIsaretleAsync), or a second call for a bound number, changes
    /// nothing and returns false. In the same transaction it writes sth_belge_no to every line
    /// where it is blank. With gibSeri 'ABC1234' and gibSira 57, that value is 'ABC1234000000057',
    /// because the sira is left-padded to nine digits.
    /// </summary>
    public async Task<bool> BaglaAsync(string seri, int sira, string gibSeri, int gibSira,
        short mikroKulNo, CancellationToken ct = default)
    {
        // Rejected before a connection is opened. A blank seri or a zero sira written into
        // eir_gib_sira would look unbound again to the ISNULL(eir_gib_sira, 0) = 0 guard, so the
        // next call would bind the same record once more.
        if (string.IsNullOrWhiteSpace(gibSeri) || gibSira <= 0)
            throw new ArgumentException("GİB seri/sıra geçersiz — bağlama yapılmaz.");

        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(BaglaSql, cn);
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        cmd.Parameters.Add("@gibSeri", SqlDbType.NVarChar, 10).Value = gibSeri;
        cmd.Parameters.Add("@gibSira", SqlDbType.Int).Value = gibSira;
        cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo;

        var r = await cmd.ExecuteScalarAsync(ct);
        // True only when the scalar is exactly 1, meaning one record was bound and the transaction
        // committed. The rollback path selects 0, which gives false.
        return r is not null and not DBNull && Convert.ToInt32(r) == 1;
    }

    /// <summary>
    /// Writes '-' into the customer's cari_unvan2 only when that field is blank, and reports
    /// whether it is non-blank afterwards. A blank cariKod returns false without touching the
    /// database. The code is trimmed before use, so ' C001 ' and 'C001' reach the same account.
    /// </summary>
    public async Task<bool> AliciUnvan2TireYazAsync(string cariKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod))
        {
            return false;
        }

        const string sql = """

            -- Zaman SQL sunucusundan: Mikro'nun saati YEREL TR'dir (bkz. CariAcmaRepository notu).
            UPDATE dbo.CARI_HESAPLAR
               SET cari_unvan2      = N'-',
                   cari_lastup_user = @kullanici,
                   cari_lastup_date = GETDATE()
             WHERE cari_kod = @kod
               AND LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) = N'';

            -- 0 satir iki anlama gelir: (a) alan zaten doluydu -> BASARI, (b) cari yok -> BASARISIZ.
            -- Ayirt et, yoksa olmayan cariye 'duzeltildi' deyip belgeyi gonderiyoruz.
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM dbo.CARI_HESAPLAR
                WHERE cari_kod = @kod AND LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) <> N'')
                THEN 1 ELSE 0 END;
            """;

        // Read before the try block, so only SqlException from the query itself is filtered by the
        // catch below.
        short kullanici = MikroKullaniciNo;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@kod", SqlDbType.NVarChar, 25).Value = cariKod.Trim();
            cmd.Parameters.Add("@kullanici", SqlDbType.SmallInt).Value = kullanici;
            var r = await cmd.ExecuteScalarAsync(ct);
            return r is not null and not DBNull && Convert.ToInt32(r) == 1;
        }
        catch (SqlException ex) when (ex.Number == 229 || ex.Number == 230)
        {
            // Permission errors 229 and 230 give false. A login without write rights therefore
            // reads as "not repaired", and the caller does not treat the name as fixed.
            return false;
        }
    }

    /// <summary>
    /// Clears sth_matbu_fl, the flag BekleyenlerAsync reports in its matbu column, on the
    /// document's live lines. Locked lines and documents whose e-waybill record is already flagged
    /// as sent are skipped. The method returns true when no live line still has the flag
    /// afterwards, including when none ever had it. It returns false when a locked or sent document
    /// keeps the flag, or on permission errors 229/230.
    /// </summary>
    public async Task<bool> MatbuIsaretiniKaldirAsync(string seri, int sira,
        CancellationToken ct = default)
    {
        const string sql = """

            -- Zaman SQL sunucusundan: Mikro'nun saati YEREL TR'dir (bkz. CariAcmaRepository notu).
            UPDATE h
               SET h.sth_matbu_fl     = 0,
                   h.sth_lastup_user  = @kullanici,
                   h.sth_lastup_date  = GETDATE()
            FROM dbo.STOK_HAREKETLERI h
            WHERE h.sth_evrakno_seri = @seri
              AND h.sth_evrakno_sira = @sira
              AND h.sth_evraktip     = 1
              AND h.sth_iptal        = 0
              AND h.sth_matbu_fl     = 1
              -- Kilitli satir kullanicinin bilincli kilidi olabilir; GONDERILMIS evrak gecmistir.
              AND ISNULL(h.sth_kilitli, 0) = 0
              AND NOT EXISTS (SELECT 1 FROM dbo.E_IRSALIYE_DETAYLARI e
                              WHERE e.eir_evrak_tip = 1 AND e.eir_evrakno_seri = h.sth_evrakno_seri
                                AND e.eir_evrakno_sira = h.sth_evrakno_sira AND ISNULL(e.eir_gonderildi_fl, 0) = 1);

            -- 1 = evrakta matbu isareti KALMADI (biz kaldirdik ya da zaten yoktu). 0 = hala duruyor
            -- (kilitli / gonderilmis). Satir sayisina degil sonuca bakilir: Mikro tetikleyicisi var.
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM dbo.STOK_HAREKETLERI h
                WHERE h.sth_evrakno_seri = @seri AND h.sth_evrakno_sira = @sira
                  AND h.sth_evraktip = 1 AND h.sth_iptal = 0 AND h.sth_matbu_fl = 1)
                THEN 0 ELSE 1 END;
            """;

        short kullanici = MikroKullaniciNo;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            cmd.Parameters.Add("@kullanici", SqlDbType.SmallInt).Value = kullanici;
            var r = await cmd.ExecuteScalarAsync(ct);
            // Example: three live lines, one of them locked. The UPDATE clears two lines, the
            // locked line keeps the flag, the final EXISTS finds it, and the method returns false.
            return r is not null and not DBNull && Convert.ToInt32(r) == 1;
        }
        catch (SqlException ex) when (ex.Number == 229 || ex.Number == 230)
        {
            // Same permission handling as AliciUnvan2TireYazAsync: without write rights the flag
            // stays, and this is reported as false.
            return false;
        }
    }

    /// <summary>
    /// Sets sth_kilitli on every line of a document whose e-waybill record is flagged as sent,
    /// cancelled lines included, because sth_iptal is not filtered here. Lines that are already
    /// locked are left alone. True means at least one line changed, so a second call on a fully
    /// locked document returns false, and so does a call on an unsent one.
    /// </summary>
    public async Task<bool> KilitleAsync(string seri, int sira, CancellationToken ct = default)
    {
        const string sql = """

            UPDATE h
               SET h.sth_kilitli = 1
            FROM dbo.STOK_HAREKETLERI h
            WHERE h.sth_evrakno_seri = @seri
              AND h.sth_evrakno_sira = @sira
              AND h.sth_evraktip     = 1
              AND ISNULL(h.sth_kilitli, 0) = 0
              -- Yalniz GERCEKTEN gonderilmis belge kilitlenir; gonderilmemis evraki kilitlemek
              -- kullaniciyi duzenleyemez hale getirir.
              AND EXISTS (SELECT 1 FROM dbo.E_IRSALIYE_DETAYLARI e
                          WHERE e.eir_evrak_tip=1 AND e.eir_evrakno_seri=h.sth_evrakno_seri
                            AND e.eir_evrakno_sira=h.sth_evrakno_sira AND e.eir_stok_konsinye=0
                            AND e.eir_normal_iade=0 AND e.eir_tip=1 AND e.eir_gonderildi_fl=1);

            SELECT @@ROWCOUNT;
            """;

        // Only error 230 is caught here. Any other SqlException, including 229, reaches the
        // caller.
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            var r = await cmd.ExecuteScalarAsync(ct);
            return r is not null and not DBNull && Convert.ToInt32(r) > 0;
        }
        catch (SqlException ex) when (ex.Number == 230)
        {
            return false;   // sth_kilitli kolonuna yazma izni yok
        }
    }

    /// <summary>
    /// Returns one IrsaliyeNo per sira at or above minSira that has any stock line in the seri,
    /// whether or not an e-waybill record exists for it. With minSira 0 the whole seri is read.
    /// Grouping by sira turns a multi-line document into a single entry, and a sira with no stock
    /// line is simply absent. That absence is how a gap shows: entries 100, 101 and 103 mean 102 is
    /// empty.
    /// </summary>
    public async Task<IReadOnlyList<IrsaliyeNo>> SeriNumaralariAsync(string seri, int minSira = 0,
        CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The timeout is raised from SqlCommand's 30-second default to 120 seconds, because this
        // query covers every number past minSira.
        await using var cmd = new SqlCommand(SeriNumaralariSql, cn) { CommandTimeout = 120 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@min", SqlDbType.Int).Value = minSira;
        var liste = new List<IrsaliyeNo>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Column order follows SeriNumaralariSql: sira, earliest line date, sent flag, highest
            // GİB sira (0 when none), newest line creation stamp (can be NULL), and the return
            // flag. The aggregated flags come back as INT, so they are compared with 1 rather than
            // read as booleans.
            liste.Add(new IrsaliyeNo(
                r.GetInt32(0),
                r.GetDateTime(1),
                r.GetInt32(2) == 1,
                r.GetInt32(3),
                r.IsDBNull(4) ? null : r.GetDateTime(4),
                r.GetInt32(5) == 1));
        }
        return liste;
    }

    /// <summary>
    /// Returns the highest GİB sira already bound in the seri, or 0 when none is bound. ISNULL
    /// turns MAX over no rows into 0, so the DBNull check below is only a second guard.
    /// </summary>
    public async Task<int> SonGibSiraAsync(string seri, CancellationToken ct = default)
    {
        const string sql = """

            SELECT ISNULL(MAX(eir_gib_sira), 0)
            FROM dbo.E_IRSALIYE_DETAYLARI
            WHERE eir_evrak_tip = 1 AND eir_evrakno_seri = @seri AND eir_stok_konsinye = 0
              AND eir_normal_iade = 0 AND eir_tip = 1 AND ISNULL(eir_gib_sira, 0) > 0
            """;
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // A 60-second timeout, half of the one used by the scanning list queries.
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        var r = await cmd.ExecuteScalarAsync(ct);
        return r is null or DBNull ? 0 : Convert.ToInt32(r);
    }

    /// <summary>Numara tasima. Eski sira KALMAZ (bkz. interface notu).</summary>
    public async Task<bool> NumaraTasiAsync(string seri, int kaynak, int hedef, short mikroKulNo,
        CancellationToken ct = default)
    {
        if (kaynak == hedef) throw new ArgumentException("Kaynak ve hedef aynı olamaz.");
        if (kaynak <= 0 || hedef <= 0) throw new ArgumentException("Sıra numaraları pozitif olmalı.");

        // A positive mikroKulNo is stamped as given. Zero or a negative value falls back to
        // OtomasyonYaDaTekno(0) from the monitored options.
        short mu = mikroKulNo > 0 ? mikroKulNo : _damga.CurrentValue.OtomasyonYaDaTekno(0);

        // NumaraTasiSql runs as one transaction with XACT_ABORT ON, so any runtime error rolls
        // everything back. It first takes UPDLOCK, HOLDLOCK on the target number so another
        // session cannot add lines there before commit. It refuses a source with no live lines, or
        // one whose record is flagged as sent or already has a GİB sira. It then renumbers all
        // source stock lines, the matching e-waybill record, and any APP_IRSALIYE row, where zero
        // rows is accepted.
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(NumaraTasiSql, cn) { CommandTimeout = 120 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@kaynak", SqlDbType.Int).Value = kaynak;
        cmd.Parameters.Add("@hedef", SqlDbType.Int).Value = hedef;
        cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mu;

        // @toplam counts every source line, including cancelled ones, while @satir counts only
        // live lines. Because the UPDATE moves all lines, the -4 check compares against @toplam.
        // Example: 4 lines with 1 cancelled gives @satir 3 and @toplam 4. Success returns 3, and
        // an UPDATE that touched only 3 rows is rolled back as -4.
        var r = await cmd.ExecuteScalarAsync(ct);
        int sonuc = r is null or DBNull ? 0 : Convert.ToInt32(r);
        // A positive result means committed. Each negative code is a rolled-back refusal, raised
        // as InvalidOperationException naming the seri and number. NULL or 0 falls to the default
        // arm and returns false.
        return sonuc switch
        {
            >= 1 => true,
            -1 => throw new InvalidOperationException($"{seri}-{hedef} DOLU — taşınamaz."),
            -2 => throw new InvalidOperationException($"{seri}-{kaynak} bulunamadı veya iptalli."),
            -3 => throw new InvalidOperationException($"{seri}-{kaynak} GİB'e gönderilmiş — numarası değiştirilemez."),
            -4 => throw new InvalidOperationException($"{seri}-{kaynak} satırları kısmen güncellendi — geri alındı."),
            -5 => throw new InvalidOperationException($"{seri}-{kaynak} için birden fazla e-irsaliye kaydı — geri alındı."),
            _ => false
        };
    }

    /// <summary>
    /// Returns null when no record matches the seri+sira under the common filter. Columns are read
    /// by name through GetOrdinal, so reordering DurumSql's select list is harmless, but renaming a
    /// column breaks this read.
    /// </summary>
    public async Task<EIrsaliyeDurumDto?> DurumGetirAsync(string seri, int sira, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(DurumSql, cn);
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;

        // Nullable columns are checked with IsDBNull first. Dates pass through BosTarih, so the
        // ERP's empty date becomes null. An eir_gib_sira of 0 becomes null, meaning unbound. Text
        // columns go through KolonString, so blank strings also become null.
        return new EIrsaliyeDurumDto
        {
            EirGuid = r.GetGuid(r.GetOrdinal("eir_Guid")),
            Seri = r.GetString(r.GetOrdinal("eir_evrakno_seri")).Trim(),
            Sira = r.GetInt32(r.GetOrdinal("eir_evrakno_sira")),
            GonderildiFl = !r.IsDBNull(r.GetOrdinal("eir_gonderildi_fl")) && r.GetBoolean(r.GetOrdinal("eir_gonderildi_fl")),
            GonderimTarihi = r.IsDBNull(r.GetOrdinal("eir_gonderim_tarihi")) ? null : BosTarih(r.GetDateTime(r.GetOrdinal("eir_gonderim_tarihi"))),
            GonderenKulNo = r.IsDBNull(r.GetOrdinal("eir_gonderenKulNo")) ? null : r.GetInt16(r.GetOrdinal("eir_gonderenKulNo")),
            GibSeri = KolonString(r, "eir_gib_seri"),
            GibSira = r.IsDBNull(r.GetOrdinal("eir_gib_sira")) ? null : r.GetInt32(r.GetOrdinal("eir_gib_sira")) == 0 ? null : r.GetInt32(r.GetOrdinal("eir_gib_sira")),
            Uuid = KolonString(r, "eir_uuid"),
            Iptal = !r.IsDBNull(r.GetOrdinal("eir_iptal")) && r.GetBoolean(r.GetOrdinal("eir_iptal")),
            Tipi = r.IsDBNull(r.GetOrdinal("eir_tipi")) ? (byte)0 : r.GetByte(r.GetOrdinal("eir_tipi")),
            DalrezaGonderilsinFl = r.IsDBNull(r.GetOrdinal("eir_eirs_olrk_gonderilsin")) ? (byte)0 : r.GetByte(r.GetOrdinal("eir_eirs_olrk_gonderilsin")),
            TasiyiciFirmaKodu = KolonString(r, "eir_tasiyici_firma_kodu"),
            Plaka = KolonString(r, "eir_tasiyici_arac_plaka"),
            SoforAdi = KolonString(r, "eir_sofor_adi"),
            MVkn = KolonString(r, "eir_mVkn"),
            AsamaNo = KolonString(r, "eir_asama_no"),
            CreateDate = r.GetDateTime(r.GetOrdinal("eir_create_date")),
            CreateUser = r.IsDBNull(r.GetOrdinal("eir_create_user")) ? (short)0 : r.GetInt16(r.GetOrdinal("eir_create_user")),
            LastupDate = r.IsDBNull(r.GetOrdinal("eir_lastup_date")) ? null : BosTarih(r.GetDateTime(r.GetOrdinal("eir_lastup_date"))),
            LastupUser = r.IsDBNull(r.GetOrdinal("eir_lastup_user")) ? null : r.GetInt16(r.GetOrdinal("eir_lastup_user")),
            CariKod = KolonString(r, "sth_cari_kodu"),
        };
    }

    /// <summary>
    /// Trims the value and turns both NULL and an all-blank value into null, so callers test a
    /// single condition. For example, '   ' becomes null and 'ABC  ' becomes 'ABC'.
    /// </summary>
    private static string? KolonString(SqlDataReader r, string kolon)
    {
        int idx = r.GetOrdinal(kolon);
        if (r.IsDBNull(idx)) return null;
        string v = r.GetString(idx).Trim();
        return v.Length == 0 ? null : v;
    }

    /// <summary>
    /// Unlike KolonString, this keeps an empty string after trimming: NULL gives null, but '   '
    /// gives ''.
    /// </summary>
    private static string? BosluYoksa(SqlDataReader r, string kolon)
    {
        int idx = r.GetOrdinal(kolon);
        return r.IsDBNull(idx) ? null : r.GetString(idx).Trim();
    }

    /// <summary>
    /// Reads the settings row with id = 1. A missing row gives null, and so do errors 208 and 229,
    /// so a caller cannot tell an absent configuration from an unreadable one.
    /// </summary>
    public async Task<EIrsaliyeAyarDto?> AyarGetirAsync(CancellationToken ct = default)
    {
        const string sql = """
            SELECT TOP 1 aktif, baraj_seri, baraj_sira, olgunlasma_saat, parti_tavani, azami_deneme,
                   duraklatildi, duraklatma_nedeni, son_kosu_t, son_kosu_sonuc
            FROM dbo.APP_EIRSALIYE_AYAR WHERE id = 1
            """;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return null;
            // The arguments are positional and must follow EIrsaliyeAyarDto's parameter order.
            // aktif, olgunlasma_saat, parti_tavani, azami_deneme and duraklatildi are read without
            // a null check, so a NULL in any of them throws.
            return new EIrsaliyeAyarDto(
                r.GetBoolean(r.GetOrdinal("aktif")),
                BosluYoksa(r, "baraj_seri"),
                r.IsDBNull(r.GetOrdinal("baraj_sira")) ? null : r.GetInt32(r.GetOrdinal("baraj_sira")),
                r.GetInt32(r.GetOrdinal("olgunlasma_saat")),
                r.GetInt32(r.GetOrdinal("parti_tavani")),
                r.GetInt32(r.GetOrdinal("azami_deneme")),
                r.GetBoolean(r.GetOrdinal("duraklatildi")),
                BosluYoksa(r, "duraklatma_nedeni"),
                r.IsDBNull(r.GetOrdinal("son_kosu_t")) ? null : r.GetDateTime(r.GetOrdinal("son_kosu_t")),
                BosluYoksa(r, "son_kosu_sonuc"));
        }
        catch (SqlException ex) when (ex.Number == 208 || ex.Number == 229) { return null; }
    }

    /// <summary>
    /// The duraklatildi = 0 guard makes pausing a one-time change. A second call while already
    /// paused changes nothing, keeps the first reason, and returns false. Times here are written in
    /// UTC.
    /// </summary>
    public async Task<bool> DuraklatAsync(string neden, CancellationToken ct = default)
    {
        const string sql = """
            UPDATE dbo.APP_EIRSALIYE_AYAR
               SET duraklatildi = 1, duraklatma_t = SYSUTCDATETIME(), duraklatma_nedeni = @n,
                   lastup_t = SYSUTCDATETIME()
             WHERE id = 1 AND duraklatildi = 0;
            SELECT @@ROWCOUNT;
            """;
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn);
        // The reason is cut to 500 characters to fit the NVarChar(500) parameter.
        cmd.Parameters.Add("@n", SqlDbType.NVarChar, 500).Value = neden.Length > 500 ? neden[..500] : neden;
        var r = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(r) > 0;
    }

    /// <summary>
    /// The reverse of DuraklatAsync. It clears the pause time, the reason and duraklatan_kuyruk_id
    /// only when the row is paused, so it returns false when nothing was paused.
    /// </summary>
    public async Task<bool> DevamEtAsync(CancellationToken ct = default)
    {
        const string sql = """
            UPDATE dbo.APP_EIRSALIYE_AYAR
               SET duraklatildi = 0, duraklatma_t = NULL, duraklatma_nedeni = NULL,
                   duraklatan_kuyruk_id = NULL, lastup_t = SYSUTCDATETIME()
             WHERE id = 1 AND duraklatildi = 1;
            SELECT @@ROWCOUNT;
            """;
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn);
        var r = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(r) > 0;
    }

    public async Task<bool> BarajDevretAsync(string eskiSeri, string yeniSeri, int yeniBaraj,
        CancellationToken ct = default)
    {
        // Eski seri kosulu: baraj_seri bu arada degistiyse guncelleme yapilmaz.
        const string sql = """
            UPDATE dbo.APP_EIRSALIYE_AYAR
               SET baraj_seri = @yeni, baraj_sira = @baraj, lastup_t = SYSUTCDATETIME()
             WHERE id = 1 AND baraj_seri = @eski AND duraklatildi = 0;
            SELECT @@ROWCOUNT;
            """;
        // The duraklatildi = 0 condition also blocks the move while paused. A false result
        // therefore means either that baraj_seri no longer equals eskiSeri or that the process is
        // paused.
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.Add("@eski", SqlDbType.NVarChar, 20).Value = eskiSeri;
        cmd.Parameters.Add("@yeni", SqlDbType.NVarChar, 20).Value = yeniSeri;
        cmd.Parameters.Add("@baraj", SqlDbType.Int).Value = yeniBaraj;
        var r = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(r) > 0;
    }

    /// <summary>
    /// Overwrites the time and outcome text of the latest run. No result is returned, so a missing
    /// id = 1 row passes silently as zero updated rows.
    /// </summary>
    public async Task KosuDamgalaAsync(string sonuc, CancellationToken ct = default)
    {
        const string sql = """
            UPDATE dbo.APP_EIRSALIYE_AYAR
               SET son_kosu_t = SYSUTCDATETIME(), son_kosu_sonuc = @s, lastup_t = SYSUTCDATETIME()
             WHERE id = 1
            """;
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn);
        // The outcome text is cut to 500 characters, the same as the pause reason.
        cmd.Parameters.Add("@s", SqlDbType.NVarChar, 500).Value = sonuc.Length > 500 ? sonuc[..500] : sonuc;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Lists the unsent, non-cancelled documents of the seri in sira order, leaving out those with
    /// no account code on their live stock lines. The iade, matbu and tasima_yok conditions come
    /// back as flags rather than filters, so each document is returned at its own place in the
    /// sequence. kesim takes the earlier of eir_create_date and the first kesim_t of a SESSIZ_DUSME
    /// log row written by YanikIsaretleAsync under a different eir_guid. Example: a record created
    /// today whose earlier, burned record was cut two days ago gets the older value.
    /// </summary>
    public async Task<IReadOnlyList<EIrsaliyeAday>> BekleyenlerAsync(string seri, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Three OUTER APPLY lookups run per candidate row, hence the 120-second timeout.
        await using var cmd = new SqlCommand(BekleyenlerSql, cn) { CommandTimeout = 120 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        var liste = new List<EIrsaliyeAday>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Column order must match BekleyenlerSql and EIrsaliyeAday: number, cut time, uuid,
            // account, invoice date, ship date, second title, then the return, printed and
            // no-transport flags.
            liste.Add(new EIrsaliyeAday(
                r.GetInt32(0),
                r.GetDateTime(1),
                r.IsDBNull(2) ? "" : r.GetString(2).Trim(),
                r.IsDBNull(3) ? null : r.GetString(3).Trim(),
                r.IsDBNull(4) ? null : r.GetDateTime(4),
                r.IsDBNull(5) ? null : r.GetDateTime(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                !r.IsDBNull(7) && r.GetInt32(7) == 1,
                !r.IsDBNull(8) && r.GetInt32(8) == 1,
                !r.IsDBNull(9) && r.GetInt32(9) == 1));
        }
        return liste;
    }

    /// <summary>
    /// Lists records already flagged as sent that still have no GİB sira, from barajSira upward.
    /// This is the same condition BaglaAsync requires, so each entry is one that BaglaAsync can
    /// bind. Only rows with a non-blank eir_uuid are returned, which is why GetString(1) needs no
    /// null check. The query turns the ERP's empty eir_gonderim_tarihi into NULL, and it arrives
    /// here as null.
    /// </summary>
    public async Task<IReadOnlyList<EIrsaliyeBagsiz>> BaglanmamislarAsync(
        string seri, int barajSira, CancellationToken ct = default)
    {
        const string sql = """
            SELECT eir_evrakno_sira, eir_uuid,
                   NULLIF(eir_gonderim_tarihi, CONVERT(datetime, '1899-12-30')) AS gonderim_t
            FROM dbo.E_IRSALIYE_DETAYLARI
            WHERE eir_evrak_tip = 1 AND eir_evrakno_seri = @seri AND eir_stok_konsinye = 0
              AND eir_normal_iade = 0 AND eir_tip = 1
              AND eir_gonderildi_fl = 1 AND ISNULL(eir_gib_sira, 0) = 0
              AND eir_evrakno_sira >= @baraj
              AND LTRIM(RTRIM(ISNULL(eir_uuid, N''))) <> N''
            ORDER BY eir_evrakno_sira
            """;
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@baraj", SqlDbType.Int).Value = barajSira;
        var liste = new List<EIrsaliyeBagsiz>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // The uuid is trimmed, so padded values compare equal to those from other readers in
            // this class.
            liste.Add(new EIrsaliyeBagsiz(r.GetInt32(0), r.GetString(1).Trim(),
                r.IsDBNull(2) ? null : r.GetDateTime(2)));
        }
        return liste;
    }

    /// <summary>
    /// Finds unsent, non-cancelled records at or above barajSira that have a uuid and at least one
    /// logged attempt, joined to APP_EIRSALIYE_KUYRUK by eir_guid. ilk_deneme_t is stored in UTC,
    /// since KuyrukYazAsync writes SYSUTCDATETIME(), so the query adds three hours to compare it
    /// with the local kesim. A missing log table or missing permission gives an empty list instead
    /// of an exception.
    /// </summary>
    public async Task<IReadOnlyList<EIrsaliyeGeriYazilmayan>> GeriYazilmayanlarAsync(
        string seri, int barajSira, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(GeriYazilmayanlarSql, cn) { CommandTimeout = 120 };
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@baraj", SqlDbType.Int).Value = barajSira;
            var liste = new List<EIrsaliyeGeriYazilmayan>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Positional mapping: sira, uuid (empty when NULL), eir_guid, account code, kesim,
                // first attempt in local time, iade flag, and last error code (trimmed, or null).
                liste.Add(new EIrsaliyeGeriYazilmayan(
                    r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), r.GetGuid(2),
                    r.IsDBNull(3) ? null : r.GetString(3).Trim(), r.GetDateTime(4),
                    r.IsDBNull(5) ? null : r.GetDateTime(5),
                    !r.IsDBNull(6) && r.GetInt32(6) == 1,
                    r.IsDBNull(7) ? null : r.GetString(7).Trim()));
            }
            return liste;
        }
        catch (SqlException ex) when (ex.Number == 208 || ex.Number == 229)
        {
            return Array.Empty<EIrsaliyeGeriYazilmayan>();
        }
    }

    /// <summary>
    /// Sets the sent flag and sending time on an unsent, non-cancelled record, which is one way to
    /// meet the eir_gonderildi_fl = 1 precondition of BaglaAsync. A second call, or a call for a
    /// missing or cancelled record, updates nothing and returns false. Unlike BaglaSql, this is a
    /// single UPDATE with no explicit transaction.
    /// </summary>
    public async Task<bool> GonderildiIsaretleAsync(string seri, int sira, short mikroKulNo,
        CancellationToken ct = default)
    {
        // BaglaSql ile ayni desen: guard gonderilmemis + iptalsiz + satir varsa yaz.
        const string sql = """

            DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());   -- Mikro yerel TR saat

            UPDATE dbo.E_IRSALIYE_DETAYLARI
               SET eir_gonderildi_fl   = 1,
                   eir_gonderim_tarihi = @now,
                   -- BaglaSql ile aynı devralma: arka plan servisinin kullanıcı numarası yok, belgeyi
                   -- gönderen Mikro kullanıcısını devral ki damga 0 kalmasın.
                   eir_lastup_user     = ISNULL(NULLIF(@mu, 0), eir_gonderenKulNo),
                   eir_lastup_date     = @now
             WHERE eir_evrak_tip     = 1
               AND eir_evrakno_seri  = @seri
               AND eir_evrakno_sira  = @sira
               AND eir_stok_konsinye = 0
               AND eir_normal_iade   = 0
               AND eir_tip           = 1
               AND ISNULL(eir_gonderildi_fl, 0) = 0
               AND ISNULL(eir_iptal, 0) = 0;

            SELECT @@ROWCOUNT;
            """;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            cmd.Parameters.Add("@mu", SqlDbType.SmallInt).Value = mikroKulNo;
            var r = await cmd.ExecuteScalarAsync(ct);
            // True only when exactly one row was updated. Zero rows means the record was already
            // sent, was cancelled, or does not match the filter.
            return r is not null and not DBNull && Convert.ToInt32(r) == 1;
        }
        catch (SqlException ex) when (ex.Number == 230)
        {
            return false;   // sutun izni yok
        }
    }

    /// <summary>
    /// Upserts one APP_EIRSALIYE_KUYRUK row per eir_guid, so repeated calls for the same document
    /// update a single log row. On update, only durum values GONDERILDI and HATA add an attempt.
    /// ilk_deneme_t and gonderim_t keep their first values, and a null gibSeri or gibSira leaves
    /// the stored value in place. seri, sira, cari, kesim and app_mi are set only when the row is
    /// first inserted.
    /// </summary>
    public async Task KuyrukYazAsync(string seri, int sira, Guid eirGuid, string? cariKod, DateTime kesim,
        string durum, string? hataKodu, string? hata,
        string? gibSeri, int? gibSira,
        CancellationToken ct = default)
    {
        // sira_uyumsuz stays set once it is set. After a GİB sira that differs from the stored
        // sira is seen (for example sira 104 with gibSira 105), it remains 1 even when later calls
        // pass a matching or null gibSira.
        const string sql = """

            MERGE dbo.APP_EIRSALIYE_KUYRUK AS h
            USING (SELECT @guid AS eir_guid) AS k ON h.eir_guid = k.eir_guid
            WHEN MATCHED THEN UPDATE SET
                 durum = @durum, son_hata_kodu = @hkod, son_hata = @hata,
                 deneme_sayisi = h.deneme_sayisi + CASE WHEN @durum IN (N'GONDERILDI', N'HATA') THEN 1 ELSE 0 END,
                 ilk_deneme_t = ISNULL(h.ilk_deneme_t, SYSUTCDATETIME()),
                 son_deneme_t = SYSUTCDATETIME(),
                 gib_seri = ISNULL(@gseri, h.gib_seri), gib_sira = ISNULL(@gsira, h.gib_sira),
                 sira_uyumsuz = CASE WHEN @gsira IS NOT NULL AND @gsira <> h.sira THEN 1 ELSE h.sira_uyumsuz END,
                 gonderim_t = CASE WHEN @durum = N'GONDERILDI' THEN ISNULL(h.gonderim_t, SYSUTCDATETIME()) ELSE h.gonderim_t END,
                 lastup_t = SYSUTCDATETIME()
            WHEN NOT MATCHED THEN INSERT
                 (eir_guid, seri, sira, evrak_tip, app_mi, cari_kod, kesim_t, durum,
                  deneme_sayisi, ilk_deneme_t, son_deneme_t, son_hata_kodu, son_hata,
                  gonderim_t, gib_seri, gib_sira, sira_uyumsuz)
                 VALUES (@guid, @seri, @sira, 1,
                         CASE WHEN EXISTS (SELECT 1 FROM dbo.APP_IRSALIYE a WHERE a.seri = @seri AND a.sira = @sira)
                              THEN 1 ELSE 0 END,
                         @cari, @kesim, @durum,
                         CASE WHEN @durum IN (N'GONDERILDI', N'HATA') THEN 1 ELSE 0 END,
                         SYSUTCDATETIME(), SYSUTCDATETIME(), @hkod, @hata,
                         CASE WHEN @durum = N'GONDERILDI' THEN SYSUTCDATETIME() ELSE NULL END,
                         @gseri, @gsira,
                         CASE WHEN @gsira IS NOT NULL AND @gsira <> @sira THEN 1 ELSE 0 END);
            """;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = eirGuid;
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            // Nullable arguments are passed as DBNull.Value, because a parameter whose Value is
            // plain null is not sent as SQL NULL.
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 40).Value = (object?)cariKod ?? DBNull.Value;
            cmd.Parameters.Add("@kesim", SqlDbType.DateTime).Value = kesim;
            cmd.Parameters.Add("@durum", SqlDbType.NVarChar, 20).Value = durum;
            cmd.Parameters.Add("@hkod", SqlDbType.NVarChar, 40).Value = (object?)hataKodu ?? DBNull.Value;
            // The error text is cut to 1000 characters to fit the NVarChar(1000) parameter. A null
            // hata stays NULL.
            cmd.Parameters.Add("@hata", SqlDbType.NVarChar, 1000).Value = (object?)(hata is { Length: > 1000 } h ? h[..1000] : hata) ?? DBNull.Value;
            cmd.Parameters.Add("@gseri", SqlDbType.NVarChar, 20).Value = (object?)gibSeri ?? DBNull.Value;
            cmd.Parameters.Add("@gsira", SqlDbType.Int).Value = (object?)gibSira ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == 208 || ex.Number == 229)
        {
            // Kuyruk tablosu yoksa ya da yetki yoksa gozlem kaydi atlanir; gonderim kesilmez.
        }
    }

    /// <summary>
    /// Records a document with the error code SESSIZ_DUSME. A new log row is inserted as GONDERILDI
    /// with one attempt, using the given send time for the first attempt, the last attempt and
    /// gonderim_t. An existing row only has its error code and text replaced, and only when its
    /// code differs. BekleyenlerSql later looks for this exact code with a NULL gib_sira.
    /// </summary>
    public async Task<bool> YanikIsaretleAsync(string seri, int sira, Guid eirGuid, string? cariKod,
        DateTime kesim, DateTime? gonderimYerel, CancellationToken ct = default)
    {
        const string sql = """

            MERGE dbo.APP_EIRSALIYE_KUYRUK AS h
            USING (SELECT @guid AS eir_guid) AS k ON h.eir_guid = k.eir_guid
            WHEN MATCHED AND ISNULL(h.son_hata_kodu, N'') <> @kod THEN UPDATE SET
                 son_hata_kodu = @kod, son_hata = @hata, lastup_t = SYSUTCDATETIME()
            WHEN NOT MATCHED THEN INSERT
                 (eir_guid, seri, sira, evrak_tip, app_mi, cari_kod, kesim_t, durum,
                  deneme_sayisi, ilk_deneme_t, son_deneme_t, son_hata_kodu, son_hata,
                  gonderim_t, gib_seri, gib_sira, sira_uyumsuz)
                 VALUES (@guid, @seri, @sira, 1,
                         CASE WHEN EXISTS (SELECT 1 FROM dbo.APP_IRSALIYE a WHERE a.seri = @seri AND a.sira = @sira)
                              THEN 1 ELSE 0 END,
                         @cari, @kesim, N'GONDERILDI',
                         1, @gonderimUtc, @gonderimUtc, @kod, @hata,
                         @gonderimUtc, NULL, NULL, 0);
            SELECT @@ROWCOUNT;
            """;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = eirGuid;
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 40).Value = (object?)cariKod ?? DBNull.Value;
            cmd.Parameters.Add("@kesim", SqlDbType.DateTime).Value = kesim;
            // Kuyruk zamanlari UTC tutulur; Mikro'nun gonderim tarihi yerel TR saatidir (UTC+3).
            DateTime yerel = gonderimYerel ?? DateTime.UtcNow.AddHours(3);
            // Example: a gonderimYerel of 14:00 gives a @gonderimUtc of 11:00. When it is null,
            // UtcNow plus 3 hours minus 3 hours brings it back to the current UTC time.
            DateTime utc = yerel.AddHours(-3);
            cmd.Parameters.Add("@gonderimUtc", SqlDbType.DateTime2).Value = utc;
            cmd.Parameters.Add("@kod", SqlDbType.NVarChar, 40).Value = "SESSIZ_DUSME";
            cmd.Parameters.Add("@hata", SqlDbType.NVarChar, 1000).Value =
                "SESSİZ DÜŞME: gönderildi görünüyor ama entegratör listesinde yok, GİB numarası tüketmedi (ETTN yandı). Mikro'da silinip aynı numarayla aynen yeniden kaydedilmeli.";
            var n = await cmd.ExecuteScalarAsync(ct);
            // The MERGE row count is 1 when a row was inserted or its code changed. It is 0 when
            // the row already had SESSIZ_DUSME, so a repeated call returns false.
            return Convert.ToInt32(n) > 0;
        }
        catch (SqlException ex) when (ex.Number == 208 || ex.Number == 229)
        {
            // As with the other log methods, a missing table or missing permission (208/229) gives
            // false instead of an exception.
            return false;
        }
    }
}
