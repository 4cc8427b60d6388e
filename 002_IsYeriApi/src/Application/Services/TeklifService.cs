/*
 * Application service whose methods pass their arguments straight to ITeklifRepository and return
 * its task, with one exception. GetTeklifKalemleriAsync starts ProgramBakiyesi.TaslakHaritasiAsync
 * before awaiting the repository's item query, so the two run concurrently. It then rewrites the
 * header's CariBakiye through ProgramBakiyesi.TaslakDus. Nothing is kept between calls except the
 * three injected dependencies.
 */
using System;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Teklif;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

public class TeklifService : ITeklifService
{
    private readonly ITeklifRepository _repository;
    private readonly IGelenBelgeService _gelenBelgeService;
    private readonly ILogger<TeklifService> _logger;

    /// <summary>
    /// Dependencies are stored as given; the constructor does no null checks, so each is used only
    /// when a method needs it.
    /// </summary>
    public TeklifService(
        ITeklifRepository repository,
        IGelenBelgeService gelenBelgeService,
        ILogger<TeklifService> logger)
    {
        this._repository = repository;
        this._gelenBelgeService = gelenBelgeService;
        this._logger = logger;
    }

    public Task<System.Collections.Generic.IReadOnlyList<TeklifDto>> GetTekliflerAsync(string temsilciKodu, DateTime baslangic)
    {
        return _repository.GetTekliflerAsync(temsilciKodu, baslangic);
    }

    public Task<TeklifSenkronResponse> SenkronizeAsync(string temsilciKodu, DateTime baslangic, DateTime? bilinenZamanUtc)
    {
        return _repository.SenkronizeAsync(temsilciKodu, baslangic, bilinenZamanUtc);
    }

    public async Task<TeklifKalemlerResponseDto> GetTeklifKalemleriAsync(string seri, int sira)
    {
        // Started without await so the map is built while the repository query below runs; the
        // result is awaited only when a balance snapshot has to be adjusted.
        var haritaTask = ProgramBakiyesi.TaslakHaritasiAsync(_gelenBelgeService, _logger);
        var resp = await _repository.GetTeklifKalemleriAsync(seri, sira);
        var baslik = resp?.Baslik;
        // The pattern needs a non-null header and a non-null CariBakiye, which it binds to snap. A
        // null response, header or snapshot returns the response unchanged, so a null response is
        // returned as null.
        if (baslik is not { CariBakiye: { } snap })
            return resp!;
        var harita = await haritaTask;
        // Nested with-expressions build new records that copy every other field of the response
        // and the header. Only CariBakiye is replaced, with the value TaslakDus derives from snap,
        // the header's CariKodu and SrmrkKodu, and the map.
        return resp! with
        {
            Baslik = baslik with
            {
                CariBakiye = ProgramBakiyesi.TaslakDus(snap, baslik.CariKodu, baslik.SrmrkKodu, harita),
            },
        };
    }

    public Task<System.Collections.Generic.IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(
        System.Collections.Generic.IReadOnlyCollection<string> stokKodlari)
    {
        return _repository.GetStokResimleriAsync(stokKodlari);
    }

    public Task<TeklifOlusturResponse> OlusturAsync(
        TeklifOlusturRequest req, short mikroKulNo, string kullaniciAdi, string seri)
    {
        return _repository.OlusturAsync(req, mikroKulNo, kullaniciAdi, seri);
    }

    public Task<TeklifOlusturResponse> DuzenleAsync(
        string seri, int sira, TeklifOlusturRequest req, short mikroKulNo,
        string kullaniciAdi, int kullaniciId,
        bool tamErisim, string temsilciKodlari)
    {
        return _repository.DuzenleAsync(seri, sira, req, mikroKulNo, kullaniciAdi, kullaniciId, tamErisim, temsilciKodlari);
    }

    public Task EvrakNotuGuncelleAsync(string seri, int sira, string notu, short mikroKulNo, bool tamErisim, string temsilciKodlari)
    {
        return _repository.EvrakNotuGuncelleAsync(seri, sira, notu, mikroKulNo, tamErisim, temsilciKodlari);
    }

    public Task<System.Collections.Generic.IReadOnlyList<TeklifDuzenleLogDto>> GetDuzenlemeLogAsync(string seri, int? sira, int? limit)
    {
        return _repository.GetDuzenlemeLogAsync(seri, sira, limit);
    }
}
