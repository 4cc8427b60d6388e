using IsYeriApi.Contracts.Belge;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Cari Virman — kaynak cariden seçilen belgeler hedef cariye aktarılır.
/// </summary>
public interface ICariVirmanRepository
{
    /// <summary>
    /// The preview runs on the same request as apply, so it can be shown before the transfer is
    /// made.
    /// </summary>
    Task<CariVirmanOnizleme> OnizleAsync(CariVirmanIstek istek, CancellationToken ct = default);
    Task<CariVirmanSonuc> UygulaAsync(CariVirmanIstek istek, int kullaniciId, string kullaniciAdi, CancellationToken ct = default);
}
