/*
 * Reads active accounts whose trimmed tax number is 10 or 11 characters long, together with one
 * chosen address each, and applies conditional updates to address alias fields and to account
 * flags. It also writes decision log rows in batches and keeps a single run-state row (id = 1)
 * that ImlecOkuAsync reads and KosuKaydetAsync writes. Every database call opens its own
 * connection from the factory. The update methods return the affected row count, so 0 means the
 * stored value no longer equalled the expected old value and nothing was written.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// E-Dönüşüm alias senkron (kılavuz 13) — kart okuma + koşullu UPDATE + toplu log + koşu durumu.
/// </summary>
public class AliasSenkronRepository : IAliasSenkronRepository
{
    /// <summary>
    /// 200 rows × 9 parameters gives 1800 parameters per INSERT, which stays under SQL Server's
    /// limit of 2100 parameters per command.
    /// </summary>
    private const int LogYiginBoyu = 200;

    private readonly SqlConnectionFactory _connectionFactory;
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;

    public AliasSenkronRepository(
        SqlConnectionFactory connectionFactory,
        IOptionsMonitor<MikroDamgaKurali> damga)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
    }

    /// <summary>
    /// This reads CurrentValue on every access, so a changed option applies from the next
    /// BayrakYazAsync call onward.
    /// </summary>
    private short MikroKullaniciNo => _damga.CurrentValue.Otomasyon();

    public async Task<IReadOnlyList<AliasSenkronKarti>> KartlariOkuAsync(CancellationToken ct = default)
    {
        // OUTER APPLY picks one non-cancelled address per account. It prefers the address whose
        // number equals cari_fatura_adres_no and otherwise takes the lowest address number.
        // Accounts with no address still come back, with NULL adr_Guid. ef_bas and ei_bas are 0
        // when the start date is NULL or earlier than 1900-01-01.
        const string sql = @"
SELECT c.cari_kod,
       c.cari_Guid,
       LTRIM(RTRIM(c.cari_vdaire_no))                AS vkn,
       a.adr_Guid,
       c.cari_efatura_fl,
       c.cari_eirsaliye_fl,
       ISNULL(a.adr_efatura_alias,   N'')            AS efatura_alias,
       ISNULL(a.adr_eirsaliye_alias, N'')            AS eirsaliye_alias,
       CASE WHEN c.cari_efatura_baslangic_tarihi   >= '1900-01-01' THEN 1 ELSE 0 END AS ef_bas,
       CASE WHEN c.cari_eirsaliye_baslangic_tarihi >= '1900-01-01' THEN 1 ELSE 0 END AS ei_bas,
       -- ISNULL şart: cari_fatura_adres_no NULL ise `<>` UNKNOWN döner ve yedek seçim
       -- 'birebir eşleşme' gibi görünürdü.
       CASE WHEN a.adr_Guid IS NOT NULL
             AND a.adr_adres_no <> ISNULL(c.cari_fatura_adres_no, -1) THEN 1 ELSE 0 END AS adres_yedek
FROM dbo.CARI_HESAPLAR c
OUTER APPLY (
    SELECT TOP 1 x.adr_Guid, x.adr_adres_no, x.adr_efatura_alias, x.adr_eirsaliye_alias
    FROM dbo.CARI_HESAP_ADRESLERI x
    WHERE x.adr_cari_kod = c.cari_kod
      AND x.adr_iptal    = 0
    ORDER BY CASE WHEN x.adr_adres_no = c.cari_fatura_adres_no THEN 0 ELSE 1 END,
             x.adr_adres_no
) a
WHERE c.cari_iptal = 0
  AND LEN(LTRIM(RTRIM(ISNULL(c.cari_vdaire_no, N'')))) IN (10, 11)
ORDER BY vkn, c.cari_kod;";

        var liste = new List<AliasSenkronKarti>(10000);
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 120;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The ordinals must follow the SELECT column order. GetString on columns 6 and 7
            // relies on the ISNULL in the query, and AdresGuid is null when OUTER APPLY found no
            // address.
            liste.Add(new AliasSenkronKarti
            {
                CariKod          = reader.GetString(0),
                CariGuid         = reader.GetGuid(1),
                VknTckn          = reader.GetString(2),
                AdresGuid        = reader.IsDBNull(3) ? null : reader.GetGuid(3),
                EFaturaFl        = reader.GetBoolean(4),
                EIrsaliyeFl      = reader.GetBoolean(5),
                EFaturaAlias     = reader.GetString(6),
                EIrsaliyeAlias   = reader.GetString(7),
                EFaturaBaslangicVar   = reader.GetInt32(8) == 1,
                EIrsaliyeBaslangicVar = reader.GetInt32(9) == 1,
                AdresYedekSecildi     = reader.GetInt32(10) == 1,
            });
        }

        return liste;
    }

    public async Task<int> AliasYazAsync(Guid adresGuid, AliasTipi tip, string? eski, string yeni, CancellationToken ct = default)
    {
        // This is an optimistic write: the row changes only if its current alias, with NULL read
        // as empty, still equals @eski. If another writer changed it first, the call returns 0.
        const string sqlEFatura = @"
UPDATE dbo.CARI_HESAP_ADRESLERI
   SET adr_efatura_alias = @yeni,
       adr_lastup_date   = GETDATE()
 WHERE adr_Guid = @guid
   AND ISNULL(adr_efatura_alias, N'') = @eski;";

        const string sqlEIrsaliye = @"
UPDATE dbo.CARI_HESAP_ADRESLERI
   SET adr_eirsaliye_alias = @yeni,
       adr_lastup_date     = GETDATE()
 WHERE adr_Guid = @guid
   AND ISNULL(adr_eirsaliye_alias, N'') = @eski;";

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(tip == AliasTipi.EFatura ? sqlEFatura : sqlEIrsaliye, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@guid", adresGuid);
        cmd.Parameters.AddWithValue("@yeni", yeni);
        // A null eski becomes an empty string to match ISNULL(..., N''). For example, a stored
        // NULL alias with eski = null compares '' = '', so the update applies.
        cmd.Parameters.AddWithValue("@eski", eski ?? string.Empty);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> BayrakYazAsync(Guid cariGuid, AliasTipi tip, bool eski, bool yeni, bool baslangicYaz, CancellationToken ct = default)
    {
        // The flag changes only while it still equals @eski, and a NULL flag matches neither true
        // nor false. The start date is set to today only when @baslangicYaz is 1; otherwise it
        // keeps its old value.
        const string sqlEFatura = @"
UPDATE dbo.CARI_HESAPLAR
   SET cari_efatura_fl = @yeni,
       cari_efatura_baslangic_tarihi =
           CASE WHEN @baslangicYaz = 1 THEN CAST(GETDATE() AS date)
                ELSE cari_efatura_baslangic_tarihi END,
       cari_lastup_user = @kullanici,
       cari_lastup_date = GETDATE()
 WHERE cari_Guid = @guid
   AND cari_efatura_fl = @eski;";

        const string sqlEIrsaliye = @"
UPDATE dbo.CARI_HESAPLAR
   SET cari_eirsaliye_fl = @yeni,
       cari_eirsaliye_baslangic_tarihi =
           CASE WHEN @baslangicYaz = 1 THEN CAST(GETDATE() AS date)
                ELSE cari_eirsaliye_baslangic_tarihi END,
       cari_lastup_user = @kullanici,
       cari_lastup_date = GETDATE()
 WHERE cari_Guid = @guid
   AND cari_eirsaliye_fl = @eski;";

        // lastup_user otomasyon Mikro kullanıcı no'sundan (damga kuralı).
        var kullanici = MikroKullaniciNo;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(tip == AliasTipi.EFatura ? sqlEFatura : sqlEIrsaliye, conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.AddWithValue("@guid", cariGuid);
        cmd.Parameters.AddWithValue("@yeni", yeni);
        cmd.Parameters.AddWithValue("@eski", eski);
        // This is passed as 1/0 to match the `@baslangicYaz = 1` test in the SQL CASE.
        cmd.Parameters.AddWithValue("@baslangicYaz", baslangicYaz ? 1 : 0);
        cmd.Parameters.AddWithValue("@kullanici", kullanici);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task LogYazAsync(IReadOnlyList<AliasSenkronLogSatiri> satirlar, CancellationToken ct = default)
    {
        // An empty list returns here without opening a connection.
        if (satirlar.Count == 0) return;

        // One connection serves all batches, and each batch is its own command and its own
        // statement.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Yığın başına tek çok satırlı INSERT (200 satır × 9 parametre).
        var bas = 0;
        while (bas < satirlar.Count)
        {
            // For example, 450 rows give batches of 200, 200 and 50.
            var adet = Math.Min(LogYiginBoyu, satirlar.Count - bas);
            var sql = new StringBuilder(@"
INSERT INTO dbo.APP_ALIAS_SENKRON_LOG
    (kosu_id, cari_kod, alan, karar, eski_deger, yeni_deger, aday_sayisi, yazildi, not_metni)
VALUES ");
            for (var j = 0; j < adet; j++)
            {
                if (j > 0) sql.Append(',');
                // Parameter names restart at index 0 in each batch because every batch builds a
                // new command.
                sql.Append($"(@k{j},@c{j},@a{j},@r{j},@e{j},@y{j},@s{j},@z{j},@n{j})");
            }

            await using var cmd = new SqlCommand(sql.ToString(), conn);
            cmd.CommandTimeout = 60;
            for (var j = 0; j < adet; j++)
            {
                var satir = satirlar[bas + j];
                cmd.Parameters.AddWithValue($"@k{j}", satir.KosuId);
                // Text values are cut to 50, 30, 30, 200, 200 and 400 characters, and a null Eski,
                // Yeni or Not is sent as DBNull.
                cmd.Parameters.AddWithValue($"@c{j}", Kirp(satir.CariKod, 50));
                cmd.Parameters.AddWithValue($"@a{j}", Kirp(satir.Alan, 30));
                cmd.Parameters.AddWithValue($"@r{j}", Kirp(satir.Karar, 30));
                cmd.Parameters.AddWithValue($"@e{j}", (object?)Kirp(satir.Eski, 200) ?? DBNull.Value);
                cmd.Parameters.AddWithValue($"@y{j}", (object?)Kirp(satir.Yeni, 200) ?? DBNull.Value);
                cmd.Parameters.AddWithValue($"@s{j}", satir.AdaySayisi);
                cmd.Parameters.AddWithValue($"@z{j}", satir.Yazildi);
                cmd.Parameters.AddWithValue($"@n{j}", (object?)Kirp(satir.Not, 400) ?? DBNull.Value);
            }
            await cmd.ExecuteNonQueryAsync(ct);

            // On the last batch this moves past Count and ends the loop. For example, with 450
            // rows bas goes 0, 200, 400, 600.
            bas += LogYiginBoyu;
        }
    }

    /// <summary>
    /// Null stays null, and longer strings keep their first uzunluk characters. For example,
    /// "ABCDEF" with 3 gives "ABC".
    /// </summary>
    private static string? Kirp(string? deger, int uzunluk)
    {
        if (deger == null) return null;
        return deger.Length > uzunluk ? deger.Substring(0, uzunluk) : deger;
    }

    public async Task<string?> ImlecOkuAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT son_vkn FROM dbo.APP_ALIAS_SENKRON_DURUM WHERE id = 1;",
            conn);
        cmd.CommandTimeout = 15;
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // This returns null both when no row exists and when son_vkn is NULL, because DBNull is
        // not a string.
        return sonuc as string;
    }

    public async Task KosuKaydetAsync(string? sonVkn, DateTime baslangicUtc, DateTime bitisUtc, string ozet, CancellationToken ct = default)
    {
        // This is an update-then-insert on row id 1, so the first run creates the row and later
        // runs overwrite it.
        const string sql = @"
UPDATE dbo.APP_ALIAS_SENKRON_DURUM
   SET son_vkn      = @vkn,
       son_kosu_bas = @bas,
       son_kosu_bit = @bit,
       son_ozet     = @ozet
 WHERE id = 1;

IF @@ROWCOUNT = 0
    INSERT INTO dbo.APP_ALIAS_SENKRON_DURUM (id, son_vkn, son_kosu_bas, son_kosu_bit, son_ozet)
    VALUES (1, @vkn, @bas, @bit, @ozet);";

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 15;
        cmd.Parameters.AddWithValue("@vkn", (object?)sonVkn ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bas", baslangicUtc);
        cmd.Parameters.AddWithValue("@bit", bitisUtc);
        // The summary is cut to 1000 characters.
        cmd.Parameters.AddWithValue("@ozet", Kirp(ozet, 1000) ?? string.Empty);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
