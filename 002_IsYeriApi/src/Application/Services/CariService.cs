/*
 * Serves customer account (cari) queries by passing almost every call straight to the repository.
 * Two methods add their own steps. The POS search runs two repository searches at once and merges
 * their results into one list. The summary trend first asks the incoming-document service for the
 * estimated balance effects of draft documents, with a five-second limit, and then hands those
 * effects to the repository's trend query.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Pos;

namespace IsYeriApi.Application.Services;

public class CariService : ICariService
{
    private readonly ICariRepository _repository;
    private readonly IGelenBelgeService _gelenBelgeService;

    // IGelenBelgeService, GetOzetTrendAsync'in taslak belgelerin tahmini
    // bakiye etkilerini trend sorgusuna iletebilmesi için gerekli.
    public CariService(
        ICariRepository repository,
        IGelenBelgeService gelenBelgeService)
    {
        _repository = repository;
        _gelenBelgeService = gelenBelgeService;
    }

    public Task<IReadOnlyList<CariSummaryDto>> GetCarilerAsync(
        string? temsilciKodu,
        bool bekleyenIrsaliyeleriEkle = false,
        bool kod320Ekle = false)
    {
        return _repository.GetCarilerAsync(temsilciKodu, bekleyenIrsaliyeleriEkle, kod320Ekle);
    }

    public Task<CariSummaryDto?> GetCariByKodAsync(string kod) =>
        _repository.GetCariByKodAsync(kod);

    public Task<CariIletisimDto?> GetCariIletisimAsync(string kod, CancellationToken ct = default) =>
        _repository.GetCariIletisimAsync(kod, ct);

    public Task<IReadOnlyList<CariHareketDto>> GetHareketlerAsync(string kod, int? limit, bool bekleyenIrsaliyeleriEkle, string? srmrkKodu) =>
        _repository.GetHareketlerAsync(kod, limit, bekleyenIrsaliyeleriEkle, srmrkKodu);

    public Task<IReadOnlyList<CariHareketKalemDto>> GetHareketKalemleriAsync(string kod, string seri, int sira) =>
        _repository.GetHareketKalemleriAsync(kod, seri, sira);

    public Task<IReadOnlyList<CariHareketKalemDto>> GetHareketDetayAsync(string kod, int evrakTip, int sira, string seri, string? srmrkKodu) =>
        _repository.GetHareketDetayAsync(kod, evrakTip, sira, seri, srmrkKodu);

    /// <summary>
    /// The fourth repository argument is false here and true in PosCariAraAsync; only kod320Ekle is
    /// forwarded from the caller.
    /// </summary>
    public Task<IReadOnlyList<CariSummaryDto>> AraAsync(string metin, int limit, string? temsilciKodu, bool kod320Ekle = false) =>
        _repository.AraAsync(metin, limit, temsilciKodu, false, kod320Ekle);

    public async Task<IReadOnlyList<PosCariAramaDto>> PosCariAraAsync(string metin, int limit, string? temsilciKodu)
    {
        // Both tasks start before either is awaited, so the two searches run concurrently.
        var resmiGorevi = _repository.AraAsync(metin, limit, temsilciKodu, true, false);
        var grGorevi = _repository.GrSrmAraAsync(metin, limit, temsilciKodu);

        // WhenAll waits for both searches; if either one faults, the exception surfaces here and
        // no merged list is returned.
        await Task.WhenAll(resmiGorevi, grGorevi);

        // Both tasks have already completed, so these awaits only read their results.
        var resmiRaw = await resmiGorevi;
        var grRaw = await grGorevi;

        // The capacity is pre-sized to the combined count so the list never has to grow.
        var sonuc = new List<PosCariAramaDto>(resmiRaw.Count + grRaw.Count);

        foreach (var r in resmiRaw)
        {
            // Official rows are tagged "RESMI" with a null SrmrkKodu, and a null code or title
            // becomes an empty string.
            sonuc.Add(new PosCariAramaDto
            {
                Tip = "RESMI",
                CariKod = r.Kod ?? "",
                Unvan = r.Unvan ?? "",
                SrmrkKodu = null,
                GrupKodu = r.GrupKodu,
                CariDetay = r.CariDetay,
                Bakiye = r.Bakiye
            });
        }

        // GR rows already come back as PosCariAramaDto, so they are appended unchanged after all
        // the official rows.
        sonuc.AddRange(grRaw);
        return sonuc;
    }

    // Taslak belgelerin tahmini bakiye etkileri aynı istek içinde okunup
    // trend sorgusuna iletilir.
    public async Task<CariTrendDto> GetOzetTrendAsync(string temsilciKodu, int gun, CariGrupSuzgeci? grupSuzgeci = null, CancellationToken ct = default)
    {
        // Taslak tahmini süre sınırlı — geçici gecikme/arıza trend isteğini bloklamasın
        IReadOnlyList<TaslakBakiyeEtkisi> etkiler = [];
        try
        {
            // The linked token cancels when the caller cancels or after five seconds, whichever
            // happens first.
            using var butce = CancellationTokenSource.CreateLinkedTokenSource(ct);
            butce.CancelAfter(TimeSpan.FromSeconds(5));
            // Null is passed as the first argument, and only the Etkiler list of the result is
            // kept.
            var tahmin = await _gelenBelgeService.TaslakBakiyeEtkileriAsync(null, butce.Token);
            etkiler = tahmin.Etkiler;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Hata olursa veya 5 sn dolduysa taslak etkisi olmadan devam et.
        }

        // The caller's token is used here, not the five-second one, so the time limit applies only
        // to the draft estimate. On timeout or failure, etkiler is still the empty list.
        return await _repository.GetOzetTrendAsync(temsilciKodu, gun, etkiler, grupSuzgeci, ct);
    }
}
