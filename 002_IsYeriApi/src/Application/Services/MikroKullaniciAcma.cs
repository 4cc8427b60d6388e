using System.Data;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Personeli Mikro'da kullanıcı yapar: KULLANICILAR tablosuna kayıt ekler.
///
/// Numara = MAX + 1 tüm KULLANICILAR tablosunun üzerinden alınır (destek kullanıcısının numarası
/// hariç) ve yazma anı UPDLOCK ile kilitlenir (iki eş zamanlı açma aynı numarayı vermesin).
/// Üst sınır 32.767; aşılırsa kullanıcı açılmaz.
///
/// Giriş <b>adı kısaltması</b> (KULLANICILAR.User_name, kolon 20) otomatik üretilir: Ad Soyad'ın
/// İLK kelimesi, büyük harf; doluysa sonuna numara eklenir (tekil kalsın). Tam ad (User_LongName,
/// kolon 50) = Ad Soyad BÜYÜK harf.
/// </summary>
public static class MikroKullaniciAcma
{
    public const int KisaAdUzunlugu = 20;          // KULLANICILAR.User_name nvarchar(20)
    public const int UzunAdUzunlugu = 50;          // KULLANICILAR.User_LongName nvarchar(50)
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// MAX+1 skips gaps and the reserved support number is left out of MAX; e.g. MAX 57, taban 100
    /// gives 101, and a result of 10000 becomes 10001. Above 32767 it rolls back and returns -1.
    /// </summary>
    internal const string AcSql = """
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

-- Numara: MAX + 1 (bosluk DOLDURULMAZ), uygulamanin kucuk kimliklerinin de ustunde. Caltavex destek
-- kullanicisinin numarasi (@ayrilmis) MAX'a katilmaz ve atlanir: yoksa ilk personel 10001 olurdu.
DECLARE @no int = (SELECT ISNULL(MAX(User_no), 0) FROM {K} WITH (UPDLOCK, HOLDLOCK) WHERE User_no <> @ayrilmis) + 1;
IF @no <= @taban SET @no = @taban + 1;
IF @no = @ayrilmis SET @no = @ayrilmis + 1;
IF @no > 32767
BEGIN
    ROLLBACK TRAN;
    SELECT CAST(-1 AS int) AS no, CAST(NULL AS nvarchar(20)) AS ad;
    RETURN;
END

-- Kisa ad (Mikro giris adi) tekil kalsin: doluysa sonuna numara eklenir.
DECLARE @ad nvarchar(20) = @kisa;
IF EXISTS (SELECT 1 FROM {K} WHERE User_name = @ad)
    SET @ad = LEFT(@kisa, 20 - LEN(CAST(@no AS nvarchar(10)))) + CAST(@no AS nvarchar(10));

INSERT INTO {K}
    (User_Guid, User_DBCno, User_SpecRECno, User_iptal, User_fileid, User_hidden, User_kilitli,
     User_degisti, User_checksum, User_create_user, User_create_date, User_lastup_user, User_lastup_date,
     User_no, User_name, User_LongName, User_pasif, User_InSystem, User_SRVfl, User_SifreTipi,
     User_ProgNo, User_Hash, User_random)
VALUES
    (NEWID(), 0, 0, 0, (SELECT TOP 1 User_fileid FROM {K} WHERE User_fileid IS NOT NULL), 0, 0,
     0, 0, 0, GETDATE(), 0, GETDATE(),
     @no, @ad, @uzun, 1, 0, 0, 0,
     0, 0, 0);

COMMIT TRAN;
SELECT @no AS no, @ad AS ad;
""";

    /// <summary>
    /// Returns 0 when inserted, 1 when number 10000 already holds the same long name, 2 when it
    /// holds another; an existing row is never changed.
    /// </summary>
    internal const string DestekAcSql = """
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

DECLARE @mevcut nvarchar(50);
DECLARE @var bit = 0;
SELECT @var = 1, @mevcut = User_LongName FROM {K} WITH (UPDLOCK, HOLDLOCK) WHERE User_no = @no;
IF @var = 1
BEGIN
    COMMIT TRAN;
    SELECT CAST(CASE WHEN @mevcut = @uzun THEN 1 ELSE 2 END AS int) AS durum;
    RETURN;
END

DECLARE @ad nvarchar(20) = @kisa;
IF EXISTS (SELECT 1 FROM {K} WHERE User_name = @ad)
    SET @ad = LEFT(@kisa, 20 - LEN(CAST(@no AS nvarchar(10)))) + CAST(@no AS nvarchar(10));

INSERT INTO {K}
    (User_Guid, User_DBCno, User_SpecRECno, User_iptal, User_fileid, User_hidden, User_kilitli,
     User_degisti, User_checksum, User_create_user, User_create_date, User_lastup_user, User_lastup_date,
     User_no, User_name, User_LongName, User_pasif, User_InSystem, User_SRVfl, User_SifreTipi,
     User_ProgNo, User_Hash, User_random)
VALUES
    (NEWID(), 0, 0, 0, (SELECT TOP 1 User_fileid FROM {K} WHERE User_fileid IS NOT NULL), 0, 0,
     0, 0, 0, GETDATE(), 0, GETDATE(),
     @no, @ad, @uzun, 1, 0, 0, 0,
     0, 0, 0);

COMMIT TRAN;
SELECT CAST(0 AS int) AS durum;
""";

    /// <summary>Giriş adının asıl (kısa) biçimi: Ad Soyad'ın İLK kelimesi, büyük harf, en çok 20 — boşsa
    /// kullanıcı adı, o da boşsa "CALTAVEX".</summary>
    public static string KisaAd(string? adSoyad, string? kullaniciAdi)
    {
        // Only the first word is kept: "  ayşe nur yılmaz" gives "AYŞE". Splitting on spaces alone
        // means a tab stays inside the word.
        var ilkKelime = (adSoyad ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        // Turkish casing maps "i" to "İ", so "ilker" becomes "İLKER" rather than "ILKER".
        var ham = (string.IsNullOrEmpty(ilkKelime) ? (kullaniciAdi ?? "").Trim() : ilkKelime).ToUpper(Tr);
        if (ham.Length == 0) ham = "CALTAVEX";
        // Cut to the nvarchar(20) column so the parameter value is not truncated silently by the
        // server.
        return ham.Length > KisaAdUzunlugu ? ham[..KisaAdUzunlugu] : ham;
    }

    /// <summary>Tam ad biçimi: Ad Soyad, boşsa kullanıcı adı, BÜYÜK harf, en çok 50 karakter.</summary>
    public static string UzunAd(string? adSoyad, string? kullaniciAdi)
    {
        var ham = (adSoyad ?? "").Trim();
        // Unlike KisaAd there is no fallback name here, so an empty result is possible when both
        // inputs are blank.
        if (ham.Length == 0) ham = (kullaniciAdi ?? "").Trim();
        ham = ham.ToUpper(Tr);
        return ham.Length > UzunAdUzunlugu ? ham[..UzunAdUzunlugu] : ham;
    }

    /// <summary>Tek aktarım: numara al + kayıt, hepsi bir işlemde (gözlemcilere tutarsız ara
    /// hal sızmaz). <paramref name="taban"/> numaranın ALT sınırıdır — açılan numara bu tabandan
    /// büyük olur. Destek kullanıcısının numarası (10000) atlanır.</summary>
    public static async Task<(int no, string ad)> AcAsync(SqlConnection yonetici, string merkez, string kisaAd, string uzunAd, int taban, CancellationToken ct)
    {
        // The table name is spliced into the text because identifiers cannot be parameters; only
        // {K} is replaced.
        var sql = AcSql.Replace("{K}", MikroMerkeziVeritabani.Nesne(merkez, "KULLANICILAR"), StringComparison.Ordinal);
        await using var cmd = new SqlCommand(sql, yonetici) { CommandTimeout = 30 };
        cmd.Parameters.Add("@kisa", SqlDbType.NVarChar, KisaAdUzunlugu).Value = kisaAd;
        cmd.Parameters.Add("@uzun", SqlDbType.NVarChar, UzunAdUzunlugu).Value = uzunAd;
        // Negative bases are clamped to 0, so the lowest number ever produced is 1.
        cmd.Parameters.Add("@taban", SqlDbType.Int).Value = Math.Max(0, taban);
        // Must match the number DestekAcAsync uses, or the support account's number could be
        // handed to staff.
        cmd.Parameters.Add("@ayrilmis", SqlDbType.Int).Value = 10000;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            throw new InvalidOperationException("Mikro'da kullanıcı açılamadı: sunucu numara döndürmedi.");
        var no = r.GetInt32(0);
        // The script reports an exhausted range as -1 instead of raising an error, so this check
        // is the only place that failure surfaces.
        if (no <= 0)
            throw new InvalidOperationException("Mikro'da boş kullanıcı numarası kalmadı (32767'ye ulaşıldı).");
        // The returned name may differ from kisaAd: when taken it gets the number appended, e.g.
        // "AYŞE" with 105 becomes "AYŞE105".
        return (no, r.GetString(1));
    }

    /// <summary>Destek hesabı açma sonucu: açıldı, zaten var ya da numara <b>başka bir kayda ait</b>
    /// (o kayıt silinmez, üzerine yazılmaz).</summary>
    public enum DestekDurumu
    {
        /// <summary>
        /// Order matters: values 0, 1 and 2 are the durum codes the SQL returns and are cast
        /// directly.
        /// </summary>
        Acildi,
        ZatenVar,
        BaskasinaAit,
    }

    /// <summary>Destek hesabını (numara 10000) yoksa açar; numara doluysa kayda dokunmadan
    /// durumunu bildirir.</summary>
    public static async Task<DestekDurumu> DestekAcAsync(SqlConnection yonetici, string merkez, CancellationToken ct)
    {
        var sql = DestekAcSql.Replace("{K}", MikroMerkeziVeritabani.Nesne(merkez, "KULLANICILAR"), StringComparison.Ordinal);
        await using var cmd = new SqlCommand(sql, yonetici) { CommandTimeout = 30 };
        cmd.Parameters.Add("@no", SqlDbType.Int).Value = 10000;
        cmd.Parameters.Add("@kisa", SqlDbType.NVarChar, KisaAdUzunlugu).Value = "CALTAVEX";
        cmd.Parameters.Add("@uzun", SqlDbType.NVarChar, UzunAdUzunlugu).Value = "GÜMRAH DESTEK";
        var r = await cmd.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("Mikro destek kullanıcısı: sunucu durum döndürmedi.");
        // Any code other than 0-2 would still cast into an undefined enum value.
        return (DestekDurumu)Convert.ToInt32(r, System.Globalization.CultureInfo.InvariantCulture);
    }
}
