/*
 * Application contract for card payments. It covers starting 3D payments, processing the bank's 3D
 * callback form, payment status, cancel and refund by orderId, listings, bank settings,
 * commission-inclusion settings and mutabakat diagnostics. Cancel, refund and Mikro marking take
 * kullaniciId and istemciIp along with the orderId.
 */
using IsYeriApi.Contracts.Pos;

namespace IsYeriApi.Application.Interfaces;

public interface IPosService
{
    Task<IReadOnlyList<BankaPosDto>> ListBankalarAsync(int? portalKullaniciId, CancellationToken ct = default);
    Task<PosBinSonucDto> BinSorgulaAsync(string bin, CancellationToken ct = default);
    Task<Odeme3dBaslatYanitDto> Odeme3dBaslatAsync(
        OdemeBaslatIstekDto istek,
        int kullaniciId,
        string istemciIp,
        string publicBaseUrl,
        bool komisyonYansitilsin,
        bool portalMusterisi,
        CancellationToken ct = default);
    /// <summary>
    /// The callback arrives as a string dictionary of form fields, together with the same kind of
    /// publicBaseUrl that Odeme3dBaslatAsync receives.
    /// </summary>
    Task<Process3dCallbackResult> Process3dCallbackAsync(IReadOnlyDictionary<string, string> formData, string publicBaseUrl,
        CancellationToken ct = default);
    Task<OdemeDurumSorguDto> GetOdemeDurumAsync(string orderId, CancellationToken ct = default);
    Task<OdemeSonucDto> OdemeIptalAsync(string orderId, int kullaniciId, string istemciIp, CancellationToken ct = default);
    /// <summary>
    /// Takes an explicit tutar. The repository's ToplamBasariliIadeAsync provides the earlier
    /// successful refund total for the same orderId.
    /// </summary>
    Task<OdemeSonucDto> OdemeIadeAsync(string orderId, decimal tutar, int kullaniciId, string istemciIp, CancellationToken ct = default);
    /// <summary>
    /// The return type here is a non-nullable OdemeDetayDto, unlike IPosRepository.GetOdemeAsync,
    /// which can return null.
    /// </summary>
    Task<OdemeDetayDto> GetOdemeAsync(string orderId, CancellationToken ct = default);
    Task<OdemeListeleResponseDto> ListOdemelerAsync(OdemeListeleFiltre filtre, int sayfa, int sayfaBoyut, CancellationToken ct = default);
    Task<int> UpsertBankaAsync(BankaPosUpsertDto istek, CancellationToken ct = default);
    Task<bool> DeleteBankaAsync(int bankaPosAyarId, CancellationToken ct = default);
    Task<bool> MikroAktarildiIsaretleAsync(string orderId, string makbuzSeri, string makbuzNo, int kullaniciId, string istemciIp,
        CancellationToken ct = default);
    Task<PosOzetDto> GetOzetAsync(DateTime baslangic, DateTime bitis, CancellationToken ct = default);
    Task<KomisyonDahilCozumDto> GetKomisyonDahilCozumAsync(string cariKod, int kullaniciId, int bankaPosAyarId, CancellationToken ct = default);
    Task<KomisyonDahilAyarlarDto> GetKomisyonDahilAyarlarAsync(CancellationToken ct = default);
    Task UpsertKomisyonDahilAsync(KomisyonDahilUpsertDto dto, int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PosKullaniciDto>> ListKullanicilarAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes day counts and an enFazla cap, whereas the matching repository query takes a UTC
    /// DateTime window.
    /// </summary>
    Task<MutabakatTaniRaporDto> MutabakatTaniAsync(int gunGeriye, int gunIleri, int enFazla, CancellationToken ct = default);
}
