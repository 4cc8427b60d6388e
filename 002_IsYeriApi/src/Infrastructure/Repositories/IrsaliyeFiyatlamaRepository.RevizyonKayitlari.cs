/*
 * Declares private immutable records that carry revision data inside the repository: one priced
 * line, a snapshot of status, user, optional time and its lines, and a line to be linked.
 */
using System.Security.Cryptography;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// Callers may omit TevkifatTuru, which then defaults to 0; TeklifSira and Siparisten may be
    /// null.
    /// </summary>
    private sealed record RevizyonSatir(
        Guid SthGuid, int SatirNo, string StokKod, string StokIsim, string BirimAdi,
        decimal Miktar, decimal BFiyat, decimal I1, decimal I2, decimal I3, decimal Net,
        decimal Kdv, decimal KdvOrani, string TeklifSeri, int? TeklifSira, bool? Siparisten,
        decimal BirimMaliyet, int TevkifatTuru = 0);
    /// <summary>
    /// Satirlar is a mutable List, so a snapshot's lines can still change after it is built.
    /// </summary>
    private sealed record RevizyonSnapshot(
        string Durum, string KullaniciAdi, DateTime? Zaman, List<RevizyonSatir> Satirlar);
    private sealed record BaglanacakSatir(
        string Stok, string StokIsim, decimal Miktar, string SipUid, int SatirNo);
}
