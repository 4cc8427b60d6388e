/*
 * Declares the service-level contract for invoices and waybills, with the same members and
 * signatures as IFaturaRepository, including the default-bodied tur overload. Because the shapes
 * match, a change to a signature in one interface has to be made in the other to keep them
 * aligned.
 */
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

public interface IFaturaService
{
    Task<IReadOnlyList<FaturaSummaryDto>> GetFaturalarAsync(string kod, int? evrakTip, int? limit);
    Task<FaturaSatirResponseDto> GetFaturaSatirlariAsync(string guid, string? seri, int? sira);
    Task<CariFaturaKalemleriResponseDto> GetFaturaKalemleriBulkAsync(string kod, DateTime baslangic, DateTime bitis);
    Task<IReadOnlyList<EBelgeSatirDto>> GetEBelgelerAsync(DateTime baslangic, DateTime bitis, string yon, int limit);
    Task<FaturaDetayDto?> GetFaturaDetayAsync(string guid);
    Task<FaturaDetayDto?> GetFaturaDetayBySeriSiraAsync(string seri, int sira);
    Task<FaturaDetayDto?> GetFaturaDetayByGibNoAsync(string gibNo);
    // Eski imza (tüm faturalar). Yeni UI'lar tur versiyonunu kullanmalı.
    Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic);
    /// <summary>
    /// As in the repository contract, tur is discarded here, so the BekleyenIrsaliyeTuru filter
    /// only takes effect in an implementation that overrides this overload.
    /// </summary>
    Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic, BekleyenIrsaliyeTuru tur)
        => GetBekleyenIrsaliyelerAsync(temsilciKodu, baslangic);
    Task<IrsaliyeDetayDto?> GetIrsaliyeDetayBySeriSiraAsync(string seri, int sira);
    Task<string?> GetCariKodByFaturaGuidAsync(string guid);
    /// <summary>
    /// The result is a plain bool, so the return value alone cannot separate a missing invoice from
    /// a branch code that does not match.
    /// </summary>
    Task<bool> FaturaSrmrkEslesiyorMuAsync(string guid, string srmrkKodu);
    Task<string?> GetCariKodBySeriSiraAsync(string seri, int sira);
    Task<string?> GetCariKodByGibNoAsync(string gibNo);
    Task<string?> GetPlasiyerKoduByFaturaGuidAsync(string guid);
    Task<string?> GetPlasiyerKoduBySeriSiraAsync(string seri, int sira);
    Task<bool> IsBekleyenIrsaliyeAsync(string seri, int sira);
    Task<FaturaSubeDurumDto?> GetFaturaSubeDurumAsync(string seri, int sira);
    Task<SubeDegistirResponse> FaturaSubeDegistirAsync(string seri, int sira, int yeniSubeNo, int kullaniciId, string kullaniciAdi);
}
