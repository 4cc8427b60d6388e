/*
 * Implements IPlasiyerService by passing each call's arguments straight to the injected
 * IPlasiyerRepository and returning the repository's task without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Plasiyer;

namespace IsYeriApi.Application.Services;

public class PlasiyerService : IPlasiyerService
{
    /// <summary>
    /// Repository every method delegates to; it is assigned only in the constructor.
    /// </summary>
    private IPlasiyerRepository kyl;

    public PlasiyerService(IPlasiyerRepository repository)
    {
        kyl = repository;
    }

    public Task<IReadOnlyList<PlasiyerTahsilatRaporuDto>> GetTahsilatRaporuAsync(DateTime baslangic, DateTime bitis, string kullaniciAdi)
        => kyl.GetTahsilatRaporuAsync(baslangic, bitis, kullaniciAdi);

    /// <summary>
    /// No await here, so any exception from the repository appears only when the caller awaits the
    /// returned task.
    /// </summary>
    public Task UpsertHedefAsync(PlasiyerHedefUpsertRequest request)
        => kyl.UpsertHedefAsync(request);

    public Task<IReadOnlyList<PlasiyerSatisFaturaDto>> GetSatisFaturalariAsync(DateTime baslangic, DateTime bitis, string plasiyerKodu, string kullaniciAdi)
        => kyl.GetSatisFaturalariAsync(baslangic, bitis, plasiyerKodu, kullaniciAdi);

    /// <summary>
    /// Unlike the sales-invoice query, plasiyerKodu may be null; the null goes to the repository
    /// unchanged.
    /// </summary>
    public Task<IReadOnlyList<PlasiyerTahsilatMakbuzDto>> GetTahsilatMakbuzlariAsync(DateTime baslangic, DateTime bitis, string? plasiyerKodu, string tur, string kullaniciAdi)
        => kyl.GetTahsilatMakbuzlariAsync(baslangic, bitis, plasiyerKodu, tur, kullaniciAdi);
}
