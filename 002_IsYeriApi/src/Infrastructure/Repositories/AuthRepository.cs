/*
 * Authenticates users against APP_KULLANICILAR and reports which operations their role blocks,
 * using APP_ROL_YETKILERI. LoginAsync opens one connection and reads the active user row by user
 * name. It verifies the password with BCrypt, then reuses that connection for three follow-up
 * reads: the role's blocked operation keys and two per-user flags. The two flag readers treat a
 * missing column (SQL error 207) as false and log a warning once per process. IslemEngelliMiAsync
 * answers a single role/key question on its own connection.
 */
using BCrypt.Net;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Auth;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class AuthRepository : IAuthRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    private readonly ILogger<AuthRepository> _logger;
    /// <summary>
    /// Process-wide once-only flags (0 = not yet warned), flipped with Interlocked.Exchange so the
    /// missing-column warnings are logged at most once, across all instances and threads.
    /// </summary>
    private static int _sifreDegistirmeliUyarisiVerildi;
    private static int _bkSadeceKendiUyarisiVerildi;

    public AuthRepository(SqlConnectionFactory connectionFactory, ILogger<AuthRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public async Task<LoginResponseDto?> LoginAsync(LoginRequest request)
    {
        // This connection is shared with the helper reads below and disposed when LoginAsync
        // returns.
        await using SqlConnection conn = await _connectionFactory.CreateOpenConnectionAsync();

        using SqlCommand cmd = new SqlCommand(@"
            SELECT id, kullanici_adi, ad_soyad, temsilci_kodu, rol, cari_kod, sifre_hash
            FROM APP_KULLANICILAR
            WHERE kullanici_adi = @kullaniciAdi
              AND aktif = 1", conn)
        { CommandTimeout = 5 };

        cmd.Parameters.AddWithValue("@kullaniciAdi", request.KullaniciAdi);

        int kullaniciId = 0;
        string? ad = null, soyad = null, rol = null, cariKod = null, sifreHash = null;
        string? temsilciKodu = null;

        // The reader must be disposed before the follow-up commands run on the same connection,
        // because a SqlConnection without MARS allows only one open reader at a time.
        await using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
        {
            // An unknown or inactive user name returns the same null as a wrong password, so
            // callers cannot tell the cases apart.
            if (!await reader.ReadAsync()) return null;
            kullaniciId = reader.GetInt32OrZero("id");
            ad              = reader["kullanici_adi"]?.ToString();
            soyad           = reader["ad_soyad"]?.ToString();
            temsilciKodu    = reader["temsilci_kodu"]?.ToString();
            rol             = reader["rol"]?.ToString();
            cariKod         = reader["cari_kod"] == DBNull.Value ? null : reader["cari_kod"]?.ToString();
            sifreHash       = reader["sifre_hash"]?.ToString();
        }

        // An empty stored hash is rejected before BCrypt is called.
        if (string.IsNullOrEmpty(sifreHash)) return null;
        bool sifreDogru;
        try
        {
            // The SHA384 hash type must match how the stored hash was produced; a non-matching
            // password simply yields false.
            sifreDogru = BCrypt.Net.BCrypt.Verify(request.Sifre, sifreHash, hashType: HashType.SHA384);
        }
        catch (SaltParseException)
        {
            // A malformed stored hash is logged with the user id and treated as a failed login
            // instead of throwing.
            _logger.LogWarning("Geçersiz sifre_hash formatı — kullaniciId: {Id}", kullaniciId);
            return null;
        }
        if (!sifreDogru) return null;

        // Giriş yapan kullanıcının rolünde engelli işlem anahtarlarını topla
        IReadOnlyList<string> engellenenIslemler = await GetEngellenenIslemlerAsync(conn, rol);

        // sifre_degistirmeli kolonu sql/portal_hesap_acma.sql ile sonradan eklenmiş olabilir.
        // Henüz uygulanmadıysa giriş 500'e DÜŞMEMELİ; bayrak false (eski davranış) kabul edilir.
        bool sifreDegistirmeli = await SifreDegistirmeliOkuAsync(conn, kullaniciId);

        // Both flag reads run after authentication, so their missing-column fallbacks never block
        // a valid login.
        bool bkSadeceKendi = await BeyazKagitSadeceKendiOkuAsync(conn, kullaniciId);

        return new LoginResponseDto
        {
            Basarili            = true,
            Id                  = kullaniciId == 0 ? null : kullaniciId,
            KullaniciAdi        = ad,
            AdSoyad             = soyad,
            TemsilciKodu        = temsilciKodu,
            Rol                 = rol,
            CariKod             = cariKod,
            EngellenenIslemler  = engellenenIslemler,
            SifreDegistirmeli   = sifreDegistirmeli,
            BeyazKagitSadeceKendi = bkSadeceKendi
        };
    }

    /// <summary>
    /// APP_KULLANICILAR.sifre_degistirmeli değerini güvenli okur. Kolon henüz yoksa
    /// (ör. sql/portal_hesap_acma.sql çalıştırılmamışsa) 207 alınır; giriş 500 vermesin diye
    /// yutulup false döner.
    /// </summary>
    private async Task<bool> SifreDegistirmeliOkuAsync(SqlConnection conn, int kullaniciId)
    {
        // With no usable id there is nothing to query, so the flag defaults to false.
        if (kullaniciId == 0)
            return false;
        try
        {
            using var cmd = new SqlCommand(@"
                SELECT sifre_degistirmeli
                FROM APP_KULLANICILAR
                WHERE id = @id", conn) { CommandTimeout = 5 };
            cmd.Parameters.AddWithValue("@id", kullaniciId);
            object? v = await cmd.ExecuteScalarAsync();
            // A missing row (null), SQL NULL and a false bit all give false; only a stored truthy
            // value gives true.
            return v != null && v != DBNull.Value && Convert.ToBoolean(v);
        }
        catch (SqlException ex) when (ex.Number == 207)
        {
            if (Interlocked.Exchange(ref _sifreDegistirmeliUyarisiVerildi, 1) == 0)
                _logger.LogWarning("APP_KULLANICILAR.sifre_degistirmeli kolonu yok — sql/portal_hesap_acma.sql çalıştırılmamış olabilir. Bayrak false kabul edildi; giriş etkilenmedi. Müşteri Hesabı Aç uçları bu hâlde 500 döner.");
            return false;
        }
    }

    /// <summary>
    /// APP_KULLANICILAR.bk_kendi_satici_kodu değerini güvenli okur. Kolon henüz yoksa
    /// (ör. sql/beyaz_kagit_sadece_kendi.sql çalıştırılmamışsa) 207 alınır; giriş 500 vermesin
    /// diye yutulup false döner — "Sadece benim" modu eski davranışta kalır.
    /// </summary>
    private async Task<bool> BeyazKagitSadeceKendiOkuAsync(SqlConnection conn, int kullaniciId)
    {
        if (kullaniciId == 0)
            return false;
        try
        {
            using var cmd = new SqlCommand(@"
                SELECT bk_kendi_satici_kodu
                FROM APP_KULLANICILAR
                WHERE id = @id", conn) { CommandTimeout = 5 };
            cmd.Parameters.AddWithValue("@id", kullaniciId);
            object? v = await cmd.ExecuteScalarAsync();
            // The flag is derived from whether a seller code is set: "ABC" gives true, while NULL,
            // "" or "   " give false.
            return v != null && v != DBNull.Value && !string.IsNullOrWhiteSpace(v.ToString());
        }
        catch (SqlException ex) when (ex.Number == 207)
        {
            if (Interlocked.Exchange(ref _bkSadeceKendiUyarisiVerildi, 1) == 0)
                _logger.LogWarning("APP_KULLANICILAR.bk_kendi_satici_kodu kolonu yok — sql/beyaz_kagit_sadece_kendi.sql çalıştırılmamış olabilir. Bayrak false kabul edildi; giriş etkilenmedi. Beyaz Kağıt'ta \"Sadece benim\" çipi çıkmaz.");
            return false;
        }
    }

    /// <summary>
    /// Verilen işlem anahtarı, verilen rolde engelli mi?
    /// Rapor gizleme / filtreleme gibi sunucu zorlamalı yetki kontrolleri için kullanılır.
    /// Null/boş rol her zaman "engelli değil" sayılır (kimlik iddiası yoksa engellenmez).
    /// </summary>
    public async Task<bool> IslemEngelliMiAsync(string rol, string islemAnahtari, CancellationToken ct = default)
    {
        // A blank role or key returns false without touching the database.
        if (string.IsNullOrWhiteSpace(rol) || string.IsNullOrWhiteSpace(islemAnahtari))
            return false;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // A matching row means the operation is blocked for that role; TOP 1 1 stops at the first
        // match.
        using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM APP_ROL_YETKILERI
            WHERE rol = @rol AND islem_anahtari = @islem", conn)
        { CommandTimeout = 5 };

        cmd.Parameters.AddWithValue("@rol", rol);
        cmd.Parameters.AddWithValue("@islem", islemAnahtari);

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync returns null when no row matches, so any returned value means
        // "blocked".
        return sonuc != null;
    }

    /// <summary>
    /// Belirtilen rol için engelenen işlem anahtarlarını APP_ROL_YETKILERI tablosundan okur.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetEngellenenIslemlerAsync(SqlConnection conn, string? rol)
    {
        // A blank role yields an empty list, which means nothing is blocked for the user.
        if (string.IsNullOrWhiteSpace(rol))
            return Array.Empty<string>();

        using var cmd = new SqlCommand(@"
            SELECT islem_anahtari
            FROM APP_ROL_YETKILERI
            WHERE rol = @rol", conn)
        { CommandTimeout = 5 };

        cmd.Parameters.AddWithValue("@rol", rol);

        var engellenenler = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var anahtar = reader["islem_anahtari"]?.ToString();
            // Null or whitespace keys are skipped. Duplicates are kept as returned, in the
            // database's row order.
            if (!string.IsNullOrWhiteSpace(anahtar))
                engellenenler.Add(anahtar);
        }

        return engellenenler;
    }
}
