/*
 * Checks, before setup writes anything, whether the current SQL login has enough rights, and
 * returns the gaps as readable messages. EksiklerAsync first asks whether the login is sysadmin
 * and stops with an empty list if so. Otherwise it visits each company database and then the
 * central database. Each time it probes existence and access with VarlikAsync before switching the
 * connection with ChangeDatabase. The pure functions FirmaEksikleri and MerkezEksikleri turn these
 * measurements into messages, and YetersizMesaji wraps a list of gaps into the final error text.
 */
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services;

/// <summary>Bu SQL kimliğinin kurulum için yeterli yetkisi var mı, kurulumdan önce ölçer: sysadmin değilse
/// firma veritabanlarında db_owner, Mikro merkezi veritabanında ALTER ANY USER ve KULLANICILAR /
/// VERGI_DAIRELERI üzerinde CONTROL aranır; eksikler okunur metin olarak döner.</summary>
public static class KurulumYetkiYoklamasi
{
    /// <summary>
    /// Runs only after ChangeDatabase into the central database, because DB_NAME() and OBJECT_ID
    /// resolve against the current database. The table-existence columns let MerkezEksikleri tell a
    /// missing table apart from a missing CONTROL permission.
    /// </summary>
    internal const string MerkezSorgusu = """
        SELECT HAS_PERMS_BY_NAME(DB_NAME(), N'DATABASE', N'ALTER ANY USER') AS alter_user,
               IS_ROLEMEMBER(N'db_owner') AS db_owner,
               CASE WHEN OBJECT_ID(N'dbo.KULLANICILAR', N'U') IS NOT NULL THEN 1 ELSE 0 END AS kul_var,
               HAS_PERMS_BY_NAME(QUOTENAME(DB_NAME()) + N'.dbo.KULLANICILAR', N'OBJECT', N'CONTROL') AS kul_control,
               CASE WHEN OBJECT_ID(N'dbo.VERGI_DAIRELERI', N'U') IS NOT NULL THEN 1 ELSE 0 END AS vd_var,
               HAS_PERMS_BY_NAME(QUOTENAME(DB_NAME()) + N'.dbo.VERGI_DAIRELERI', N'OBJECT', N'CONTROL') AS vd_control
        """;

    /// <summary>Veritabanı sunucuda var mı ve bu kimlik ona erişebiliyor mu.</summary>
    internal const string VarlikSorgusu =
        "SELECT CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END, ISNULL(HAS_DBACCESS(@db), 0)";

    /// <summary>
    /// The connection must already be open. An empty result means either sysadmin or no gaps, and
    /// the caller cannot tell these apart from the list alone.
    /// </summary>
    public static async Task<IReadOnlyList<string>> EksiklerAsync(
        SqlConnection conn, string merkez, IReadOnlyCollection<string> firmaVeritabanlari, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin')", conn) { CommandTimeout = 10 };
        // Only an exact 1 from IS_SRVROLEMEMBER skips the checks; 0 or NULL falls through to the
        // per-database checks.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1)
            return [];

        var eksik = new List<string>();
        // Stores the starting database so the finally block can switch back, even when a query or
        // cancellation throws partway through.
        var donus = conn.Database;
        try
        {
            // Drops blank names and removes duplicates case-insensitively, so "Firma" and "FIRMA"
            // are checked once, in first-seen order.
            foreach (var db in firmaVeritabanlari.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
                eksik.AddRange(FirmaEksikleri(db, await DbOwnerMiAsync(conn, db, ct)));
            eksik.AddRange(MerkezEksikleri(merkez, await MerkezOlcAsync(conn, merkez, ct)));
        }
        finally
        {
            if (!string.Equals(conn.Database, donus, StringComparison.OrdinalIgnoreCase))
                conn.ChangeDatabase(donus);
        }
        return eksik;
    }

    /// <summary>
    /// A central database that is absent from the server adds no gap at all. One that exists but
    /// that the login cannot enter adds a single message, and the finer checks are not run.
    /// </summary>
    internal static IReadOnlyList<string> MerkezEksikleri(string merkez, MerkezYetkiOlcumu o)
    {
        if (!o.SunucudaVar)
            return [];
        if (!o.Erisim)
            return [$"{merkez} (Mikro merkezi): bu kimlik veritabanına giremiyor; uygulama kimliğine kullanıcı açılamaz, KULLANICILAR okuma yetkisi verilemez"];
        var e = new List<string>();
        if (!o.AlterAnyUser)
            e.Add($"{merkez} (Mikro merkezi): ALTER ANY USER yok; uygulama kimliğine kullanıcı açılamaz");
        // KULLANICILAR olmayan kurulumlarda (Kurulum:MerkeziVeritabani yanlış verilmiş ya da Mikro
        // standart şemasının dışında) OBJECT_ID NULL; kimliğin ait olmadığı yetkiyi suçlamak
        // yerine sorunu doğru adıyla söyle
        if (!o.KullanicilarControl)
            e.Add(o.KullanicilarVar || !o.DbOwner
                ? $"{merkez}: dbo.KULLANICILAR üzerinde CONTROL yok; okuma yetkisi verilemez (GRANT sessizce atlanırdı)"
                : $"{merkez}: dbo.KULLANICILAR yok; merkezi veritabanı bu olmayabilir (Kurulum:MerkeziVeritabani)");
        // Unlike KULLANICILAR, a missing VERGI_DAIRELERI table under a db_owner login adds no
        // message at all. For example, VergiDaireleriVar=false, DbOwner=true,
        // VergiDaireleriControl=false gives nothing.
        if (!o.VergiDaireleriControl && (o.VergiDaireleriVar || !o.DbOwner))
            e.Add($"{merkez}: dbo.VERGI_DAIRELERI üzerinde CONTROL yok; okuma yetkisi verilemez");
        return e;
    }

    /// <summary>
    /// A null value comes from DbOwnerMiAsync when the database is missing or cannot be entered, so
    /// these two cases share one message.
    /// </summary>
    internal static IReadOnlyList<string> FirmaEksikleri(string veritabani, bool? dbOwner) => dbOwner switch
    {
        true => [],
        false => [$"{veritabani}: db_owner yok; uygulama kimliğine okuma ve modül yazma yetkisi verilemez"],
        null => [$"{veritabani}: sunucuda yok ya da bu kimlik giremiyor"],
    };

    /// <summary>
    /// An empty list gives the generic text naming the full set of required rights. A non-empty
    /// list gives its items joined with "; ". Both forms end with the same advice sentence.
    /// </summary>
    internal static string YetersizMesaji(IReadOnlyList<string> eksikler)
        => (eksikler.Count == 0
            ? "Bu SQL kimliğinin kurulum yetkisi yok (sysadmin; ya da CREATE ANY DATABASE + ALTER ANY LOGIN + Mikro'da db_owner + Mikro merkezi veritabanında ALTER ANY USER ve KULLANICILAR / VERGI_DAIRELERI üzerinde CONTROL). "
            : $"Bu SQL kimliği seçilen Mikro veritabanında yetkili ama kurulumun tamamlanması için şunlar eksik: {string.Join("; ", eksikler)}. Kurulum hiçbir şey yazmadan durdu. ")
           + "Ya yetkili bir kimlikle bağlanın ya da DBA betiğini indirip SSMS'te koşturun.";

    /// <summary>Veritabanı var mı ve bu kimlik giriyor mu; erişilemeyen veritabanına geçilmeden önce bakılır.</summary>
    private static async Task<(bool Var, bool Erisim)> VarlikAsync(SqlConnection conn, string db, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(VarlikSorgusu, conn) { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@db", db);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The query has no FROM, so it returns exactly one row. The result of ReadAsync is not
        // checked.
        await r.ReadAsync(ct);
        return (r.GetInt32(0) == 1, r.GetInt32(1) == 1);
    }

    /// <summary>Veritabanı yoksa ya da bu kimlik giremiyorsa null; yoksa kimlik db_owner mı.</summary>
    private static async Task<bool?> DbOwnerMiAsync(SqlConnection conn, string db, CancellationToken ct)
    {
        var (var, erisim) = await VarlikAsync(conn, db, ct);
        // Existence and access are checked first because ChangeDatabase into a missing or
        // unreachable database would throw instead of reporting.
        if (!var || !erisim)
            return null;
        conn.ChangeDatabase(db);
        await using var cmd = new SqlCommand("SELECT ISNULL(IS_ROLEMEMBER(N'db_owner'), 0)", conn) { CommandTimeout = 10 };
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    private static async Task<MerkezYetkiOlcumu> MerkezOlcAsync(SqlConnection conn, string merkez, CancellationToken ct)
    {
        var (var, erisim) = await VarlikAsync(conn, merkez, ct);
        if (!var || !erisim)
            return new(var, erisim, false, false, false, false, false, false);
        conn.ChangeDatabase(merkez);
        await using var cmd = new SqlCommand(MerkezSorgusu, conn) { CommandTimeout = 10 };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        // HAS_PERMS_BY_NAME and IS_ROLEMEMBER can return NULL, so every column counts as granted
        // only when it is non-NULL and equal to 1.
        return new(true, true,
            !(r["alter_user"] is DBNull) && Convert.ToInt32(r["alter_user"]) == 1,
            !(r["db_owner"] is DBNull) && Convert.ToInt32(r["db_owner"]) == 1,
            !(r["kul_var"] is DBNull) && Convert.ToInt32(r["kul_var"]) == 1,
            !(r["kul_control"] is DBNull) && Convert.ToInt32(r["kul_control"]) == 1,
            !(r["vd_var"] is DBNull) && Convert.ToInt32(r["vd_var"]) == 1,
            !(r["vd_control"] is DBNull) && Convert.ToInt32(r["vd_control"]) == 1);
    }
}

/// <summary>
/// Holds one measurement of the central database, taken by MerkezOlcAsync and read only by
/// MerkezEksikleri. This keeps the message decisions apart from the SQL.
/// </summary>
public sealed record MerkezYetkiOlcumu(
    bool SunucudaVar, bool Erisim, bool AlterAnyUser, bool DbOwner,
    bool KullanicilarVar, bool KullanicilarControl, bool VergiDaireleriVar, bool VergiDaireleriControl);
