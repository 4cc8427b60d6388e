/*
 * Reads card-collection data: one day, a summary for a period, receipts over a date range, passed
 * cards and a customer's card payments. It also reads and saves commission rates and bank
 * candidates. Every member accepts an optional CancellationToken.
 */
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

public interface IKartTahsilatRepository
{
    Task<KartTahsilatGunDto> GetGunlukAsync(DateOnly islemGunu, CancellationToken ct = default);
    Task<KartTahsilatOzetDto> GetOzetAsync(string tip, DateOnly icindekiTarih, CancellationToken ct = default);
    /// <summary>
    /// The end bound is named as inclusive, so passing the same date for baslangic and bitisDahil
    /// asks for that single day.
    /// </summary>
    Task<IReadOnlyList<KartMakbuzDto>> GetMakbuzlarAsync(DateOnly baslangic, DateOnly bitisDahil, string? bankaKod, CancellationToken ct = default);
    Task<IReadOnlyList<KomisyonOraniDto>> GetOranlarAsync(CancellationToken ct = default);
    Task<IReadOnlyList<KomisyonBankaAdayiDto>> GetBankaAdaylariAsync(CancellationToken ct = default);
    // kullaniciId: oran degisikliginin audit izi icin.
    Task KaydetOranlarAsync(IReadOnlyList<KomisyonOraniDto> oranlar, int? kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// saticiCsv carries several seller codes as one comma-separated string, alongside the
    /// tumunuGor flag.
    /// </summary>
    Task<GecilenKartlarYanitDto> GetGecilenKartlarAsync(DateOnly gun, bool tumunuGor, string? saticiCsv, CancellationToken ct = default);
    // Müşteri detayında kart ödemeleri — sayfalı.
    Task<MusteriKartOdemeListeDto> GetMusteriKartlariAsync(int kullaniciId, int sayfa, int sayfaBoyut, int cinsi = 19, CancellationToken ct = default);
    // Satıcı bu kayda erişebilir mi?
    Task<bool> GecilenKartSaticiErisimAsync(string cariKod, string? seri, int sira, string? saticiCsv, CancellationToken ct = default);
}
