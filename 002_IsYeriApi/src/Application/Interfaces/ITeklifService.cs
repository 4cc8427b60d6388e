using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Teklif (müşteri siparişi) uçlarının servisi; işi ITeklifRepository yapar.</summary>
public interface ITeklifService
{
    Task<IReadOnlyList<TeklifDto>> GetTekliflerAsync(string temsilciKodu, DateTime baslangic);

    /// <summary>
    /// bilinenZamanUtc is UTC and may be null.
    /// </summary>
    Task<TeklifSenkronResponse> SenkronizeAsync(string temsilciKodu, DateTime baslangic, DateTime? bilinenZamanUtc);

    Task<TeklifKalemlerResponseDto> GetTeklifKalemleriAsync(string seri, int sira);

    /// <summary>
    /// Images are returned keyed by stock code.
    /// </summary>
    Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari);

    /// <summary>
    /// The series is passed explicitly.
    /// </summary>
    Task<TeklifOlusturResponse> OlusturAsync(TeklifOlusturRequest req, short mikroKulNo, string kullaniciAdi, string seri);

    /// <summary>
    /// Editing takes access flags that creation does not.
    /// </summary>
    Task<TeklifOlusturResponse> DuzenleAsync(string seri, int sira, TeklifOlusturRequest req, short mikroKulNo,
        string kullaniciAdi, int kullaniciId, bool tamErisim, string temsilciKodlari);

    /// <summary>
    /// Note updates require the access flags too.
    /// </summary>
    Task EvrakNotuGuncelleAsync(string seri, int sira, string notu, short mikroKulNo, bool tamErisim, string temsilciKodlari);

    /// <summary>
    /// sira and limit may be null.
    /// </summary>
    Task<IReadOnlyList<TeklifDuzenleLogDto>> GetDuzenlemeLogAsync(string seri, int? sira, int? limit);
}
