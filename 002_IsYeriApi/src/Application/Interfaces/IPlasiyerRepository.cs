/*
 * Data-access contract for plasiyer reports and targets. It has three date-ranged reads, each
 * taking kullaniciAdi, plus UpsertHedefAsync. None of its methods accepts a CancellationToken.
 */
using IsYeriApi.Contracts.Plasiyer;

namespace IsYeriApi.Application.Interfaces;

public interface IPlasiyerRepository
{
    Task<IReadOnlyList<PlasiyerTahsilatRaporuDto>> GetTahsilatRaporuAsync(DateTime baslangic, DateTime bitis, string kullaniciAdi);
    Task UpsertHedefAsync(PlasiyerHedefUpsertRequest request);
    Task<IReadOnlyList<PlasiyerSatisFaturaDto>> GetSatisFaturalariAsync(DateTime baslangic, DateTime bitis, string plasiyerKodu, string kullaniciAdi);
    Task<IReadOnlyList<PlasiyerTahsilatMakbuzDto>> GetTahsilatMakbuzlariAsync(DateTime baslangic, DateTime bitis, string plasiyerKodu, string tur, string kullaniciAdi);
}
