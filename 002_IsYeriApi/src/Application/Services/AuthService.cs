/*
 * Decides whether a login may proceed and issues its session token. The repository checks
 * credentials first. The requested app is then matched against the account's role: customer
 * accounts may only use the portal app, and staff may only use the others. On a match, a scope and
 * a UTC expiry are computed and the token repository issues a token, which is attached to a copy
 * of the login response. If token issuance fails, the login still succeeds, but without a token.
 * Operation-block checks are forwarded unchanged to the repository.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Auth;
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

public class AuthService : IAuthService
{
    private readonly IAuthRepository _repository;
    private readonly IAuthTokenRepository _tokenRepository;
    private readonly ILogger<AuthService> _logger;
    // Yok ise marka varsayılanları kullanılır.
    private readonly IConfiguration? _yapilandirma;

    /// <summary>
    /// These app ids and the role name are compared against request and repository values; renaming
    /// them changes which logins count as portal or customer logins.
    /// </summary>
    private const string DefaultAppId = "teknosatis";
    private const string PortalAppId = "teknoportal";
    private const string MusteriRol = "musteri";

    /// <summary>
    /// Token TTL <see cref="TokenOmru.Omur"/> tek noktasından gelir.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TokenOmru.Omur;

    public AuthService(
        IAuthRepository repository,
        IAuthTokenRepository tokenRepository,
        ILogger<AuthService> logger,
        IConfiguration? yapilandirma = null)
    {
        _repository = repository;
        _tokenRepository = tokenRepository;
        _logger = logger;
        _yapilandirma = yapilandirma;
    }

    public async Task<LoginSonucu> LoginAsync(LoginRequest request)
    {
        var response = await _repository.LoginAsync(request);

        // A null response, an unsuccessful flag or a missing Id all give the same
        // invalid-credentials result with no payload, so callers cannot tell these cases apart.
        if (response is null || !response.Basarili || response.Id is null)
        {
            return new LoginSonucu(LoginDurumu.KimlikGecersiz, null);
        }

        // İstekte uygulama belirtilmemişse satış uygulaması varsayılır.
        // Personel→Portal ve müşteri→satış uygulaması girişleri kimlik hatası değil,
        // nedeni açıklanan ayrı bir durum (UygulamaUyumsuz) olarak döner.
        var appId = string.IsNullOrWhiteSpace(request.AppId) ? DefaultAppId : request.AppId.Trim();
        // The role comparison ignores case, but the app id comparison is ordinal on the trimmed
        // value, so "TeknoPortal" is not the portal and is treated as a sales login.
        var musteriMi = string.Equals(response.Rol, MusteriRol, StringComparison.OrdinalIgnoreCase);
        var portaldaMi = string.Equals(appId, PortalAppId, StringComparison.Ordinal);

        // The mismatch message uses brand names read from _yapilandirma, which may be null when no
        // configuration was injected.
        if (musteriMi && !portaldaMi)
        {
            _logger.LogWarning(
                "Müşteri hesabı Portal dışı uygulamadan giriş denedi — kullaniciId: {Id}, appId: {AppId}",
                response.Id, appId);
            return new LoginSonucu(LoginDurumu.UygulamaUyumsuz, null,
                UygulamaUyumsuzMetinleri.MusteriPortalDisinda(MarkaOptions.Oku(_yapilandirma)));
        }

        if (!musteriMi && portaldaMi)
        {
            _logger.LogWarning(
                "Personel hesabı Portal'dan giriş denedi — kullaniciId: {Id}, rol: {Rol}",
                response.Id, response.Rol);
            return new LoginSonucu(LoginDurumu.UygulamaUyumsuz, null,
                UygulamaUyumsuzMetinleri.PersonelPortalda(MarkaOptions.Oku(_yapilandirma)));
        }

        // Worked example: app "teknosatis" with role "admin" gives "sales:admin", and an empty
        // role gives "sales:user".
        var scope = ComputeScope(appId, response.Rol);
        // The expiry is taken once, so the value stored with the token and the value returned to
        // the client are identical.
        var sonKullanma = DateTime.UtcNow.Add(TokenLifetime);

        try
        {
            var token = await _tokenRepository.IssueAsync(
                response.Id.Value, appId, scope, sonKullanma);

            // The with expression copies the repository response and fills only Token and
            // TokenSonKullanma, so all other fields pass through as returned.
            return new LoginSonucu(LoginDurumu.Basarili, response with
            {
                Token = token,
                TokenSonKullanma = sonKullanma
            });
        }
        catch (Exception ex)
        {
            // Şifre doğru ama oturum açılamadı: token'sız tamamlama, eski istemciler
            // için kalır (geriye dönük); hata loglanır.
            _logger.LogError(ex, "Token üretimi başarısız, login token'sız tamamlandı — kullaniciId: {Id}", response.Id);
            // The original response goes back with its token fields as the repository left them.
            return new LoginSonucu(LoginDurumu.Basarili, response);
        }
    }

    /// <summary>
    /// Portal girişleri "customer:self", diğerleri "sales:&lt;rol&gt;" kapsamı alır
    /// (rol boşsa "sales:user").
    /// </summary>
    private static string ComputeScope(string appId, string rol) =>
        appId == PortalAppId
            ? "customer:self"
            : "sales:" + (string.IsNullOrWhiteSpace(rol) ? "user" : rol);

    /// <summary>
    /// Passes straight through, including the cancellation token; this class adds no logic.
    /// </summary>
    public Task<bool> IslemEngelliMiAsync(string rol, string islemAnahtari, CancellationToken ct = default)
        => _repository.IslemEngelliMiAsync(rol, islemAnahtari, ct);
}
