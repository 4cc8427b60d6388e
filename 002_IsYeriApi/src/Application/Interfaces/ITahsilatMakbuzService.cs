/*
 * Declares the application-level receipt and cash-book operations, mirroring
 * ITahsilatMakbuzRepository but taking request DTOs and loose filter values instead of repository
 * parameter types. Mutating receipt calls return TahsilatMakbuzIslemSonucDto rather than the
 * repository's per-operation result types.
 */
using IsYeriApi.Contracts.Pos;

namespace IsYeriApi.Application.Interfaces;

public interface ITahsilatMakbuzService
{
    Task<TahsilatMakbuzOlusturYanitDto> OlusturAsync(
        TahsilatMakbuzOlusturIstekDto istek, int kullaniciId, string kullaniciAdi, CancellationToken ct = default);

    /// <summary>
    /// Filters arrive as separate values: tipler and teslimDurumlari are lists, the remaining
    /// filters are nullable, and paging uses sayfa and sayfaBoyut.
    /// </summary>
    Task<TahsilatMakbuzListeYanitDto> ListeleAsync(
        IReadOnlyList<int> tipler, IReadOnlyList<string> teslimDurumlari, string? durum, string? cariKod,
        DateTime? baslangic, DateTime? bitis, int? olusturanId, string? saticiKodlari,
        int sayfa, int sayfaBoyut, CancellationToken ct = default);

    Task<TahsilatMakbuzDetayDto?> DetayAsync(long id, CancellationToken ct = default);

    /// <summary>Makbuz için bağlantı şartı metnini kaydeder.</summary>
    Task<TahsilatMakbuzIslemSonucDto> BaglantiSartiKaydetAsync(
        TahsilatMakbuzDetayDto detay, string metin,
        int kullaniciId, string kullaniciAdi, CancellationToken ct = default);

    Task<TahsilatMakbuzIslemSonucDto> TeslimAsync(
        long id, bool teslim, int kullaniciId, string kullaniciAdi, CancellationToken ct = default);

    Task<TahsilatMakbuzIslemSonucDto> IptalAsync(
        long id, int kullaniciId, bool tamErisim, string temsilciKodlari, CancellationToken ct = default);

    Task<TahsilatMakbuzIslemSonucDto> KalemDuzeltAsync(
        long kalemId, MakbuzKalemDuzeltIstekDto istek,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string temsilciKodlari,
        CancellationToken ct = default);

    Task<TahsilatMakbuzIslemSonucDto> KalemEkleAsync(
        long makbuzId, TahsilatMakbuzKalemIstekDto istek,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string temsilciKodlari,
        CancellationToken ct = default);

    Task<TahsilatMakbuzIslemSonucDto> KalemSilAsync(
        long kalemId, int kullaniciId, string kullaniciAdi, bool tamErisim,
        string temsilciKodlari, CancellationToken ct = default);

    /// <summary>
    /// tumPlasiyerler and ekipKullaniciIdler are passed with the caller's kullaniciId, and the
    /// result is a single KasaOzetDto.
    /// </summary>
    Task<KasaOzetDto> KasaOzetAsync(
        int kullaniciId, bool tumPlasiyerler, IReadOnlyList<int> ekipKullaniciIdler, CancellationToken ct = default);
    Task<MasrafListeDto> MasrafListeAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// kategori and masrafTarihi are nullable here but required by the repository's
    /// MasrafEkleAsync, so any call through to it needs values for both.
    /// </summary>
    Task<long> MasrafEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string aciklama, string? kategori,
        DateOnly? masrafTarihi, CancellationToken ct = default);
    Task<bool> MasrafSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default);

    /// <summary>
    /// aciklama and teslimTarihi are nullable here, while the repository's TeslimEkleAsync requires
    /// both.
    /// </summary>
    Task<long> TeslimEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string yontem, string? aciklama,
        DateOnly? teslimTarihi, CancellationToken ct = default);
    Task<bool> TeslimSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default);

    /// <summary>
    /// devirTarihi is nullable here but required by the repository's DevirEkleAsync. The adding
    /// user is passed separately from the cash-book owner.
    /// </summary>
    Task<long> DevirEkleAsync(
        int kullaniciId, string kullaniciAdi, decimal tutar, string aciklama,
        DateOnly? devirTarihi, int ekleyenId, string ekleyenAdi, CancellationToken ct = default);
    Task<bool> DevirSilAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Also takes kullaniciAdi, which the repository's KasaDefteriHareketlerAsync does not.
    /// </summary>
    Task<KasaDefteriDto> KasaDefteriAsync(int kullaniciId, string kullaniciAdi, CancellationToken ct = default);

    Task<KapatmaDetayDto?> KapatmaDetayAsync(long kapatmaId, CancellationToken ct = default);
    /// <summary>
    /// Takes the same parameters as the repository's KasaSifirlaAsync, passing the cash-book owner
    /// and the closer separately.
    /// </summary>
    Task<KapatmaOzetDto> KasaSifirlaAsync(
        int kullaniciId, string kullaniciAdi, int kapatanId, string kapatanAdi, CancellationToken ct = default);
}
