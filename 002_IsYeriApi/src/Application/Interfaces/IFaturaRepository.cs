/*
 * Declares the asynchronous data-access contract for invoices and waybills. It covers invoice
 * lists per code, invoice lines, and invoice details looked up by guid, by seri plus sira, or by
 * GIB number. It also covers pending waybills, cari and plasiyer code lookups, and a branch check
 * and change.
 */
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

public interface IFaturaRepository
{
    Task<IReadOnlyList<FaturaSummaryDto>> GetFaturalarAsync(string kod, int? evrakTip, int? limit);
    Task<FaturaSatirResponseDto> GetFaturaSatirlariAsync(string guid, string? seri, int? sira);
    Task<CariFaturaKalemleriResponseDto> GetFaturaKalemleriBulkAsync(string kod, DateTime baslangic, DateTime bitis);
    Task<IReadOnlyList<EBelgeSatirDto>> GetEBelgelerAsync(DateTime baslangic, DateTime bitis, string yon, int limit);
    /// <summary>
    /// The three detail lookups return a nullable DTO, so callers must handle a null result.
    /// </summary>
    Task<FaturaDetayDto?> GetFaturaDetayAsync(string guid);
    Task<FaturaDetayDto?> GetFaturaDetayBySeriSiraAsync(string seri, int sira);
    Task<FaturaDetayDto?> GetFaturaDetayByGibNoAsync(string gibNo);
    // Eski imza (tüm faturalar). Yeni UI'lar tur versiyonunu kullanmalı.
    Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic);

    /// <summary>
    /// The default body drops tur and forwards to the two-argument overload. An implementation that
    /// does not override this overload returns the same list for every tur value.
    /// </summary>
    Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic, BekleyenIrsaliyeTuru tur)
        => GetBekleyenIrsaliyelerAsync(temsilciKodu, baslangic);
    Task<IrsaliyeDetayDto?> GetIrsaliyeDetayBySeriSiraAsync(string seri, int sira);
    Task<string?> GetCariKodByFaturaGuidAsync(string guid);
    Task<bool> FaturaSrmrkEslesiyorMuAsync(string guid, string srmrkKodu);
    Task<string?> GetCariKodBySeriSiraAsync(string seri, int sira);
    Task<string?> GetCariKodByGibNoAsync(string gibNo);
    Task<string?> GetPlasiyerKoduByFaturaGuidAsync(string guid);
    Task<string?> GetPlasiyerKoduBySeriSiraAsync(string seri, int sira);
    Task<bool> IsBekleyenIrsaliyeAsync(string seri, int sira);
    Task<FaturaSubeDurumDto?> GetFaturaSubeDurumAsync(string seri, int sira);
    Task<SubeDegistirResponse> FaturaSubeDegistirAsync(string seri, int sira, int yeniSubeNo, int kullaniciId, string kullaniciAdi);
}
