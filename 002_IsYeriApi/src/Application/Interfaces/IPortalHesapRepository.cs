/*
 * Storage contract for portal accounts, whose members largely pair with IPortalHesapService
 * methods of the same name. Where the service takes request objects, these methods take
 * already-flattened values. OlusturAsync receives a sifreHash rather than a password. Every write
 * carries acanId and acanAd, and every write except OlusturAsync also takes a PortalHesapHedef.
 * Writes return nothing or a bool, while their service counterparts often return lists.
 */
using IsYeriApi.Contracts.PortalHesap;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Portal hesaplarının veri erişimi — cari bilgisi, hesap kayıtları ve yerel
/// tablo okuma/yazması buradadır.
/// </summary>
public interface IPortalHesapRepository
{
    Task<CariHesapAcmaBilgisi> CariBilgisiAsync(string cariKod, CancellationToken ct = default);
    Task<string> SrmrkCozAsync(string cariKod, string srmrkKodu, CancellationToken ct = default);
    /// <summary>
    /// TaraAsync takes a taban along with cariKod and srmrkKodu. OlusturAsync takes a taban
    /// parameter in the same way.
    /// </summary>
    Task<PortalHesapTarama> TaraAsync(string taban, string cariKod, string srmrkKodu, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapCariDto>> GorulecekCarilerAsync(string cariKod, CancellationToken ct = default);
    Task<PortalHesapHedef> HesapGetirAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapListeSatiri>> ListeleAsync(bool tumu, int kullaniciId, CancellationToken ct = default);
    Task AktiflikDegistirAsync(PortalHesapHedef hedef, bool aktif, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapCariDto>> CarileriListeleAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Returns a tuple of the new KullaniciId and ExternalGuid. The caller supplies
    /// alinanAdAnahtarlari as a read-only set of strings. The password is passed only as sifreHash.
    /// </summary>
    Task<(int KullaniciId, string ExternalGuid)> OlusturAsync(string taban, string cariKod, string gorunenAd,
        string srmrkKodu, string sifreHash, IReadOnlySet<string> alinanAdAnahtarlari,
        int acanId, string acanAd, CancellationToken ct = default);
    Task SrmrkYazAsync(PortalHesapHedef hedef, string srmrkKodu, string grOnek, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezleriListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task GrMerkezEkleAsync(PortalHesapHedef hedef, string cariKod, string srmrkKodu, int acanId, string acanAd, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool, while GrMerkezEkleAsync returns nothing. VergiNoKaldirAsync and
    /// VergiNoEkleAsync follow the same pattern.
    /// </summary>
    Task<bool> GrMerkezKaldirAsync(PortalHesapHedef hedef, string cariKod, string srmrkKodu, int acanId, string acanAd, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNolariListeleAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PortalHesapCariDto>> VergiNoCarileriAsync(string vergiNo, CancellationToken ct = default);
    Task VergiNoEkleAsync(PortalHesapHedef hedef, string vergiNo, string aciklama, int acanId, string acanAd, CancellationToken ct = default);
    Task<bool> VergiNoKaldirAsync(PortalHesapHedef hedef, string vergiNo, int acanId, string acanAd, CancellationToken ct = default);
    Task SifreYenileAsync(PortalHesapHedef hedef, string sifreHash, int acanId, string acanAd, CancellationToken ct = default);
    Task<PortalTaksitTavaniDto> TaksitTavaniGetirAsync(int kullaniciId, CancellationToken ct = default);
    /// <summary>
    /// Takes bankaKodu, tanimli, maxTaksit and suresiz as separate parameters. The service version
    /// instead takes a PortalTaksitTavaniYazIstek and returns a PortalTaksitTavaniDto.
    /// </summary>
    Task TaksitTavaniYazAsync(PortalHesapHedef hedef, string bankaKodu, bool tanimli, int maxTaksit, bool suresiz,
        int acanId, string acanAd, CancellationToken ct = default);
}
