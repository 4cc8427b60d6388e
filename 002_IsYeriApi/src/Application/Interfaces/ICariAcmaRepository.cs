/*
 * Data access for opening a cari. It covers matches for a VKN/TCKN, plasiyer names, tax offices by
 * plaka, a preview of the next code, and a lookup of an existing cari code by a request Guid.
 * CariAcAsync writes the new cari and returns its code.
 */
using IsYeriApi.Contracts.Cari;

namespace IsYeriApi.Application.Interfaces;

public interface ICariAcmaRepository
{
    Task<IReadOnlyList<CariVknEslesmesiDto>> VknEslesmeleriAsync(string vknTckn, CancellationToken ct = default);
    Task<IReadOnlyList<string>> PlasiyerAdlariAsync(CancellationToken ct = default);
    Task<CariVergiDaireleriSonucu> VergiDaireleriAsync(string plaka, CancellationToken ct = default);
    Task<string> SonrakiKodOnizlemeAsync(string plaka, CancellationToken ct = default);
    Task<string?> IstekKimligiIleCariKoduAsync(Guid istekKimligi, CancellationToken ct = default);
    Task<string> CariAcAsync(CariAcmaGirdisi girdi, CancellationToken ct = default);
}
