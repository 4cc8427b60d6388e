using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Arka plan GİB kuyruğunun veri erişimi.</summary>
public interface IFaturaKuyrukRepository
{
    Task<FaturaKuyrukAyari> AyarGetirAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a nullable row, so queueing may yield nothing.
    /// </summary>
    Task<FaturaKuyrukSatiri?> SirayaAlAsync(string seri, int sira, int? kullaniciId,
        string? kullaniciAd, CancellationToken ct = default);

    Task<bool> VazgecAsync(string seri, int sira, CancellationToken ct = default);

    Task<FaturaKuyrukSatiri?> SatirAsync(string seri, int sira, CancellationToken ct = default);

    Task<IReadOnlyList<FaturaKuyrukSatiri>> ListeAsync(bool yalnizAcik, int enFazla,
        CancellationToken ct = default);

    /// <summary>
    /// enFazla caps how many rows are returned for repair.
    /// </summary>
    Task<IReadOnlyList<FaturaKuyrukSatiri>> OnarilacakSatirlarAsync(int enFazla, CancellationToken ct = default);

    Task<bool> UuidYazAsync(string seri, int sira, string uuid, CancellationToken ct = default);

    Task<string?> UuidOkuAsync(string seri, int sira, CancellationToken ct = default);

    Task<IReadOnlyList<FaturaUuidKaydi>> UuidliSatirlarAsync(int gunPenceresi, int enFazla, CancellationToken ct = default);

    /// <summary>
    /// Takes the queue row id (long), not seri/sira.
    /// </summary>
    Task<bool> OtomatikSirayaAlAsync(long id, string? neden, CancellationToken ct = default);

    Task DenemeBasladiAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// gibNo and hata are optional and default to null.
    /// </summary>
    Task DurumYazAsync(long id, string durum, string? gibNo = null, string? hata = null,
        CancellationToken ct = default);

    Task BeklemeYazAsync(long id, string? neden, CancellationToken ct = default);

    /// <summary>
    /// Pausing needs a reason.
    /// </summary>
    Task DuraklatAsync(string neden, CancellationToken ct = default);

    /// <summary>
    /// Resuming records an optional user id.
    /// </summary>
    Task DevamEtAsync(int? kullaniciId, CancellationToken ct = default);

    Task KosuDamgalaAsync(string sonuc, CancellationToken ct = default);
}
