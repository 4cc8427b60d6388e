/*
 * Returns check and promissory note portfolio lists from the repository and adds an image count to
 * each row. The count is found in a shared image store by the row's Guid string. The three list
 * methods all pass through the same enrichment step. The summary and existence checks return the
 * repository result unchanged.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.CekSenet;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Çek & senet portföy servisi. Listelerdeki <c>GorselSayisi</c> alanını
/// <see cref="CekGorselDeposu"/> sayılarıyla, Dto'nun <c>Guid</c> alanına göre doldurur.
/// </summary>
public class CekSenetService : ICekSenetService
{
    private readonly ICekSenetRepository _repository;
    private readonly CekGorselDeposu _gorselDeposu;

    public CekSenetService(ICekSenetRepository repository, CekGorselDeposu gorselDeposu)
    {
        _repository = repository;
        _gorselDeposu = gorselDeposu;
    }

    /// <summary>
    /// Each list method awaits the repository first and then sends the list through
    /// GorselSayisiIsle.
    /// </summary>
    public async Task<IReadOnlyList<CekSenetDto>> GetPortfoyAsync(bool vadesiGecenlerDahil = false, CancellationToken ct = default) =>
        GorselSayisiIsle(await _repository.GetPortfoyAsync(vadesiGecenlerDahil, ct));

    public async Task<IReadOnlyList<CekSenetDto>> GetCikislarAsync(CancellationToken ct = default) =>
        GorselSayisiIsle(await _repository.GetCikislarAsync(ct));

    public async Task<IReadOnlyList<CekSenetDto>> GetFirmaCekleriAsync(CancellationToken ct = default) =>
        GorselSayisiIsle(await _repository.GetFirmaCekleriAsync(ct));

    public Task<CekSenetOzetDto> GetOzetAsync(CancellationToken ct = default) =>
        _repository.GetOzetAsync(ct);

    public Task<bool> CekVarMiAsync(Guid guid, CancellationToken ct = default) =>
        _repository.CekVarMiAsync(guid, ct);

    /// <summary>
    /// Depoda görsel sayısı bulunan satırlara bu sayıyı yazar.
    /// Depo ya da liste boşsa liste aynen döner.
    /// </summary>
    private IReadOnlyList<CekSenetDto> GorselSayisiIsle(IReadOnlyList<CekSenetDto> liste)
    {
        // The store's counts are read once for each list, not once per row.
        var sayilar = _gorselDeposu.Sayilar();
        // In this case the repository's own list instance is returned, with no copy made.
        if (sayilar.Count == 0 || liste.Count == 0) return liste;

        var sonuc = new List<CekSenetDto>(liste.Count);
        foreach (var kayit in liste)
        {
            // Depo anahtarları küçük harfle kıyaslanır
            sonuc.Add(kayit.Guid is { Length: > 0 } rawGuid && sayilar.TryGetValue(rawGuid.ToLowerInvariant(), out var n)
                ? kayit with { GorselSayisi = n }
                : kayit);
        }
        return sonuc;
    }
}
