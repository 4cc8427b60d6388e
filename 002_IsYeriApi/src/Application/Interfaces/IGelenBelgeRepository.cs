namespace IsYeriApi.Application.Interfaces;

/// <summary>Gelen e-belgelerin ERP tarafı: VKN → cari eşleşmesi, işlenmiş/reddedilmiş belgeler, defter faturaları.</summary>
public interface IGelenBelgeRepository
{
    Task<IReadOnlyList<GelenBelgeCariKaydi>> VknCarileriAsync(IReadOnlyCollection<string> vknler, CancellationToken ct = default);

    /// <summary>Verilen UUID'lerden artık taslak beklemeyenler (reddedilmiş/iptal ya da cari harekete işlenmiş).</summary>
    Task<IReadOnlyCollection<string>> BeklemeyenUuidlerAsync(IReadOnlyCollection<string> uuidler, CancellationToken ct = default);

    Task<string?> CariVknAsync(string cariKod, CancellationToken ct = default);

    Task<IReadOnlyList<DefterDalrezaFaturasi>> DefterdekiDalrezaFaturalariAsync(
        IReadOnlyCollection<string> vknler, DateTime baslangic, DateTime bitis, CancellationToken ct = default);
}
