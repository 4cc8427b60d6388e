using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Lisans panelinin destek hesabı emrini veritabanında uygular.</summary>
public interface IGelistiriciHesabiRepository
{
    Task<GelistiriciHesapKarari> UygulaAsync(string sifreHash, string emir, short? mikroNo = null, CancellationToken ct = default);
}
