using IsYeriApi.Contracts.GeriBildirim;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Geri bildirim konuları ve yazışmaları. gelistirici true ise işlem geliştirici tarafı adına
/// yapılır (okundu işareti, mesajın yönü).
/// </summary>
public interface IGeriBildirimRepository
{
    /// <returns>Yeni konunun id'si.</returns>
    Task<long> OlusturAsync(int kullaniciId, string kategori, string baslik, string icerik, string? cihazMeta, CancellationToken ct = default);

    Task<IReadOnlyList<int>> GelistiriciIdleriniGetirAsync(CancellationToken ct = default);

    Task<IReadOnlyList<GeriBildirimOzetDto>> KullaniciListesiAsync(int kullaniciId, CancellationToken ct = default);

    Task<IReadOnlyList<GeriBildirimOzetDto>> YonetimListesiAsync(CancellationToken ct = default);

    Task<GeriBildirimDetayDto?> DetayGetirAsync(long id, bool gelistirici, CancellationToken ct = default);

    Task OkunduIsaretleAsync(long id, bool gelistirici, CancellationToken ct = default);

    /// <returns>acik · cevaplandi · cozuldu; konu yoksa null.</returns>
    Task<string?> DurumGetirAsync(long id, CancellationToken ct = default);

    Task MesajEkleAsync(long id, int gonderenId, bool gelistirici, string icerik, CancellationToken ct = default);

    Task DurumGuncelleAsync(long id, string durum, int? cozenId, CancellationToken ct = default);

    /// <returns>Konuyu açan kullanıcının id'si; konu yoksa null.</returns>
    Task<int?> SahibiGetirAsync(long id, CancellationToken ct = default);

    Task<int> GelistiriciOkunmamisToplamAsync(CancellationToken ct = default);

    Task<int> KullaniciOkunmamisToplamAsync(int kullaniciId, CancellationToken ct = default);
}
