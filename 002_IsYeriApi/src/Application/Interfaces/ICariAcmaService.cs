/*
 * Service contract for opening a cari. The VKN query also takes the caller's identity, and Iller
 * is the only synchronous member. CariAcAsync carries the user id and name, an optional
 * mikroKullaniciNo and an optional zorunluTemsilciKodu alongside the request.
 */
using IsYeriApi.Contracts.Cari;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Cari açma — VKN/TCKN sorgusu, kod ön izleme ve cari kartı yazma.
/// </summary>
public interface ICariAcmaService
{
    Task<CariVknSorguSonucu> VknSorgulaAsync(string vkn, TokenValidationResult identity, CancellationToken ct = default);
    IReadOnlyList<CariIlDto> Iller();
    Task<IReadOnlyList<string>> PlasiyerAdlariAsync(CancellationToken ct = default);
    Task<CariVergiDaireleriSonucu> VergiDaireleriAsync(string plaka, CancellationToken ct = default);
    Task<CariKodOnizlemeDto> KodOnizlemeAsync(string plaka, CancellationToken ct = default);
    Task<CariAcmaSonucu> CariAcAsync(CariAcmaIstek istek, int kullaniciId, string kullaniciAdi, short? mikroKullaniciNo, string? zorunluTemsilciKodu, CancellationToken ct = default);
}
