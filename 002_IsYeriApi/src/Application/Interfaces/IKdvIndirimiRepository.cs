/*
 * Offers a preview and an apply step over the same KdvIndirimiIstek; only the apply step records
 * the user's id and name.
 */
using IsYeriApi.Contracts.Belge;

namespace IsYeriApi.Application.Interfaces;

public interface IKdvIndirimiRepository
{
    Task<KdvIndirimiOnizleme> OnizleAsync(KdvIndirimiIstek istek, CancellationToken ct = default);
    Task<KdvIndirimiSonuc> UygulaAsync(KdvIndirimiIstek istek, int kullaniciId, string kullaniciAdi, CancellationToken ct = default);
}
