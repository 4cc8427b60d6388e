/*
 * Application contract for portal accounts. Creation and the add or set operations take request
 * objects (…Istek types), and mutating operations take a PortalHesapHedef, the type
 * HesapGetirAsync returns, plus acanId and acanAd. The GR merkez and vergi no add and remove
 * operations return IReadOnlyList DTOs, whereas their repository counterparts return nothing or a
 * bool.
 */
using IsYeriApi.Contracts.PortalHesap;

namespace IsYeriApi.Application.Interfaces;

public interface IPortalHesapService
{
    Task<PortalHesapOneriDto> OneriAsync(string cariKod, string srmrkKodu, CancellationToken ct = default);
    /// <summary>Hesap oluşturur; üretilen şifreyi SADECE burada döndürür.</summary>
    Task<PortalHesapYanit> OlusturAsync(PortalHesapOlusturIstek istek, int acanId, string acanAd, bool unvanKuralindanMuaf, CancellationToken ct = default);
    Task<PortalHesapHedef> HesapGetirAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapListeSatiri>> ListeleAsync(bool tumu, int kullaniciId, CancellationToken ct = default);
    Task AktiflikDegistirAsync(PortalHesapHedef hedef, bool aktif, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapCariDto>> CarileriListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task<PortalTaksitTavaniDto> TaksitTavaniGetirAsync(int kullaniciId, CancellationToken ct = default);
    Task<PortalTaksitTavaniDto> TaksitTavaniYazAsync(PortalHesapHedef hedef, PortalTaksitTavaniYazIstek istek, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezleriListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezEkleAsync(PortalHesapHedef hedef, PortalHesapGrMerkezEkleIstek istek, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezKaldirAsync(PortalHesapHedef hedef, string cariKod, string srmrkKodu, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNolariListeleAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Has no repository write counterpart. It returns PortalHesapCariDto entries, the same type
    /// that the repository's VergiNoCarileriAsync yields.
    /// </summary>
    Task<IReadOnlyList<PortalHesapCariDto>> VergiNoDogrulaAsync(PortalHesapHedef hedef, string vergiNo, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNoEkleAsync(PortalHesapHedef hedef, PortalHesapVergiNoEkleIstek istek, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNoKaldirAsync(PortalHesapHedef hedef, string vergiNo, int acanId, string acanAd, CancellationToken ct = default);
    /// <summary>
    /// Corresponds to the repository's SrmrkYazAsync, which also takes a grOnek. grOnek is not a
    /// parameter here.
    /// </summary>
    Task<PortalHesapSrmrkYanit> SrmrkAtaAsync(PortalHesapHedef hedef, PortalHesapSrmrkYazIstek istek, int acanId, string acanAd, CancellationToken ct = default);
    /// <summary>
    /// Returns PortalHesapYanit, the same type as OlusturAsync. The repository's SifreYenileAsync
    /// receives only a sifreHash.
    /// </summary>
    Task<PortalHesapYanit> SifreYenileAsync(PortalHesapHedef hedef, int acanId, string acanAd, CancellationToken ct = default);
}
