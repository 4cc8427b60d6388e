/*
 * Reads accounting data from SQL Server for incoming-document handling. It maps tax numbers to
 * accounts, finds which document UUIDs are already flagged or posted, looks up one account's tax
 * number, totals pending return documents and lists ledger invoices per tax number in a date
 * range. Each batch method trims and deduplicates its input and drops blank entries. It then opens
 * one connection and runs a parameterized query for each chunk of at most 500 values, gathering
 * all rows into one result. The methods share only the connection factory and the chunk size, and
 * need no call order.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class GelenBelgeRepository : IGelenBelgeRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Chunk size for every batch method, not only tax numbers. For example, 1,203 inputs run as
    /// chunks of 500, 500 and 203, each well under SQL Server's 2,100-parameter limit.
    /// </summary>
    private const int VknDilimBoyu = 500;

    public GelenBelgeRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<GelenBelgeCariKaydi>> VknCarileriAsync(
        IReadOnlyCollection<string> vknler, CancellationToken ct = default)
    {
        // Deduplication here is ordinal and case-sensitive, unlike the other batch methods. An
        // input with no non-blank values returns before any connection is opened.
        var temiz = vknler.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct().ToList();
        if (temiz.Count == 0)
            return Array.Empty<GelenBelgeCariKaydi>();

        var sonuc = new List<GelenBelgeCariKaydi>();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        foreach (var dilim in temiz.Chunk(VknDilimBoyu))
        {
            // Placeholder names restart at @v0 for each chunk, because every chunk gets its own
            // command and parameter set.
            var parametreler = dilim.Select((_, i) => $"@v{i}").ToList();

            // The tax number is cari_vdaire_no when it holds non-blank text, otherwise
            // cari_VergiKimlikNo. The same expression is used in SELECT and WHERE, so the returned
            // vkn is the value that matched. Several non-cancelled, non-hidden accounts can share
            // one tax number, so one input may yield several records.
            await using var cmd = new SqlCommand($$"""
                SELECT
                    COALESCE(NULLIF(LTRIM(RTRIM(c.cari_vdaire_no)), ''), LTRIM(RTRIM(c.cari_VergiKimlikNo))) AS vkn,
                    c.cari_kod,
                    c.cari_unvan1,
                    c.cari_temsilci_kodu
                FROM dbo.CARI_HESAPLAR c
                WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND COALESCE(NULLIF(LTRIM(RTRIM(c.cari_vdaire_no)), ''), LTRIM(RTRIM(c.cari_VergiKimlikNo)))
                      IN ({{string.Join(", ", parametreler)}})
                """, conn);

            for (int i = 0; i < dilim.Length; i++)
                cmd.Parameters.AddWithValue($"@v{i}", dilim[i]);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The as string cast turns DBNull into null. Rows without a usable tax number or
                // account code are skipped rather than failing.
                var vkn = reader["vkn"] as string;
                var kod = reader["cari_kod"] as string;
                if (string.IsNullOrWhiteSpace(vkn) || string.IsNullOrWhiteSpace(kod))
                    continue;
                sonuc.Add(new GelenBelgeCariKaydi(
                    vkn.Trim(),
                    kod.Trim(),
                    (reader["cari_unvan1"] as string)?.Trim(),
                    (reader["cari_temsilci_kodu"] as string)?.Trim()));
            }
        }

        return sonuc;
    }

    public async Task<IReadOnlyCollection<string>> BeklemeyenUuidlerAsync(
        IReadOnlyCollection<string> uuidler, CancellationToken ct = default)
    {
        // UUIDs are deduplicated case-insensitively, so differently cased copies are sent only
        // once.
        var temiz = uuidler.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (temiz.Count == 0)
            return Array.Empty<string>();

        // The set compares case-insensitively, so a UUID returned by both halves of the query, or
        // by more than one chunk, is reported once.
        var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        foreach (var dilim in temiz.Chunk(VknDilimBoyu))
        {
            var liste = string.Join(", ", dilim.Select((_, i) => $"@u{i}"));
            // A UUID is returned if an e-invoice operation row for it has any of its three reject
            // or cancel flags set, or if a non-cancelled account movement carries it. Both halves
            // reuse the same placeholder list, so each value is bound only once.
            await using var cmd = new SqlCommand($"""
                SELECT e.efi_uuid
                FROM dbo.E_FATURA_ISLEMLERI e
                WHERE e.efi_uuid IN ({liste})
                  AND (e.efi_rededildi_fl = 1 OR e.efi_Iptal_fl = 1 OR e.efi_iptal = 1)
                UNION
                SELECT c.cha_uuid
                FROM dbo.CARI_HESAP_HAREKETLERI c
                WHERE c.cha_uuid IN ({liste})
                  AND c.cha_iptal = 0
                """, conn);

            for (int i = 0; i < dilim.Length; i++)
                cmd.Parameters.Add($"@u{i}", System.Data.SqlDbType.NVarChar, 40).Value = dilim[i];

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (reader[0] is string u && !string.IsNullOrWhiteSpace(u))
                    sonuc.Add(u.Trim());
            }
        }

        return sonuc;
    }

    /// <summary>
    /// Returns null when no non-cancelled account has this code or when both tax fields are blank.
    /// Here a blank cari_VergiKimlikNo also becomes NULL, and hidden accounts are not excluded.
    /// </summary>
    public async Task<string?> CariVknAsync(string cariKod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT TOP 1
                COALESCE(NULLIF(LTRIM(RTRIM(c.cari_vdaire_no)), ''), NULLIF(LTRIM(RTRIM(c.cari_VergiKimlikNo)), ''))
            FROM dbo.CARI_HESAPLAR c
            WHERE c.cari_kod = @kod AND c.cari_iptal = 0
            """, conn);
        cmd.Parameters.AddWithValue("@kod", cariKod);

        var vkn = await cmd.ExecuteScalarAsync(ct) as string;
        return string.IsNullOrWhiteSpace(vkn) ? null : vkn.Trim();
    }

    public async Task<IReadOnlyList<BekleyenIadeKaydi>> BekleyenIadeBelgeleriAsync(
        IReadOnlyCollection<string> cariKodlari,
        CancellationToken ct = default)
    {
        // This method does not return early when the list is empty. An empty list is the
        // company-wide case described below.
        var temiz = cariKodlari.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var sonuc = new List<BekleyenIadeKaydi>();

        // Firma geneli cagrida (temiz bos) kosul parcasi bos kalir, tum cariler taranir.
        var partiler = temiz.Count == 0 ? [[]] : temiz.Chunk(VknDilimBoyu).ToList();
        foreach (var dilim in partiler)
        {
            // A real chunk adds an IN filter on the account code. The single empty chunk adds
            // nothing, so the query covers every account.
            var cariKosulu = dilim.Length == 0
                ? ""
                : " AND sth.sth_cari_kodu IN ("
                    + string.Join(", ", dilim.Select((_, i) => $"@k{i}"))
                    + ")";

            // BekleyenIadeSql supplies both the row filter and the net-amount expression for the
            // sth alias. Rows are grouped per account and document series and number, so each
            // record is one document: its date is the earliest line date and its net is the sum
            // over its lines.
            await using var cmd = new SqlCommand($"""
                SELECT sth.sth_cari_kodu                          AS cari,
                       sth.sth_evrakno_seri                       AS seri,
                       sth.sth_evrakno_sira                       AS sira,
                       CAST(MIN(sth.sth_tarih) AS date)           AS tarih,
                       SUM({BekleyenIadeSql.NetTutar("sth")}) AS net
                FROM dbo.STOK_HAREKETLERI sth
                WHERE {BekleyenIadeSql.Kosul("sth")}{cariKosulu}
                GROUP BY sth.sth_cari_kodu, sth.sth_evrakno_seri, sth.sth_evrakno_sira
                """, conn) { CommandTimeout = 60 };

            for (int i = 0; i < dilim.Length; i++)
                cmd.Parameters.AddWithValue($"@k{i}", dilim[i]);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Database nulls become null for series and date, 0 for the sequence number and 0m
                // for the net amount.
                sonuc.Add(new BekleyenIadeKaydi(
                    r.GetString(0).Trim(),
                    r.IsDBNull(1) ? null : r.GetString(1).Trim(),
                    r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                    r.IsDBNull(3) ? null : r.GetDateTime(3),
                    r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4))));
            }
        }
        return sonuc;
    }

    public async Task<IReadOnlyList<DefterDalrezaFaturasi>> DefterdekiDalrezaFaturalariAsync(
        IReadOnlyCollection<string> vknler,
        DateTime baslangic,
        DateTime bitis,
        CancellationToken ct = default)
    {
        // An empty or all-blank tax number list returns an empty result without querying.
        var temiz = vknler.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (temiz.Count == 0)
            return Array.Empty<DefterDalrezaFaturasi>();

        var sonuc = new List<DefterDalrezaFaturasi>();
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        foreach (var dilim in temiz.Chunk(VknDilimBoyu))
        {
            var liste = string.Join(", ", dilim.Select((_, i) => $"@v{i}"));

            // Keeps non-cancelled account movements with document type 0, normal/return flag 0 and
            // one of the listed kinds. The date range is half-open: a start at a month's first
            // midnight and an end at the next month's first midnight covers exactly that month.
            // Lines are grouped per tax number, account and document; the amount is summed and the
            // largest non-blank document number is kept.
            await using var cmd = new SqlCommand($"""
                SELECT
                    COALESCE(NULLIF(LTRIM(RTRIM(ch.cari_vdaire_no)), ''), LTRIM(RTRIM(ch.cari_VergiKimlikNo))) AS vkn,
                    c.cha_kod                                       AS cariKod,
                    c.cha_evrakno_seri                              AS seri,
                    c.cha_evrakno_sira                              AS sira,
                    CAST(MIN(c.cha_tarihi) AS date)                 AS tarih,
                    SUM(c.cha_meblag)                               AS tutar,
                    MAX(NULLIF(LTRIM(RTRIM(c.cha_belge_no)), ''))   AS belgeNo
                FROM dbo.CARI_HESAP_HAREKETLERI c
                JOIN dbo.CARI_HESAPLAR ch
                    ON ch.cari_kod = c.cha_kod
                WHERE c.cha_iptal      = 0
                  AND c.cha_evrak_tip  = 0
                  AND c.cha_normal_Iade = 0
                  AND c.cha_cinsi IN (6, 8, 14, 15)
                  AND c.cha_tarihi >= @bas
                  AND c.cha_tarihi <  @bit
                  AND COALESCE(NULLIF(LTRIM(RTRIM(ch.cari_vdaire_no)), ''), LTRIM(RTRIM(ch.cari_VergiKimlikNo)))
                      IN ({liste})
                GROUP BY
                    COALESCE(NULLIF(LTRIM(RTRIM(ch.cari_vdaire_no)), ''), LTRIM(RTRIM(ch.cari_VergiKimlikNo))),
                    c.cha_kod, c.cha_evrakno_seri, c.cha_evrakno_sira
                """, conn) { CommandTimeout = 60 };

            // The range bounds are bound again for every chunk, because each chunk builds a new
            // command.
            cmd.Parameters.AddWithValue("@bas", baslangic);
            cmd.Parameters.AddWithValue("@bit", bitis);
            for (int i = 0; i < dilim.Length; i++)
                cmd.Parameters.AddWithValue($"@v{i}", dilim[i]);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Rows lacking a tax number or account code are dropped. A missing date becomes
                // DateTime's default value instead of null.
                var vkn = r.IsDBNull(0) ? null : r.GetString(0).Trim();
                var cariKod = r.IsDBNull(1) ? null : r.GetString(1).Trim();
                if (string.IsNullOrWhiteSpace(vkn) || string.IsNullOrWhiteSpace(cariKod))
                    continue;
                sonuc.Add(new DefterDalrezaFaturasi(
                    vkn,
                    cariKod,
                    r.IsDBNull(2) ? null : r.GetString(2).Trim(),
                    r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                    r.IsDBNull(4) ? default : r.GetDateTime(4),
                    r.IsDBNull(5) ? 0m : Convert.ToDecimal(r.GetValue(5)),
                    r.IsDBNull(6) ? null : r.GetString(6).Trim()));
            }
        }

        return sonuc;
    }

}
