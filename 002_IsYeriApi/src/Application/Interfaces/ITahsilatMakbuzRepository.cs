/*
 * Declares storage for receipts and the per-user cash book. It covers receipt creation, paged
 * listing, detail, delivery marking, cancellation and line edits, plus expense, delivery,
 * carry-over and closing records tied to a kullaniciId. Cancellation and line edits carry the
 * caller's id, a tamErisim flag and a temsilciKodlari string, while TeslimIsaretleAsync carries
 * only the caller's id and name.
 */
using IsYeriApi.Contracts.Pos;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Tahsilat Makbuzu / POS (FAZ 10) kalıcılık erişimi.
/// </summary>
public interface ITahsilatMakbuzRepository
{
    /// <summary>
    /// Returns two identifiers for the new receipt: a long InternalId and an int Sira.
    /// </summary>
    Task<(long InternalId, int Sira)> CreateAsync(MakbuzOlusturParam p, CancellationToken ct = default);

    /// <summary>
    /// Returns the overall Toplam alongside the rows of the requested page, chosen by sayfa and
    /// sayfaBoyut.
    /// </summary>
    Task<(int Toplam, IReadOnlyList<TahsilatMakbuzOzetDto> Sayfa)> ListAsync(
        TahsilatMakbuzFiltre filtre, int sayfa, int sayfaBoyut, CancellationToken ct = default);

    /// <summary>
    /// Mikro ile mutabakat çalıştırır.
    /// </summary>
    Task<int> MikroMutabakatAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a nullable detail, so callers must handle a null result.
    /// </summary>
    Task<TahsilatMakbuzDetayDto?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>Evrakı oluşturan kullanıcının Id'si; kayıt yoksa null.</summary>
    Task<int?> OlusturanIdByEvrakAsync(string seri, int sira, CancellationToken ct = default);

    /// <summary>Evraka bağlı satıcı (temsilci) kodu. Null: kayıt yok.</summary>
    Task<string?> SaticiKoduByEvrakAsync(string seri, int sira, CancellationToken ct = default);

    /// <summary>
    /// The teslim flag is passed in explicitly. Unlike cancellation and the line edits, this takes
    /// no tamErisim or temsilciKodlari.
    /// </summary>
    Task<MakbuzTeslimSonuc> TeslimIsaretleAsync(
        long id, int kullaniciId, string kullaniciAdi, bool teslim, CancellationToken ct = default);

    Task<MakbuzIptalSonuc> IptalEtAsync(
        long id, int kullaniciId, bool tamErisim, string temsilciKodlari, CancellationToken ct = default);

    /// <summary>
    /// Line edits address a line by its own long kalemId, while KalemEkleAsync addresses the parent
    /// receipt by makbuzId.
    /// </summary>
    Task<MakbuzDuzeltSonuc> KalemDuzeltAsync(
        long kalemId, MakbuzKalemDuzeltParam p,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string temsilciKodlari,
        CancellationToken ct = default);

    /// <summary>
    /// Adds a line built from MakbuzKalemParam to the receipt identified by makbuzId, under the
    /// same access parameters as the edit and delete calls.
    /// </summary>
    Task<MakbuzKalemEkleSonuc> KalemEkleAsync(
        long makbuzId, MakbuzKalemParam kalem,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string temsilciKodlari,
        CancellationToken ct = default);

    Task<MakbuzKalemSilSonuc> KalemSilAsync(
        long kalemId, int kullaniciId, string kullaniciAdi, bool tamErisim,
        string temsilciKodlari, CancellationToken ct = default);

    /// <summary>Plasiyerin kasa durumu.</summary>
    Task<KasaDurumDto> KasaDurumAsync(int kullaniciId, CancellationToken ct = default);

    /// <summary>Birden çok plasiyerin kasa durumları.</summary>
    Task<IReadOnlyList<KasaDurumDto>> KasaPlasiyerlerAsync(
        IReadOnlyList<int> kullaniciIdler, CancellationToken ct = default);

    // ---- Masraf ----

    Task<MasrafListeDto> MasrafListeAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// The repository requires a non-null kategori and masrafTarihi, whereas the service-level
    /// MasrafEkleAsync accepts both as nullable.
    /// </summary>
    Task<long> MasrafEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string aciklama,
        string kategori, DateOnly masrafTarihi, CancellationToken ct = default);
    /// <summary>
    /// kullaniciIdKisit is nullable; the same parameter appears on TeslimSilAsync, while
    /// DevirSilAsync takes only the row id.
    /// </summary>
    Task<bool> MasrafSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default);

    // ---- Teslim ----

    Task<long> TeslimEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string yontem,
        string aciklama, DateOnly teslimTarihi, CancellationToken ct = default);
    Task<bool> TeslimSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default);

    // ---- Devir ----

    Task<long> DevirEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string aciklama,
        DateOnly devirTarihi, int ekleyenId, string ekleyenAdi, CancellationToken ct = default);
    /// <summary>
    /// Unlike the expense and delivery deletes, this takes no user restriction.
    /// </summary>
    Task<bool> DevirSilAsync(long id, CancellationToken ct = default);

    // ---- Kasa Defteri ----

    /// <summary>Kasa hareketleri.</summary>
    Task<IReadOnlyList<KasaHareketDto>> KasaDefteriHareketlerAsync(int kullaniciId, CancellationToken ct = default);

    // ---- Kasa Kapatma (Admin) ----

    Task<IReadOnlyList<KapatmaOzetDto>> KapatmaListeAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Returns a nullable detail for one closing, addressed by its long kapatmaId rather than by
    /// user.
    /// </summary>
    Task<KapatmaDetayDto?> KapatmaDetayAsync(long kapatmaId, CancellationToken ct = default);
    /// <summary>Plasiyerin kasasını kapatır ve bakiyesini sıfırlar.</summary>
    Task<KapatmaOzetDto> KasaSifirlaAsync(
        int kullaniciId, string kullaniciAdi, int kapatanId, string kapatanAdi, CancellationToken ct = default);

    // ---- Okuma yardımcıları ----

    /// <summary>Kod → muhasebe hesabı eşlemesi.</summary>
    Task<IReadOnlyDictionary<string, string>> MuhasebeHesaplariAsync(
        IReadOnlyCollection<string> kodlar, CancellationToken ct = default);

    /// <summary>Tek bir belge için bağlantı şartı okur.</summary>
    Task<MakbuzBaglantiSarti?> BaglantiSartiOkuAsync(
        int makbuzOlusturanId, DateTime makbuzOlusturmaT, CancellationToken ct = default);

    /// <summary>Belge için bağlantı şartı metnini yazar.</summary>
    Task<BaglantiSartiYazSonuc> BaglantiSartiYazAsync(
        MakbuzBaglantiSartiParam p, CancellationToken ct = default);

    /// <summary>Cari notunu okur.</summary>
    Task<string?> CariNotAsync(string cariKod, CancellationToken ct = default);
}
