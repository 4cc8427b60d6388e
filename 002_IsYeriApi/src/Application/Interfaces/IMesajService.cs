/*
 * Declares the messaging operations callers use; every method takes the acting user's id, so
 * access can be decided per user, and most map onto a repository call of the same name. Unlike the
 * repository, KonusmaGetirAsync and MesajlariListeleAsync return nullable results, and the status,
 * edit, delete and member calls return bool.
 */
using IsYeriApi.Contracts.Messaging;

namespace IsYeriApi.Application.Interfaces;

public interface IMesajService
{
    Task<KonusmaOlusturResponse> KonusmaOlusturAsync(int gonderenKullaniciId, KonusmaOlusturRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<KonusmaDto>> KonusmalariListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task<KonusmaDto?> KonusmaGetirAsync(long konusmaId, int kullaniciId, CancellationToken ct = default);
    Task<bool> KonusmaDurumGuncelleAsync(long konusmaId, int kullaniciId, string durum, CancellationToken ct = default);
    Task<MesajDto> MesajGonderAsync(long konusmaId, int gonderenKullaniciId, MesajGonderRequest request, CancellationToken ct = default);
    Task<MesajListResponse?> MesajlariListeleAsync(long konusmaId, int kullaniciId, long? sinceId, long? beforeId, int take, CancellationToken ct = default);
    /// <summary>
    /// Takes the conversation id as well as the message id, while the repository edit takes only
    /// the message id and the sender.
    /// </summary>
    Task<bool> MesajDuzenleAsync(long konusmaId, long mesajId, int kullaniciId, string yeniIcerik, CancellationToken ct = default);
    Task<bool> MesajSilAsync(long konusmaId, long mesajId, int kullaniciId, CancellationToken ct = default);
    Task OkunduIsaretleAsync(long konusmaId, int kullaniciId, long sonOkunanMesajId, CancellationToken ct = default);

    Task<bool> UyeEkleAsync(long konusmaId, int isleyenKullaniciId, IReadOnlyList<int> kullaniciIdleri, CancellationToken ct = default);
    /// <summary>
    /// Separates the acting user (isleyenKullaniciId) from the user being removed
    /// (hedefKullaniciId); the repository removal takes only the latter.
    /// </summary>
    Task<bool> UyeCikarAsync(long konusmaId, int isleyenKullaniciId, int hedefKullaniciId, CancellationToken ct = default);

    /// <summary>Secili hedef kullanicilara toplu duyuru gonderir.</summary>
    Task<long> DuyuruGonderAsync(int gonderenKullaniciId, DuyuruGonderRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes no presence window, unlike the repository method of the same name, which needs
    /// presenceTtlSaniye.
    /// </summary>
    Task<IReadOnlyList<MesajlasilabilirKullaniciDto>> MesajlasilabilirKullanicilariGetirAsync(int isleyenKullaniciId, CancellationToken ct = default);
}
