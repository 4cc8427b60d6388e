/*
 * Wraps cash-ledger storage for callers that send raw values. Dates come in as strings, paging and
 * filters as nullables, and writes as IstekDto request objects, whereas IKasaRepository takes
 * DateOnly, plain values and Yazim write models. It adds unpaged reads for movements and staff
 * statements, and reads the log by movement id only. Every member accepts an optional
 * CancellationToken.
 */
using IsYeriApi.Contracts.Kasa;

namespace IsYeriApi.Application.Interfaces;

public interface IKasaService
{
    Task<KasaTanimlarDto> GetTanimlarAsync(CancellationToken ct = default);
    Task<IReadOnlyList<KasaKategoriDto>> GetKategorilerAsync(CancellationToken ct = default);

    // Tarihler string olarak alinir; ayristirmayi servis yapar.
    Task<KasaHareketSayfaDto> GetHareketlerAsync(string? baslangic, string? bitis, int? kategoriId, bool? belirsiz, int? personelId, string? arama, bool? supheli, int? sayfa, int? limit, bool? sonSayfa = null, CancellationToken ct = default);
    // Sayfalamasiz okuma.
    Task<KasaHareketSayfaDto> GetHareketlerTumuAsync(string? baslangic, string? bitis, int? kategoriId, bool? belirsiz, int? personelId, string? arama, bool? supheli, CancellationToken ct = default);
    /// <summary>
    /// Has no sayfa, limit or sonSayfa, so the whole statement for the range comes back in one
    /// KasaEkstreDto.
    /// </summary>
    Task<KasaEkstreDto> GetPersonelEkstresiTumuAsync(int personelId, string? baslangic, string? bitis, CancellationToken ct = default);
    Task<KasaOzetDto> GetOzetAsync(string? baslangic, string? bitis, CancellationToken ct = default);

    // Yazimlar istek DTO'su alir.
    Task<KasaHareketDto> HareketEkleAsync(KasaHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Uses the same KasaHareketIstekDto as HareketEkleAsync, so a correction carries a complete
    /// movement request.
    /// </summary>
    Task<KasaHareketDto> HareketDuzeltAsync(long id, KasaHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    Task<bool> HareketSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> HareketGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Only a hareket id is taken, while the repository's GetLogAsync also needs a table name.
    /// </summary>
    Task<IReadOnlyList<KasaLogDto>> GetHareketLogAsync(long hareketId, CancellationToken ct = default);

    // Kasa sayımları.
    Task<KasaSayimSayfaDto> GetSayimlarAsync(string? baslangic, string? bitis, int? sayfa, int? limit, bool? sonSayfa = null, CancellationToken ct = default);
    /// <summary>
    /// Count writes take KasaSayimIstekDto, and the matching repository calls take KasaSayimYazim.
    /// </summary>
    Task<KasaSayimDto> SayimEkleAsync(KasaSayimIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaSayimDto> SayimDuzeltAsync(long id, KasaSayimIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    Task<bool> SayimSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Returns KasaGeriAlSonuc, the same result type used by the other GeriAl calls.
    /// </summary>
    Task<KasaGeriAlSonuc> SayimGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);

    // Personel + personel carisi.
    Task<IReadOnlyList<KasaPersonelDto>> GetPersonellerAsync(string? tip, bool? aktif, string? arama, bool? silinmis, CancellationToken ct = default);
    Task<KasaPersonelDto> PersonelEkleAsync(KasaPersonelIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaPersonelDto> PersonelDuzeltAsync(int id, KasaPersonelIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Returns KasaPersonelSilSonuc rather than a bool, matching the repository.
    /// </summary>
    Task<KasaPersonelSilSonuc> PersonelSilAsync(int id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> PersonelGeriAlAsync(int id, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// This is the paged statement: sayfa, limit and sonSayfa are optional here, and
    /// GetPersonelEkstresiTumuAsync is the unpaged form.
    /// </summary>
    Task<KasaEkstreDto> GetPersonelEkstresiAsync(int personelId, string? baslangic, string? bitis, int? sayfa, int? limit, bool? sonSayfa = null, CancellationToken ct = default);

    // Personel hareketleri.
    Task<KasaPersonelHareketDto> PersonelHareketEkleAsync(KasaPersonelHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Staff-movement edits use a long id and the same request type as PersonelHareketEkleAsync.
    /// </summary>
    Task<KasaPersonelHareketDto> PersonelHareketDuzeltAsync(long id, KasaPersonelHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default);
    Task<bool> PersonelHareketSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> PersonelHareketGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
}
