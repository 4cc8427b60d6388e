using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Kilit cozucu arayuzu.</summary>
public interface IKilitCozucuRepository
{
    /// <summary>Kilit durumunu cozumler.</summary>
    Task<KilitCozumu> CozAsync(bool kur, CancellationToken ct = default);
}
