using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Opak API token'larının kalıcı deposu.
/// </summary>
public interface IAuthTokenRepository
{
    /// <summary>Yeni opak token üretip saklar; ham değeri döner.</summary>
    Task<string> IssueAsync(int kullaniciId, string appId, string scope,
        DateTime sonKullanmaUtc, CancellationToken ct = default);

    /// <summary>Geçerliyse bağlanan kimlik; geçersizse null.</summary>
    Task<TokenValidationResult?> ValidateAsync(string token, CancellationToken ct = default);

    /// <summary>Tek token'ı iptal eder (logout).</summary>
    Task RevokeAsync(string token, CancellationToken ct = default);

    /// <summary>
    /// Belirli bir kullanıcının açık token'larını verilen SQL bağlantısı ve
    /// (varsa) işlem içinde iptal eder.
    /// </summary>
    Task<int> RevokeAllForUserAsync(int kullaniciId, SqlConnection conn, SqlTransaction? tx,
        CancellationToken ct = default);

    /// <summary>
    /// Süresi dolmuş token kayıtlarını siler; silinen satır sayısını döner.
    /// </summary>
    Task<int> PurgeExpiredAsync(CancellationToken ct = default);

    /// <summary>
    /// Token'ın son kullanma zamanını yeniler. Varsayılan uygulama hiçbir şey yapmaz.
    /// </summary>
    Task UzatAsync(string token, DateTime yeniSonKullanmaUtc, CancellationToken ct = default)
        => Task.CompletedTask;
}

/// <summary>
/// Identity bound to a valid token, returned by ValidateAsync. Only the user id, app id, scope and
/// expiry are required; the user name, the Mikro user fields and DemoSaltOkunur default to null or
/// false, so a caller must handle them being absent.
/// </summary>
public record TokenValidationResult(
    int KullaniciId,
    string AppId,
    string Scope,
    DateTime SonKullanmaUtc,
    string? KullaniciAdi = null,
    short? MikroKullaniciNo = null,
    string? MikroKullaniciAdi = null,
    bool DemoSaltOkunur = false);
