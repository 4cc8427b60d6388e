using IsYeriApi.Contracts.Musteri;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Musteri paneli okuma ve yazma metotlari.
/// </summary>
public interface IMusteriRepository
{
    /// <summary>
    /// Customer accounts linked to the user.
    /// </summary>
    Task<IReadOnlyList<MusteriCariDto>> GetCarilerimAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Accounts of the user's group.
    /// </summary>
    Task<IReadOnlyList<MusteriGrHesapDto>> GetGrHesaplarimAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>Kullanicinin kapsamindaki cari kodlari.</summary>
    Task<IReadOnlyList<string>> GetKapsamCariKodlariAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>Kullanicinin kapsamindaki bekleyen siparis kalemleri.</summary>
    Task<IReadOnlyList<MusteriBekleyenSiparisDto>> GetBekleyenSiparislerimAsync(int kullaniciId, DateTime baslangic, CancellationToken ct = default);

    /// <summary>Kart odemesinin yapilacagi cari ve bakiyesi; seciliCariKod verildiyse o cari kullanilir.</summary>
    Task<MusteriOdemeCariSonuc> GetOdemeCarisiAsync(int kullaniciId, string? seciliCariKod = null, CancellationToken ct = default);

    /// <summary>True: bu orderId'li kart odemesi kullaniciya aittir.</summary>
    Task<bool> KartOdemesiBenimMiAsync(int kullaniciId, string orderId, CancellationToken ct = default);

    /// <summary>Musteri "Firma Bilgilerim" ekrani okumasi.</summary>
    Task<MusteriFirmaBilgisiDto> GetFirmaBilgilerimAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>"Firma Bilgilerim" formu kaydi.</summary>
    Task<MusteriFirmaGuncelleSonuc> GuncelleFirmaBilgilerimAsync(int kullaniciId, MusteriFirmaBilgisiGuncelleDto istek, CancellationToken ct = default);

    /// <summary>Musteri "Stok Hareketlerim": baslangic tarihinden itibaren stok hareketleri
    /// (stokKod verilirse yalniz o stok).</summary>
    Task<IReadOnlyList<MusteriStokHareketDto>> GetStokHareketlerimAsync(int kullaniciId, DateTime baslangic, string? stokKod, int limit, CancellationToken ct = default);

    /// <summary>Aktif stoklar ve grup agaci.</summary>
    Task<MusteriUrunListeDto> GetUrunlerimAsync(CancellationToken ct = default);

    /// <summary>Urun listesinin surum parmak izi.</summary>
    Task<string> GetUrunlerimSurumAsync(CancellationToken ct = default);

    /// <summary>Kullanicinin kapsamindaki tek stok fiyati.</summary>
    Task<MusteriUrunFiyatDto> GetUrunFiyatimAsync(int kullaniciId, string stokKod, CancellationToken ct = default);

    /// <summary>Musteri "Tekliflerim" listesi; belge tarihi baslangic ve sonrasi.</summary>
    Task<IReadOnlyList<MusteriTeklifDto>> GetTekliflerimAsync(int kullaniciId, DateTime baslangic, CancellationToken ct = default);

    /// <summary>Tek teklifin kalem listesi.</summary>
    Task<MusteriTeklifKalemlerDto> GetTeklifKalemlerimAsync(int kullaniciId, string seri, int sira, CancellationToken ct = default);

    /// <summary>Kullanicinin siparis carisi.</summary>
    Task<string?> GetSiparisCarisiAsync(int kullaniciId, CancellationToken ct = default);
}
