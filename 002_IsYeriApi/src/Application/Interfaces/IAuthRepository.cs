/*
 * Returns a nullable LoginResponseDto for a login request and answers IslemEngelliMiAsync for a
 * rol and islemAnahtari pair.
 */
using IsYeriApi.Contracts.Auth;

namespace IsYeriApi.Application.Interfaces;

public interface IAuthRepository
{
    Task<LoginResponseDto?> LoginAsync(LoginRequest request);

    Task<bool> IslemEngelliMiAsync(string rol, string islemAnahtari, CancellationToken ct = default);
}
