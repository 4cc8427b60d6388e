/*
 * Reads the pricing revision history of delivery notes and turns each row into a
 * KagitDuzenleyenDto. One method gets a single document's revisions by matching the invoice GUID
 * through the pricing table. The other takes many pricing ids, queries them chunk by chunk and
 * groups the rows per id. Both blank text columns out to null and keep revisions in ascending
 * number order.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Auth;
using IsYeriApi.Contracts.Irsaliye;
using static IsYeriApi.Infrastructure.Repositories.FiyatListeEslestirici;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// <c>IIrsaliyeFiyatlamaRepository</c>'in SQL/ADO.NET implementasyonu.
/// </summary>
public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>Belgenin fiyatlamasina ait revizyonlari revizyon numarasina gore sirali doner.</summary>
    private static async Task<List<KagitDuzenleyenDto>> RevizyonListesiAsync(
        SqlConnection conn, Belge belge)
    {
        // The join to the pricing table lets revisions be found by the document's invoice GUID
        // instead of by pricing id.
        await using var cmd = new SqlCommand(@"
            SELECT rv.revizyon_no, rv.aksiyon, rv.kullanici_adi, rv.olusturma_t
            FROM dbo.APP_IRSALIYE_FIYAT_REVIZYON rv
            INNER JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.id = rv.fiyatlama_id
            WHERE f.fatura_guid=@fat
            ORDER BY rv.revizyon_no ASC", conn) { CommandTimeout = 60 };
        FatEkle(cmd, belge);

        await using var rdr = await cmd.ExecuteReaderAsync();
        var cikti = new List<KagitDuzenleyenDto>();
        // DBNull turns into an empty string here, so a null or whitespace-only aksiyon or
        // kullanici_adi ends up as null.
        while (await rdr.ReadAsync())
            cikti.Add(new KagitDuzenleyenDto
            {
                RevizyonNo = rdr.GetInt32OrZero("revizyon_no"),
                Aksiyon = rdr["aksiyon"]?.ToString()?.Trim() is { Length: > 0 } a ? a : null,
                KullaniciAdi = rdr["kullanici_adi"]?.ToString()?.Trim() is { Length: > 0 } so ? so : null,
                Zaman = UtcOrNull(rdr["olusturma_t"]),
            });
        // When the document has no revisions, the result is an empty list, not null.
        return cikti;
    }

    /// <summary>Birden cok fiyatlamanin revizyon listeleri — N+1 yerine parca basina tek sorgu.</summary>
    private static async Task<Dictionary<long, List<KagitDuzenleyenDto>>> RevizyonListeleriAsync(
        SqlConnection conn, List<long> fiyatlamaIdleri)
    {
        // Ids with no revision rows get no key in the result.
        var cikti = new Dictionary<long, List<KagitDuzenleyenDto>>();
        foreach (var parca in Parcala(fiyatlamaIdleri))
        {
            // An empty chunk would produce "IN ()", which SQL Server rejects.
            if (parca.Count == 0) continue;
            // The ids are longs, so invariant-culture literals are plain digits: [5, 12] becomes
            // "5, 12", giving IN (5, 12).
            var inListesi = string.Join(", ",
                parca.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            await using var cmd = new SqlCommand(@"
                SELECT rv.fiyatlama_id, rv.revizyon_no, rv.aksiyon, rv.kullanici_adi, rv.olusturma_t
                FROM dbo.APP_IRSALIYE_FIYAT_REVIZYON rv
                WHERE rv.fiyatlama_id IN (" + inListesi + @")
                ORDER BY rv.fiyatlama_id, rv.revizyon_no ASC", conn)
            { CommandTimeout = AppDamgaToleransSn };
            await using var rdr = await cmd.ExecuteReaderAsync();
            // Rows come sorted by id and then revision number, so appending keeps each id's list
            // in revision order.
            while (await rdr.ReadAsync())
            {
                var id = Convert.ToInt64(rdr["fiyatlama_id"]);
                // The first row for an id creates its list, and later rows add to it.
                if (!cikti.TryGetValue(id, out var satir))
                    cikti[id] = satir = new List<KagitDuzenleyenDto>();
                satir.Add(new KagitDuzenleyenDto
                {
                    RevizyonNo = rdr.GetInt32OrZero("revizyon_no"),
                    Aksiyon = rdr["aksiyon"]?.ToString()?.Trim() is { Length: > 0 } a ? a : null,
                    KullaniciAdi = rdr["kullanici_adi"]?.ToString()?.Trim() is { Length: > 0 } so ? so : null,
                    Zaman = UtcOrNull(rdr["olusturma_t"]),
                });
            }
        }
        return cikti;
    }
}
