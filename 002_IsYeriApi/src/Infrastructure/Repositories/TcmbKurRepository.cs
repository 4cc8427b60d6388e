using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Tcmb;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// TCMB_DOVIZ_KURU ICIN SQL. Saf ADO.NET.
/// Tarih parametreleri SQL Date olarak baglanir.
/// </summary>
public class TcmbKurRepository : ITcmbKurRepository
{
    private SqlConnectionFactory _connectionFactory;

    public TcmbKurRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Upsert MERGE SQL'i. <paramref name="gbp"/> TRUE ise gbp_* kolonlari da yazilir.
    /// </summary>
    internal static string MergeSql(bool gbp)
    {
        // With gbp false no gbp_* columns are named at all, so the SQL also runs on tables that
        // lack them and existing GBP values are left untouched on update.
        var gbpUpdateKolon = gbp
            ? "\n                gbp_satis = @gbpS,\n                gbp_dalreza  = @gbpA,"
            : string.Empty;
        var gbpInsertKolon = gbp ? ", gbp_satis, gbp_dalreza" : string.Empty;
        var gbpInsertParam = gbp ? ", @gbpS, @gbpA" : string.Empty;

        // Matching is on tarih alone, so at most one row per date is kept; a repeated date
        // overwrites the earlier rates. cekildigi_zaman is set only on update, so on insert it
        // keeps the table's default.
        return $@"
            MERGE TCMB_DOVIZ_KURU AS hedef
            USING (SELECT @tarih AS tarih) AS kaynak ON hedef.tarih = kaynak.tarih
            WHEN MATCHED THEN UPDATE SET
                usd_satis = @usdS,
                usd_dalreza  = @usdA,
                eur_satis = @eurS,
                eur_dalreza  = @eurA,{gbpUpdateKolon}
                kaynak    = @src,
                cekildigi_zaman = GETUTCDATE()
            WHEN NOT MATCHED THEN
                INSERT (tarih, usd_satis, usd_dalreza, eur_satis, eur_dalreza{gbpInsertKolon}, kaynak)
                VALUES (@tarih, @usdS, @usdA, @eurS, @eurA{gbpInsertParam}, @src);";
    }

    public async Task UpsertAsync(TcmbKurKayit kayit, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        await using var cmd = new SqlCommand(MergeSql(gbp), conn);
        BindKayit(cmd, kayit, gbp);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> UpsertManyAsync(
        IReadOnlyList<TcmbKurKayit> kayitlar,
        CancellationToken ct = default)
    {
        // Empty input returns 0 without opening a connection or a transaction.
        if (kayitlar.Count == 0) return 0;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        var sql = MergeSql(gbp);
        // All rows share one transaction: either every day is written or, on any failure, none
        // are.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            var yazilan = 0;
            foreach (var k in kayitlar)
            {
                // A new command per record keeps parameter sets separate; the same SQL text is
                // reused, since the gbp flag was read once for the whole batch.
                using var cmd = new SqlCommand(sql, conn, tx);
                BindKayit(cmd, k, gbp);
                // ExecuteNonQuery reports rows affected by the MERGE, one per record whether
                // inserted or updated, so the total normally equals the record count.
                yazilan += await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            return yazilan;
        }
        catch
        {
            // A rollback failure is swallowed so the rethrow carries the error that caused the
            // rollback.
            try { await tx.RollbackAsync(ct); } catch { /* orijinal hata onemli */ }
            throw;
        }
    }

    /// <summary>
    /// Okuma SQL'i. <paramref name="tariheKadar"/> FALSE ise "en yeni" (tarih filtresiz).
    /// GBP kolonlari gbp=true ise secilir; false ise hic istenmez.
    /// </summary>
    internal static string OkumaSql(bool gbp, bool tariheKadar)
    {
        // Column order is fixed: tarih, usd_satis, usd_dalreza, eur_satis, eur_dalreza, then gbp_satis,
        // gbp_dalreza; OkumaSonucu reads by these ordinals.
        var cols = $"tarih, usd_satis, usd_dalreza, eur_satis, eur_dalreza{(gbp ? ", gbp_satis, gbp_dalreza" : string.Empty)}";
        // With the filter, TOP 1 with ORDER BY tarih DESC yields the requested date or the nearest
        // earlier one; e.g. asking for a Sunday returns the preceding Friday if that is the last
        // stored day.
        var where = tariheKadar ? "\n            WHERE tarih <= @tarih" : string.Empty;
        return $@"
            SELECT TOP 1 {cols}
            FROM TCMB_DOVIZ_KURU{where}
            ORDER BY tarih DESC;";
    }

    public async Task<TcmbKurOkumaSonuc?> GetByDateOrPrevAsync(
        DateOnly tarih,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        await using var cmd = new SqlCommand(OkumaSql(gbp, tariheKadar: true), conn);
        // Bound as SQL Date so time of day plays no part in the comparison.
        cmd.Parameters.Add("@tarih", SqlDbType.Date).Value = tarih.ToDateTime(TimeOnly.MinValue);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Null means no row on or before the date.
        if (!await reader.ReadAsync(ct)) return null;

        return OkumaSonucu(reader, tarih, gbp);
    }

    public async Task<TcmbKurOkumaSonuc?> GetLatestAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        await using var cmd = new SqlCommand(OkumaSql(gbp, tariheKadar: false), conn);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        return OkumaSonucu(reader, null, gbp);
    }

    /// <summary>
    /// Okunan kayittan sonucu kurar. usd_satis disindaki kolonlarda NULL tolere edilir.
    /// <paramref name="istenen"/> NULL ise (en yeni) bulunan kendi tarihi kullanilir.
    /// </summary>
    private static TcmbKurOkumaSonuc OkumaSonucu(
        SqlDataReader reader,
        DateOnly? istenen,
        bool gbp)
    {
        var bulunanTarih = DateOnly.FromDateTime(reader.GetDateTime(0));
        // For the latest read there is no requested date, so it equals the found date.
        var istenenTarih = istenen ?? bulunanTarih;

        // usd_satis is read without a null check; a NULL there throws.
        var usdS = reader.GetDecimal(1);
        decimal? usdA = reader.IsDBNull(2) ? null : reader.GetDecimal(2);
        decimal? eurS = reader.IsDBNull(3) ? null : reader.GetDecimal(3);
        decimal? eurA = reader.IsDBNull(4) ? null : reader.GetDecimal(4);
        // Ordinals 5 and 6 are read only when gbp is true, because the columns were not selected
        // otherwise.
        decimal? gbpS = gbp && !reader.IsDBNull(5) ? reader.GetDecimal(5) : null;
        decimal? gbpA = gbp && !reader.IsDBNull(6) ? reader.GetDecimal(6) : null;

        return new TcmbKurOkumaSonuc(
            IstenenTarih: istenenTarih,
            KurTarihi: bulunanTarih,
            UsdSatis: usdS,
            UsdDalreza: usdA,
            EurSatis: eurS,
            EurDalreza: eurA,
            GbpSatis: gbpS,
            GbpDalreza: gbpA);
    }

    public async Task<IReadOnlyList<(DateOnly Tarih, decimal UsdSatis)>> GetAllUsdSatisAsync(
        CancellationToken ct = default)
    {
        // Tum tablo okunur; bu yuzden CommandTimeout 60 sn.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT tarih, usd_satis
            FROM TCMB_DOVIZ_KURU
            ORDER BY tarih;", conn)
        { CommandTimeout = 60 };

        // The initial capacity is only a sizing hint; the list grows past it.
        var liste = new List<(DateOnly, decimal)>(2000);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            liste.Add((DateOnly.FromDateTime(reader.GetDateTime(0)), reader.GetDecimal(1)));
        }
        return liste;
    }

    public async Task<IReadOnlySet<DateOnly>> GetExistingDatesAsync(
        DateOnly baslangic,
        DateOnly bitis,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // GBP kolonlari varsa eski USD/EUR-only satirlar var olan dataya sayilmamali --
        // aksi halde backfill o tarihleri ATLAYIP GBP asla doldurmaz.
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        // With gbp columns present, a date counts as stored only if gbp_satis is filled, so
        // USD/EUR-only rows are returned as missing and get rewritten with GBP.
        await using var cmd = new SqlCommand(@"
            SELECT tarih FROM TCMB_DOVIZ_KURU
            WHERE tarih >= @bas AND tarih <= @bit" + (gbp ? " AND gbp_satis IS NOT NULL" : "") + ";", conn);
        cmd.Parameters.Add("@bas", SqlDbType.Date).Value = baslangic.ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.Add("@bit", SqlDbType.Date).Value = bitis.ToDateTime(TimeOnly.MinValue);

        var set = new HashSet<DateOnly>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            set.Add(DateOnly.FromDateTime(reader.GetDateTime(0)));
        }
        return set;
    }

    public async Task<(bool SemaHazir, DateOnly? EnYeniTarihliGbpVarTarih)> GbpDurumuAsync(
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var gbp = await TcmbKurSemasi.GbpKolonlariVarMiAsync(conn, ct);
        // Without the columns the status is not ready and no date is reported.
        if (!gbp) return (false, null);

        // Parametresiz MAX: gbp_satis NULL olan satirlar MAX'a katilmaz; sonuc
        // GBP'si dolu en yeni tarihtir.
        await using var cmd = new SqlCommand(
            "SELECT MAX(tarih) FROM TCMB_DOVIZ_KURU WHERE gbp_satis IS NOT NULL;", conn);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // MAX over no rows returns NULL, which arrives as DBNull and maps to a null date.
        return (true, sonuc is DateTime dt ? DateOnly.FromDateTime(dt) : null);
    }

    private static void BindKayit(SqlCommand cmd, TcmbKurKayit k, bool gbp)
    {
        cmd.Parameters.Add("@tarih", SqlDbType.Date).Value = k.Tarih.ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.AddWithValue("@usdS", k.UsdSatis);
        cmd.Parameters.AddWithValue("@usdA", (object?)k.UsdDalreza ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eurS", (object?)k.EurSatis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eurA", (object?)k.EurDalreza ?? DBNull.Value);
        if (gbp)
        {
            // gbp true ise MergeSql @gbpS/@gbpA'nin baglanmasini bekler.
            cmd.Parameters.AddWithValue("@gbpS", (object?)k.GbpSatis ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gbpA", (object?)k.GbpDalreza ?? DBNull.Value);
        }
        // Kaynak is bound directly, with no null mapping.
        cmd.Parameters.AddWithValue("@src", k.Kaynak);
    }
}

/// <summary>
/// TCMB_DOVIZ_KURU kolon semasi (gbp_*) tespiti.
/// gbp_* kolonlari her veritabaninda bulunmayabilir -> bayrak runtime'da yoklanir.
/// </summary>
internal static class TcmbKurSemasi
{
    // volatile bool + kilit yok: yoklama tek SQL'lik ve idempotent; yarisin en kotu
    // sonucu cift yoklamadir.
    private static volatile bool gbpVar;

    /// <summary>GBP kolonlarinin varligini yoklayan sorgu.</summary>
    internal const string YoklamaSql = "SELECT TOP 0 gbp_dalreza, gbp_satis FROM dbo.TCMB_DOVIZ_KURU";

    internal static async Task<bool> GbpKolonlariVarMiAsync(SqlConnection conn, CancellationToken ct)
    {
        // GBP kolonlari bir kez eklenince kalicidir; eklendikten sonra yeniden
        // baslatmaya gerek kalmadan gbp yolu acilir.
        if (gbpVar) return true;

        // The probe is retried on every call until it first succeeds; only error 207 means the
        // columns are missing, and any other SqlException or a cancellation propagates to the
        // caller.
        try
        {
            await using var cmd = new SqlCommand(YoklamaSql, conn) { CommandTimeout = 15 };
            await cmd.ExecuteNonQueryAsync(ct); // satir doner mi umursamaz -- parse hatasiz gecmesi yeterli
            gbpVar = true; // SADECE basarida kilitlenir
            return true;
        }
        catch (SqlException ex) when (ex.Number == 207) // "Invalid column name"
        {
            return false; // kolonlar henuz yok -- her istekte yeniden soruluyor
        }
    }
}
