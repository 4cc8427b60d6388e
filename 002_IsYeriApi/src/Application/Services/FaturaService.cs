/*
 * Facade over the injected IFaturaRepository for Fatura and Irsaliye queries, plus one
 * branch-change call. Every member passes its arguments unchanged to the repository method of the
 * same name and returns that task as is. Nothing here validates, caches, maps or awaits, so
 * results, nulls and exceptions come straight from the repository.
 */
namespace IsYeriApi.Application.Services
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using IsYeriApi.Application.Interfaces;
    using IsYeriApi.Contracts.Fatura;
    using IsYeriApi.Contracts.Irsaliye;

    public class FaturaService : IFaturaService
    {
        /// <summary>
        /// Set once in the constructor and read by every method. It is not null-checked, so a null
        /// repository shows up as a NullReferenceException on the first call.
        /// </summary>
        private IFaturaRepository _repository;

        public FaturaService(IFaturaRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Methods return the repository's Task directly instead of awaiting it. An exception
        /// thrown synchronously by the repository call therefore escapes from this method itself,
        /// while faults inside the task appear only when the caller awaits.
        /// </summary>
        public Task<IrsaliyeDetayDto> GetIrsaliyeDetayBySeriSiraAsync(string seri, int sira)
            => _repository.GetIrsaliyeDetayBySeriSiraAsync(seri, sira);

        /// <summary>
        /// Null evrakTip and limit are forwarded as null, so any default or cap is left to the
        /// repository.
        /// </summary>
        public Task<IReadOnlyList<FaturaSummaryDto>> GetFaturalarAsync(string kod, int? evrakTip, int? limit)
        {
            return _repository.GetFaturalarAsync(kod, evrakTip, limit);
        }

        /// <summary>
        /// guid, seri and sira are forwarded together, and the repository decides which of them the
        /// lookup uses.
        /// </summary>
        public Task<FaturaSatirResponseDto> GetFaturaSatirlariAsync(string guid, string seri, int? sira)
        {
            return _repository.GetFaturaSatirlariAsync(guid, seri, sira);
        }

        /// <summary>
        /// The date range is passed as given, and nothing here checks that baslangic precedes
        /// bitis.
        /// </summary>
        public Task<CariFaturaKalemleriResponseDto> GetFaturaKalemleriBulkAsync(string kod, DateTime baslangic, DateTime bitis)
        {
            return _repository.GetFaturaKalemleriBulkAsync(kod, baslangic, bitis);
        }

        public Task<IReadOnlyList<EBelgeSatirDto>> GetEBelgelerAsync(DateTime baslangic, DateTime bitis, string yon, int limit)
        {
            return _repository.GetEBelgelerAsync(baslangic, bitis, yon, limit);
        }

        public Task<FaturaDetayDto> GetFaturaDetayAsync(string guid)
        {
            return _repository.GetFaturaDetayAsync(guid);
        }

        public Task<FaturaDetayDto> GetFaturaDetayBySeriSiraAsync(string seri, int sira)
        {
            return _repository.GetFaturaDetayBySeriSiraAsync(seri, sira);
        }

        public Task<FaturaDetayDto> GetFaturaDetayByGibNoAsync(string gibNo)
        {
            return _repository.GetFaturaDetayByGibNoAsync(gibNo);
        }

        /// <summary>
        /// This overload passes no BekleyenIrsaliyeTuru, so the repository's two-argument overload
        /// chooses the behaviour.
        /// </summary>
        public Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic)
            => _repository.GetBekleyenIrsaliyelerAsync(temsilciKodu, baslangic);

        public Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic, BekleyenIrsaliyeTuru tur)
            => _repository.GetBekleyenIrsaliyelerAsync(temsilciKodu, baslangic, tur);

        public Task<string?> GetCariKodByFaturaGuidAsync(string guid)
            => _repository.GetCariKodByFaturaGuidAsync(guid);

        public Task<bool> FaturaSrmrkEslesiyorMuAsync(string guid, string srmrkKodu)
            => _repository.FaturaSrmrkEslesiyorMuAsync(guid, srmrkKodu);

        public Task<string?> GetCariKodBySeriSiraAsync(string seri, int sira)
            => _repository.GetCariKodBySeriSiraAsync(seri, sira);

        public Task<string?> GetCariKodByGibNoAsync(string gibNo)
            => _repository.GetCariKodByGibNoAsync(gibNo);

        public Task<string?> GetPlasiyerKoduByFaturaGuidAsync(string guid)
            => _repository.GetPlasiyerKoduByFaturaGuidAsync(guid);

        public Task<string?> GetPlasiyerKoduBySeriSiraAsync(string seri, int sira)
            => _repository.GetPlasiyerKoduBySeriSiraAsync(seri, sira);

        public Task<bool> IsBekleyenIrsaliyeAsync(string seri, int sira)
            => _repository.IsBekleyenIrsaliyeAsync(seri, sira);

        public Task<FaturaSubeDurumDto> GetFaturaSubeDurumAsync(string seri, int sira)
            => _repository.GetFaturaSubeDurumAsync(seri, sira);

        /// <summary>
        /// A null kullaniciAdi is forwarded as null.
        /// </summary>
        public Task<SubeDegistirResponse> FaturaSubeDegistirAsync(string seri, int sira, int yeniSubeNo, int kullaniciId, string? kullaniciAdi)
            => _repository.FaturaSubeDegistirAsync(seri, sira, yeniSubeNo, kullaniciId, kullaniciAdi);
    }
}
