using IsYeriApi.Contracts.GelenBelge;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Gelen e-belgeler (taslak alış faturaları / irsaliyeler). plasiyerTemsilciKodlari null ise
/// süzgeç yoktur: bütün cariler görünür.
/// </summary>
public interface IGelenBelgeService
{
    Task<GelenBelgeListeSonucu> ListeleAsync(MikroGelenBelgeTuru tur, string? plasiyerTemsilciKodlari,
        bool yenile, CancellationToken ct = default);

    Task<CariTaslakToplamlariYaniti> CariTaslakToplamlariAsync(string? plasiyerTemsilciKodlari,
        CancellationToken ct = default);

    Task<GelenBelgeListeSonucu> CariTaslakFaturalarAsync(string cariKod, CancellationToken ct = default);

    /// <summary>Taslak faturaların carilerin bakiyesine tahmini etkisi.</summary>
    Task<TaslakBakiyeEtkileriSonucu> TaslakBakiyeEtkileriAsync(string? plasiyerTemsilciKodlari,
        CancellationToken ct = default);

    /// <summary>Özet önbelleğini ısıtır; yeni eklenen belge sayısını döner.</summary>
    Task<int> OnbellegiIsitAsync(CancellationToken ct = default);
}
