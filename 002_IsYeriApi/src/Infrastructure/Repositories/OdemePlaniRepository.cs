/*
 * Reads and writes payment-plan rows in dbo.APP_ODEME_PLANI through parameterised SQL Server
 * commands. Each public method opens its own connection from the injected factory, runs one SQL
 * text, and maps results through SatirlariOkuAsync. Rows carry a status ('acik', 'odendi',
 * 'iptal') and a source ('elle', 'excel', 'mikro'), and each statement's WHERE clause enforces
 * which transitions are allowed. Every public method turns missing-table or permission SQL errors
 * into OdemeTablosuYokException. Callers therefore see a single exception type when the table
 * cannot be reached.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Patron özelleştirmeli <b>Ödeme Planı</b> (V_33) — <c>dbo.APP_ODEME_PLANI</c>.
/// </summary>
public sealed class OdemePlaniRepository(SqlConnectionFactory connectionFactory) : IOdemePlaniRepository
{
    /// <summary>
    /// Connection factory shared by every method; each call opens and disposes its own connection,
    /// so no connection state outlives a call.
    /// </summary>
    private readonly SqlConnectionFactory eba = connectionFactory;
    /// <summary>
    /// CommandTimeout is in seconds, so each statement here may run for at most 15 seconds before
    /// SqlClient aborts it.
    /// </summary>
    private const int Zamanasimi = 15;

    /// <summary>
    /// Çıkarılanlar zaman çizelgesi listesi: ödendi/vazgeçildi durumlarının tamamı, en son
    /// sonuçlananlar üstte; son <c>@gun</c> gün ve <c>@sinir</c> ile üst sınır — zaman çizelgesi
    /// tüm geçmişi getirmez.
    /// </summary>
    internal const string CikarilanlarSql = @"
SET NOCOUNT ON;
SELECT TOP (@sinir)
       id, vade, alacakli, evrak_turu, tutar, doviz_kodu, banka, belge_no, borclu_firma, aciklama,
       durum, kaynak, mikro_anahtar, durum_degistiren_adi, durum_zaman
FROM dbo.APP_ODEME_PLANI
WHERE durum IN ('odendi', 'iptal')
  AND durum_zaman IS NOT NULL
  AND durum_zaman >= DATEADD(DAY, -@gun, SYSUTCDATETIME())
ORDER BY durum_zaman DESC, id DESC;";

    /// <summary>
    /// Has no WHERE or ORDER BY, so it returns every row in whatever order the server produces,
    /// including closed ones.
    /// </summary>
    internal const string TumuSql = @"
SET NOCOUNT ON;
SELECT id, vade, alacakli, evrak_turu, tutar, doviz_kodu, banka, belge_no, borclu_firma, aciklama,
       durum, kaynak, mikro_anahtar, durum_degistiren_adi, durum_zaman
FROM dbo.APP_ODEME_PLANI;";

    /// <summary>Elle satır — durum her zaman 'acik'; kaynak 'elle'; sahip panelden (oturumdan).</summary>
    internal const string EkleSql = @"
SET NOCOUNT ON;
INSERT INTO dbo.APP_ODEME_PLANI
    (vade, alacakli, evrak_turu, tutar, doviz_kodu, banka, belge_no, borclu_firma, aciklama,
     durum, kaynak, olusturan_id, olusturan_adi)
OUTPUT inserted.id, inserted.vade, inserted.alacakli, inserted.evrak_turu, inserted.tutar, inserted.doviz_kodu,
       inserted.banka, inserted.belge_no, inserted.borclu_firma, inserted.aciklama,
       inserted.durum, inserted.kaynak, inserted.mikro_anahtar, inserted.durum_degistiren_adi, inserted.durum_zaman
VALUES
    (@vade, @alacakli, @evrakTuru, @tutar, @doviz, @banka, @belgeNo, @borcluFirma, @aciklama,
     'acik', 'elle', @uid, @uad);";

    /// <summary>
    /// Elle/excel satırı çıkarılır — transaction YOK. Yalnız kaynak IN (elle,
    /// excel): Mikro imzalı satıra patron elle dokunamaz. Zaman çizelgesi kaydı için etiket+tarih
    /// yanında imzalayan id+adı da yazılır.
    /// </summary>
    internal const string TabloSatiriCikarSql = @"
SET NOCOUNT ON;
UPDATE dbo.APP_ODEME_PLANI
SET durum = @durum,
    durum_degistiren_id = @uid,
    durum_degistiren_adi = @uad,
    durum_zaman = SYSUTCDATETIME()
WHERE id = @id
  AND durum = 'acik'
  AND kaynak IN ('elle', 'excel');
SELECT @@ROWCOUNT;";

    /// <summary>
    /// Mikro'ya giden satıra imzala — AYNI komutta UPDLOCK/HOLDLOCK'lu UPDATE→INSERT yapısı.
    /// UPDATE çarpmadıysa INSERT (upsert).
    /// </summary>
    internal const string MikroIsaretiSql = @"
SET NOCOUNT ON;
UPDATE dbo.APP_ODEME_PLANI WITH (UPDLOCK, HOLDLOCK)
SET durum = @durum,
    durum_degistiren_id = @uid,
    durum_degistiren_adi = @uad,
    durum_zaman = SYSUTCDATETIME()
WHERE kaynak = 'mikro'
  AND mikro_anahtar = @anahtar;

IF @@ROWCOUNT = 0
    INSERT INTO dbo.APP_ODEME_PLANI
        (vade, alacakli, evrak_turu, tutar, doviz_kodu, banka, belge_no,
         durum, kaynak, mikro_anahtar,
         olusturan_id, olusturan_adi, durum_degistiren_id, durum_degistiren_adi, durum_zaman)
    VALUES
        (@vade, @alacakli, @evrakTuru, @tutar, @doviz, @banka, @belgeNo,
         @durum, 'mikro', @anahtar,
         @uid, @uad, @uid, @uad, SYSUTCDATETIME());";

    /// <summary>Geri al — çıkarılanlardan → açık.</summary>
    internal const string GeriAlSql = @"
SET NOCOUNT ON;
UPDATE dbo.APP_ODEME_PLANI
SET durum = 'acik',
    durum_degistiren_id = @uid,
    durum_degistiren_adi = @uad,
    durum_zaman = SYSUTCDATETIME()
WHERE id = @id
  AND durum IN ('odendi', 'iptal');
SELECT @@ROWCOUNT;";

    /// <summary>
    /// Returns all rows as records via the shared reader mapping; an empty table yields an empty
    /// list, not null.
    /// </summary>
    public async Task<IReadOnlyList<OdemePlaniSatiri>> TumuAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(TumuSql, conn) { CommandTimeout = Zamanasimi };
            return await SatirlariOkuAsync(cmd, ct);
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// For example, gun = 30 and sinir = 100 return at most 100 closed rows whose durum_zaman falls
    /// within the last 30 days of UTC time, newest first. The id DESC tie-break keeps rows with
    /// equal timestamps in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<OdemePlaniSatiri>> CikarilanlarAsync(
        int gun, int sinir, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(CikarilanlarSql, conn) { CommandTimeout = Zamanasimi };
            cmd.Parameters.Add("@gun", SqlDbType.Int).Value = gun;
            cmd.Parameters.Add("@sinir", SqlDbType.Int).Value = sinir;
            return await SatirlariOkuAsync(cmd, ct);
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Inserts a manual row and reads it back from the OUTPUT clause in the same round trip. The
    /// status, source and timestamp then come from the database, not from the caller.
    /// </summary>
    public async Task<OdemePlaniSatiri> EkleAsync(OdemePlaniYazim yazim, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(EkleSql, conn) { CommandTimeout = Zamanasimi };
            // Vade is converted to a DateTime at midnight so it fits the Date-typed parameter.
            cmd.Parameters.Add("@vade", SqlDbType.Date).Value = yazim.Vade.ToDateTime(TimeOnly.MinValue);
            cmd.Parameters.Add("@alacakli", SqlDbType.NVarChar, 200).Value = yazim.Alacakli;
            cmd.Parameters.Add("@evrakTuru", SqlDbType.VarChar, 20).Value = yazim.EvrakTuru;
            TutarParametresi(cmd, yazim.Tutar);
            // Optional texts go through Db so that a null becomes SQL NULL instead of an unset
            // parameter.
            cmd.Parameters.Add("@doviz", SqlDbType.VarChar, 5).Value = Db(yazim.DovizKodu);
            cmd.Parameters.Add("@banka", SqlDbType.NVarChar, 100).Value = Db(yazim.Banka);
            cmd.Parameters.Add("@belgeNo", SqlDbType.NVarChar, 50).Value = Db(yazim.BelgeNo);
            cmd.Parameters.Add("@borcluFirma", SqlDbType.NVarChar, 50).Value = Db(yazim.BorcluFirma);
            cmd.Parameters.Add("@aciklama", SqlDbType.NVarChar, 500).Value = Db(yazim.Aciklama);
            KullaniciParametreleri(cmd, kullanici);
            var sonuc = await SatirlariOkuAsync(cmd, ct);
            // The OUTPUT clause yields one row per inserted row, so anything other than exactly
            // one is reported as an error.
            return sonuc.Count == 1 ? sonuc[0] : throw new InvalidOperationException("Ödeme satırı eklendi ama geri okunamadı.");
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Returns true only when the id exists, is still 'acik' and came from 'elle' or 'excel'. A
    /// missing id, an already closed row or a 'mikro' row all give false, with nothing changed.
    /// </summary>
    public async Task<bool> TabloSatiriCikarAsync(
        int id, string durum, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(TabloSatiriCikarSql, conn) { CommandTimeout = Zamanasimi };
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            cmd.Parameters.Add("@durum", SqlDbType.VarChar, 10).Value = durum;
            KullaniciParametreleri(cmd, kullanici);
            // The statement ends with SELECT @@ROWCOUNT, so the scalar is the number of rows the
            // UPDATE touched.
            object? sonuc = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(sonuc) > 0;
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Upserts the row keyed by mikro_anahtar with the given status, inside an explicit
    /// transaction. The UPDLOCK/HOLDLOCK hints then keep their locks until commit, so two
    /// concurrent calls for the same key cannot both miss the UPDATE and insert duplicates. The
    /// UPDATE has no status filter, so an existing row is overwritten whatever its current status.
    /// </summary>
    public async Task MikroIsaretiYazAsync(
        OdemePlaniMikroKalemi kalem, string durum, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            // If anything throws before CommitAsync, disposing the uncommitted SqlTransaction
            // rolls it back.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
            await using var cmd = new SqlCommand(MikroIsaretiSql, conn, tx) { CommandTimeout = Zamanasimi };
            cmd.Parameters.Add("@anahtar", SqlDbType.NVarChar, 100).Value = kalem.Anahtar;
            cmd.Parameters.Add("@durum", SqlDbType.VarChar, 10).Value = durum;
            // Only the date part is kept; any time of day on the incoming value is dropped.
            cmd.Parameters.Add("@vade", SqlDbType.Date).Value = kalem.Vade.Date;
            // Alacakli is trimmed and cut to 200 characters; a blank value becomes "—" because
            // this column is always given a value here.
            cmd.Parameters.Add("@alacakli", SqlDbType.NVarChar, 200).Value = Kirp(kalem.Alacakli, 200) ?? "—";
            cmd.Parameters.Add("@evrakTuru", SqlDbType.VarChar, 20).Value = kalem.EvrakTuru;
            TutarParametresi(cmd, kalem.Tutar);
            cmd.Parameters.Add("@doviz", SqlDbType.VarChar, 5).Value = Db(Kirp(kalem.DovizKodu, 5));
            cmd.Parameters.Add("@banka", SqlDbType.NVarChar, 100).Value = Db(Kirp(kalem.Banka, 100));
            cmd.Parameters.Add("@belgeNo", SqlDbType.NVarChar, 50).Value = Db(Kirp(kalem.BelgeNo, 50));
            KullaniciParametreleri(cmd, kullanici);
            await cmd.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Reopens a row closed as 'odendi' or 'iptal', regardless of its source, and returns false if
    /// the id is missing or already open.
    /// </summary>
    public async Task<bool> GeriAlAsync(int id, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await eba.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(GeriAlSql, conn) { CommandTimeout = Zamanasimi };
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            KullaniciParametreleri(cmd, kullanici);
            object? sonuc = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(sonuc) > 0;
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new OdemeTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Maps every row of the command's result to an OdemePlaniSatiri. TumuAsync, CikarilanlarAsync
    /// and EkleAsync's OUTPUT clause all use it. Columns are looked up by name, so SELECT column
    /// order does not matter, but each of the fifteen names must be present. NULLs in alacakli,
    /// evrak_turu, durum and kaynak become empty strings; the other optional columns stay null.
    /// </summary>
    private static async Task<IReadOnlyList<OdemePlaniSatiri>> SatirlariOkuAsync(
        SqlCommand cmd, CancellationToken ct)
    {
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<OdemePlaniSatiri>();
        while (await r.ReadAsync(ct))
        {
            liste.Add(new OdemePlaniSatiri(
                r.GetInt32(r.GetOrdinal("id")),
                r.GetDateTime(r.GetOrdinal("vade")),
                r.GetStringOrNull("alacakli") ?? "",
                r.GetStringOrNull("evrak_turu") ?? "",
                r.GetDecimalOrZero("tutar"),
                r.GetStringOrNull("doviz_kodu"),
                r.GetStringOrNull("banka"),
                r.GetStringOrNull("belge_no"),
                r.GetStringOrNull("borclu_firma"),
                r.GetStringOrNull("aciklama"),
                r.GetStringOrNull("durum") ?? "",
                r.GetStringOrNull("kaynak") ?? "",
                r.GetStringOrNull("mikro_anahtar"),
                r.GetStringOrNull("durum_degistiren_adi"),
                r.GetDateTimeOrNull("durum_zaman")));
        }
        return liste;
    }

    /// <summary>
    /// Declares the amount as decimal with precision 18 and scale 2; both the insert and the Mikro
    /// upsert send their amount through this one definition.
    /// </summary>
    private static void TutarParametresi(SqlCommand cmd, decimal tutar)
        => cmd.Parameters.Add(new SqlParameter("@tutar", SqlDbType.Decimal)
        {
            Precision = 18,
            Scale = 2,
            Value = tutar,
        });

    private static void KullaniciParametreleri(SqlCommand cmd, OdemePlaniKullanici kullanici)
    {
        cmd.Parameters.Add("@uid", SqlDbType.Int).Value = (object?)kullanici.Id ?? DBNull.Value;
        cmd.Parameters.Add("@uad", SqlDbType.NVarChar, 100).Value = Db(Kirp(kullanici.Adi, 100));
    }

    /// <summary>
    /// SqlClient treats a parameter whose Value is null as not supplied, so null is replaced by
    /// DBNull.Value to send SQL NULL.
    /// </summary>
    private static object Db(string? deger) => deger ?? (object)DBNull.Value;

    /// <summary>
    /// Blank or whitespace-only input gives null; otherwise the value is trimmed and cut to the
    /// given length. For example, "  abcdefg " with length 5 becomes "abcde", and "  ab " becomes
    /// "ab".
    /// </summary>
    private static string? Kirp(string? deger, int uzunluk)
    {
        if (string.IsNullOrWhiteSpace(deger))
        {
            return null;
        }
        var d = deger.Trim();
        return d.Length <= uzunluk ? d : d[..uzunluk];
    }

    /// <summary>
    /// Used as the exception filter in every public method. SQL errors with other numbers pass
    /// through unchanged, and only these three are rewrapped.
    /// </summary>
    internal static bool TabloYok(int sqlHataNo) =>
        sqlHataNo is 208 or 229 or 262; // nesne adı geçersiz / izin yok
}
