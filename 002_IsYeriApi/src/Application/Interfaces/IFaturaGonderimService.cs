using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Faturanın GİB'e gönderimi: durum, numara kayması onayı ve canlı gönderim.</summary>
public interface IFaturaGonderimService
{
    Task<FaturaGonderimDurumDto> DurumAsync(string seri, int sira, CancellationToken ct = default);
    /// <summary>
    /// kullanici may be null; the confirmation concerns a numbering shift, not sending.
    /// </summary>
    Task<FaturaNumaraOnaySonucu> NumaraOnaylaAsync(string seri, int sira, string? kullanici, CancellationToken ct = default);
    /// <summary>
    /// kullanici may be null here as well.
    /// </summary>
    Task<FaturaGonderSonucDto> GonderAsync(string seri, int sira, string? kullanici, CancellationToken ct = default);
}
