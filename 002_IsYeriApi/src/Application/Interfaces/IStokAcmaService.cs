using IsYeriApi.Contracts.Stok;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Service side of stock opening: form options, code availability and creating the card.
/// </summary>
public interface IStokAcmaService
{
    /// <summary>Stok açma formunun seçeneklerini getirir.</summary>
    Task<StokAcmaSecenekleriSonucu> SecenekleriGetirAsync(bool acmaAcik, CancellationToken ct = default);

    /// <summary>Kodun kullanılabilir olup olmadığını denetler.</summary>
    Task<StokKodMusaitDto> KodMusaitMiAsync(string kod, CancellationToken ct = default);

    /// <summary>Girdiyi hazırlayıp yeni stok kartını açar.</summary>
    Task<StokAcmaSonucu> StokAcAsync(StokAcmaIstek istek, int kullaniciId, string kullaniciAdi,
        short? mikroKullaniciNo, CancellationToken ct = default);
}
