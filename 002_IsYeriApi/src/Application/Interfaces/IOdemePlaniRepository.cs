/*
 * Declares storage for payment plan items: listing them, adding, removing from the table, writing
 * a Mikro mark, restoring removed items, and listing removed ones. Every write takes an
 * OdemePlaniKullanici, so the acting user is passed with each change.
 */
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Odeme planinin veri erisimi.
/// </summary>
public interface IOdemePlaniRepository
{
    /// <summary>Odeme planindaki kalemler.</summary>
    Task<IReadOnlyList<OdemePlaniSatiri>> TumuAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns an OdemePlaniSatiri rather than an id, so the caller gets the row back from the same
    /// call.
    /// </summary>
    Task<OdemePlaniSatiri> EkleAsync(OdemePlaniYazim yazim, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>Kalemi tablodan cikarir.</summary>
    Task<bool> TabloSatiriCikarAsync(int id, string durum, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>Kalemin Mikro isaretini yazar.</summary>
    Task MikroIsaretiYazAsync(OdemePlaniMikroKalemi kalem, string durum, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>Cikarilan kalemi geri alir.</summary>
    Task<bool> GeriAlAsync(int id, OdemePlaniKullanici kullanici, CancellationToken ct = default);

    /// <summary>Cikarilan kalemler.</summary>
    Task<IReadOnlyList<OdemePlaniSatiri>> CikarilanlarAsync(int gun, int sinir, CancellationToken ct = default);
}
