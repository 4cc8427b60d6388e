/*
 * Data access for three notification feeds: approvals, tahsilat cheque/note items and kagit-bitti
 * items. Each feed has a list query from sinceUtc and a count query that also takes a nullable
 * sonGorulenUtc. The first two feeds are narrowed by a BildirimFiltreScope and currentUserId,
 * while the kagit-bitti feed is filtered by time alone. GetSonGorulenAsync and
 * UpsertSonGorulenAsync keep a last-seen time per user and tipi, and SyncMikroOnaylariAsync
 * returns an int after syncing approvals from sinceUtc.
 */
using IsYeriApi.Contracts.Bildirim;

namespace IsYeriApi.Application.Interfaces;

public interface IBildirimRepository
{
    Task<IReadOnlyList<OnayBildirimDto>> GetOnaylarAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, CancellationToken ct = default);

    Task<int> GetOkunmamisSayiAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default);

    Task<IReadOnlyList<TahsilatCekSenetBildirimDto>> GetTahsilatCekSenetAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, CancellationToken ct = default);

    Task<int> GetTahsilatCekSenetOkunmamisSayiAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default);

    Task<IReadOnlyList<KagitBittiBildirimDto>> GetKagitBittiAsync(DateTime sinceUtc, CancellationToken ct = default);

    Task<int> GetKagitBittiOkunmamisSayiAsync(DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default);

    Task<DateTime?> GetSonGorulenAsync(int kullaniciId, string tipi, CancellationToken ct = default);

    Task UpsertSonGorulenAsync(int kullaniciId, string tipi, DateTime zamanUtc, CancellationToken ct = default);

    Task<int> SyncMikroOnaylariAsync(DateTime sinceUtc, CancellationToken ct = default);
}
