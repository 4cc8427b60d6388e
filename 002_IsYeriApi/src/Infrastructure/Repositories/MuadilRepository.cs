/*
 * Reads and writes equivalence groups of stock codes (APP_MUADIL_GRUP with its item rows in
 * APP_MUADIL_GRUP_KALEM) and builds group suggestions straight from STOKLAR names. Each public
 * method opens its own connection from the factory, so no state is shared between calls apart from
 * the static word list and culture. Suggestions are computed in SQL by stripping the Markalar
 * words and symbols from each name into a key, and keys rejected through OneriReddetAsync are left
 * out of later suggestion lists. Group writes and deletes run inside one transaction, so a failure
 * rolls back item and header changes together.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class MuadilRepository : IMuadilRepository
{
    private readonly SqlConnectionFactory _f;
    public MuadilRepository(SqlConnectionFactory connectionFactory) => _f = connectionFactory;

    /// <summary>
    /// Returns every group with its items, ordered by group name and then by stock code. The LEFT
    /// JOINs mean a group with no items still yields one row whose sto_kod is NULL.
    /// </summary>
    public async Task<IReadOnlyList<MuadilGrupDto>> GetGruplarAsync(CancellationToken ct = default)
    {
        await using var conn = await _f.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(@"
            SELECT g.grup_id, g.grup_ad, g.birim, g.aktif, g.not_aciklama,
                   k.sto_kod, s.sto_isim, s.sto_birim1_ad
            FROM dbo.APP_MUADIL_GRUP g
            LEFT JOIN dbo.APP_MUADIL_GRUP_KALEM k ON k.grup_id = g.grup_id
            LEFT JOIN dbo.STOKLAR s ON s.sto_kod = k.sto_kod
            ORDER BY g.grup_ad, k.sto_kod", conn);
        cmd.CommandTimeout = 30;
        using var r = await cmd.ExecuteReaderAsync(ct);
        // sira keeps the order in which groups first appear, because the dictionary alone does not
        // preserve the SQL ORDER BY.
        var sira = new List<int>();
        var harita = new Dictionary<int, (MuadilGrupDto Grup, List<MuadilKalemDto> Kalem)>();
        while (await r.ReadAsync(ct))
        {
            int gid = Convert.ToInt32(r["grup_id"]);
            // Only the first row of a group fills the header; later rows of the same grup_id just
            // add items.
            if (!harita.TryGetValue(gid, out var e))
            {
                e = (new MuadilGrupDto
                {
                    GrupId = gid,
                    GrupAd = r["grup_ad"]?.ToString() ?? "",
                    Birim = r["birim"] as string,
                    Aktif = r["aktif"] != DBNull.Value && Convert.ToBoolean(r["aktif"]),
                    NotAciklama = r["not_aciklama"] as string
                }, new List<MuadilKalemDto>());
                harita[gid] = e;
                sira.Add(gid);
            }
            // A group with no items has a NULL sto_kod, so it ends up with an empty item list
            // instead of one blank item. For example, group 5 with codes A and B arrives as two
            // rows and becomes one DTO with two items.
            if (r["sto_kod"] != DBNull.Value)
                e.Kalem.Add(new MuadilKalemDto
                {
                    StoKod = r["sto_kod"]?.ToString() ?? "",
                    StoIsim = r["sto_isim"]?.ToString() ?? "",
                    Birim = r["sto_birim1_ad"]?.ToString() ?? ""
                });
        }
        // The with expression copies each group record and sets Kalemler to the items collected
        // for it.
        return sira.Select(gid => harita[gid].Grup with { Kalemler = harita[gid].Kalem }).ToList();
    }

    /// <summary>
    /// KUZEY BEYAZ comes before KUZEY so the longer phrase is removed whole; with the reverse order
    /// " KUZEY BEYAZ " would leave " BEYAZ " behind in OneriBaslik.
    /// </summary>
    private static readonly string[] Markalar = { "FORMÜL", "KUZEY BEYAZ", "KUZEY", "KALDE", "BYMET", "TDS", "ŞENPRES" };
    /// <summary>
    /// The tr-TR culture makes ToUpper map the dotted and dotless i the Turkish way, so names match
    /// the upper-case words in Markalar.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public async Task<IReadOnlyList<MuadilOneriDto>> GetOnerilerAsync(bool onlyUnassigned, CancellationToken ct = default)
    {
        // Kesin kural: marka silinmiş ad anahtarı aynı, en az 2 farklı marka, birim tutarlı; reddedilen anahtarlar hariç
        await using var conn = await _f.CreateOpenConnectionAsync(ct);
        // filtre is one of two fixed strings, so no caller text is spliced into the SQL. When it
        // is used, stock codes already in any group are left out.
        string filtre = onlyUnassigned ? "AND NOT EXISTS (SELECT 1 FROM dbo.APP_MUADIL_GRUP_KALEM k WHERE k.sto_kod = s.sto_kod)" : "";
        // The batch fills #aday with one key per active name: the name is padded with spaces so
        // whole-word replacement also works at the start and end, the listed words and the symbols
        // are replaced by spaces, and the three outer passes collapse runs of up to eight spaces
        // into one. COUNT(DISTINCT) ignores NULLs, so a key whose rows all lack a unit has a unit
        // count of 0 and is dropped. Rejected keys are compared under Turkish_CI_AI, which ignores
        // case and accents.
        using var cmd = new SqlCommand(@"
            SELECT
                s.sto_kod, s.sto_isim, s.sto_birim1_ad,
                CASE
                    WHEN s.sto_isim LIKE N'%FORMÜL%'  THEN N'FORMÜL'
                    WHEN s.sto_isim LIKE N'%KUZEY%'   THEN N'KUZEY'
                    WHEN s.sto_isim LIKE N'%KALDE%'   THEN N'KALDE'
                    WHEN s.sto_isim LIKE N'%BYMET%'   THEN N'BYMET'
                    WHEN s.sto_isim LIKE N'%TDS%'     THEN N'TDS'
                    WHEN s.sto_isim LIKE N'%ŞENPRES%' THEN N'ŞENPRES'
                END AS marka,
                REPLACE(REPLACE(REPLACE(
                    UPPER(LTRIM(RTRIM(
                        REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                            N' ' + s.sto_isim + N' ' COLLATE Turkish_CI_AI
                            , N' FORMÜL ', N' ') , N' KUZEY BEYAZ ', N' ') , N' KUZEY ', N' ') , N' KALDE ', N' ')
                            , N' BYMET ', N' ') , N' TDS ', N' ') , N' ŞENPRES ', N' ')
                            , N'Ø', N' ') , N'PN', N' ') , N'MM', N' ') , N'/', N' ') , N'-', N' ') , N'.', N' ')
                    )))
                , N'  ', N' '), N'  ', N' '), N'  ', N' ') AS aday_anahtar
            INTO #aday
            FROM dbo.STOKLAR s
            WHERE s.sto_pasif_fl = 0
              AND (s.sto_isim LIKE N'%FORMÜL%' OR s.sto_isim LIKE N'%KUZEY%' OR s.sto_isim LIKE N'%KALDE%'
                OR s.sto_isim LIKE N'%BYMET%' OR s.sto_isim LIKE N'%TDS%' OR s.sto_isim LIKE N'%ŞENPRES%')
              " + filtre + @";

            WITH sayim AS (
                SELECT aday_anahtar
                FROM #aday
                WHERE aday_anahtar <> N''
                GROUP BY aday_anahtar
                HAVING COUNT(DISTINCT marka) >= 2           -- en az 2 farklı marka (gerçek muadil)
                   AND COUNT(DISTINCT sto_birim1_ad) = 1    -- birim tutarlı
            )
            SELECT a.aday_anahtar,
                   ISNULL(a.sto_birim1_ad, N'') AS birim,
                   a.sto_kod, a.sto_isim
            FROM #aday a
            JOIN sayim sy ON sy.aday_anahtar = a.aday_anahtar
            WHERE NOT EXISTS (
                SELECT 1 FROM dbo.APP_MUADIL_ONERI_RED r
                WHERE r.anahtar COLLATE Turkish_CI_AI = a.aday_anahtar
            )
            ORDER BY a.aday_anahtar, a.sto_kod;

            DROP TABLE #aday;", conn);
        // The timeout is longer than the one for the group list because the batch scans STOKLAR
        // and builds a temporary table.
        cmd.CommandTimeout = 60;
        using var r = await cmd.ExecuteReaderAsync(ct);
        var sira = new List<string>();
        var harita = new Dictionary<string, (List<MuadilOneriUyeDto> Uyeler, string Birim)>();
        while (await r.ReadAsync(ct))
        {
            string anahtar = r["aday_anahtar"]?.ToString() ?? "";
            if (!harita.TryGetValue(anahtar, out var h))
            {
                // The unit is taken from the first row of a key; the HAVING clause already ensures
                // every row of that key has the same unit.
                h = (new List<MuadilOneriUyeDto>(), r["birim"]?.ToString() ?? "");
                harita[anahtar] = h;
                sira.Add(anahtar);
            }
            h.Uyeler.Add(new MuadilOneriUyeDto
            {
                StoKod = r["sto_kod"]?.ToString() ?? "",
                Birim = r["birim"]?.ToString() ?? "",
                StoIsim = r["sto_isim"]?.ToString() ?? ""
            });
        }

        // Keys come back in alphabetical order and members in stock-code order, so the title comes
        // from the member with the lowest code.
        return sira.Select(a =>
        {
            var (uyeler, birim) = harita[a];
            return new MuadilOneriDto
            {
                Anahtar = a,
                Baslik = uyeler.Count > 0 ? OneriBaslik(uyeler[0].StoIsim) : a,
                KodSayisi = uyeler.Count,
                BirimTutarsiz = false,
                BirimOrnek = birim,
                Uyeler = uyeler
            };
        }).ToList();
    }

    /// <summary>Öneri başlığı: ilk ürün adının marka sözcükleri çıkarılmış hali.</summary>
    private static string OneriBaslik(string ilkIsim)
    {
        // marka sözcüklerini çıkar
        string nrm = " " + ilkIsim.ToUpper(Tr) + " ";
        foreach (var mk in Markalar) nrm = nrm.Replace(" " + mk + " ", " ");
        return string.Join(" ", nrm.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The stored key makes GetOnerilerAsync skip every item that has this key in later calls.
    /// </summary>
    public async Task OneriReddetAsync(string anahtar, CancellationToken ct = default)
    {
        // İdempotent ekleme: aynı anahtar tekrar eklenmez.
        await using var conn = await _f.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(@"
            IF NOT EXISTS (SELECT 1 FROM dbo.APP_MUADIL_ONERI_RED WHERE anahtar = @a)
                INSERT INTO dbo.APP_MUADIL_ONERI_RED (anahtar) VALUES (@a)", conn);
        cmd.Parameters.AddWithValue("@a", anahtar);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the group id: the new identity when a group is created, otherwise the id that was
    /// passed in.
    /// </summary>
    public async Task<int> UpsertGrupAsync(MuadilGrupUpsertDto dto, CancellationToken ct = default)
    {
        // Grup insert/update + kalemleri tek transaction'da yap → koptuğunda yarım kalmasın
        await using var conn = await _f.CreateOpenConnectionAsync(ct);
        var d = await conn.BeginTransactionAsync(ct);
        var tx = (SqlTransaction)d;
        try
        {
            int gid = dto.GrupId ?? 0;
            // A missing (or 0) GrupId means a new group; any other value updates that group and replaces all of
            // its items.
            if (gid == 0)
            {
                await using var ins = new SqlCommand(@"
                    INSERT INTO dbo.APP_MUADIL_GRUP (grup_ad, birim, aktif, not_aciklama)
                    OUTPUT INSERTED.grup_id
                    VALUES (@ad, @birim, @aktif, @not)", conn, tx);
                ins.Parameters.AddWithValue("@ad", dto.GrupAd);
                ins.Parameters.AddWithValue("@birim", (object?)dto.Birim ?? DBNull.Value);
                ins.Parameters.AddWithValue("@aktif", dto.Aktif);
                ins.Parameters.AddWithValue("@not", (object?)dto.NotAciklama ?? DBNull.Value);
                // OUTPUT INSERTED.grup_id returns the new identity as a single scalar, and that id
                // is used for the item rows below.
                gid = Convert.ToInt32(await ins.ExecuteScalarAsync(ct));
            }
            else
            {
                await using var upd = new SqlCommand(@"
                    UPDATE dbo.APP_MUADIL_GRUP SET grup_ad=@ad, birim=@birim, aktif=@aktif, not_aciklama=@not
                    WHERE grup_id=@id", conn, tx);
                upd.Parameters.AddWithValue("@id", gid);
                upd.Parameters.AddWithValue("@ad", dto.GrupAd);
                upd.Parameters.AddWithValue("@birim", (object?)dto.Birim ?? DBNull.Value);
                upd.Parameters.AddWithValue("@aktif", dto.Aktif);
                upd.Parameters.AddWithValue("@not", (object?)dto.NotAciklama ?? DBNull.Value);
                await upd.ExecuteNonQueryAsync(ct);

                // On update, all items are deleted and the list is written again, so codes left
                // out of the request are removed from the group.
                await using var del = new SqlCommand("DELETE FROM dbo.APP_MUADIL_GRUP_KALEM WHERE grup_id=@id", conn, tx);
                del.Parameters.AddWithValue("@id", gid);
                await del.ExecuteNonQueryAsync(ct);
            }

            // A null list counts as empty, blank codes are skipped and the rest are trimmed. The
            // IF NOT EXISTS skips repeated codes, so [" A1", "A1", ""] stores a single A1 row.
            foreach (var kod in (dto.StoKodlar ?? new List<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()))
            {
                await using var kal = new SqlCommand(@"
                    IF NOT EXISTS (SELECT 1 FROM dbo.APP_MUADIL_GRUP_KALEM WHERE grup_id=@g AND sto_kod=@k)
                        INSERT INTO dbo.APP_MUADIL_GRUP_KALEM (grup_id, sto_kod) VALUES (@g,@k)", conn, tx);
                kal.Parameters.AddWithValue("@g", gid);
                kal.Parameters.AddWithValue("@k", kod);
                await kal.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            return gid;
        }
        catch
        {
            // Rollback undoes the header and item changes together, then the original exception is
            // rethrown to the caller.
            await tx.RollbackAsync(ct);
            throw;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    public async Task<bool> SilGrupAsync(int grupId, CancellationToken ct = default)
    {
        // Kalemler ve grup tek transaction'da ayrı ayrı silinir
        await using var conn = await _f.CreateOpenConnectionAsync(ct);
        var d = await conn.BeginTransactionAsync(ct);
        var tx = (SqlTransaction)d;
        try
        {
            // Item rows are deleted before the group row, inside the same transaction.
            using var del = new SqlCommand("DELETE FROM dbo.APP_MUADIL_GRUP_KALEM WHERE grup_id = @id", conn, tx);
            del.Parameters.AddWithValue("@id", grupId);
            await del.ExecuteNonQueryAsync(ct);

            using var gel = new SqlCommand("DELETE FROM dbo.APP_MUADIL_GRUP WHERE grup_id = @id", conn, tx);
            gel.Parameters.AddWithValue("@id", grupId);
            int affected = await gel.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
            // True only when the group row itself was deleted; an unknown id returns false after
            // both deletes affect no rows.
            return affected > 0;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
        finally
        {
            // Transaction objesi serbest bırakma (Dispose) bu contextte gerekli
            await tx.DisposeAsync();
        }
    }
}
