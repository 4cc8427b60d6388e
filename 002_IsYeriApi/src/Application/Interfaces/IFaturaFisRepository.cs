namespace IsYeriApi.Application.Interfaces;

/// <summary>Fatura muhasebe fişi yenileme (<c>MUHASEBE_FISLERI</c>).</summary>
public interface IFaturaFisRepository
{
    Task<FisAyari> AyarGetirAsync(CancellationToken ct = default);
    /// <summary>
    /// limit caps how many candidates are read between baslangic and bitis.
    /// </summary>
    Task<IReadOnlyList<FisAday>> AdaylariGetirAsync(DateTime baslangic, DateTime bitis, int limit, CancellationToken ct = default);
    Task<FisYenilemeSonucu> YenileAsync(FisYenilemeIstegi istek, CancellationToken ct = default);
}
