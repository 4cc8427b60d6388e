using IsYeriApi.Application.Interfaces;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Tests;

/// <summary>Token'ı verilen kurala göre tanıyan token deposu; uzatmaları kaydeder, öbür yazan işlemler testlerde çağrılmaz.</summary>
internal sealed class SabitToken(Func<string, TokenValidationResult?> tani) : IAuthTokenRepository
{
    /// <summary>Her token'ı aynı kimlikle tanır.</summary>
    public SabitToken(TokenValidationResult kimlik) : this(_ => kimlik) { }

    /// <summary>
    /// Records every extension in call order, so tests can check which token was extended and to
    /// what expiry.
    /// </summary>
    public List<(string Token, DateTime YeniSonKullanmaUtc)> Uzatilan { get; } = [];

    /// <summary>
    /// Returning null from the rule makes that token unrecognised.
    /// </summary>
    public Task<TokenValidationResult?> ValidateAsync(string token, CancellationToken ct = default) => Task.FromResult(tani(token));
    /// <summary>
    /// The write operations throw, so a test that reaches one fails instead of passing silently.
    /// </summary>
    public Task<string> IssueAsync(int kullaniciId, string appId, string scope, DateTime sonKullanmaUtc, CancellationToken ct = default) => throw new NotSupportedException();
    public Task RevokeAsync(string token, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> RevokeAllForUserAsync(int kullaniciId, SqlConnection conn, SqlTransaction? tx, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> PurgeExpiredAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task UzatAsync(string token, DateTime yeniSonKullanmaUtc, CancellationToken ct = default)
    {
        Uzatilan.Add((token, yeniSonKullanmaUtc));
        return Task.CompletedTask;
    }
}
