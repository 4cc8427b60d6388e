/*
 * Cancels a mobile collection receipt and reads or writes its linked condition text ("bağlantı
 * şartı") in SQL Server, with helpers that map reader rows. Each public method opens its own
 * connection from the factory, runs one SQL command from the class's SQL text and maps the
 * returned scalar or row to a result value. The condition methods identify the receipt by its
 * creator id and creation time rather than by receipt id. Both condition methods catch a
 * SqlException whose number equals SqlNesneYok and turn it into a "not found" result; any other
 * SQL error propagates.
 */
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Pos;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Mobil tahsilat makbuzları.
/// </summary>
public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    private static readonly Regex KalemTokenRx = new(
        @"@(?:guid|sckguid|cinsi|kasa|tutar|vade|vadeGun|aciklama|aciklamaCari|aciklamaBanka|trefno|satirNo|borclu|vdaire|banka|sube|sehir|cekno|duzenTarih|scktip|sckimza|kesideyeri|bankaMuh|fisSatirCari|fisSatirBanka|yevGuidCari|yevGuidBanka)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Computed once when the type is initialized and shared by every instance.
    /// </summary>
    private static readonly string KalemEkleSql = BuildKalemEkleSql();

    /// <summary>Makbuz satırını özet DTO'ya okur.</summary>
    private static TahsilatMakbuzOzetDto OkuOzet(SqlDataReader r) => new()
    {
        Id = Convert.ToInt64(r.GetValue(r.GetOrdinal("id"))),
        Tip = Convert.ToInt32(r.GetValue(r.GetOrdinal("makbuz_tip"))),
        CariKod = r.GetString(r.GetOrdinal("cari_kod")),
        CariUnvan = Str(r, "cari_unvan"),
        SaticiKodu = Str(r, "satici_kodu"),
        Tutar = r.GetDecimal(r.GetOrdinal("tutar")),
        Vade = Dt(r, "vade"),
        Seri = r.GetString(r.GetOrdinal("cha_seri")),
        Sira = r.IsDBNull(r.GetOrdinal("cha_sira")) ? null : r.GetInt32(r.GetOrdinal("cha_sira")),
        Durum = r.GetString(r.GetOrdinal("durum")),
        Aciklama = Str(r, "aciklama"),
        OlusturanAdi = Str(r, "olusturan_adi"),
        OlusturanId = r.IsDBNull(r.GetOrdinal("olusturan_id")) ? 0 : Convert.ToInt32(r.GetValue(r.GetOrdinal("olusturan_id"))),
        OlusturmaT = r.GetDateTime(r.GetOrdinal("olusturma_t")),
        TeslimDurumu = r.GetString(r.GetOrdinal("teslim_durumu")),
        TeslimAlanAdi = Str(r, "teslim_alan_adi"),
        TeslimT = Dt(r, "teslim_t"),
        Kapatildi = r.GetBoolean(r.GetOrdinal("kapatildi")),
    };

    /// <summary>
    /// Returns null for a database NULL instead of letting GetString throw.
    /// </summary>
    private static string? Str(SqlDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static DateTime? Dt(SqlDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetDateTime(i);
    }

    /// <summary>
    /// Null or empty input is returned unchanged; otherwise the text is trimmed before cutting, so
    /// "  Ali Veli  " with max 5 becomes "Ali Veli" and then "Ali V", and whitespace-only input
    /// becomes "".
    /// </summary>
    private static string? Kirp(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = s.Trim();
        return s.Length <= max ? s : s[..max];
    }

    public async Task<MakbuzIptalSonuc> IptalEtAsync(
        long id, int kullaniciId,
        bool tamErisim, string? temsilciKodlari,
        CancellationToken ct = default)
    {
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(IptalSql, conn)
        {
            CommandTimeout = 60,
        };

        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@uid", kullaniciId);
        cmd.Parameters.AddWithValue("@tamErisim", tamErisim);
        // A null or whitespace-only code list is sent as DBNull, not as an empty string.
        cmd.Parameters.AddWithValue("@team",
            string.IsNullOrWhiteSpace(temsilciKodlari) ? DBNull.Value : temsilciKodlari);

        object? ret = await cmd.ExecuteScalarAsync(ct);
        // No row or a NULL result becomes 0, which, like any code outside 1–8, maps to MakbuzYok.
        int v = ret is null or DBNull ? 0 : Convert.ToInt32(ret);
        return v switch
        {
            1 => MakbuzIptalSonuc.Silindi,
            2 => MakbuzIptalSonuc.Kilitli,
            3 => MakbuzIptalSonuc.ListedenKaldirildi,
            4 => MakbuzIptalSonuc.AnahtarYok,
            5 => MakbuzIptalSonuc.TeslimEdilmis,
            6 => MakbuzIptalSonuc.ErisimYok,
            7 => MakbuzIptalSonuc.Kapatilmis,
            8 => MakbuzIptalSonuc.PortfoyBelirsiz,
            _ => MakbuzIptalSonuc.MakbuzYok,
        };
    }

    /// <summary>Makbuzun bağlantı şartını okur; kayıt ya da tablo yoksa null döner.</summary>
    public async Task<MakbuzBaglantiSarti?> BaglantiSartiOkuAsync(
        int makbuzOlusturanId, DateTime makbuzOlusturmaT,
        CancellationToken ct = default)
    {
        await using SqlConnection conn = await factory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(BaglantiSartiOkuSql, conn)
        {
            CommandTimeout = 15,
        };
        // Binds the creator id and creation time that key the condition row.
        KimlikParametreleri(cmd, makbuzOlusturanId, makbuzOlusturmaT);
        try
        {
            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            // No matching row means the receipt has no condition, reported as null.
            if (!await r.ReadAsync(ct)) return null;
            return new MakbuzBaglantiSarti(
                r.GetString(r.GetOrdinal("metin")),
                Str(r, "yazan_adi"), r.GetDateTime(r.GetOrdinal("yazma_t")),
                Str(r, "guncelleyen_adi"), Dt(r, "guncelleme_t"));
        }
        catch (SqlException ex) when (ex.Number == SqlNesneYok)
        {
            // Only the missing-object error is treated as "no condition"; other SQL errors still
            // propagate.
            return null;
        }
    }

    /// <summary>Makbuzun bağlantı şartını yazar; tablo yoksa TabloYok döner.</summary>
    public async Task<BaglantiSartiYazSonuc> BaglantiSartiYazAsync(
        MakbuzBaglantiSartiParam p, CancellationToken ct = default)
    {
        await using SqlConnection conn = await factory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(BaglantiSartiYazSql, conn)
        {
            CommandTimeout = 15,
        };
        KimlikParametreleri(cmd, p.MakbuzOlusturanId, p.MakbuzOlusturmaT);
        // Size -1 declares nvarchar(max); a null text is sent as NULL.
        cmd.Parameters.Add("@metin", System.Data.SqlDbType.NVarChar, -1).Value =
            (object?)p.Metin ?? DBNull.Value;
        cmd.Parameters.Add("@cari", System.Data.SqlDbType.NVarChar, 40).Value = p.CariKod;
        cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = p.Seri;
        cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value =
            (object?)p.Sira ?? DBNull.Value;
        cmd.Parameters.Add("@uid", System.Data.SqlDbType.Int).Value = p.KullaniciId;
        // Trimmed and cut to 64 characters to fit the declared parameter size; a null name is sent
        // as "".
        cmd.Parameters.Add("@ad", System.Data.SqlDbType.NVarChar, 64).Value =
            Kirp(p.KullaniciAdi, 64) ?? "";
        try
        {
            // A null scalar converts to 0 and counts as Kaydedildi; only a result of 2 is reported
            // as Silindi.
            int ret = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            return ret == 2 ? BaglantiSartiYazSonuc.Silindi
                             : BaglantiSartiYazSonuc.Kaydedildi;
        }
        catch (SqlException ex) when (ex.Number == SqlNesneYok)
        {
            // Lets callers distinguish a missing condition table from a failed write.
            return BaglantiSartiYazSonuc.TabloYok;
        }
    }
}
