/*
 * Service twin of IAuthRepository, except that LoginAsync returns a LoginSonucu rather than a
 * nullable DTO.
 */
using IsYeriApi.Contracts.Auth;

namespace IsYeriApi.Application.Interfaces;

public interface IAuthService
{
    Task<LoginSonucu> LoginAsync(LoginRequest request);

    Task<bool> IslemEngelliMiAsync(string rol, string islemAnahtari, CancellationToken ct = default);
}
