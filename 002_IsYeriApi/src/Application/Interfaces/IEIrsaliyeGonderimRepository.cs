using IsYeriApi.Common;
using IsYeriApi.Contracts.EIrsaliye;

namespace IsYeriApi.Application.Interfaces;

/// <summary>E-İrsaliye gönderiminin ERP (Mikro) tarafı.</summary>
public interface IEIrsaliyeGonderimRepository
{
    /// <summary>
    /// Returns null instead of a number, so callers must handle that case apart from any real sira.
    /// </summary>
    Task<int?> EnKucukGonderilmemisSiraAsync(string seri, CancellationToken ct = default);

    /// <summary>
    /// Links the ERP document (seri, sira) to its GİB number (gibSeri, gibSira).
    /// </summary>
    Task<bool> BaglaAsync(string seri, int sira, string gibSeri, int gibSira,
        short mikroKulNo, CancellationToken ct = default);

    Task<bool> AliciUnvan2TireYazAsync(string cariKod, CancellationToken ct = default);

    Task<bool> MatbuIsaretiniKaldirAsync(string seri, int sira, CancellationToken ct = default);

    Task<bool> KilitleAsync(string seri, int sira, CancellationToken ct = default);

    /// <summary>
    /// With the default minSira of 0, numbers are listed from the start of the series.
    /// </summary>
    Task<IReadOnlyList<IrsaliyeNo>> SeriNumaralariAsync(string seri, int minSira = 0,
        CancellationToken ct = default);

    Task<int> SonGibSiraAsync(string seri, CancellationToken ct = default);

    /// <summary>
    /// Moves a document from number kaynak to hedef within the same series.
    /// </summary>
    Task<bool> NumaraTasiAsync(string seri, int kaynak, int hedef, short mikroKulNo,
        CancellationToken ct = default);

    Task<EIrsaliyeDurumDto?> DurumGetirAsync(string seri, int sira, CancellationToken ct = default);

    Task<EIrsaliyeAyarDto?> AyarGetirAsync(CancellationToken ct = default);

    Task<bool> DuraklatAsync(string neden, CancellationToken ct = default);

    Task<bool> DevamEtAsync(CancellationToken ct = default);

    /// <summary>
    /// Hands the threshold over from eskiSeri to yeniSeri, starting the new series at yeniBaraj.
    /// </summary>
    Task<bool> BarajDevretAsync(string eskiSeri, string yeniSeri, int yeniBaraj,
        CancellationToken ct = default);

    Task KosuDamgalaAsync(string sonuc, CancellationToken ct = default);

    Task<IReadOnlyList<EIrsaliyeAday>> BekleyenlerAsync(string seri, CancellationToken ct = default);

    Task<IReadOnlyList<EIrsaliyeBagsiz>> BaglanmamislarAsync(
        string seri, int barajSira, CancellationToken ct = default);

    Task<IReadOnlyList<EIrsaliyeGeriYazilmayan>> GeriYazilmayanlarAsync(
        string seri, int barajSira, CancellationToken ct = default);

    Task<bool> GonderildiIsaretleAsync(string seri, int sira, short mikroKulNo,
        CancellationToken ct = default);

    /// <summary>
    /// gibSeri and gibSira are nullable, as are hataKodu and hata, so a queue row can be written
    /// before a GİB number exists.
    /// </summary>
    Task KuyrukYazAsync(string seri, int sira, Guid eirGuid, string? cariKod, DateTime kesim,
        string durum, string? hataKodu, string? hata,
        string? gibSeri, int? gibSira,
        CancellationToken ct = default);

    Task<bool> YanikIsaretleAsync(string seri, int sira, Guid eirGuid, string? cariKod,
        DateTime kesim, DateTime? gonderimYerel, CancellationToken ct = default);
}
