/*
 * Reverse-matches a price to the stock price list it came from. ToplulukAsync reads candidate rows
 * for many stock codes in chunks and builds a case-insensitive map from code to (list number,
 * name, gross price) records, with each code's records in ascending list-number order. Eslesen and
 * Ad then work on one code's records: they find the record whose price matches a given price and
 * return it or its display name. The caller must pass an open connection, and must fill the map
 * before matching against it.
 */
using System.Data;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Toplu stok listelerinde bir fiyatın hangi fiyat listesine denk geldiğini SAPTAR (tersine eşleme).
/// Liste fiyatları SP'de hazır okunur, burada yalnız decimal karşılaştırma yapılır.
/// Kodlar 500'lük parçalar hâlinde sorgulanır.
/// </summary>
internal static class FiyatListeEslestirici
{
    /// <summary>
    /// 500 parameters per command stays well under SQL Server's limit of 2100 parameters per
    /// request.
    /// </summary>
    private const int ParcaBoyu = 500;

    /// <summary>
    /// Kodlar için her listenin en güncel aktif TL fiyat satırını ve onun liste tanımını döner.
    /// </summary>
    public static async Task<Dictionary<string, List<Kayit>>> ToplulukAsync(
        SqlConnection conn, List<string> stokKodlari)
    {
        // Keys are trimmed before insertion, so "ab1 " and "AB1" share one bucket.
        var map = new Dictionary<string, List<Kayit>>(StringComparer.OrdinalIgnoreCase);

        for (int bas = 0; bas < stokKodlari.Count; bas += ParcaBoyu)
        {
            // Example: 1,200 codes are sent as three chunks starting at 0, 500 and 1000, with
            // sizes 500, 500 and 200.
            var parca = stokKodlari.GetRange(bas, Math.Min(ParcaBoyu, stokKodlari.Count - bas));
            var isimler = new List<string>(parca.Count);
            // Placeholder names restart at @fl0 for each chunk because each chunk gets its own
            // command.
            for (int i = 0; i < parca.Count; i++) isimler.Add($"@fl{i}");
            if (isimler.Count == 0) continue;

            // Only the generated placeholder names are interpolated into the SQL text; the stock
            // codes themselves are bound as parameters below.
            using var cmd = new SqlCommand($@"
                ;WITH fiyatlar AS (
                    SELECT ff.sfiyat_stokkod      AS stok,
                           ff.sfiyat_listesirano  AS listeNo,
                           ff.sfiyat_fiyati       AS brutFiyat,
                           ff.sfiyat_doviz        AS doviz,
                           ff.sfiyat_lastup_date  AS guncel,
                           ROW_NUMBER() OVER (PARTITION BY ff.sfiyat_stokkod, ff.sfiyat_listesirano
                                              ORDER BY ff.sfiyat_lastup_date DESC, ff.sfiyat_create_date DESC) AS rn
                    FROM dbo.STOK_SATIS_FIYAT_LISTELERI ff
                    WHERE ff.sfiyat_stokkod IN ({string.Join(", ", isimler)})
                      AND ff.sfiyat_iptal = 0
                      AND ff.sfiyat_listesirano > 1 AND ff.sfiyat_listesirano < 1000
                )
                SELECT f.stok, f.listeNo, t.sfl_aciklama AS listeAdi, f.brutFiyat
                FROM fiyatlar f
                -- INNER: tanımı iptal edilmiş listelerin yetim fiyat satırları eşleştirmeye sızmasın.
                INNER JOIN dbo.STOK_SATIS_FIYAT_LISTE_TANIMLARI t
                        ON t.sfl_sirano = f.listeNo AND t.sfl_iptal = 0
                -- ⚠ TL süzgeci ROW_NUMBER'dan SONRA: istemci (StokRepository.GetFiyatListeleriAsync →
                -- kurusEslesenListe) listenin EN GÜNCEL satırını seçer, sonra TL olmayanı eler. Süzgeç
                -- CTE'ye konursa listenin en güncel satırı dövizli olduğunda sunucu bir ÖNCEKİ (eski) TL
                -- satırını seçip ekranın hiç göstermediği bir liste adını basardı.
                WHERE f.rn = 1 AND f.doviz = 0
                -- Sıra = sfl_sirano ASC: Mikro'da yeni liste daha küçük sirano alır, yani ASC =
                -- yeniden eskiye. Fiyat satırının lastup tarihi ANAHTAR DEĞİL — toplu fiyat
                -- güncellemesi eski dönem listesini yeninin önüne geçiriyordu (bkz.
                -- StokRepository.GetFiyatListeleriAsync; aynı sıra, aynı kural).
                ORDER BY f.stok, f.listeNo ASC", conn);
            // The 120-second timeout applies separately to each chunk's command.
            cmd.CommandTimeout = 120;
            for (int i = 0; i < parca.Count; i++)
                cmd.Parameters.AddWithValue(isimler[i], parca[i]);

            // The reader is disposed at the end of each iteration, so the connection is free
            // before the next chunk's command runs.
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Rows with a null or blank stock code are dropped.
                var kod = r["stok"]?.ToString()?.Trim() ?? "";
                if (kod.Length == 0) continue;
                // Rows arrive sorted by code and then list number, so each list keeps ascending
                // list-number order; Eslesen's fallback to the first candidate depends on this
                // order.
                if (!map.TryGetValue(kod, out var liste)) map[kod] = liste = new List<Kayit>();
                // A blank name is stored as null so that Gosterim falls back to "Liste {no}".
                var ad = r["listeAdi"]?.ToString()?.Trim();
                liste.Add(new Kayit(r.GetInt32OrZero("listeNo"),
                                    ad is { Length: > 0 } ? ad : null,
                                    r.GetDecimalOrZero("brutFiyat")));
            }
        }
        // Codes with no qualifying row have no key in the map. A code repeated across different
        // chunks gets its rows added twice.
        return map;
    }

    /// <summary>
    /// Fiyatla 0,005 ₺ içinde eşleşen liste satırı; birden çok aday varsa INSERT olmayan öncelenir,
    /// yoksa ilk aday döner.
    /// </summary>
    public static Kayit? Eslesen(IReadOnlyList<Kayit> listeler, decimal fiyat)
    {
        // A null list, or a price of zero or below, never matches.
        if (listeler == null || fiyat <= 0) return null;
        // The comparison is strict. For a price of 10.00, a row at 10.004 matches but a row at
        // 10.005 does not.
        var adaylar = listeler.Where(l => Math.Abs(l.BrutFiyat - fiyat) < 0.005m).ToList();
        if (adaylar.Count == 0) return null;
        // Example: with candidates "insert eski" (list 3) and "Bayi" (list 5), "Bayi" is returned.
        // If every candidate is an insert row, the first one is returned.
        return adaylar.FirstOrDefault(l => !l.InsertMi) ?? adaylar[0];
    }

    /// <summary>Eşleşen listenin görünen adı.</summary>
    public static string? Ad(IReadOnlyList<Kayit> listeler, decimal fiyat) => Eslesen(listeler, fiyat)?.Gosterim;

    /// <summary>Bir kodun (listeNo, Ad(NULL olabilir), BrutFiyat) üçlüsü.</summary>
    internal sealed record Kayit(int ListeNo, string? Ad, decimal BrutFiyat)
    {
        /// <summary>sfl_aciklama "insert" ile başlıyorsa INSERT.</summary>
        public bool InsertMi => Ad?.TrimStart().StartsWith("insert", StringComparison.OrdinalIgnoreCase) ?? false;

        /// <summary>Ad boşken "Liste {no}".</summary>
        public string? Gosterim => !string.IsNullOrWhiteSpace(Ad) ? Ad.Trim() : $"Liste {ListeNo}";
    }
}
