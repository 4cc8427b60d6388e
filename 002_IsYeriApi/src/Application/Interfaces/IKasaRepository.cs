/*
 * Declares storage for a cash ledger: definitions and categories, movements with a filtered page
 * and a summary, cash counts, staff records and per-staff account movements, plus a change log.
 * Movements, counts, staff and staff movements each offer add, correct, delete and GeriAl calls
 * that take a KasaKullanici for the acting user. Lookups that can find nothing return nullable
 * DTOs. Every member accepts an optional CancellationToken.
 */
using IsYeriApi.Contracts.Kasa;

namespace IsYeriApi.Application.Interfaces;

// Kasa defteri.
public interface IKasaRepository
{
    Task<KasaTanimlarDto> GetTanimlarAsync(CancellationToken ct = default);
    Task<IReadOnlyList<KasaKategoriDto>> GetKategorilerAsync(CancellationToken ct = default);
    Task<KasaKategoriDto?> GetKategoriAsync(int id, CancellationToken ct = default);
    Task<KasaPersonelKisaDto?> GetPersonelKisaAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns only a bool, so a caller can test whether a defterSira exists without loading a
    /// record.
    /// </summary>
    Task<bool> DefterSirasiVarMiAsync(long defterSira, CancellationToken ct = default);

    /// <summary>
    /// Filters and paging arrive here as one KasaHareketFiltre, while IKasaService takes them as
    /// separate nullable arguments.
    /// </summary>
    Task<KasaHareketSayfaDto> GetHareketlerAsync(KasaHareketFiltre filtre, CancellationToken ct = default);
    Task<KasaHareketDto?> GetHareketAsync(long id, CancellationToken ct = default);
    Task<KasaOzetDto> GetOzetAsync(DateOnly? baslangic, DateOnly? bitis, CancellationToken ct = default);
    Task<KasaHareketDto> HareketEkleAsync(KasaHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaHareketDto> HareketDuzeltAsync(long id, KasaHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Delete reports a bool, while GeriAl reports a KasaGeriAlSonuc, so restoring returns more
    /// detail than removing.
    /// </summary>
    Task<bool> HareketSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> HareketGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Takes a table name and a long record id. IKasaService.GetHareketLogAsync has only a hareket
    /// id, so the table name has to be supplied on the service side.
    /// </summary>
    Task<IReadOnlyList<KasaLogDto>> GetLogAsync(string tablo, long kayitId, CancellationToken ct = default);

    /// <summary>
    /// Counts page on explicit sayfa and limit plus a sonSayfa flag, and their dates are already
    /// DateOnly here.
    /// </summary>
    Task<KasaSayimSayfaDto> GetSayimlarAsync(DateOnly? baslangic, DateOnly? bitis, int sayfa, int limit, bool sonSayfa, CancellationToken ct = default);
    Task<KasaSayimDto> SayimEkleAsync(KasaSayimYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaSayimDto> SayimDuzeltAsync(long id, KasaSayimYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<bool> SayimSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> SayimGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);

    /// <summary>
    /// silinmis is a plain bool here but nullable in IKasaService, so the service has to settle a
    /// missing value before calling.
    /// </summary>
    Task<IReadOnlyList<KasaPersonelDto>> GetPersonellerAsync(string? tip, bool? aktif, string? arama, bool silinmis, CancellationToken ct = default);
    Task<KasaPersonelDto?> GetPersonelAsync(int id, CancellationToken ct = default);
    Task<KasaPersonelDto> PersonelEkleAsync(KasaPersonelYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaPersonelDto> PersonelDuzeltAsync(int id, KasaPersonelYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Deleting staff returns KasaPersonelSilSonuc, not the bool that the other delete calls
    /// return.
    /// </summary>
    Task<KasaPersonelSilSonuc> PersonelSilAsync(int id, KasaKullanici kullanici, CancellationToken ct = default);
    /// <summary>
    /// Staff records use int ids, while movements, counts and staff movements use long ids.
    /// </summary>
    Task<KasaGeriAlSonuc> PersonelGeriAlAsync(int id, KasaKullanici kullanici, CancellationToken ct = default);

    // Personel carisi.
    Task<KasaEkstreDto> GetPersonelEkstresiAsync(int personelId, DateOnly? baslangic, DateOnly? bitis, int sayfa, int limit, bool sonSayfa, CancellationToken ct = default);
    /// <summary>
    /// Staff-account movements are read by their own long id, apart from the paged statement.
    /// </summary>
    Task<KasaPersonelHareketDto?> GetPersonelHareketAsync(long id, CancellationToken ct = default);
    Task<KasaPersonelHareketDto> PersonelHareketEkleAsync(KasaPersonelHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaPersonelHareketDto> PersonelHareketDuzeltAsync(long id, KasaPersonelHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default);
    Task<bool> PersonelHareketSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
    Task<KasaGeriAlSonuc> PersonelHareketGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default);
}
