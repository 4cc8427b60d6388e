/*
 * Reads and changes staff user accounts in SQL Server, along with per-role permission rows and an
 * audit log. Each public method opens its own connection from the factory. Each method that
 * changes rows does so inside one transaction, writes an audit row through LogYazAsync before
 * commit, and rolls back and rethrows on any exception. Most queries append PersonelGuard, so rows
 * with rol 'musteri' are never read or changed by them. Session revocation goes through
 * IAuthTokenRepository on the same connection and transaction, so a revoke commits or rolls back
 * together with the change that caused it.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.KullaniciYonetimi;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;
/// <summary>
/// Kullanici yonetiminin SQL'i: APP_KULLANICILAR, rol yetkileri (APP_ROL_YETKILERI)
/// ve yonetim logu (APP_KULLANICI_YONETIM_LOG).
/// </summary>
public class KullaniciYonetimiRepository : IKullaniciYonetimiRepository, IGelistiriciHesabiRepository
{
    /// <summary>
    /// Every public method asks this factory for an already opened connection and disposes it
    /// before returning.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Called with this class's own connection and transaction, so revoked tokens roll back if the
    /// surrounding change fails.
    /// </summary>
    private readonly IAuthTokenRepository _tokenRepository;

    /// <summary>
    /// Appended to WHERE clauses; ListeleAsync and OkuAsync prefix it with "k." to target the
    /// alias. Under SQL comparison rules, a NULL rol also fails the test, so such rows are excluded
    /// as well.
    /// </summary>
    private const string PersonelGuard = "rol <> N'musteri'";

    /// <summary>
    /// Counts only unexpired tokens per user. The LEFT JOIN keeps users who have no tokens; their
    /// NULL t.adet becomes 0 through ISNULL in SecimAlanlari. This text must follow SecimAlanlari
    /// because it uses that fragment's alias k, and SecimAlanlari reads t.adet from it.
    /// </summary>
    private const string OturumAltSorgu = @"
        LEFT JOIN (
            SELECT kullanici_id, COUNT(*) AS adet
            FROM dbo.APP_TOKENS
            WHERE son_kullanma > GETUTCDATE()
            GROUP BY kullanici_id
        ) t ON t.kullanici_id = k.id";

    /// <summary>
    /// Column aliases here are the names Oku reads by ordinal lookup, so renaming one means
    /// changing Oku as well.
    /// </summary>
    private const string SecimAlanlari = @"
        SELECT k.id, k.kullanici_adi, k.ad_soyad, k.rol, k.temsilci_kodu,
               -- ⚠ CAST ZORUNLU: kolon SMALLINT ve ISNULL ilk argumanin tipini KORUR,
               --   yani ISNULL(...) da smallint doner. C# tarafi GetInt32 ile okuyunca
               --   'Unable to cast Int16 to Int32' ile 500 verir (31.08.2026 canli).
               ISNULL(CAST(k.mikro_kullanici_no AS INT), 0) AS mikro_kullanici_no,
               -- ⚠ aktif kolonu NULLABLE bit. NULL satirda GetBoolean patlar (mikro_kullanici_no
               --   ile ayni sinif hata). Login zaten 'aktif = 1' filtreliyor, yani NULL pasif
               --   sayiliyor -- burada da 0'a dusuruyoruz ki iki taraf ayni seyi soylesin.
               ISNULL(k.aktif, 0) AS aktif,
               ISNULL(t.adet, 0) AS acik_oturum
        FROM dbo.APP_KULLANICILAR k";

    /// <summary>
    /// When dbo.APP_KULLANICILAR is a synonym, PARSENAME splits its target into database, schema
    /// and table, and missing parts fall back to the current database, dbo and APP_KULLANICILAR.
    /// When it is not a synonym, hedef is NULL and all three fallbacks apply. The outer SELECT over
    /// a derived table always yields exactly one row. Example: a target of X.dbo.APP_KULLANICILAR
    /// gives db=X, sema=dbo, tablo=APP_KULLANICILAR.
    /// </summary>
    private const string TabloYeriSql = @"
        SELECT ISNULL(PARSENAME(s.hedef, 3), DB_NAME()) AS db,
               ISNULL(PARSENAME(s.hedef, 2), N'dbo')     AS sema,
               ISNULL(PARSENAME(s.hedef, 1), N'APP_KULLANICILAR') AS tablo
        FROM (SELECT (SELECT base_object_name FROM sys.synonyms
                      WHERE object_id = OBJECT_ID(N'dbo.APP_KULLANICILAR')) AS hedef) s;";

    /// <summary>
    /// Cap in characters for the log description; only BilgiDegistirAsync applies it.
    /// </summary>
    private const int LogAciklamaSiniri = 500;

    private static readonly string MikroNumarasiylaAcSql = @"
        SET NOCOUNT ON;
        IF EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR WITH (UPDLOCK, HOLDLOCK) WHERE id = @id)
        BEGIN SELECT CAST(-1 AS int); RETURN; END
        IF ISNULL(IDENT_CURRENT(N'dbo.APP_KULLANICILAR'), 0) < 100000
            DBCC CHECKIDENT (N'dbo.APP_KULLANICILAR', RESEED, 100000) WITH NO_INFOMSGS;
        SET IDENTITY_INSERT dbo.APP_KULLANICILAR ON;
        INSERT INTO dbo.APP_KULLANICILAR
            (id, kullanici_adi, sifre_hash, ad_soyad, temsilci_kodu, rol, aktif, sifre_degistirmeli, mikro_kullanici_no)
        VALUES (@id, @ad, @hash, LEFT(@adSoyad, 200), @temsilci, @rol, 1, 0, @id);
        SET IDENTITY_INSERT dbo.APP_KULLANICILAR OFF;
        SELECT @id;";

    /// <summary>
    /// Tables whose rows pointing at a user through kullanici_id are deleted together with the
    /// account by KaliciSilAsync. Names are compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> SilinebilirBagliTablolar = new(StringComparer.OrdinalIgnoreCase)
    {
        "APP_TOKENS", "APP_DEVICE_TOKENS", "APP_KULLANICI_EVENT_LOG", "APP_BILDIRIM_OKUMA",
        "APP_MESAJ_OKUNDU", "APP_MESAJ_KONUSMA_UYE", "APP_KULLANICI_CARILERI",
        "APP_KULLANICI_GR_MERKEZLERI", "APP_KULLANICI_VERGI_NOLARI"
    };

    /// <summary>
    /// Left out of the dependency count entirely, so rows here neither block a hard delete nor get
    /// deleted by it.
    /// </summary>
    private static readonly HashSet<string> SayilmayanTablolar = new(StringComparer.OrdinalIgnoreCase)
    {
        "APP_API_KULLANIM_LOG"
    };

    /// <summary>
    /// Column names that the catalog query treats as holding a user id, in addition to real foreign
    /// keys.
    /// </summary>
    internal static readonly string[] KullaniciKimligiKolonlari =
    {
        "kullanici_id", "yapan_id", "gonderen_kullanici_id", "olusturan_kullanici_id", "olusturan_id",
        "duzelten_id", "silen_id", "guncelleyen_id", "gonderen_id", "onaylayan_id", "fiyatlayan_id",
        "yazan_id", "kapatan_id", "iptal_eden_id", "teslim_alan_id", "durum_degistiren_id",
        "makbuz_olusturan_id", "ekleyen_id", "tetikleyen_id", "lastup_id", "cozen_kullanici_id",
        "hedef_kullanici_id"
    };

    /// <summary>
    /// Tables outside the APP_ prefix that are still scanned for the columns above.
    /// </summary>
    internal static readonly string[] KullaniciKimligiAppDisiTablolar = { "ODEME_ISLEMLERI" };

    public KullaniciYonetimiRepository(SqlConnectionFactory connectionFactory, IAuthTokenRepository tokenRepository)
    {
        _connectionFactory = connectionFactory;
        _tokenRepository = tokenRepository;
    }

    /// <summary>
    /// Sorts on the raw aktif column, so active accounts come first and NULL rows sort last under
    /// SQL Server's DESC ordering, then rows are ordered by full name. isteyenId only sets the
    /// own-row flag in Oku.
    /// </summary>
    public async Task<IReadOnlyList<KullaniciSatiri>> ListeleAsync(int isteyenId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(
            SecimAlanlari + OturumAltSorgu + " WHERE k." + PersonelGuard + " ORDER BY k.aktif DESC, k.ad_soyad", conn)
        { CommandTimeout = 10 };
        var liste = new List<KullaniciSatiri>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            liste.Add(Oku(reader, isteyenId));
        return liste;
    }

    /// <summary>
    /// Returns null both when the id does not exist and when it belongs to a customer row.
    /// </summary>
    public async Task<KullaniciSatiri?> OkuAsync(int id, int isteyenId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(
            SecimAlanlari + OturumAltSorgu + " WHERE k.id = @id AND k." + PersonelGuard, conn)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Oku(reader, isteyenId) : null;
    }

    /// <summary>
    /// Skips the token join and, unlike Oku, returns the password hash, which may be null.
    /// </summary>
    public async Task<KendiHesapSatiri?> KendiHesabiOkuAsync(int id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(
            "SELECT id, kullanici_adi, rol, ISNULL(aktif, 0) AS aktif, sifre_hash FROM dbo.APP_KULLANICILAR WHERE id = @id AND " + PersonelGuard, conn)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;
        return new KendiHesapSatiri(
            reader.GetInt32(reader.GetOrdinal("id")),
            reader.GetStringOrNull("kullanici_adi") ?? string.Empty,
            reader.GetStringOrNull("rol") ?? string.Empty,
            reader.GetBoolean(reader.GetOrdinal("aktif")),
            reader.GetStringOrNull("sifre_hash"));
    }

    /// <summary>
    /// Shared row mapper for SecimAlanlari queries. GetInt32 and GetBoolean succeed only because
    /// that SQL casts and ISNULLs the columns. The last argument is true only for the requester's
    /// own row.
    /// </summary>
    private static KullaniciSatiri Oku(SqlDataReader r, int isteyenId)
    {
        var id = r.GetInt32(r.GetOrdinal("id"));
        return new KullaniciSatiri(
            id,
            r.GetStringOrNull("kullanici_adi") ?? string.Empty,
            r.GetStringOrNull("ad_soyad") ?? string.Empty,
            r.GetStringOrNull("rol") ?? string.Empty,
            r.GetStringOrNull("temsilci_kodu") ?? string.Empty,
            r.GetInt32(r.GetOrdinal("mikro_kullanici_no")),
            r.GetBoolean(r.GetOrdinal("aktif")),
            r.GetInt32(r.GetOrdinal("acik_oturum")),
            id == isteyenId);
    }

    /// <summary>
    /// Searches all rows, customers included, because no PersonelGuard is applied; matching follows
    /// the column's collation.
    /// </summary>
    public async Task<bool> KullaniciAdiAlinmisMiAsync(string kullaniciAdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.APP_KULLANICILAR WHERE kullanici_adi = @ad", conn)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@ad", kullaniciAdi);
        return await cmd.ExecuteScalarAsync(ct) != null;
    }

    /// <summary>
    /// The new id comes from the identity column through OUTPUT INSERTED.id. When yapanId is null,
    /// the new account is logged as its own actor. Example log text: rol "satis" with an empty
    /// temsilci code gives "rol=satis, temsilci=-".
    /// </summary>
    public async Task<int> OlusturAsync(string kullaniciAdi, string adSoyad, string rol, string temsilciKodu,
        string sifreHash, int mikroKullaniciNo, int? yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            using var cmd = new SqlCommand(@"
                INSERT INTO dbo.APP_KULLANICILAR
                    (kullanici_adi, sifre_hash, ad_soyad, temsilci_kodu, rol, aktif,
                     sifre_degistirmeli, mikro_kullanici_no)
                OUTPUT INSERTED.id
                VALUES (@ad, @hash, LEFT(@adSoyad, 200), @temsilci, @rol, 1, 0, @mikroNo);", conn, tx)
            { CommandTimeout = 10 };
            cmd.Parameters.AddWithValue("@ad", kullaniciAdi);
            cmd.Parameters.AddWithValue("@hash", sifreHash);
            cmd.Parameters.AddWithValue("@adSoyad", adSoyad);
            cmd.Parameters.AddWithValue("@temsilci", temsilciKodu);
            cmd.Parameters.AddWithValue("@rol", rol);
            cmd.Parameters.AddWithValue("@mikroNo", mikroKullaniciNo);
            // ExecuteScalarAsync returns the single OUTPUT value boxed, and the direct unboxing
            // cast requires the id column to be int.
            var id = (int)(await cmd.ExecuteScalarAsync(ct))!;

            await LogYazAsync(conn, tx, yapanId ?? id, yapanAdi, id, kullaniciAdi, "acildi", null, rol, null,
                "rol=" + rol + ", temsilci=" + (temsilciKodu.Length == 0 ? "-" : temsilciKodu), ct);
            await tx.CommitAsync(ct);
            return id;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Reads the one row from TabloYeriSql and refuses to continue if the user table resolves to
    /// another schema or another table name. The database name it returns is later spliced into an
    /// EXEC. The tx argument is null when called before a transaction exists.
    /// </summary>
    private static async Task<string> KullaniciTablosuDbAsync(SqlConnection conn, SqlTransaction? tx, CancellationToken ct)
    {
        using var yer = new SqlCommand(TabloYeriSql, conn, tx) { CommandTimeout = 10 };
        await using var r = await yer.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        if (!string.Equals(r.GetString(1), "dbo", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(r.GetString(2), "APP_KULLANICILAR", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"APP_KULLANICILAR beklenmeyen bir nesneyi gösteriyor ({r.GetString(1)}.{r.GetString(2)}).");
        }
        return r.GetString(0);
    }

    private static async Task<int> MikroNumarasiylaEkleAsync(SqlConnection conn, SqlTransaction tx, string db, short mikroNo,
        string kullaniciAdi, string sifreHash, string adSoyad, string temsilciKodu, string rol, CancellationToken ct)
    {
        using var cmd = new SqlCommand(
            "EXEC [" + db.Replace("]", "]]") + "].sys.sp_executesql @sql, N'@id int, @ad nvarchar(max), @hash nvarchar(max), @adSoyad nvarchar(max), @temsilci nvarchar(max), @rol nvarchar(max)', @id = @id, @ad = @ad, @hash = @hash, @adSoyad = @adSoyad, @temsilci = @temsilci, @rol = @rol;",
            conn, tx)
        { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@sql", MikroNumarasiylaAcSql);
        cmd.Parameters.AddWithValue("@id", (int)mikroNo);
        cmd.Parameters.AddWithValue("@ad", kullaniciAdi);
        cmd.Parameters.AddWithValue("@hash", sifreHash);
        cmd.Parameters.AddWithValue("@adSoyad", adSoyad);
        cmd.Parameters.AddWithValue("@temsilci", temsilciKodu);
        cmd.Parameters.AddWithValue("@rol", rol);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Rejects zero and negative numbers before touching the database. The table location is
    /// resolved before the transaction begins. When the id is already in use, the method rolls back
    /// and returns -1 without writing a log row.
    /// </summary>
    public async Task<int> OlusturMikroNumarasiylaAsync(string kullaniciAdi, string adSoyad, string rol, string temsilciKodu,
        string sifreHash, short mikroNo, int? yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        if (mikroNo <= 0)
            throw new ArgumentOutOfRangeException(nameof(mikroNo), "Mikro numarası pozitif olmalı.");

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var db = await KullaniciTablosuDbAsync(conn, null, ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            var id = await MikroNumarasiylaEkleAsync(conn, tx, db, mikroNo, kullaniciAdi, sifreHash, adSoyad, temsilciKodu, rol, ct);
            if (id < 0)
            {
                await tx.RollbackAsync(ct);
                return -1;
            }

            // The description adds "kimlik=Mikro N" to the usual role and temsilci text, which
            // marks that the key was chosen explicitly.
            await LogYazAsync(conn, tx, yapanId ?? id, yapanAdi, id, kullaniciAdi, "acildi", null, rol, null,
                $"rol={rol}, temsilci={(temsilciKodu.Length == 0 ? "-" : temsilciKodu)}, kimlik=Mikro {mikroNo}", ct);
            await tx.CommitAsync(ct);
            return id;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Highest id below 100000 other than 10000, or 0 when none exists. Example: ids 5, 12, 10000
    /// and 100001 give 12.
    /// </summary>
    public async Task<int> KucukKimlikTavaniAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(
            "SELECT ISNULL(MAX(id), 0) FROM dbo.APP_KULLANICILAR WHERE id < 100000 AND id <> 10000", conn)
        { CommandTimeout = 5 };
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    public Task<int?> SifreYenileAsync(int id, string yeniHash, int yapanId, string? yapanAdi,
        CancellationToken ct = default, string? aciklama = null)
    {
        return YazVeIptalEtAsync(id, yapanId, yapanAdi, "sifre_yenilendi",
            "UPDATE dbo.APP_KULLANICILAR SET sifre_hash = @deger WHERE id = @id AND " + PersonelGuard,
            yeniHash, null, null, true, aciklama, ct);
    }

    /// <summary>
    /// Both tests must pass. ("APP_TOKENS", "kullanici_id") is deletable, while ("APP_TOKENS",
    /// "yapan_id") goes on the blocking list. This matches KaliciSilAsync, whose DELETE filters
    /// only on kullanici_id.
    /// </summary>
    internal static bool SilinebilirMi(string tablo, string kolon)
    {
        return SilinebilirBagliTablolar.Contains(tablo)
            && string.Equals(kolon, "kullanici_id", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combines two sources: integer columns with known user-id names in dbo APP_ tables or the
    /// listed extra tables, and every dbo foreign key column that references APP_KULLANICILAR.
    /// UNION removes pairs found by both. "[_]" makes the underscore a literal in LIKE.
    /// </summary>
    internal static string KullaniciBagliTablolarSql => $@"
        SELECT t.name AS tablo, c.name AS kolon
        FROM sys.tables t
        JOIN sys.columns c ON c.object_id = t.object_id
        WHERE SCHEMA_NAME(t.schema_id) = N'dbo'
          AND (t.name LIKE N'APP[_]%' OR t.name IN ({SqlListesi(KullaniciKimligiAppDisiTablolar)}))
          AND t.name <> N'APP_KULLANICILAR'
          AND c.name IN ({SqlListesi(KullaniciKimligiKolonlari)})
          AND c.system_type_id IN (48, 52, 56, 127)   -- tinyint, smallint, int, bigint
        UNION
        SELECT OBJECT_NAME(fk.parent_object_id), COL_NAME(fkc.parent_object_id, fkc.parent_column_id)
        FROM sys.foreign_keys fk
        JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
        WHERE fk.referenced_object_id = OBJECT_ID(N'dbo.APP_KULLANICILAR')
          AND OBJECT_SCHEMA_NAME(fk.parent_object_id) = N'dbo';";

    /// <summary>
    /// Builds an N'...' literal list from the fixed name arrays for the IN clauses above.
    /// </summary>
    private static string SqlListesi(string[] adlar)
    {
        return string.Join(", ", adlar.Select(a => "N'" + a + "'"));
    }

    /// <summary>
    /// Bracket-quotes a catalog name and doubles any "]". Example: a]b becomes [a]]b].
    /// </summary>
    private static string Koseli(string ad)
    {
        return "[" + ad.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// Reads the old values first so the log can show before and after. Returns null when the staff
    /// row is missing or the update touched nothing, and 0 on success; no sessions are revoked.
    /// </summary>
    public async Task<int?> BilgiDegistirAsync(int id, string adSoyad, string temsilciKodu, int yapanId, string? yapanAdi,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            string? kullaniciAdi = null;
            string? eskiAd = null;
            string? eskiTemsilci = null;
            using (var cmd = new SqlCommand(
                "SELECT kullanici_adi, ad_soyad, temsilci_kodu FROM dbo.APP_KULLANICILAR WHERE id = @id AND " + PersonelGuard,
                conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    kullaniciAdi = r.GetStringOrNull("kullanici_adi");
                    eskiAd = r.GetStringOrNull("ad_soyad");
                    eskiTemsilci = r.GetStringOrNull("temsilci_kodu");
                }
            }

            if (kullaniciAdi == null)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            int etkilenen;
            using (var cmd = new SqlCommand(
                "UPDATE dbo.APP_KULLANICILAR SET ad_soyad = @ad, temsilci_kodu = @temsilci WHERE id = @id AND " + PersonelGuard,
                conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ad", adSoyad);
                cmd.Parameters.AddWithValue("@temsilci", temsilciKodu);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // Example: an old name of NULL changed to X, with temsilci unchanged at T1, gives "ad:
            // - -> X; temsilci: T1 -> T1".
            var aciklama = $"ad: {BosIseTire(eskiAd)} -> {BosIseTire(adSoyad)}; temsilci: {BosIseTire(eskiTemsilci)} -> {BosIseTire(temsilciKodu)}";
            if (aciklama.Length > LogAciklamaSiniri)
                aciklama = aciklama.Substring(0, LogAciklamaSiniri);

            await LogYazAsync(conn, tx, yapanId, yapanAdi, id, kullaniciAdi, "bilgi_degisti", null, null, null, aciklama, ct);
            await tx.CommitAsync(ct);
            return 0;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// onceki is null here, so YazVeIptalEtAsync logs the role read before the update as the old
    /// role. All sessions are revoked.
    /// </summary>
    public Task<int?> RolDegistirAsync(int id, string yeniRol, int yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        return YazVeIptalEtAsync(id, yapanId, yapanAdi, "rol_degisti",
            "UPDATE dbo.APP_KULLANICILAR SET rol = @deger WHERE id = @id AND " + PersonelGuard,
            yeniRol, null, yeniRol, true, null, ct);
    }

    /// <summary>
    /// Sessions are revoked only on deactivation; the logged operation name depends on the
    /// direction.
    /// </summary>
    public Task<int?> AktiflikDegistirAsync(int id, bool aktif, int yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        return YazVeIptalEtAsync(id, yapanId, yapanAdi, aktif ? "aktiflestirildi" : "pasiflestirildi",
            "UPDATE dbo.APP_KULLANICILAR SET aktif = @deger WHERE id = @id AND " + PersonelGuard,
            aktif, null, null, !aktif, null, ct);
    }

    private async Task<int?> YazVeIptalEtAsync(int id, int yapanId, string? yapanAdi, string islem, string guncelleSql,
        object deger, string? onceki, string? yeni, bool oturumIptal, string? aciklama, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            string? mevcutRol = null;
            string? kullaniciAdi = null;
            using (var cmd = new SqlCommand(
                "SELECT kullanici_adi, rol FROM dbo.APP_KULLANICILAR WHERE id = @id AND " + PersonelGuard,
                conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    kullaniciAdi = r.GetStringOrNull("kullanici_adi");
                    mevcutRol = r.GetStringOrNull("rol");
                }
            }

            if (kullaniciAdi == null)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            int etkilenen;
            using (var cmd = new SqlCommand(guncelleSql, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@deger", deger);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // Revocation joins this transaction, so a failure in logging or commit also restores
            // the tokens.
            var iptalEdilen = oturumIptal
                ? await _tokenRepository.RevokeAllForUserAsync(id, conn, tx, ct)
                : 0;

            // For rol_degisti with no explicit onceki, the role read before the update is logged
            // as the old one. The revoked count is logged only when a revoke was requested and
            // NULL otherwise.
            await LogYazAsync(conn, tx, yapanId, yapanAdi, id, kullaniciAdi, islem,
                onceki ?? (islem == "rol_degisti" ? mevcutRol : null),
                yeni,
                oturumIptal ? iptalEdilen : null,
                aciklama, ct);
            await tx.CommitAsync(ct);
            return iptalEdilen;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Kapalı personel hesabını kalıcı siler. Kullanıcıya bağlı her kolon sayılır: satırları yalnız
    /// silinebilir tablolarda olan hesap o satırlarla birlikte silinir; başka geçmiş varsa Engelli döner.
    /// </summary>
    public async Task<KullaniciSilmeSonucu> KaliciSilAsync(int id, int yapanId, string yapanAdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            string? kullaniciAdi = null, rol = null;
            var aktif = false;
            // UPDLOCK, HOLDLOCK keeps the row locked until the transaction ends, so it cannot be
            // reactivated between this check and the DELETE.
            using (var cmd = new SqlCommand(
                "SELECT kullanici_adi, rol, ISNULL(aktif, 0) AS aktif FROM dbo.APP_KULLANICILAR WITH (UPDLOCK, HOLDLOCK) WHERE id = @id AND " + PersonelGuard,
                conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    kullaniciAdi = r.GetStringOrNull("kullanici_adi");
                    rol = r.GetStringOrNull("rol");
                    aktif = r.GetBoolean(r.GetOrdinal("aktif"));
                }
            }
            if (kullaniciAdi is null)
            {
                await tx.RollbackAsync(ct);
                return KullaniciSilmeSonucu.Yalnizca(KullaniciSilmeDurumu.Bulunamadi);
            }
            // Active accounts and the gelistirici role are never hard-deleted; both cases return
            // Uygunsuz without changes.
            if (aktif || string.Equals(rol, "gelistirici", StringComparison.OrdinalIgnoreCase))
            {
                await tx.RollbackAsync(ct);
                return KullaniciSilmeSonucu.Yalnizca(KullaniciSilmeDurumu.Uygunsuz);
            }

            // The catalog scan runs inside the transaction, so the set of user-id columns is read
            // at the moment of deletion.
            var bagliKolonlar = new List<(string Tablo, string Kolon)>();
            using (var cmd = new SqlCommand(KullaniciBagliTablolarSql, conn, tx) { CommandTimeout = 10 })
            {
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    bagliKolonlar.Add((r.GetString(0), r.GetString(1)));
            }

            var silinecek = new List<(string Kayit, int Adet)>();
            var engel = new List<(string Kayit, int Adet)>();
            // Each table and column pair is counted on its own. Because the catalog query
            // deduplicates pairs and SilinebilirMi requires kullanici_id, each deletable table
            // appears at most once in silinecek.
            foreach (var (tablo, kolon) in bagliKolonlar.Where(b => !SayilmayanTablolar.Contains(b.Tablo)))
            {
                using var cmd = new SqlCommand(
                    $"SELECT COUNT(*) FROM dbo.{Koseli(tablo)} WHERE {Koseli(kolon)} = @id", conn, tx) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@id", id);
                var adet = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
                if (adet > 0)
                    (SilinebilirMi(tablo, kolon) ? silinecek : engel).Add((tablo, adet));
            }
            // A single blocking reference stops the whole delete; the caller receives every
            // blocking table with its count, and nothing is removed.
            if (engel.Count > 0)
            {
                await tx.RollbackAsync(ct);
                return new KullaniciSilmeSonucu(KullaniciSilmeDurumu.Engelli, engel);
            }

            // Dependent rows go first, so any foreign keys from those tables to APP_KULLANICILAR
            // do not reject the final DELETE.
            foreach (var (tablo, _) in silinecek)
            {
                using var cmd = new SqlCommand($"DELETE FROM dbo.{Koseli(tablo)} WHERE kullanici_id = @id", conn, tx) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            // Repeats the inactive and staff-only conditions as a final guard on the row that was
            // locked above.
            using (var cmd = new SqlCommand(
                "DELETE FROM dbo.APP_KULLANICILAR WHERE id = @id AND ISNULL(aktif, 0) = 0 AND " + PersonelGuard, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            // The description lists the removed counts, e.g. "APP_TOKENS=3,
            // APP_BILDIRIM_OKUMA=12". The role goes into onceki_rol, and hedef_id keeps the id
            // that no longer exists.
            await LogYazAsync(conn, tx, yapanId, yapanAdi, id, kullaniciAdi, "kalici_silindi", rol, null, null,
                string.Join(", ", silinecek.Select(k => $"{k.Kayit}={k.Adet}")), ct);
            await tx.CommitAsync(ct);
            return new KullaniciSilmeSonucu(KullaniciSilmeDurumu.Silindi, silinecek);
        }
        catch (SqlException e) when (e.Number == 229)
        {
            // DELETE yetkisi yok: hesap kapalı kalır.
            await tx.RollbackAsync(ct);
            // Everything, including dependent rows already deleted in this transaction, is undone
            // by the rollback above.
            return KullaniciSilmeSonucu.Yalnizca(KullaniciSilmeDurumu.YetkiYok);
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Works on the fixed account name destek.gelistirici, without PersonelGuard, and locks that
    /// row until commit. GelistiriciHesabi.Karar picks the action from the found row and the hash.
    /// Decisions other than Olustur and SifreYenile commit without writing anything and are
    /// returned unchanged.
    /// </summary>
    public async Task<GelistiriciHesapKarari> UygulaAsync(string sifreHash, string emir, short? mikroNo = null,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            GelistiriciHesapSatiri? mevcut = null;
            using (var cmd = new SqlCommand(@"
                SELECT id, rol, ISNULL(aktif, 0) AS aktif, sifre_hash
                FROM dbo.APP_KULLANICILAR WITH (UPDLOCK, HOLDLOCK)
                WHERE kullanici_adi = @ad", conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@ad", "destek.gelistirici");
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    mevcut = new GelistiriciHesapSatiri(
                        r.GetInt32(r.GetOrdinal("id")),
                        r.GetStringOrNull("rol") ?? string.Empty,
                        r.GetBoolean(r.GetOrdinal("aktif")),
                        r.GetStringOrNull("sifre_hash"));
                }
            }

            var karar = GelistiriciHesabi.Karar(mevcut, sifreHash);
            // Every log row from this method carries the external emir text.
            var aciklama = "lisans paneli emri " + emir;

            if (karar == GelistiriciHesapKarari.Olustur)
            {
                var id = -1;
                // When a number is given, a fixed-id insert is tried first. Here the table
                // location is looked up inside the already open transaction.
                if (mikroNo is short no)
                {
                    var db = await KullaniciTablosuDbAsync(conn, tx, ct);
                    id = await MikroNumarasiylaEkleAsync(conn, tx, db, no, "destek.gelistirici", sifreHash,
                        "Destek Geliştirici (Fensatro destek)", "", "gelistirici", ct);
                    if (id > 0)
                        aciklama += $", kimlik=Mikro {no} (FENSATRO DESTEK)";
                }

                // Also reached when the fixed id was taken (-1), so the account is still created
                // with an identity id and mikro_kullanici_no 0.
                if (id < 0)
                {
                    using var cmd = new SqlCommand(@"
                        INSERT INTO dbo.APP_KULLANICILAR
                            (kullanici_adi, sifre_hash, ad_soyad, temsilci_kodu, rol, aktif,
                             sifre_degistirmeli, mikro_kullanici_no)
                        OUTPUT INSERTED.id
                        VALUES (@ad, @hash, @adSoyad, N'', @rol, 1, 0, 0);", conn, tx)
                    { CommandTimeout = 10 };
                    cmd.Parameters.AddWithValue("@ad", "destek.gelistirici");
                    cmd.Parameters.AddWithValue("@hash", sifreHash);
                    cmd.Parameters.AddWithValue("@adSoyad", "Destek Geliştirici (Fensatro destek)");
                    cmd.Parameters.AddWithValue("@rol", "gelistirici");
                    id = (int)(await cmd.ExecuteScalarAsync(ct))!;
                }

                // The new account is its own actor, and the actor name is a fixed label.
                await LogYazAsync(conn, tx, id, "Fensatro lisans paneli", id, "destek.gelistirici", "acildi", null,
                    "gelistirici", null, aciklama, ct);
            }
            else if (karar == GelistiriciHesapKarari.SifreYenile)
            {
                // The null-forgiving operator means this branch expects a row to have been found
                // by the lookup above.
                var hedefId = mevcut!.Id;
                using (var cmd = new SqlCommand("UPDATE dbo.APP_KULLANICILAR SET sifre_hash = @hash WHERE id = @id", conn, tx)
                { CommandTimeout = 10 })
                {
                    cmd.Parameters.AddWithValue("@hash", sifreHash);
                    cmd.Parameters.AddWithValue("@id", hedefId);
                    await cmd.ExecuteNonQueryAsync(ct);
                }

                // Existing sessions are revoked in the same transaction as the new hash.
                var iptalEdilen = await _tokenRepository.RevokeAllForUserAsync(hedefId, conn, tx, ct);
                await LogYazAsync(conn, tx, hedefId, "Fensatro lisans paneli", hedefId, "destek.gelistirici",
                    "sifre_yenilendi", null, null, iptalEdilen, aciklama, ct);
            }

            await tx.CommitAsync(ct);
            return karar;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Must run on the caller's transaction so the audit row commits or rolls back with the change.
    /// Null arguments become DBNull. onceki and yeni land in onceki_rol and yeni_rol even for
    /// operations that are not role changes, as kalici_silindi shows.
    /// </summary>
    private static async Task LogYazAsync(SqlConnection conn, SqlTransaction tx, int yapanId, string? yapanAdi,
        int? hedefId, string? hedefAdi, string islem, string? onceki, string? yeni, int? iptalToken, string? aciklama,
        CancellationToken ct)
    {
        using var cmd = new SqlCommand(@"
            INSERT INTO dbo.APP_KULLANICI_YONETIM_LOG
                (yapan_id, yapan_adi, hedef_id, hedef_adi, islem, onceki_rol, yeni_rol,
                 iptal_token, aciklama)
            VALUES (@yapanId, @yapanAdi, @hedefId, @hedefAdi, @islem, @onceki, @yeni,
                    @iptal, @aciklama);", conn, tx)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@yapanId", yapanId);
        cmd.Parameters.AddWithValue("@yapanAdi", (object?)yapanAdi ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hedefId", (object?)hedefId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hedefAdi", (object?)hedefAdi ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@islem", islem);
        cmd.Parameters.AddWithValue("@onceki", (object?)onceki ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@yeni", (object?)yeni ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@iptal", (object?)iptalToken ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@aciklama", (object?)aciklama ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Counts only rows with aktif = 1, so NULL rows are not counted. The id given is excluded. A
    /// result of 0 means no other active yonetici or gelistirici exists.
    /// </summary>
    public async Task<int> DigerAktifYoneticiSayisiAsync(int haricId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(@"
            SELECT COUNT(*) FROM dbo.APP_KULLANICILAR
            WHERE aktif = 1 AND id <> @haric AND rol IN (N'yonetici', N'gelistirici')", conn)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@haric", haricId);
        return (int)(await cmd.ExecuteScalarAsync(ct))!;
    }

    /// <summary>
    /// A stored row marks a closed permission for the role: YetkiKapatAsync inserts rows and
    /// YetkiAcAsync deletes them. Null or blank keys are skipped.
    /// </summary>
    public async Task<IReadOnlyList<string>> RolDenyListesiAsync(string rol, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand("SELECT islem_anahtari FROM dbo.APP_ROL_YETKILERI WHERE rol = @rol", conn)
        { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@rol", rol);
        var liste = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var anahtar = r.GetStringOrNull("islem_anahtari");
            if (!string.IsNullOrWhiteSpace(anahtar))
                liste.Add(anahtar);
        }
        return liste;
    }

    /// <summary>
    /// The NOT EXISTS guard makes repeat calls affect 0 rows, which returns false and writes no
    /// log.
    /// </summary>
    public Task<bool> YetkiKapatAsync(string rol, string anahtar, int yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        return YetkiYazAsync(rol, anahtar, yapanId, yapanAdi, true, @"
            INSERT INTO dbo.APP_ROL_YETKILERI (rol, islem_anahtari)
            SELECT @rol, @anahtar
            WHERE NOT EXISTS (SELECT 1 FROM dbo.APP_ROL_YETKILERI
                              WHERE rol = @rol AND islem_anahtari = @anahtar);", ct);
    }

    /// <summary>
    /// Returns false without logging when the pair was not stored.
    /// </summary>
    public Task<bool> YetkiAcAsync(string rol, string anahtar, int yapanId, string? yapanAdi, CancellationToken ct = default)
    {
        return YetkiYazAsync(rol, anahtar, yapanId, yapanAdi, false,
            "DELETE FROM dbo.APP_ROL_YETKILERI WHERE rol = @rol AND islem_anahtari = @anahtar;", ct);
    }

    /// <summary>
    /// Logs only when a row actually changed. Permission entries have no target user, so hedef_id
    /// and hedef_adi stay NULL.
    /// </summary>
    private async Task<bool> YetkiYazAsync(string rol, string anahtar, int yapanId, string? yapanAdi, bool kapat,
        string sql, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            using (var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@rol", rol);
                cmd.Parameters.AddWithValue("@anahtar", anahtar);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                return false;
            }

            await LogYazAsync(conn, tx, yapanId, yapanAdi, null, null,
                kapat ? "yetki_kapatildi" : "yetki_acildi", null, null, null,
                "rol=" + rol + ", anahtar=" + anahtar, ct);
            await tx.CommitAsync(ct);
            return true;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// First maps each positive mikro number to the staff usernames using it, since several
    /// accounts can share one number. Then each row of KULLANICILAR_VIEW receives its usernames, or
    /// an empty list. Numbers used by accounts but absent from the view are not returned. View
    /// names are trimmed.
    /// </summary>
    public async Task<IReadOnlyList<MikroKullanicisi>> MikroKullanicilariAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var eslenen = new Dictionary<int, List<string>>();
        using (var cmd = new SqlCommand(
            "SELECT CAST(mikro_kullanici_no AS INT) AS no, kullanici_adi FROM dbo.APP_KULLANICILAR WHERE mikro_kullanici_no > 0 AND " + PersonelGuard + " ORDER BY kullanici_adi",
            conn) { CommandTimeout = 10 })
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var no = r.GetInt32(0);
                if (!eslenen.TryGetValue(no, out var adlar))
                    eslenen[no] = adlar = new List<string>();
                adlar.Add(r.GetStringOrNull("kullanici_adi") ?? string.Empty);
            }
        }

        var sonuc = new List<MikroKullanicisi>();
        using (var cmd = new SqlCommand(
            "SELECT CAST(KULLANICI_NO AS INT) AS no, KULLANICI_KISA_ADI, KULLANICI_UZUN_ADI FROM dbo.KULLANICILAR_VIEW ORDER BY KULLANICI_NO",
            conn) { CommandTimeout = 10 })
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var no = r.GetInt32(0);
                sonuc.Add(new MikroKullanicisi(
                    no,
                    r.GetStringOrNull("KULLANICI_KISA_ADI")?.Trim(),
                    r.GetStringOrNull("KULLANICI_UZUN_ADI")?.Trim(),
                    eslenen.TryGetValue(no, out var adlar) ? adlar : new List<string>()));
            }
        }
        return sonuc;
    }

    public Task<int?> MikroNoDegistirAsync(int id, short? mikroKullaniciNo, int yapanId, string? yapanAdi,
        string? aciklama, CancellationToken ct = default)
    {
        // A null number stores SQL NULL, which SecimAlanlari later shows as 0. This change revokes
        // no sessions and logs no old or new value.
        object deger = mikroKullaniciNo.HasValue ? mikroKullaniciNo.Value : DBNull.Value;
        return YazVeIptalEtAsync(id, yapanId, yapanAdi, "mikro_no_degisti",
            "UPDATE dbo.APP_KULLANICILAR SET mikro_kullanici_no = @deger WHERE id = @id AND " + PersonelGuard,
            deger, null, null, false, aciklama, ct);
    }

    /// <summary>
    /// True when at least one non-cancelled, non-hidden CARI_HESAPLAR row carries this temsilci
    /// code.
    /// </summary>
    public async Task<bool> TemsilciKoduEslesiyorMuAsync(string temsilciKodu, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(@"
            SELECT TOP 1 1 FROM dbo.CARI_HESAPLAR
            WHERE cari_iptal = 0 AND cari_hidden = 0 AND cari_temsilci_kodu = @kod", conn)
        { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@kod", temsilciKodu);
        return await cmd.ExecuteScalarAsync(ct) != null;
    }

    /// <summary>
    /// Renders null or empty values as "-" in log descriptions.
    /// </summary>
    internal static string BosIseTire(string? s)
    {
        return string.IsNullOrEmpty(s) ? "-" : s;
    }
}
