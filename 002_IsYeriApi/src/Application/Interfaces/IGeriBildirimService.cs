using IsYeriApi.Contracts.GeriBildirim;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Geri bildirim (destek kutusu): kullanıcı konu açar ve yazışır, geliştirici yanıtlar ve çözer;
/// karşı tarafa push gider.
/// </summary>
public interface IGeriBildirimService
{
    Task<long> OlusturAsync(int kullaniciId, GeriBildirimOlusturIstek istek, CancellationToken ct = default);
    Task<IReadOnlyList<GeriBildirimOzetDto>> KullaniciListesiAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<GeriBildirimOzetDto>> YonetimListesiAsync(CancellationToken ct = default);

    /// <summary>Erişim yoksa ya da kayıt yoksa null; bulunursa görüntüleyen taraf için okundu işaretlenir.</summary>
    Task<GeriBildirimDetayDto?> DetayGetirAsync(long id, int kullaniciId, bool gelistirici, CancellationToken ct = default);

    /// <summary>Erişim yoksa false; çözülmüş konuya mesaj <see cref="InvalidOperationException"/> verir.</summary>
    Task<bool> MesajEkleAsync(long id, int kullaniciId, bool gelistirici, string? icerik, CancellationToken ct = default);

    Task<bool> CozAsync(long id, int gelistiriciId, CancellationToken ct = default);
    Task<int> OkunmamisAsync(int kullaniciId, bool gelistirici, CancellationToken ct = default);
}
