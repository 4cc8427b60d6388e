namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Tek faturanın muhasebe fişini yeniler; hatayı fırlatmaz (iptal hariç), sonucu döner.
/// </summary>
public interface IFaturaFisYenileyici
{
    Task<FisYenilemeSonucu> DeneAsync(string seri, int sira, string? cariKod,
        DateTime? tarih, short mikroKullaniciNo, string kaynak, CancellationToken ct = default);
}
