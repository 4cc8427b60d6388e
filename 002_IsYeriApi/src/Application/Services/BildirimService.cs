/*
 * Serves three in-app notification feeds: order approvals, cheque/note collections and
 * paper-finished records. Each feed is limited to the last seven days and comes with an unread
 * count measured against the user's last-seen time for that feed type. Every read method computes
 * the window start and loads the last-seen time keyed by one of the type constants. It then asks
 * the repository for records and the unread count using that same window and last-seen value.
 * MarkOkunduAsync writes the current UTC time as the last-seen value, which the next read passes
 * back to the repository. The paper-finished feed also adds a per-record approval count from the
 * pricing repository.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Bildirim;

namespace IsYeriApi.Application.Services;

/// <summary>
/// In-app bildirimler: siparis onayi, tahsilat (cek/senet) ve kagit bitti listeleri,
/// son gorulen zamana gore okunmamis sayisiyla birlikte; pencere <see cref="PencereSuresi"/>.
/// </summary>
public class BildirimService : IBildirimService
{
    private readonly IBildirimRepository _repo;
    private readonly IIrsaliyeFiyatlamaRepository _fiyatlamaRepo;

    /// <summary>
    /// These strings key the last-seen rows. A type passed to MarkOkunduAsync must match one of
    /// them after trimming, or no read method will ever see the update. A blank type falls back to
    /// siparis_onay.
    /// </summary>
    public const string TipiSiparisOnay = "siparis_onay";
    public const string TipiTahsilatCekSenet = "tahsilat_cek_senet";
    public const string TipiKagitBitti = "kagit_bitti";

    // Bildirimler son 7 gunle sinirli.
    private static readonly TimeSpan PencereSuresi = TimeSpan.FromDays(7);

    public BildirimService(IBildirimRepository repo, IIrsaliyeFiyatlamaRepository fiyatlamaRepo)
    {
        _repo = repo;
        _fiyatlamaRepo = fiyatlamaRepo;
    }

    /// <inheritdoc />
    public async Task<OnayBildirimListesi> GetOnaylariAsync(
        BildirimFiltreScope scope,
        int currentUserId,
        CancellationToken ct = default)
    {
        // Computed once so the record list and the unread count cover exactly the same window.
        var sinceUtc = DateTime.UtcNow - PencereSuresi;

        var sonGorulen = await _repo.GetSonGorulenAsync(
            currentUserId, TipiSiparisOnay, ct);

        var kayitlar = await _repo.GetOnaylarAsync(scope, currentUserId, sinceUtc, ct);
        var okunmamisSayi = await _repo.GetOkunmamisSayiAsync(scope, currentUserId, sinceUtc, sonGorulen, ct);

        return new OnayBildirimListesi
        {
            Kayitlar = kayitlar,
            OkunmamisSayi = okunmamisSayi,
            SonGorulenZaman = sonGorulen,
        };
    }

    /// <inheritdoc />
    public async Task<TahsilatCekSenetBildirimListesi> GetTahsilatCekSenetAsync(
        BildirimFiltreScope scope,
        int currentUserId,
        CancellationToken ct = default)
    {
        var sinceUtc = DateTime.UtcNow - PencereSuresi;
        var sonGorulen = await _repo.GetSonGorulenAsync(
            currentUserId, TipiTahsilatCekSenet, ct);
        var kayitlar = await _repo.GetTahsilatCekSenetAsync(scope, currentUserId, sinceUtc, ct);
        var okunmamisSayi = await _repo.GetTahsilatCekSenetOkunmamisSayiAsync(
            scope, currentUserId, sinceUtc, sonGorulen, ct);

        return new TahsilatCekSenetBildirimListesi
        {
            Kayitlar = kayitlar,
            OkunmamisSayi = okunmamisSayi,
            SonGorulenZaman = sonGorulen,
        };
    }

    /// <summary>
    /// Kagit bitti bildirimleri; her kayda o gun o kullanicinin onayladigi kayit sayisi eklenir.
    /// </summary>
    public async Task<KagitBittiBildirimListesi> GetKagitBittiAsync(
        int currentUserId,
        CancellationToken ct = default)
    {
        var sinceUtc = DateTime.UtcNow - PencereSuresi;
        var sonGorulen = await _repo.GetSonGorulenAsync(
            currentUserId, TipiKagitBitti, ct);
        // Unlike the other feeds, neither this query nor its unread count takes a scope or user.
        // Only the last-seen time is per user.
        var kayitlar = await _repo.GetKagitBittiAsync(sinceUtc, ct);
        var okunmamis = await _repo.GetKagitBittiOkunmamisSayiAsync(sinceUtc, sonGorulen, ct);

        var zenginlestirilmis = new List<KagitBittiBildirimDto>(kayitlar.Count);
        foreach (var k in kayitlar)
        {
            ct.ThrowIfCancellationRequested();
            int onaylanan;
            try
            {
                // One repository call per record. Cancellation is rethrown, but any other failure
                // counts as 0 so a single bad lookup does not drop the whole list.
                onaylanan = await _fiyatlamaRepo.GetOnaylarimSayisiAsync(k.Gun, k.KullaniciId);
            }
            catch (OperationCanceledException) { throw; }
            catch { onaylanan = 0; }
            zenginlestirilmis.Add(k with { OnaylananSayi = onaylanan });
        }

        return new KagitBittiBildirimListesi
        {
            Kayitlar = zenginlestirilmis,
            OkunmamisSayi = okunmamis,
            SonGorulenZaman = sonGorulen,
        };
    }

    /// <inheritdoc />
    public Task MarkOkunduAsync(int kullaniciId, string tipi, CancellationToken ct = default)
        => _repo.UpsertSonGorulenAsync(
            kullaniciId,
            string.IsNullOrWhiteSpace(tipi) ? TipiSiparisOnay : tipi.Trim(),
            DateTime.UtcNow,
            ct);
}
