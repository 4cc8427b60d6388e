using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Quote persistence: listing, syncing, creating and editing quotes.
/// </summary>
public interface ITeklifRepository
{
    /// <summary>
    /// Returns the representative's quotes from the start date.
    /// </summary>
    Task<IReadOnlyList<TeklifDto>> GetTekliflerAsync(string temsilciKodu, DateTime baslangic);
    /// <summary>
    /// Pass the last known UTC time for changes since then; null asks without a known point.
    /// </summary>
    Task<TeklifSenkronResponse> SenkronizeAsync(string temsilciKodu, DateTime baslangic, DateTime? bilinenZamanUtc);
    /// <summary>
    /// Items of one quote by series and sequence.
    /// </summary>
    Task<TeklifKalemlerResponseDto> GetTeklifKalemleriAsync(string seri, int sira);

    /// <summary>
    /// StokKodu → resim baytları.
    /// Yok/boş resimli stoklar döndürülmez.
    /// </summary>
    Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari);
    /// <summary>
    /// The series is chosen by the caller; the ERP user number is recorded on the quote.
    /// </summary>
    Task<TeklifOlusturResponse> OlusturAsync(TeklifOlusturRequest req, short mikroKulNo, string kullaniciAdi, string seri);

    /// <summary>
    /// Cari için verilen satırlarla bir müşteri siparişi oluşturur.
    /// </summary>
    Task<TeklifOlusturResponse> MusteriSiparisiOlusturAsync(
        string cariKod,
        string aciklama,
        IReadOnlyList<(string StokKodu, decimal Miktar)> satirlar,
        string? srmrkKodu,
        CancellationToken ct = default);
    /// <summary>
    /// Access is checked from tamErisim and the representative codes; edits are logged for
    /// GetDuzenlemeLogAsync.
    /// </summary>
    Task<TeklifOlusturResponse> DuzenleAsync(
        string seri, int sira, TeklifOlusturRequest req,
        short mikroKulNo, string kullaniciAdi, int kullaniciId, bool tamErisim, string temsilciKodlari);

    /// <summary>Yalnız evrak açıklama notunu değiştirir.</summary>
    Task EvrakNotuGuncelleAsync(
        string seri, int sira, string notu,
        short mikroKulNo, bool tamErisim, string temsilciKodlari);

    /// <summary>DuzenleAsync'in yazdığı log kayıtları.</summary>
    Task<IReadOnlyList<TeklifDuzenleLogDto>> GetDuzenlemeLogAsync(string seri, int? sira, int? limit);

    /// <summary>
    /// Evraka bağlı portal siparişinin özetini döndürür.
    /// </summary>
    Task<PortalSiparisOzeti> PortalSiparisOzetiAsync(string seri, int sira, CancellationToken ct = default);
}
