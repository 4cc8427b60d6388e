using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Pos;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kendi POS üzerinden tek istekte Non-3D çekim yapan servis.
/// </summary>
public interface IPosNon3dService
{
    /// <summary>
    /// PosNon3dOptions is passed on each call rather than held by the service, so the caller
    /// chooses which settings apply.
    /// </summary>
    Task<OdemeSonucDto> Non3dCekAsync(
        Non3dCekimIstekDto istek,
        int kullaniciId,
        string kullaniciAdi,
        string istemciIp,
        PosNon3dOptions ayar,
        CancellationToken ct = default);
}
