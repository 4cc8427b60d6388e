/*
 * Persistence contract for card payments through a bank POS. It covers bank settings, prepared, 3D
 * and Non-3D payment rows with their result updates, refunds, mutabakat, Mikro receipt links, BIN
 * lookups, commission-inclusion settings and summaries. Most payment reads and updates are keyed
 * by an orderId string, and refund totals by kaynakOrderId.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure;

namespace IsYeriApi.Application.Interfaces;

public interface IPosRepository
{
    /// <summary>
    /// Filters by sadeceAktif and an optional portalKullaniciId. IPosService.ListBankalarAsync
    /// exposes only portalKullaniciId, so the service layer chooses the sadeceAktif value.
    /// </summary>
    Task<IReadOnlyList<BankaPosDto>> ListBankalarAsync(
        bool sadeceAktif,
        int? portalKullaniciId,
        CancellationToken ct = default);
    Task<PortalTaksitTavanKumesi> PortalTavanKumesiAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>
    /// Returns a nullable BankaPosAyarRow, so callers must handle a null result. UpsertBankaAsync
    /// returns an int and DeleteBankaAsync returns a bool.
    /// </summary>
    Task<BankaPosAyarRow?> GetBankaAyarAsync(int bankaPosAyarId, CancellationToken ct = default);
    Task<int> UpsertBankaAsync(BankaPosAyarRow row, CancellationToken ct = default);
    Task<bool> DeleteBankaAsync(int bankaPosAyarId, CancellationToken ct = default);

    Task InsertHazirlananOdemeAsync(OdemeHazirlikRow row, CancellationToken ct = default);
    Task Insert3dHazirlikAsync(Odeme3dHazirlikRow row, CancellationToken ct = default);
    Task UpdateOdemeSonucAsync(OdemeSonucGuncellemeRow row, CancellationToken ct = default);
    /// <summary>
    /// Returns an int, while UpdateOdemeSonucAsync returns nothing. Update3dBaslatRedAsync takes a
    /// nullable procReturnCode, so a rejection can be recorded without one.
    /// </summary>
    Task<int> Update3dCallbackAsync(Odeme3dCallbackRow row, CancellationToken ct = default);
    Task Update3dBaslatRedAsync(string orderId, string mesaj, string? procReturnCode, CancellationToken ct = default);

    /// <summary>Non-3D çekim POS'a gönderilmeden ÖNCE hazırlık kaydını yazar.</summary>
    Task InsertNon3dHazirlikAsync(Non3dHazirlikRow row, CancellationToken ct = default);

    /// <summary>İstemciden bağımsız tekrar-çekim tespiti: aynı kullanıcı+cari+tutarın son
    /// <paramref name="saniye"/> içinde başarılı kaydı var mı.</summary>
    Task<bool> Non3dTekrarVarMiAsync(int kullaniciId, string cariKod, decimal tutar, int saniye,
        CancellationToken ct = default);

    /// <summary>
    /// Both orderId lookups return nullable results, so an unknown orderId can come back as null
    /// and callers must check for it.
    /// </summary>
    Task<OdemeDurumComposedRow?> GetOdemeDurumComposedAsync(string orderId, CancellationToken ct = default);
    Task<OdemeDetayDto?> GetOdemeAsync(string orderId, CancellationToken ct = default);

    /// <summary>Aynı orderId için başarılı iadelerin toplamı — kalan iade tutarının
    /// sunucuda doğrulanması için.</summary>
    Task<decimal> ToplamBasariliIadeAsync(string kaynakOrderId, CancellationToken ct = default);

    /// <summary>Salt-okunur liste: filtre + sayfalama.</summary>
    Task<(int toplam, IReadOnlyList<OdemeOzetDto> sayfa)> ListOdemelerAsync(
        OdemeListeleFiltre filtre,
        int sayfa,
        int sayfaBoyut,
        CancellationToken ct = default);

    /// <summary>3D'ye yönlendirilmiş ama bankadan dönüş gelmemiş kayıtları zaman aşımına çeker.
    /// Dönüş: zaman aşımına çekilen satır sayısı.</summary>
    Task<int> Timeout3dBekleyenleriAsync(TimeSpan grace, CancellationToken ct = default);

    /// <summary>Mutabakat adaylarını filtreye göre listeler.</summary>
    Task<IReadOnlyList<MutabakatAdayRow>> ListMutabakatAdaylariAsync(
        MutabakatTaramaFiltre filtre, CancellationToken ct = default);

    /// <summary>
    /// hamCevap is nullable, so a mutabakat result can be saved without a raw response.
    /// </summary>
    Task MutabakatSonucKaydetAsync(string orderId, string sonuc, string? hamCevap, CancellationToken ct = default);

    Task<bool> MutabakatOnayliyaCekAsync(MutabakatOnayRow row, CancellationToken ct = default);

    /// <summary>
    /// Takes an explicit UTC window and an enFazla cap. IPosService.MutabakatTaniAsync takes
    /// gunGeriye and gunIleri day counts instead, so turning those counts into DateTime bounds
    /// happens above this layer.
    /// </summary>
    Task<IReadOnlyList<MutabakatAdayRow>> ListMutabakatTaniAdaylariAsync(
        DateTime enEskiUtc, DateTime enYeniUtc, int enFazla, CancellationToken ct = default);

    /// <summary>
    /// Parameterised by a maxDeneme count and an enFazlaYas TimeSpan, and returns a
    /// MutabakatDikkatOzeti.
    /// </summary>
    Task<MutabakatDikkatOzeti> MutabakatDikkatOzetiAsync(int maxDeneme, TimeSpan enFazlaYas, CancellationToken ct = default);

    /// <summary>
    /// The Mikro methods are keyed by orderId. MikroAktarildiIsaretleAsync records a
    /// caller-supplied makbuzSeri and makbuzNo. CreateMikroTahsilatMakbuzuAsync returns a string
    /// and takes an optional islemTarihiUtc that defaults to null.
    /// </summary>
    Task<bool> MikroAktarildiIsaretleAsync(string orderId, string makbuzSeri, string makbuzNo, CancellationToken ct = default);
    Task<string> CreateMikroTahsilatMakbuzuAsync(string orderId, DateTime? islemTarihiUtc = null, CancellationToken ct = default);
    Task<PortalKartOdemeOzeti> PortalKartOdemeOzetiAsync(string orderId, CancellationToken ct = default);
    Task<MakbuzGeriAlSonuc> MakbuzGeriAlAsync(string orderId, CancellationToken ct = default);
    Task<MakbuzGuncelleSonuc> MakbuzKalanaGuncelleAsync(string orderId, CancellationToken ct = default);

    /// <summary>
    /// BinBulAsync looks up by the bin8 string. BinAralikBulAsync works on the integer bounds binLo
    /// and binHi and returns a bool paired with a BinAralikSonucRow.
    /// </summary>
    Task<BinKaydiRow> BinBulAsync(string bin8, CancellationToken ct = default);
    Task<(bool, BinAralikSonucRow)> BinAralikBulAsync(int binLo, int binHi, CancellationToken ct = default);
    /// <summary>
    /// Takes a batch of BinAralikRow values. BinSenkronLogYazAsync stores a BkmBinSenkronSonuc, and
    /// BinSenkronDurumAsync reads a status row without arguments.
    /// </summary>
    Task<BinAralikMergeSonuc> BinAraliklariMergeAsync(IReadOnlyList<BinAralikRow> satirlar, CancellationToken ct = default);
    Task BinSenkronLogYazAsync(BkmBinSenkronSonuc sonuc, CancellationToken ct = default);
    Task<BinSenkronDurumRow> BinSenkronDurumAsync(CancellationToken ct = default);

    Task<PosOzetDto> GetOzetAsync(DateTime baslangic, DateTime bitis, CancellationToken ct = default);

    /// <summary>
    /// Resolves for a single taksit and returns a bool with a decimal.
    /// GetKomisyonDahilTaksitlerAsync takes the same cariKod, kullaniciId and bankaPosAyarId but no
    /// taksit.
    /// </summary>
    Task<(bool, decimal)> ResolveKomisyonDahilAsync(string cariKod, int kullaniciId, int taksit, int bankaPosAyarId,
        CancellationToken ct = default);
    Task<KomisyonDahilCozumDto> GetKomisyonDahilTaksitlerAsync(string cariKod, int kullaniciId, int bankaPosAyarId,
        CancellationToken ct = default);
    Task<KomisyonDahilAyarlarDto> GetKomisyonDahilAyarlarAsync(CancellationToken ct = default);
    /// <summary>
    /// kullaniciId is nullable here, while IPosService.UpsertKomisyonDahilAsync requires a non-null
    /// int. As a result, writes made through that service always pass a value.
    /// </summary>
    Task UpsertKomisyonDahilAsync(KomisyonDahilUpsertDto dto, int? kullaniciId, CancellationToken ct = default);

    Task<IReadOnlyList<PosKullaniciDto>> ListKullanicilarAsync(CancellationToken ct = default);
}
