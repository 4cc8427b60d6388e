namespace IsYeriApi.Application.Interfaces;

public interface IDeviceTokenRepository
{
    Task UpsertAsync(int kullaniciId, string token, string platform, string? appId, string? cihazAdi, string? osSurum, CancellationToken ct = default);

    /// <summary>
    /// Takes no user id, so unlike DeleteForKullaniciAsync it removes the token whoever owns it.
    /// </summary>
    Task DeleteAsync(string token, CancellationToken ct = default);

    /// <summary>Yalnız bu kullanıcıya aitse siler; false: böyle bir çift yok.</summary>
    Task<bool> DeleteForKullaniciAsync(string token, int kullaniciId, CancellationToken ct = default);

    Task<bool> DeleteByIdAsync(int id, CancellationToken ct = default);

    Task<IReadOnlyList<CihazPushHedefi>> GetTokensByKullaniciAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>
    /// appId is nullable, so callers may pass null here.
    /// </summary>
    Task<IReadOnlyList<DeviceTokenKaydi>> GetTokensByAppAsync(string? appId, CancellationToken ct = default);
}
