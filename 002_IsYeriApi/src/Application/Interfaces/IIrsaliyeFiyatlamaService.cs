using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

// Irsaliye fiyatlama — satis fiyatinin dogrulanip onaylanmasi.
public interface IIrsaliyeFiyatlamaService
{
    /// <summary>Filtreli liste. Tarih, temsilci ve durum filtrelenir.</summary>
    Task<IReadOnlyList<FiyatlamaListeDto>> GetListeAsync(
        bool tamErisim, string temsilciKodu, DateTime baslangic, string durum);

    /// <summary>Rol + scope filtresiyle BEKLEYEN kayit sayisi (rozet icin).</summary>
    Task<int> GetBekleyenSayisiAsync(bool tamErisim, string temsilciKodu, DateTime baslangic);

    /// <summary>
    /// Bu cari + stok icin gecmis fiyat satirlari. Aktif belge haric tutulur.
    /// </summary>
    Task<IReadOnlyList<OncekiFiyatDto>> GetOncekiFiyatlarAsync(
        string cariKod, string stokKod, DateTime baslangic,
        bool tamErisim, string temsilciKodu,
        string aktifSeri, int? aktifSira, DateTime? aktifTarih,
        string? srmrkKodu = null);

    /// <summary>Tek belgenin fiyatlama detayi.</summary>
    Task<FiyatlamaDetayDto?> GetDetayAsync(
        string seri, int sira, string? cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari);

    /// <summary>Fiyat onayi.</summary>
    Task<FiyatlamaIslemYanit> OnaylaAsync(FiyatlaRequest req, short? mikroKulNo, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>Onayi geri al.</summary>
    Task<FiyatlamaIslemYanit> OnayIptalAsync(FiyatlaRequest req, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>Masraf onayi.</summary>
    Task<FiyatlamaIslemYanit> MasrafOnaylaAsync(FiyatlaRequest req, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>Iade referansi yazar.</summary>
    Task<IadeReferansYanit> IadeReferansYazAsync(IadeReferansRequest req, short? mikroKulNo, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>Iade referansi icin aday faturalar.</summary>
    Task<IadeFaturaAdaylariYanit> IadeFaturaAdaylariAsync(string seri, int sira, string cariKod, DateTime tarih, string? ara, bool tamErisim, string? temsilciKodlari);

    /// <summary>Kaleme teklif baglar.</summary>
    Task<TeklifBaglaYanit> TeklifBaglaAsync(TeklifBaglaRequest req, short? mikroKulNo, int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari);

    /// <summary>Teklif adaylari.</summary>
    Task<TeklifAdaylariYanit> TeklifAdaylariAsync(string seri, int sira, string cariKod, DateTime tarih, string? sthGuid, bool tamErisim, string? temsilciKodlari);

    /// <summary>Audit tarihcesini getirir. Filtre: seri + sira.</summary>
    Task<IReadOnlyList<IrsaliyeFiyatLogDto>> GetAuditAsync(string? seri, int? sira, int? limit);

    /// <summary>Gunun belgeleri ve fiyat degisimi ozetleri.
    /// `plasiyerler` doluysa sadece secili plasiyerlerin belgeleri doner.</summary>
    Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetGunlukFiyatDegisimAsync(
        DateTime tarih, bool tamErisim, string? temsilciKodlari,
        IReadOnlyList<string>? plasiyerler = null);

    /// <summary>Gunun plasiyer dagilimi.</summary>
    Task<IReadOnlyList<GunlukPlasiyerDto>> GetGunlukPlasiyerlerAsync(
        DateTime tarih, bool tamErisim, string? temsilciKodlari);

    /// <summary>Kullanicinin o gunku onaylari.</summary>
    Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetOnaylarimAsync(
        DateTime trGun, int kullaniciId);

    /// <summary>Kullanicinin o gunku onay sayisi.</summary>
    Task<int> GetOnaylarimSayisiAsync(
        DateTime trGun, int kullaniciId);

    /// <summary>Tek belgenin fiyat degisimi.
    /// <paramref name="revizyonNo"/> opsiyonel.</summary>
    Task<GunlukFiyatDegisimBelgeDto?> GetKagitFiyatDegisimAsync(
        string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari,
        int? revizyonNo);

    /// <summary>Bir belgenin revizyon listesi.</summary>
    Task<IReadOnlyList<FiyatlamaRevizyonDto>> GetRevizyonlarAsync(
        string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari);
}
