using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Geliştirici Sistem Nabzı: sağlık ve kullanım özeti ile kullanıcıların cihazları.</summary>
public interface IGelistiriciNabizRepository
{
    Task<NabizDto> NabziGetirAsync(bool cihazlarDahil = true, NabizBolumKumesi? bolumler = null, CancellationToken ct = default);

    Task<IReadOnlyList<NabizKullaniciCihazlariDto>> CihazlariGetirAsync(string? grup, CancellationToken ct = default);
}
