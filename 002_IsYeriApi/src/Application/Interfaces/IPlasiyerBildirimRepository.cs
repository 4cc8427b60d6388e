namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Bildirim merkezinin okuduğu kalıcı durum — plasiyer başarısı durumu ve
/// müşteri siparişi bildirimi damgaları. Kalemler başına değil sipariş/
/// makbuz başına tek kayıt.
/// </summary>
public interface IPlasiyerBildirimRepository
{
    /// <summary>Bildirime uygun tüm plasiyerler — bildirim alıcı havuzu.</summary>
    Task<IReadOnlyList<BildirimPlasiyeri>> AktifPlasiyerlerAsync(CancellationToken ct = default);

    /// <summary>Tarihten bu yana bekleyen sipariş sayısı,
    /// plasiyerin kısa koduna göre anahtarlı.</summary>
    Task<IReadOnlyDictionary<string, int>> SaticiBazliBekleyenSayilariAsync(DateTime baslangic, CancellationToken ct = default);

    /// <summary>Tüm fiyatlama damgaları, sipariş başına — her rapor yenilenmesinde
    /// bir kez toplu okunan arama tablosu.</summary>
    Task<IReadOnlyDictionary<int, FiyatlamaBildirimDamgasi>> FiyatlamaDamgalariAsync(CancellationToken ct = default);

    /// <summary>
    /// The bulk read returns these stamps in a dictionary keyed by order, so keep one stamp per
    /// order. gonderimYapildi lets a stamp be written whether or not a send took place.
    /// </summary>
    Task FiyatlamaDamgasiYazAsync(FiyatlamaBildirimDamgasi damga, bool gonderimYapildi, CancellationToken ct = default);

    /// <summary>Makbuz kaydı işlenmiş ama henüz bildirilmemiş ve oluşma zamanı
    /// eşikten eski olan makbuzlar.</summary>
    Task<IReadOnlyList<MikroMakbuzOzeti>> BildirilmemisMikroMakbuzlariAsync(DateTime olusmaEsigi, CancellationToken ct = default);

    /// <summary>Makbuz günlüğü henüz hiç kayıt içermiyor mu.</summary>
    Task<bool> MakbuzGunluguBosMuAsync(CancellationToken ct = default);

    /// <summary>Makbuzun bildirildiğini işaretler
    /// (idempotent). Dönüş: true=ilk kez işaretlendi, false=önceden işaretliydi.</summary>
    Task<bool> MakbuzBildirimiIsaretleAsync(Guid chaGuid, int kullaniciId, string seri, int sira, CancellationToken ct = default);
}
