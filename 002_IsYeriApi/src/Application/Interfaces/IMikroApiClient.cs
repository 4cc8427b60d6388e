/*
 * Declares calls to the Mikro e-document service: listing incoming invoices and dispatch notes and
 * fetching them as PDF or XML, querying e-taxpayer status, sending dispatch notes and e-invoices,
 * and listing sent dispatch notes. Kullanilabilir reports whether credentials are configured, so
 * callers can check it before making any other call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Mikro e-belge servisini cagiran HttpClient istemcisi.
/// </summary>
public interface IMikroApiClient
{
    /// <summary>Mikro kimlik ayarlari tanimli mi.</summary>
    bool Kullanilabilir { get; }

    Task<MikroBelgeSonuc> GelenFaturaPdfAsync(string uuid, CancellationToken ct = default);

    /// <summary>
    /// vkno is optional and defaults to null; of the list calls, only the incoming invoice list
    /// takes it.
    /// </summary>
    Task<MikroGelenListeSonuc> GelenFaturaListesiAsync(DateTime ilkTarih, DateTime sonTarih, string? vkno = null, CancellationToken ct = default);

    Task<MikroGelenListeSonuc> GelenIrsaliyeListesiAsync(DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default);

    Task<MikroBelgeSonuc> GelenIrsaliyePdfAsync(string uuid, CancellationToken ct = default);

    /// <summary>
    /// Takes a direction and a document type, so one call serves both invoices and dispatch notes.
    /// </summary>
    Task<MikroXmlSonuc> BelgeXmlAsync(string uuid, MikroBelgeYonu yon, MikroGelenBelgeTuru tur, CancellationToken ct = default);

    Task<MikroMukellefSonuc> EMukellefSorgulaAsync(string vknTckn, CancellationToken ct = default);

    Task<MikroEIrsaliyeGonderSonuc> EIrsaliyeGonderAsync(string seri, int sira, int evrakTip = 1, CancellationToken ct = default);

    Task<MikroFaturaGonderSonuc> FaturaToEFaturaAsync(string seri, int sira, int islemTipi = 1, int? subeNo = null, CancellationToken ct = default);

    Task<MikroGonderilenIrsaliyeSonuc> GonderilenIrsaliyeListesiAsync(DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default);
}
