/*
 * Service layer over the notification feeds. Its getters take only a scope and a user id, with no
 * since or last-seen times, and return list wrappers. MarkOkunduAsync records a read mark for a
 * user and tipi.
 */
using IsYeriApi.Contracts.Bildirim;

namespace IsYeriApi.Application.Interfaces;

public interface IBildirimService
{
    Task<OnayBildirimListesi> GetOnaylariAsync(BildirimFiltreScope scope, int currentUserId, CancellationToken ct = default);

    Task<TahsilatCekSenetBildirimListesi> GetTahsilatCekSenetAsync(BildirimFiltreScope scope, int currentUserId, CancellationToken ct = default);

    Task<KagitBittiBildirimListesi> GetKagitBittiAsync(int currentUserId, CancellationToken ct = default);

    Task MarkOkunduAsync(int kullaniciId, string tipi, CancellationToken ct = default);
}
