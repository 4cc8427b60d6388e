/*
 * Service contract for the tahsilat raporu, satış faturaları, tahsilat makbuzları and hedef
 * upserts. Its four signatures match IPlasiyerRepository one for one, and none accepts a
 * CancellationToken.
 */
using IsYeriApi.Contracts.Plasiyer;

namespace IsYeriApi.Application.Interfaces;

public interface IPlasiyerService
{
    Task<IReadOnlyList<PlasiyerTahsilatRaporuDto>> GetTahsilatRaporuAsync(DateTime baslangic, DateTime bitis, string kullaniciAdi);
    Task UpsertHedefAsync(PlasiyerHedefUpsertRequest request);
    Task<IReadOnlyList<PlasiyerSatisFaturaDto>> GetSatisFaturalariAsync(DateTime baslangic, DateTime bitis, string plasiyerKodu, string kullaniciAdi);
    Task<IReadOnlyList<PlasiyerTahsilatMakbuzDto>> GetTahsilatMakbuzlariAsync(DateTime baslangic, DateTime bitis, string plasiyerKodu, string tur, string kullaniciAdi);
}
