using System.Data;
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Yeni cari kartı açma. Kod "&lt;müşteri öneki&gt;.&lt;plaka&gt;.&lt;4 hane&gt;" biçiminde plakanın
/// sıradaki boş numarasıdır (GR'ye ayrılmış kod atlanır). Kart ve fatura adresi, önekteki en yeni
/// aktif kart şablon alınarak sunucu tarafında tüm sütunlarıyla kopyalanır; kimlik, yaratıcı/tarih
/// ve açılış bilgileri değişir, şablon cariyi tanıtan sicil, KEP ve web adresi, banka, üst cari ve
/// muhasebe kodları, e-belge tarihleri ve adresin faks, ikinci telefon, konum, semt ve ülkesi
/// boşaltılır. Her açma APP_CARI_ACMA_LOG'a istek kimliğiyle yazılır: aynı istek ikinci kez kart açmaz; plaka başına uygulama kilidi eşzamanlı iki açmanın aynı kodu almasını
/// engeller.
/// </summary>
public class CariAcmaRepository : ICariAcmaRepository
{
    /// <summary>
    /// Upper bound of the four-digit suffix; beyond it a plate has no free code.
    /// </summary>
    private const int EnBuyukSira = 9999;

    private readonly SqlConnectionFactory _connectionFactory;
    private readonly IConfiguration _configuration;

    public CariAcmaRepository(SqlConnectionFactory connectionFactory, IConfiguration configuration)
    {
        _connectionFactory = connectionFactory;
        _configuration = configuration;
    }

    public async Task<IReadOnlyList<CariVknEslesmesiDto>> VknEslesmeleriAsync(string vknTckn, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT c.cari_kod, ISNULL(c.cari_unvan1, N''), ISNULL(c.cari_temsilci_kodu, N''), ISNULL(c.cari_grup_kodu, N''),
                   ISNULL(c.cari_vdaire_adi, N''), ISNULL(c.cari_vergidairekodu, N''),
                   ISNULL(a.adr_il, N''), ISNULL(a.adr_ilce, N''), ISNULL(a.adr_cadde, N''), ISNULL(a.adr_posta_kodu, N''),
                   ISNULL(a.adr_efatura_alias, N''), ISNULL(a.adr_eirsaliye_alias, N'')
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no
            WHERE c.cari_iptal = 0
              AND (LTRIM(RTRIM(c.cari_vdaire_no)) = @vkn OR LTRIM(RTRIM(c.cari_VergiKimlikNo)) = @vkn)
            ORDER BY c.cari_kod
            """, conn);
        cmd.Parameters.AddWithValue("@vkn", vknTckn);

        var liste = new List<CariVknEslesmesiDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            liste.Add(new CariVknEslesmesiDto
            {
                CariKod = r.GetString(0).Trim(),
                Unvan = r.GetString(1).Trim(),
                TemsilciKodu = r.GetString(2).Trim(),
                GrupKodu = r.GetString(3).Trim(),
                VdaireAdi = r.GetString(4).Trim(),
                VdaireKodu = r.GetString(5).Trim(),
                Il = r.GetString(6).Trim(),
                Ilce = r.GetString(7).Trim(),
                Adres = r.GetString(8).Trim(),
                PostaKodu = r.GetString(9).Trim(),
                EfaturaAlias = r.GetString(10).Trim(),
                EirsaliyeAlias = r.GetString(11).Trim(),
                // Kapsam servis katmanında çözülür; kapsam dışı eşleşme orada maskelenir.
                Kapsamimda = true,
            });
        }
        return liste;
    }

    /// <summary>Bu kurulumda plasiyer adı, kartlara yazılan temsilci kodudur.</summary>
    public async Task<IReadOnlyList<string>> PlasiyerAdlariAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // DISTINCT applies after trimming, so codes that differ only in surrounding spaces appear
        // once.
        await using var cmd = new SqlCommand("""
            SELECT DISTINCT LTRIM(RTRIM(cari_temsilci_kodu))
            FROM dbo.CARI_HESAPLAR
            WHERE cari_iptal = 0 AND LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))) <> N''
            ORDER BY 1
            """, conn);
        var liste = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(r.GetString(0));
        return liste;
    }

    /// <summary>İlin vergi daireleri, o ilde fatura adresi olan kartlarda yazılı olanlardan.</summary>
    public async Task<CariVergiDaireleriSonucu> VergiDaireleriAsync(string plaka, CancellationToken ct = default)
    {
        // An unknown plate returns an empty list without touching the database.
        var il = PlakaKodlari.Bul(plaka);
        if (il is null)
            return new CariVergiDaireleriSonucu { Kaynak = "cari_kartlari", Daireler = [] };

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Grouped by trimmed name. When cards disagree on the code for one name, the greatest code
        // is returned.
        await using var cmd = new SqlCommand("""
            SELECT LTRIM(RTRIM(c.cari_vdaire_adi)), MAX(LTRIM(RTRIM(ISNULL(c.cari_vergidairekodu, N''))))
            FROM dbo.CARI_HESAPLAR c
            JOIN dbo.CARI_HESAP_ADRESLERI a ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no
            WHERE c.cari_iptal = 0 AND a.adr_il = @il AND LTRIM(RTRIM(ISNULL(c.cari_vdaire_adi, N''))) <> N''
            GROUP BY LTRIM(RTRIM(c.cari_vdaire_adi))
            ORDER BY 1
            """, conn);
        cmd.Parameters.AddWithValue("@il", il.MikroAdi);
        var daireler = new List<CariVergiDairesiDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            daireler.Add(new CariVergiDairesiDto { Kod = r.GetString(1), Ad = r.GetString(0), Il = il.MikroAdi });
        return new CariVergiDaireleriSonucu { Kaynak = "cari_kartlari", Daireler = daireler };
    }

    /// <summary>Sıradaki boş kod; plakanın numaraları bittiyse null. Kod ayrılmaz.</summary>
    public async Task<string> SonrakiKodOnizlemeAsync(string plaka, CancellationToken ct = default)
    {
        // Reads with no transaction and no lock, so the code shown may be taken by a concurrent
        // CariAcAsync. The real code is chosen again under the plate lock.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return (await SonrakiKodAsync(conn, null, plaka, ct))!;
    }

    public async Task<string?> IstekKimligiIleCariKoduAsync(Guid istekKimligi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await IstekleAcilanAsync(conn, null, istekKimligi, ct);
    }

    /// <summary>
    /// tx lets the read run inside the caller's transaction, under the plate lock. A missing row
    /// gives null through the as cast.
    /// </summary>
    private static async Task<string?> IstekleAcilanAsync(SqlConnection conn, SqlTransaction? tx, Guid istekKimligi, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 cari_kod FROM dbo.APP_CARI_ACMA_LOG WHERE istek_kimligi = @istek", conn, tx);
        cmd.Parameters.Add("@istek", SqlDbType.UniqueIdentifier).Value = istekKimligi;
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// Plakanın en büyük dört haneli numarasından sonraki, GR'ye ayrılmamış ilk kod; 9999 aşılırsa
    /// null.
    /// </summary>
    private async Task<string?> SonrakiKodAsync(SqlConnection conn, SqlTransaction? tx, string plaka, CancellationToken ct)
    {
        var onEkler = CariKodOnEkleri.Oku(_configuration);
        // Example: prefix M and plate 34 give M.34.; an empty prefix gives 34. with no leading
        // dot.
        var kok = (onEkler.MusteriKodOnEki.Length == 0 ? string.Empty : onEkler.MusteriKodOnEki + ".") + plaka + ".";
        // The lock hints are added only inside a transaction. There, UPDLOCK and HOLDLOCK keep the
        // key range matched by the LIKE locked until commit, so no other transaction can insert a
        // code into it before this one writes. Outside a transaction they would end with the
        // statement anyway.
        await using var cmd = new SqlCommand(
            "SELECT MAX(cari_kod) FROM dbo.CARI_HESAPLAR" + (tx is null ? "" : " WITH (UPDLOCK, HOLDLOCK)")
            + " WHERE cari_kod LIKE @desen", conn, tx);
        // Exactly four digits after the root, so codes with another suffix length never affect
        // MAX. The fixed width makes the string MAX equal the numeric max: 0099 sorts below 0100.
        cmd.Parameters.AddWithValue("@desen", kok + "[0-9][0-9][0-9][0-9]");
        var enBuyuk = await cmd.ExecuteScalarAsync(ct) as string;
        // Example: largest code M.34.0041 → 41, first candidate 0042. With no code yet, sira is 0
        // and the first candidate is 0001.
        var sira = enBuyuk is null ? 0 : int.Parse(enBuyuk[kok.Length..], CultureInfo.InvariantCulture);

        // Only numbers above the current largest are tried, so gaps lower down are never reused.
        // GR-reserved codes are skipped; if every candidate up to 9999 is reserved, the result is
        // null.
        for (var aday = sira + 1; aday <= EnBuyukSira; aday++)
        {
            var kod = kok + aday.ToString("0000", CultureInfo.InvariantCulture);
            if (!onEkler.GrMi(kod) && !onEkler.GrAraligiAyrilmisMi(kod))
                return kod;
        }
        return null;
    }

    // Şablon kart ve fatura adresi sunucu tarafında tüm sütunlarıyla kopyalanır; identity ve
    // hesaplanan sütunlar INSERT'e girmez. Son SELECT yazılan kartı doğrular.
    internal static readonly string YazmaSql = $"""
        SET NOCOUNT ON;
        DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());      -- Mikro yerel TR (UTC+3)

        SELECT TOP 1 * INTO #c FROM dbo.CARI_HESAPLAR
        WHERE cari_iptal = 0 AND cari_kod LIKE @sablonDesen
        ORDER BY cari_create_date DESC;
        IF @@ROWCOUNT = 0
            THROW 50000, N'Şablon alınacak aktif cari kartı yok — cari açılamaz.', 1;

        DECLARE @sablonKod nvarchar(25) = (SELECT cari_kod FROM #c);
        DECLARE @adresNo int = (SELECT cari_fatura_adres_no FROM #c);
        DECLARE @cols nvarchar(max), @ins nvarchar(max), @nesne nvarchar(1035);

        UPDATE #c SET
            cari_Guid = @guid,
            cari_create_user = @mu, cari_create_date = @now,
            cari_lastup_user = @mu, cari_lastup_date = @now,
            cari_iptal = 0, cari_hidden = 0, cari_kilitli = 0,
            cari_kod = @kod, cari_unvan1 = @unvan, cari_unvan2 = @unvan2,
            cari_vdaire_adi = @vdaire, cari_vdaire_no = @vkn, cari_vergidairekodu = @vdaireKodu, cari_sirket_turu = @sirketTuru,
            cari_temsilci_kodu = @temsilci, cari_grup_kodu = @grup, cari_odemeplan_no = @odemePlan,
            cari_EMail = @email, cari_CepTel = @telefon, cari_doviz_cinsi = 0,
            cari_efatura_fl = @efatura, cari_eirsaliye_fl = @eirsaliye,
            cari_kaydagiristarihi = @now;
        {BosaltSql("#c", "c.name IN (N'cari_sicil_no', N'cari_mersis_no', N'cari_KEP_adresi', N'cari_wwwadresi', N'cari_Ana_cari_kodu', N'cari_muh_kod', N'cari_muh_kod1', N'cari_muh_kod2', N'cari_efatura_baslangic_tarihi', N'cari_eirsaliye_baslangic_tarihi') OR c.name LIKE N'cari[_]banka[_]%'")}

        SELECT TOP 1 * INTO #a FROM dbo.CARI_HESAP_ADRESLERI
        WHERE adr_cari_kod = @sablonKod AND adr_adres_no = @adresNo;

        UPDATE #a SET
            adr_Guid = NEWID(),
            adr_create_user = @mu, adr_create_date = @now,
            adr_lastup_user = @mu, adr_lastup_date = @now,
            adr_iptal = 0,
            adr_cari_kod = @kod, adr_cadde = @adres, adr_mahalle = N'', adr_sokak = N'', adr_Apt_No = N'',
            adr_il = @il, adr_ilce = @ilce, adr_posta_kodu = @postaKodu,
            adr_tel_ulke_kodu = CASE WHEN @telefon = N'' THEN N'' ELSE N'90' END,
            adr_tel_bolge_kodu = LEFT(@telefon, 3), adr_tel_no1 = SUBSTRING(@telefon, 4, 7),
            adr_efatura_alias = @efaturaAlias, adr_eirsaliye_alias = @eirsaliyeAlias;
        {BosaltSql("#a", "c.name IN (N'adr_tel_faxno', N'adr_tel_no2', N'adr_gps_enlem', N'adr_gps_boylam', N'adr_Semt', N'adr_ulke')")}

        {KolonlarSql("CARI_HESAPLAR")}
        SET @ins = N'INSERT INTO dbo.CARI_HESAPLAR (' + @cols + N') SELECT ' + @cols + N' FROM #c;';
        EXEC sp_executesql @ins;

        {KolonlarSql("CARI_HESAP_ADRESLERI")}
        SET @ins = N'INSERT INTO dbo.CARI_HESAP_ADRESLERI (' + @cols + N') SELECT ' + @cols + N' FROM #a;';
        EXEC sp_executesql @ins;
        DROP TABLE #c;
        DROP TABLE #a;

        INSERT INTO dbo.APP_CARI_ACMA_LOG
            (istek_kimligi, cari_kod, cari_guid, unvan, vkn_tckn, plaka, vdaire_kodu, temsilci_kodu, sirket_turu,
             kullanici_id, kullanici_adi, mikro_kullanici_no, uyarilar)
        VALUES
            (@istek, @kod, @guid, @unvan, @vkn, @plaka, @vdaireKodu, @temsilci, @sirketTuru,
             @kullaniciId, @kullaniciAdi, @mu, @uyarilar);

        SELECT COUNT(*) FROM dbo.CARI_HESAPLAR WHERE cari_Guid = @guid AND cari_kod = @kod;
        """;

    // Kopyalanacak sütunlar @cols'a; katalog, tablonun (synonym'se hedefinin) veritabanınınkidir.
    private static string KolonlarSql(string tablo) => $"""
        SET @nesne = {MikroYetkiYoklamasi.GercekAd(tablo)};
        SET @ins = N'SELECT @cols = STRING_AGG(CAST(QUOTENAME(c.name) AS nvarchar(max)), N'', '') WITHIN GROUP (ORDER BY c.column_id) FROM '
            + QUOTENAME({MikroYetkiYoklamasi.Veritabani(tablo)})
            + N'.sys.columns c WHERE c.object_id = OBJECT_ID(@nesne) AND c.is_computed = 0 AND c.is_identity = 0;';
        EXEC sp_executesql @ins, N'@nesne nvarchar(1035), @cols nvarchar(max) OUTPUT', @nesne, @cols OUTPUT;
        """;

    // Şablon cariyi tanıtan sütunlardan kurulumda bulunanlar türüne göre boşaltılır (metin N'', tarih 18991230, sayı 0).
    private static string BosaltSql(string tablo, string kosul) => $"""
        SET @ins = NULL;
        SELECT @ins = N'UPDATE {tablo} SET ' + STRING_AGG(CAST(QUOTENAME(c.name) AS nvarchar(max)) + N' = '
            + CASE WHEN TYPE_NAME(c.system_type_id) LIKE N'%char' THEN N'N''''' WHEN TYPE_NAME(c.system_type_id) LIKE N'%date%' THEN N'''18991230''' ELSE N'0' END, N', ')
        FROM tempdb.sys.columns c WHERE c.object_id = OBJECT_ID(N'tempdb..{tablo}') AND ({kosul});
        IF @ins IS NOT NULL EXEC sp_executesql @ins;
        """;

    public async Task<string> CariAcAsync(CariAcmaGirdisi girdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // One transaction holds the lock, the duplicate check, code selection, the card and
        // address insert and the log row. A failure at any step leaves no card and no log entry.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // Plaka başına işlem kilidi: aynı plakada eşzamanlı iki açma sırayla kod alır.
            await using (var kilit = new SqlCommand("sp_getapplock", conn, tx) { CommandType = CommandType.StoredProcedure })
            {
                // The lock resource is per plate, so different plates do not wait for each other.
                kilit.Parameters.AddWithValue("@Resource", "cari_acma:" + girdi.Plaka);
                kilit.Parameters.AddWithValue("@LockMode", "Exclusive");
                // Owned by the transaction, so commit or rollback releases it with no separate
                // release call.
                kilit.Parameters.AddWithValue("@LockOwner", "Transaction");
                kilit.Parameters.AddWithValue("@LockTimeout", 10000);
                await kilit.ExecuteNonQueryAsync(ct);
            }

            // Aynı istek kilidi beklerken işlendiyse o kod döner; ikinci kart açılmaz.
            var onceki = await IstekleAcilanAsync(conn, tx, girdi.IstekKimligi, ct);
            // Committing here ends the transaction and so releases the plate lock.
            if (onceki is not null)
            {
                await tx.CommitAsync(ct);
                return onceki;
            }

            // Null means no free number was left for the plate.
            var kod = await SonrakiKodAsync(conn, tx, girdi.Plaka, ct)
                ?? throw new CariKoduUretilemediException(girdi.Plaka);
            var onEk = CariKodOnEkleri.Oku(_configuration).MusteriKodOnEki;

            // YazmaSql raises error 50000 when no active card matches the template pattern. It
            // surfaces here as a SqlException and the catch rolls back. Its @now is local time,
            // UTC+3, like Mikro's own stamps.
            await using var cmd = new SqlCommand(YazmaSql, conn, tx) { CommandTimeout = 60 };
            cmd.Parameters.Add("@istek", SqlDbType.UniqueIdentifier).Value = girdi.IstekKimligi;
            // One new guid serves both the card and its log row; the closing SELECT checks the
            // card by guid and code together.
            cmd.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
            // The template is the newest active card under the same prefix, on any plate.
            cmd.Parameters.AddWithValue("@sablonDesen", (onEk.Length == 0 ? string.Empty : onEk + ".") + "%");
            cmd.Parameters.AddWithValue("@mu", girdi.MikroKullaniciNo);
            cmd.Parameters.AddWithValue("@kod", kod);
            cmd.Parameters.AddWithValue("@unvan", girdi.Unvan);
            cmd.Parameters.AddWithValue("@unvan2", girdi.Unvan2);
            cmd.Parameters.AddWithValue("@vdaire", girdi.VdaireAdi);
            cmd.Parameters.AddWithValue("@vdaireKodu", girdi.VdaireKodu);
            cmd.Parameters.AddWithValue("@vkn", girdi.VknTckn);
            cmd.Parameters.AddWithValue("@temsilci", girdi.TemsilciKodu);
            cmd.Parameters.AddWithValue("@grup", girdi.GrupKodu);
            cmd.Parameters.AddWithValue("@odemePlan", girdi.OdemePlanNo);
            cmd.Parameters.AddWithValue("@email", girdi.Email);
            // The SQL splits the phone by position: the first 3 characters become the area code
            // and the next 7 the number. Country code 90 is written unless the phone is empty.
            cmd.Parameters.AddWithValue("@telefon", girdi.Telefon);
            cmd.Parameters.AddWithValue("@efatura", girdi.EFaturaMukellefi);
            cmd.Parameters.AddWithValue("@eirsaliye", girdi.EIrsaliyeMukellefi);
            cmd.Parameters.AddWithValue("@efaturaAlias", girdi.EFaturaAlias);
            cmd.Parameters.AddWithValue("@eirsaliyeAlias", girdi.EIrsaliyeAlias);
            cmd.Parameters.AddWithValue("@adres", girdi.Adres);
            cmd.Parameters.AddWithValue("@il", girdi.Il);
            cmd.Parameters.AddWithValue("@ilce", girdi.Ilce);
            cmd.Parameters.AddWithValue("@postaKodu", girdi.PostaKodu);
            cmd.Parameters.AddWithValue("@plaka", girdi.Plaka);
            cmd.Parameters.AddWithValue("@sirketTuru", girdi.SirketTuru);
            cmd.Parameters.AddWithValue("@kullaniciId", girdi.KullaniciId);
            cmd.Parameters.AddWithValue("@kullaniciAdi", girdi.KullaniciAdi);
            // All warnings go into one column, separated by newlines; an empty list writes an
            // empty string.
            cmd.Parameters.AddWithValue("@uyarilar", string.Join("\n", girdi.Uyarilar));

            // A count other than 1 means the card with this guid and code is not there; throwing
            // sends the work to the rollback below.
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) != 1)
                throw new InvalidOperationException("Cari kartı yazılamadı (kart doğrulaması tutmadı); işlem geri alındı.");

            await tx.CommitAsync(ct);
            return kod;
        }
        catch
        {
            // Rollback gets CancellationToken.None, so a cancelled request still rolls back.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { /* asıl hata önemli */ }
            throw;
        }
    }
}
