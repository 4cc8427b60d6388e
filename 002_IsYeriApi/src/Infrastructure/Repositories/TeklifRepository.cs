/*
 * Reads and edits quotes, which are stored as rows of dbo.SIPARISLER grouped by document series
 * and sequence. GetTekliflerAsync groups the rows into one header per document with summed totals
 * and row counts, then adds the latest action badge from the action log. For edits, each change is
 * a DuzenlemeIslemi: SQL text plus its parameter list, paired with an insert into
 * APP_TEKLIF_DUZENLEME_LOG. Operations are split into chunks whose parameter total stays under SQL
 * Server's 2100 limit, and each chunk runs as one batch. Renumbering lines goes through a
 * temporary offset above the highest line number, so no row is moved onto a number another row
 * still holds.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using IsYeriApi.Application.Options;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    /// <summary>
    /// Opens a fresh connection for each call; each method disposes its own connection with await
    /// using.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    private readonly IStokRepository _stokRepository;
    private readonly ILogger<TeklifRepository> _logger;
    /// <summary>
    /// The options value is read only inside AyarGerekli, so a missing setting is logged there.
    /// </summary>
    private readonly IOptions<TeklifOptions> _teklifOptions;

    // Teklif başlığı agregasyon kolonları (evrak seri/sıra başına tek satır).
    private const string TeklifAggKolonlari = """

                    sip.sip_evrakno_seri              AS seri,
                    sip.sip_evrakno_sira              AS sira,
                    MIN(sip.sip_tarih)                AS tarih,
                    -- Teklifin gerçek oluşturulma anı (yerel TR, saat/saniye/ms). Liste sıralaması
                    -- bunun DESC'ine göre yapılır: gün bazlı sip_tarih + sira yerine gerçek giriş
                    -- kronolojisi (backdate ve çoklu seri karışımından etkilenmez).
                    MIN(sip.sip_create_date)          AS olusturma,
                    MIN(sip.sip_belgeno)              AS belgeNo,
                    MIN(sip.sip_aciklama)             AS aciklama,
                    MIN(sip.sip_musteri_kod)          AS cariKodu,
                    MIN(c.cari_unvan1)                AS cariUnvan,
                    MIN(sip.sip_satici_kod)           AS plasiyer,
                    MIN(sip.sip_cari_sormerk)         AS srmrkKodu,
                    MIN(som.som_isim)                 AS srmrkIsim,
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
                    -- Onaylanan satir sayisi: UI tarafinda Siparis butonunu disable etmek icin.
                    -- Tum satirlar onayli ise Siparis no-op olur, butonu gostermemeli.
                    SUM(CASE WHEN sip.sip_OnaylayanKulNo > 0 THEN 1 ELSE 0 END)                                                       AS onaylananSatirSayisi,
                    -- Kismi/tam sevk gormus satir sayisi (sip_teslim_miktar > 0). UI tarafinda
                    -- Onay Iptali butonunu disable etmek icin: > 0 ise evrak sevk gormus,
                    -- sadece Kapat yapilabilir (Mikro paritesi).
                    SUM(CASE WHEN sip.sip_teslim_miktar > 0 THEN 1 ELSE 0 END)                                                        AS sevkliSatirSayisi,
                    MAX(CASE WHEN sip.sip_kapat_fl = 1 THEN 1 ELSE 0 END)                                                             AS manuelKapatmaVar,
                    -- Evraktaki onaylayan (varsa). Rozetin ONCELIK-2 dali bunu kullanir: eskiden
                    -- ayri bir korelasyonlu SIPARISLER taramasiydi, artik zaten yapilan bu
                    -- agregasyondan bedavaya geliyor. WHERE sip_iptal = 0 yukarida — eski
                    -- alt sorgunun 's.sip_iptal = 0' kosuluyla ayni kapsam.
                    MAX(sip.sip_OnaylayanKulNo)                                                                                       AS onaylayanKulNo
""";

    // Teklif listesine APP_SIPARIS_AKSIYON_LOG'daki son aksiyonu (rozet) ekler; log eşleşmezse
    // evraktaki onaylayan 'onayla' rozeti olarak gösterilir.
    private const string TeklifSonAksiyonApply = """

            SELECT t.*,
                   CASE WHEN sonLog.eslesti = 1 THEN sonLog.aksiyon
                        WHEN t.onaylayanKulNo > 0 THEN N'onayla' END        AS sonAksiyon,
                   CASE WHEN sonLog.eslesti = 1 THEN sonLog.kullanici_adi
                        WHEN t.onaylayanKulNo > 0 THEN u.KULLANICI_UZUN_ADI END AS sonAksiyonKullanici,
                   sonLog.olusturma_t                                       AS sonAksiyonTarih
            FROM teklif t
            LEFT JOIN (
                SELECT x.sip_seri, x.sip_sira, x.aksiyon, x.kullanici_adi, x.olusturma_t, 1 AS eslesti
                FROM (
                    -- 'sil' rozeti gösterme: bu liste yalnız aktif evrakları içerir; Mikro
                    -- 'kaydet' churn'ü (satır sil+yeniden-ekle) trigger'da sahte 'sil' ürettiği
                    -- için aktif bir evraktaki 'sil' kaydı daima yanıltıcıdır. Bir önceki
                    -- gerçek aksiyonu (onayla/kapat/geri-ac) rozet olarak göster.
                    -- 'diger' (zaten onaylı satırın onaylayan değişimi = yeniden-onay) da
                    -- yanıltıcı: ilk onay ayrı bir 'onayla' kaydında durur → onu rozetle.
                    SELECT l.sip_seri, l.sip_sira, l.aksiyon, l.kullanici_adi, l.olusturma_t,
                           ROW_NUMBER() OVER (PARTITION BY l.sip_seri, l.sip_sira
                                              ORDER BY l.olusturma_t DESC) AS rn
                    FROM dbo.APP_SIPARIS_AKSIYON_LOG l
                    WHERE l.aksiyon NOT IN ('sil', 'diger')
                ) x
                WHERE x.rn = 1
            ) sonLog ON sonLog.sip_seri = t.seri AND sonLog.sip_sira = t.sira
            -- Öncelik 2: audit tablosu 2026-05-25'te kuruldu, öncesindeki onaylar log'da YOK.
            -- Log eşleşmiyorsa evraktaki onaylayanı Mikro adıyla 'onayla' rozetine çevir
            -- (tarih NULL — onay tarihini tutmuyoruz, UI tarih kısmını gizler).
            -- Firma veritabanındaki görünüm; sabit veritabanı adı yazılmaz (bkz. AuthTokenRepository).
            LEFT JOIN dbo.KULLANICILAR_VIEW u ON u.KULLANICI_NO = t.onaylayanKulNo
            ORDER BY t.olusturma DESC, t.tarih DESC, t.sira DESC
""";

    internal static string CariBakiyeSql(bool grTeklif) => $"""

            SELECT (SELECT ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                         - ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
                      FROM dbo.CARI_HESAP_HAREKETLERI h
                     WHERE h.cha_iptal = 0 AND h.cha_kod = @bakCari
                       {(grTeklif ? "AND h.cha_srmrkkodu = @bakSrmrk" : "")})
                   {(grTeklif ? "" : ProgramBakiyesiSql.BekleyenBakiyeEkiSql("@bakCari"))} AS bakiye
""";

    public TeklifRepository(SqlConnectionFactory connectionFactory, IStokRepository stokRepository, ILogger<TeklifRepository> logger, IOptions<TeklifOptions> teklifOptions)
    {
        _connectionFactory = connectionFactory;
        _stokRepository = stokRepository;
        _logger = logger;
        _teklifOptions = teklifOptions;
    }

    // Ayar eksikse hatayı loglayıp yeniden fırlatır.
    private T AyarGerekli<T>(Func<TeklifOptions, T> coz)
    {
        // Only TeklifAyarEksikException is caught; any other exception from the resolver passes
        // through unlogged. The bare throw keeps the original stack trace.
        try
        {
            return coz(_teklifOptions.Value);
        }
        catch (TeklifAyarEksikException ex)
        {
            AyarEksikligi.Logla(_logger, ex);
            throw;
        }
    }

    /// <summary>
    /// Builds a CTE named teklif that holds one aggregated row per series and sequence, limited to
    /// non-cancelled rows of the document type dated on or after baslangic. TeklifSonAksiyonApply
    /// reads from that CTE by name, so the CTE name and the appended text must stay in step.
    /// </summary>
    public async Task<IReadOnlyList<TeklifDto>> GetTekliflerAsync(string? temsilciKodu, DateTime baslangic)
    {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // Çoklu plasiyer: "A,B,C" geldiyse her birini ayrı parametreye bağla (SQL injection'a açık değil).
            var temsilciKodlari = string.IsNullOrEmpty(temsilciKodu)
                ? new List<string>()
                : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

            // An empty string here means no salesperson filter is added.
            var satisKriter = "";
            // A null or empty code, or one made only of commas and spaces such as " , ", leaves
            // the list empty. In that case rows from every salesperson are returned.
            if (temsilciKodlari.Count > 0)
            {
                // Example: " A, ,B" trims to ["A","B"] and gives @pk0 and @pk1, so the clause
                // becomes IN (@pk0 COLLATE Turkish_CI_AI, @pk1 COLLATE Turkish_CI_AI).
                var paramNames = temsilciKodlari.Select((_, i) => $"@pk{i}").ToList();
                // The collation is applied on both sides, so the match ignores case and accents
                // under Turkish rules; "a" matches "A".
                satisKriter = " AND sip.sip_satici_kod COLLATE Turkish_CI_AI IN (" +
                              string.Join(", ", paramNames.Select(p => p + " COLLATE Turkish_CI_AI")) + ")";
            }

            // TeklifAggKolonlari starts with a newline, so it can follow SELECT directly.
            // satisKriter is empty or starts with a space, so it can follow @baslangic directly.
            var sql = $"""

            WITH teklif AS (
                SELECT{TeklifAggKolonlari}
                FROM dbo.SIPARISLER sip
                LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sip.sip_musteri_kod
                LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                    ON som.som_kod = sip.sip_cari_sormerk AND som.som_iptal = 0
                WHERE sip.sip_iptal = 0
                  AND {SiparisBelgeTipi.KosulFor("sip")}
                  AND sip.sip_tarih >= @baslangic{satisKriter}
                GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira
            ){TeklifSonAksiyonApply}
""";

            await using var cmd = new SqlCommand(sql, conn);
            // Raises the timeout from the SqlClient default of 30 seconds to 60.
            cmd.CommandTimeout = 60;
            cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
            // The names must match those built at the parameter-name step by the same index i, or
            // SQL Server reports an undeclared variable.
            for (int i = 0; i < temsilciKodlari.Count; i++)
                cmd.Parameters.AddWithValue($"@pk{i}", temsilciKodlari[i]);
            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<TeklifDto>();
            while (await reader.ReadAsync())
            {
                // Rows arrive in the order set by TeklifSonAksiyonApply: newest creation time
                // first, then date, then sequence.
                list.Add(MapTeklif(reader));
            }
            return list;
    }

    // Düzenleme başlığı: şimdi/gün, cari kartından satıcı/fiyat listesi/ödeme planı; evrakta ödeme
    // planı varsa o korunur.
    private static string DuzenleBaslikSql()
    {
        // Expects @cari, @kullaniciAdi, @seri and @sira, and returns one row: simdi, gun, satici,
        // fln and opno. If no customer row exists, the SELECT assigns nothing and the defaults
        // remain: an empty salesperson, price list 1 and plan 0. An empty salesperson falls back
        // to the user name, trimmed and cut to 25 characters. A price list of 0 becomes 1. If the
        // document already has active rows with sip_tip 0 and sip_cins 0, their smallest sip_opno
        // replaces the plan taken from the customer card.
        return """
        SET XACT_ABORT ON; SET NOCOUNT ON;
                  DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
                  DECLARE @gun datetime = CAST(CAST(@now AS date) AS datetime);
                  DECLARE @satici nvarchar(25) = N'', @fln int = 1, @opno int = 0;
                  -- @opno = evrağın ödeme planı (sip_opno). Mikro sipariş formunda bu alan cari kartından
                  -- OTOMATİK dolar; biz 01.09.2026'ya kadar sabit 0 yazıyorduk, dolayısıyla vadeli
                  -- müşteriye app'ten kesilen teklif Mikro'nun kendi ekranında 'Peşin' görünüyordu
                  -- (TS serisindeki 104 evrak). Aynı konvansiyon: 0 = plan yok, negatif = gün sayısı,
                  -- pozitif = ODEME_PLANLARI.odp_no.
                  SELECT @satici = LEFT(LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))), 25),
                         @fln = ISNULL(NULLIF(cari_satis_fk, 0), 1),
                         @opno = ISNULL(cari_odemeplan_no, 0)
                  FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari;
                  IF LTRIM(RTRIM(ISNULL(@satici, N''))) = N'' SET @satici = LEFT(LTRIM(RTRIM(ISNULL(@kullaniciAdi, N''))), 25);
                  SET @satici = ISNULL(@satici, N''); SET @fln = ISNULL(@fln, 1); SET @opno = ISNULL(@opno, 0);
                  DECLARE @evrakOpno int;
                  SELECT @evrakOpno = MIN(sip_opno) FROM dbo.SIPARISLER
                   WHERE sip_evrakno_seri = @seri AND sip_evrakno_sira = @sira AND sip_iptal = 0
                     AND sip_tip = 0 AND sip_cins = 0;
                  IF @evrakOpno IS NOT NULL SET @opno = @evrakOpno;
                  SELECT @now AS simdi, @gun AS gun, @satici AS satici, @fln AS fln, @opno AS opno;
        """;
    }

    // Parametre bütçesi: sabit pay + parça başına işlem × işlem başı parametre, SQL Server'ın 2100
    // parametre sınırının altında kalır (100 + 105×19 = 2095).
    private const int DuzenlemeLogParametre = 4;             // satirno, stok, aksiyon, detay
    /// <summary>
    /// Sized for the largest operation: an insert needs 15 own parameters (6 values, 6 discounts,
    /// tax, tax pointer, note) plus 4 log parameters, 19 in total. An update needs 13 + 4 = 17, a
    /// delete 1 + 4, and a line move 2 + 4.
    /// </summary>
    private const int DuzenlemeIslemBasiParametre = 19;
    private const int DuzenlemeSabitParametrePayi = 100;
    /// <summary>
    /// If any of these three values changes, 100 + 105 × 19 must still stay below 2100.
    /// </summary>
    private const int DuzenlemeParcaIslem = 105;

    /// <summary>
    /// Stamps the modifying user and time on every active row of the document, including rows not
    /// otherwise touched by the edit.
    /// </summary>
    private const string DuzenlemeLastupBumpSql = """
        UPDATE dbo.SIPARISLER SET sip_lastup_user=@mu, sip_lastup_date=@now
                WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_iptal=0
                  AND sip_tip = 0 AND sip_cins = 0;
        """;

    private const int SiraYorungePayi = 1000;

    /// <summary>
    /// Each int[] returned by Parcala is used as a list of indices into the operation list; see
    /// DuzenlemeParcaSql.
    /// </summary>
    private static IReadOnlyList<int[]> DuzenlemeParcalari(int toplamIslem) => Parcala(toplamIslem, DuzenlemeParcaIslem);

    private static string DuzenlemeGuncelleSql(int idx) => $"""
        UPDATE dbo.SIPARISLER SET sip_stok_kod=@ust{idx}, sip_b_fiyat=@ubf{idx}, sip_miktar=@umk{idx}, sip_miktar2=@umk{idx},
                sip_tutar=@utut{idx}, sip_iskonto_1=@ui1{idx}, sip_iskonto_2=@ui2{idx}, sip_iskonto_3=@ui3{idx}, sip_iskonto_4=@ui4{idx}, sip_iskonto_5=@ui5{idx}, sip_iskonto_6=@ui6{idx},
                sip_vergi=@uvg{idx}, sip_vergi_pntr=@uvp{idx}, sip_fiyat_liste_no=@fln, sip_lastup_user=@mu, sip_lastup_date=@now
                WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_satirno=@usno{idx} AND sip_iptal=0
                  AND {SiparisBelgeTipi.Kosul};
        """;

    /// <summary>
    /// Deletes only a row that is unapproved, not closed by hand and has no delivered quantity;
    /// otherwise it matches nothing. The suffix is the line number itself.
    /// </summary>
    private static string DuzenlemeSilSql(int satirNo) => $"""
        DELETE FROM dbo.SIPARISLER
                WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_satirno=@dsno{satirNo}
                  AND {SiparisBelgeTipi.Kosul}
                  AND sip_iptal=0 AND sip_OnaylayanKulNo=0 AND sip_kapat_fl=0 AND ISNULL(sip_teslim_miktar,0)=0;
        """;

    /// <summary>
    /// n is the log counter and must be unique within a batch. The user columns come from
    /// parameters shared by the batch.
    /// </summary>
    private static string DuzenlemeLogSql(int n) => $"""
        INSERT INTO dbo.APP_TEKLIF_DUZENLEME_LOG (seri,sira,satirno,stok_kod,aksiyon,detay,kullanici_id,mikro_kullanici_no,kullanici_adi)
                VALUES (@seri,@sira,@lsno{n},@lstok{n},@laks{n},@ldet{n},@kullaniciId,@mu,@kullaniciAdi);
        """;

    /// <summary>
    /// Adds exactly four parameters, matching DuzenlemeLogParametre.
    /// </summary>
    private static void DuzenlemeLogParamEkle(List<(string, object)> prm, int n, int satirNo, string stok, string aksiyon, string detay)
    {
        prm.Add(($"@lsno{n}", satirNo));
        prm.Add(($"@lstok{n}", stok));
        prm.Add(($"@laks{n}", aksiyon));
        prm.Add(($"@ldet{n}", detay));
    }

    // Satır UPDATE'i ve log INSERT'ü aynı işlemde.
    private static DuzenlemeIslemi DuzenlemeGuncelleIslemi(HesaplananSatir hs, int satirNo, int logNo, string logDetay)
    {
        var idx = hs.Index;
        var prm = new List<(string, object)>
        {
            ($"@usno{idx}", satirNo), ($"@ust{idx}", hs.Stok), ($"@ubf{idx}", hs.BirimFiyat),
            ($"@umk{idx}", hs.Miktar), ($"@utut{idx}", hs.Tutar)
        };
        // k runs 0 to 5, so Iskonto needs at least six entries. Example: idx 4 gives @ui14 through
        // @ui64. The single-digit k+1 keeps names from different k values apart.
        for (int k = 0; k < 6; k++) prm.Add(($"@ui{k+1}{idx}", hs.Iskonto[k]));
        prm.Add(($"@uvg{idx}", hs.Vergi));
        prm.Add(($"@uvp{idx}", hs.VergiPntr));
        DuzenlemeLogParamEkle(prm, logNo, satirNo, hs.Stok, "guncelle", logDetay);
        // The log INSERT follows the UPDATE without a row-count check, so it is written whether or
        // not the UPDATE matched a row.
        return new DuzenlemeIslemi(DuzenlemeGuncelleSql(idx) + "\n" + DuzenlemeLogSql(logNo) + "\n", prm);
    }

    private static DuzenlemeIslemi DuzenlemeEkleIslemi(HesaplananSatir hs, int yeniSatirNo, int logNo, string logDetay)
    {
        var idx = hs.Index;
        // These names use an underscore before idx, unlike the update names, and supply the values
        // for the INSERT text from SiparisSatirInsertSql(idx).
        var prm = new List<(string, object)>
        {
            ($"@satirno_{idx}", yeniSatirNo), ($"@stok_{idx}", hs.Stok), ($"@bfiyat_{idx}", hs.BirimFiyat),
            ($"@miktar_{idx}", hs.Miktar), ($"@miktar2_{idx}", hs.Miktar), ($"@tutar_{idx}", hs.Tutar)
        };
        for (int k = 0; k < 6; k++) prm.Add(($"@isk{k+1}_{idx}", hs.Iskonto[k]));
        prm.Add(($"@vergi_{idx}", hs.Vergi));
        prm.Add(($"@vpntr_{idx}", hs.VergiPntr));
        prm.Add(($"@ack_{idx}", hs.Aciklama));
        DuzenlemeLogParamEkle(prm, logNo, yeniSatirNo, hs.Stok, "ekle", logDetay);
        return new DuzenlemeIslemi(SiparisSatirInsertSql(idx) + "\n" + DuzenlemeLogSql(logNo) + "\n", prm);
    }

    // Silme yalnız satır gerçekten silindiyse loglanır.
    private static DuzenlemeIslemi DuzenlemeSilIslemi(int satirNo, string stok, int logNo, string logDetay)
    {
        var prm = new List<(string, object)> { ($"@dsno{satirNo}", satirNo) };
        DuzenlemeLogParamEkle(prm, logNo, satirNo, stok, "sil", logDetay);
        // @@ROWCOUNT must be read right after the DELETE, since any statement in between would
        // reset it. SET NOCOUNT ON does not stop it from being updated. Example: an approved line
        // deletes 0 rows, so no log row is written.
        return new DuzenlemeIslemi(DuzenlemeSilSql(satirNo) + "\nIF @@ROWCOUNT > 0 BEGIN\n" + DuzenlemeLogSql(logNo) + "\nEND\n", prm);
    }

    private static string DuzenlemeSiraTasiSql(int n) => $"""
        UPDATE dbo.SIPARISLER SET sip_satirno=@sy{n}
                WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_satirno=@se{n} AND sip_iptal=0
                  AND {SiparisBelgeTipi.Kosul};
        """;

    // Tek satır numarası taşıma; logNo verilirse aynı işleme log INSERT'ü de eklenir.
    private static DuzenlemeIslemi DuzenlemeSiraIslemi(int n, int eski, int yeni, int? logNo = null, string? stok = null, string? detay = null)
    {
        var prm = new List<(string, object)> { ($"@se{n}", eski), ($"@sy{n}", yeni) };
        var sql = DuzenlemeSiraTasiSql(n);
        // Log parameters are added only when logNo is given. SiraIslemleri passes it only on the
        // second pass, so parking moves leave no log rows. The log records the new line number.
        if (logNo is { } l)
        {
            DuzenlemeLogParamEkle(prm, l, yeni, stok ?? "", "sira", detay ?? "");
            sql += "\n" + DuzenlemeLogSql(l);
        }
        return new DuzenlemeIslemi(sql + "\n", prm);
    }

    /// <summary>
    /// An empty plan returns without a database call. Otherwise, one query reads the highest line
    /// number and a permission probe. The maximum has no sip_iptal filter, so cancelled rows also
    /// stay below the parking range.
    /// </summary>
    private async Task<List<DuzenlemeIslemi>> SiraPermutasyonIslemleriAsync(SqlConnection conn,
        string seri, int sira, IReadOnlyList<(int HedefSatirNo, string Stok)> istekSirasi, int logSayac)
    {
        var plan = SiraPlani(istekSirasi);
        if (plan.Count == 0) return [];

        // An aggregate query without GROUP BY returns one row, so these defaults are overwritten
        // whenever the read succeeds.
        int enBuyuk = -1;
        bool yetkiVar = false;
        using (var cmd = new SqlCommand($"""
              SELECT ISNULL(MAX(sip_satirno), -1) AS enBuyuk,
                                   {MikroYetkiYoklamasi.Ifade("SIPARISLER", "UPDATE", "sip_satirno")} AS yetki
                            FROM dbo.SIPARISLER
                            WHERE sip_evrakno_seri = @seri AND sip_evrakno_sira = @sira
              """, conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                enBuyuk = r.GetInt32(0);
                // A NULL probe result or any value other than 1 counts as no permission.
                yetkiVar = r["yetki"] != DBNull.Value && Convert.ToInt32(r["yetki"]) == 1;
            }
        }

        // Yetki yoksa sıra değiştirilmez: satırlar kaydedilir, sıra eski hâlinde kalır, uyarı loglanır.
        if (!yetkiVar)
        {
            _logger.LogWarning("Teklif {Seri}-{Sira}: satır sırası yazılamadı — uygulama SQL girişinde dbo.SIPARISLER(sip_satirno) UPDATE yetkisi yok (scripts/grant-siparisler-satirno.sql). Satırlar kaydedildi, sıra eski hâlinde kaldı.", seri, sira);
            // Returning no operations skips only the reordering; the other edits in the same save
            // still run.
            return [];
        }

        int ofs = enBuyuk + SiraYorungePayi;

        // sip_satirno tek cümlede (batch) çakışabilir → ÖNCE geçici yörüngeye (enBuyuk + SiraYorungePayi +), SONRA hedefe.
        return SiraIslemleri(plan, ofs, logSayac);
    }

    // İstenen sıradaki mevcut satır numaralarını artan numaralara eşler; yalnız yeri değişen satırlar
    // plana girer. Tekrarlı numara varsa plan boştur.
    private static List<(int Eski, int Hedef, string Stok)> SiraPlani(
        IReadOnlyList<(int HedefSatirNo, string Stok)> istekSirasi)
    {
        // Fewer than two lines cannot be reordered.
        if (istekSirasi.Count < 2) return [];
        var nolar = istekSirasi.Select(x => x.HedefSatirNo).ToList();
        // Duplicate numbers would make the plan ambiguous, so nothing is moved.
        if (nolar.Distinct().Count() != nolar.Count) return [];

        // The targets are the same numbers sorted, so gaps are kept. Example: [5,2] gives 5→2 and
        // 2→5.
        var hedef = nolar.OrderBy(n => n).ToList();
        return Enumerable.Range(0, nolar.Count)
            .Where(i => nolar[i] != hedef[i])
            .Select(i => (nolar[i], hedef[i], istekSirasi[i].Stok))
            .ToList();
    }

    // Önce tüm satırlar geçici yörüngeye (eski + ofs), sonra hedeflerine taşınır; log yalnız ikinci adımda.
    private static List<DuzenlemeIslemi> SiraIslemleri(
        IReadOnlyList<(int Eski, int Hedef, string Stok)> plan, int ofs, int logSayac)
    {
        var islemler = new List<DuzenlemeIslemi>();
        // n runs across both passes, so every @se and @sy suffix in the batch is distinct.
        int n = 0;
        // Example with offset 1007 and plan 3→2, 2→3: the first pass parks 3 at 1010 and 2 at
        // 1009. The second pass moves 1010 to 2 and 1009 to 3.
        foreach (var (eski, _, _) in plan) islemler.Add(DuzenlemeSiraIslemi(n++, eski, eski + ofs));
        foreach (var (eski, hedef, stok) in plan)
        {
            // logSayac is a copy passed by value, so the increments here do not change the
            // caller's variable.
            islemler.Add(DuzenlemeSiraIslemi(n++, eski + ofs, hedef, logSayac++, stok, $"sıra: {eski} → {hedef}"));
        }
        return islemler;
    }

    // Parçadaki işlemleri tek batch metninde birleştirir; her parça SET XACT_ABORT ON; SET NOCOUNT ON; ile başlar.
    private static string DuzenlemeParcaSql(IReadOnlyList<DuzenlemeIslemi> islemler, IReadOnlyList<int> parca)
    {
        var sb = new System.Text.StringBuilder();
        // With XACT_ABORT ON, a run-time error stops the batch and rolls back any open
        // transaction. NOCOUNT drops the row-count messages.
        sb.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
        // Operations are appended in the order the chunk lists them, so the parking moves run
        // before the final moves.
        foreach (var i in parca) sb.AppendLine(islemler[i].Sql);
        return sb.ToString();
    }

    private const int EvrakNotuSatirUzunluk = 254;
    /// <summary>
    /// Allows a note of at most 10 × 254 = 2540 characters.
    /// </summary>
    private const int EvrakNotuSatirSayisi = 10;

    /// <summary>
    /// Eight characters, counting the trailing space.
    /// </summary>
    private const string MusteriSiparisAciklamaOnEki = "PORTAL: ";

    private const int MusteriSiparisAzamiSatir = 100;

    // Satır yazımı parametre bütçesi: 100 + 133×15 = 2095 < 2100.
    private const int SqlParametreSiniri = 2100;
    /// <summary>
    /// Matches an inserted line's own parameters without a log: 6 values, 6 discounts, tax, tax
    /// pointer and note.
    /// </summary>
    private const int SatirBasiParametre = 15;
    private const int SabitParametrePayi = 100;
    /// <summary>
    /// 100 + 133 × 15 = 2095 stays below the 2100 limit.
    /// </summary>
    private const int ParcaSatir = 133;

    /// <summary>
    /// Same header setup as DuzenleBaslikSql, but without the document payment-plan override and
    /// without the final SELECT. The variables exist only within the batch, so any code that reads
    /// them must be appended to this text.
    /// </summary>
    private const string BaslikCozumSql = """
        SET XACT_ABORT ON; SET NOCOUNT ON;
                  DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
                  DECLARE @gun datetime = CAST(CAST(@now AS date) AS datetime);
                  DECLARE @satici nvarchar(25) = N'', @fln int = 1, @opno int = 0;
                  -- @opno = evrağın ödeme planı (sip_opno). Mikro sipariş formunda bu alan cari kartından
                  -- OTOMATİK dolar; biz 01.09.2026'ya kadar sabit 0 yazıyorduk, dolayısıyla vadeli
                  -- müşteriye app'ten kesilen teklif Mikro'nun kendi ekranında 'Peşin' görünüyordu
                  -- (TS serisindeki 104 evrak). Aynı konvansiyon: 0 = plan yok, negatif = gün sayısı,
                  -- pozitif = ODEME_PLANLARI.odp_no.
                  SELECT @satici = LEFT(LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))), 25),
                         @fln = ISNULL(NULLIF(cari_satis_fk, 0), 1),
                         @opno = ISNULL(cari_odemeplan_no, 0)
                  FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari;
                  IF LTRIM(RTRIM(ISNULL(@satici, N''))) = N'' SET @satici = LEFT(LTRIM(RTRIM(ISNULL(@kullaniciAdi, N''))), 25);
                  SET @satici = ISNULL(@satici, N''); SET @fln = ISNULL(@fln, 1); SET @opno = ISNULL(@opno, 0);
        """;
}
