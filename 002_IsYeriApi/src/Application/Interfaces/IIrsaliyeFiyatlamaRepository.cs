using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// İrsaliye (beyaz kağıt) fiyatlamasının Mikro tarafı. tamErisim false ise yalnız
/// temsilci kodlarının (virgülle ayrılmış) carileri görülür.
/// </summary>
public interface IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// durum is a free string selecting the list state.
    /// </summary>
    Task<IReadOnlyList<FiyatlamaListeDto>> GetListeAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic, string durum);

    Task<int> GetBekleyenSayisiAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic);

    /// <summary>
    /// The aktif* values are nullable and describe the document being priced.
    /// </summary>
    Task<IReadOnlyList<OncekiFiyatDto>> GetOncekiFiyatlarAsync(string cariKod, string stokKod, DateTime baslangic,
        bool tamErisim, string? temsilciKodu, string? aktifSeri, int? aktifSira, DateTime? aktifTarih, string? srmrkKodu);

    /// <summary>
    /// tarih is required here, while cariKod and temsilciKodlari may be null.
    /// </summary>
    Task<FiyatlamaDetayDto?> GetDetayAsync(string seri, int sira, string? cariKod, DateTime tarih, bool tamErisim, string? temsilciKodlari);

    /// <summary>
    /// Only approval and the reference and offer links below take mikroKulNo.
    /// </summary>
    Task<FiyatlamaIslemYanit> OnaylaAsync(FiyatlaRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string? temsilciKodlari);

    /// <summary>
    /// No Mikro user number is passed when an approval is cancelled.
    /// </summary>
    Task<FiyatlamaIslemYanit> OnayIptalAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>
    /// No Mikro user number is passed for expense approval either.
    /// </summary>
    Task<FiyatlamaIslemYanit> MasrafOnaylaAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    Task<IadeReferansYanit> IadeReferansYazAsync(IadeReferansRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string? temsilciKodlari);

    Task<IadeFaturaAdaylariYanit> IadeFaturaAdaylariAsync(string seri, int sira, string cariKod, DateTime tarih, string? ara,
        bool tamErisim, string? temsilciKodlari);

    Task<TeklifBaglaYanit> TeklifBaglaAsync(TeklifBaglaRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string? temsilciKodlari);

    Task<TeklifAdaylariYanit> TeklifAdaylariAsync(string seri, int sira, string? cariKod, DateTime tarih,
        string? sthGuid, bool tamErisim, string? temsilciKodlari);

    Task<IReadOnlyList<IrsaliyeFiyatLogDto>> GetAuditAsync(string seri, int? sira, int? limit);

    /// <summary>
    /// plasiyerler defaults to null.
    /// </summary>
    Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetGunlukFiyatDegisimAsync(DateTime tarih, bool tamErisim, string? temsilciKodlari,
        IReadOnlyList<string>? plasiyerler = null);

    Task<IReadOnlyList<GunlukPlasiyerDto>> GetGunlukPlasiyerlerAsync(DateTime tarih, bool tamErisim, string? temsilciKodlari);

    /// <summary>
    /// trGun is the local calendar day, not a UTC instant.
    /// </summary>
    Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetOnaylarimAsync(DateTime trGun, int kullaniciId);

    Task<int> GetOnaylarimSayisiAsync(DateTime trGun, int kullaniciId);

    /// <summary>
    /// revizyonNo is nullable.
    /// </summary>
    Task<GunlukFiyatDegisimBelgeDto?> GetKagitFiyatDegisimAsync(string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari, int? revizyonNo);

    Task<IReadOnlyList<FiyatlamaRevizyonDto>> GetRevizyonlarAsync(string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari);

    /// <summary>Günün "beyaz kağıtlar bitti" bildirimini bir kez işaretler; ilk işaretleyene true.</summary>
    Task<bool> BitirmeBildirimiIsaretleAsync(int kullaniciId, DateTime trGun);
}
