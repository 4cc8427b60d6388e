/*
 * Opens SQL Server connections with a low-impact session setup and reads each result row into a
 * dictionary keyed by column name. It also turns loose cell values into numbers, text and dates,
 * and writes row sets into a Bolum as both a padded text table and a JSON array. A typical flow is
 * AcAsync, then SatirlarAsync or SatirAsync, then Tablo. The connection AcAsync returns belongs to
 * the caller to dispose.
 */
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>
/// MSSQL bağlantı/okuma yardımcıları. Bağlantı havuzlaması kapalıdır
/// (<c>Pooling=false</c>) — tek tarama tek bağlantı; sekmeler bitince bağlantı da biter,
/// canlı veritabanında oturum biriktirmez.
/// </summary>
internal static class TaramaSql
{
    public const string UygulamaAdi = "CaltavexTarama";

    /// <summary>
    /// Runs once on every connection AcAsync opens. READ UNCOMMITTED lets reads go ahead without
    /// waiting on shared locks, at the price of possibly seeing uncommitted rows.
    /// </summary>
    private const string OturumBatch =
        "SET NOCOUNT ON; " +
        "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; " +
        "SET LOCK_TIMEOUT 5000; " + // kilit beklenirse 5 sn sonra hata (canlı veritabanı)
        "SET DEADLOCK_PRIORITY LOW;"; // kilitlenmede kurban olarak araç seçilir

    /// <summary>
    /// Keeps everything from temelDize except the application name, an 8-second connect timeout and
    /// disabled pooling. A blank veritabani leaves the catalog from temelDize unchanged.
    /// </summary>
    public static async Task<SqlConnection> AcAsync(string temelDize, string? veritabani, CancellationToken ct, string uygulamaAdi = UygulamaAdi)
    {
        var b = new SqlConnectionStringBuilder(temelDize)
        {
            ApplicationName = uygulamaAdi,
            ConnectTimeout = 8,
            Pooling = false
        };
        if (!string.IsNullOrWhiteSpace(veritabani))
        {
            b.InitialCatalog = veritabani;
        }

        var c = new SqlConnection(b.ConnectionString);
        // If either opening or the session batch fails, the connection is disposed before the
        // exception is rethrown, so a caller never receives a half-prepared connection.
        try
        {
            await c.OpenAsync(ct);
            await using var oturum = new SqlCommand(OturumBatch, c) { CommandTimeout = 5 };
            await oturum.ExecuteNonQueryAsync(ct);
            return c;
        }
        catch
        {
            await c.DisposeAsync();
            throw;
        }
    }

    /// <summary>Sorguyu çalıştırır; her satırı kolon adı → değer (boşsa null) sözlüğü olarak döndürür.</summary>
    public static async Task<List<Dictionary<string, object?>>> SatirlarAsync(
        SqlConnection c, string sql, CancellationToken ct, int zamanAsimi = 20, params (string ad, object? deger)[] p)
    {
        await using var cmd = new SqlCommand(sql, c) { CommandTimeout = zamanAsimi };
        foreach (var (ad, deger) in p)
        {
            // A null value is sent as DBNull.Value so the parameter reaches the server as SQL
            // NULL.
            cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        }

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync(ct))
        {
            // Keys ignore case so Tablo's column lookups match whatever casing the query used. If
            // two columns share a name, the later one overwrites the earlier.
            var satir = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < r.FieldCount; i++)
            {
                var ad = r.GetName(i);
                // Columns without a name, such as a bare COUNT(*), get a position-based key; an
                // unnamed third column becomes "k2".
                if (string.IsNullOrEmpty(ad)) ad = "k" + i;
                satir[ad] = r.IsDBNull(i) ? null : r.GetValue(i);
            }
            liste.Add(satir);
        }
        return liste;
    }

    public static async Task<Dictionary<string, object?>?> SatirAsync(
        SqlConnection c, string sql, CancellationToken ct, int zamanAsimi = 20, params (string ad, object? deger)[] p)
    {
        // The whole result is read into memory before the first row is taken; an empty result
        // gives null.
        var l = await SatirlarAsync(c, sql, ct, zamanAsimi, p);
        return l.FirstOrDefault();
    }

    /// <summary>Veritabanı bağlamını değiştirir (varsayılan veritabanı izin vermiyorsa).</summary>
    public static async Task KullanAsync(SqlConnection c, string veritabani, CancellationToken ct)
    {
        // The name goes through Koseli, so "a]b" becomes "[a]]b]".
        await using var cmd = new SqlCommand("USE " + Koseli(veritabani) + ";", c) { CommandTimeout = 5 };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Tanımlayıcıyı [köşeli] sarar — veritabanı adı enjeksiye karşı.</summary>
    public static string Koseli(string ad) => "[" + ad.Replace("]", "]]") + "]";

    /// <summary>
    /// Anything other than a SqlException yields 0, which YetkiHatasi never treats as a permission
    /// error.
    /// </summary>
    public static int HataNo(Exception ex) => ex is SqlException s ? s.Number : 0;

    /// <summary>Yetki hatası sayılan SQL Server hata numaraları:
    /// 229, 230, 262, 297, 300, 916, 15247.</summary>
    public static bool YetkiHatasi(Exception ex)
        => HataNo(ex) is 229 or 230 or 262 or 297 or 300 or 916 or 15247;

    /// <summary>
    /// SQL errors are prefixed with their number (for example "SQL 229: ..."), other exceptions
    /// with their type name. The text is then passed to DestekMaskesi.MetinTekSatir with 300.
    /// </summary>
    public static string HataMetni(Exception ex)
        => DestekMaskesi.MetinTekSatir(ex is SqlException s ? $"SQL {s.Number}: {s.Message}" : ex.GetType().Name + ": " + ex.Message, 300);

    /// <summary>
    /// decimal and double are truncated toward zero, so 2.9m gives 2 and -2.9 gives -2. Other types
    /// are parsed in invariant culture with NumberStyles.Any, so "1,000" gives 1000. Null or
    /// unparsable input gives 0.
    /// </summary>
    public static long Sayi(object? v) => v switch
    {
        null => 0,
        long l => l,
        int i => i,
        short s => s,
        byte b => b,
        decimal m => (long)m,
        double d => (long)d,
        _ => long.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0
    };

    /// <summary>
    /// Integer types fall through to parsing their invariant text, so 7L becomes "7" and then 7.0.
    /// Null or unparsable input gives 0.
    /// </summary>
    public static double Ondalik(object? v) => v switch
    {
        null => 0,
        double d => d,
        decimal m => (double)m,
        float f => f,
        _ => double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0
    };

    /// <summary>
    /// Dates use fixed invariant formats and bools become "1"/"0", so the output does not depend on
    /// the server culture.
    /// </summary>
    public static string Metin(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>
    /// DateTimeOffset is converted to UTC. DateTime is returned as is, with whatever Kind it
    /// carries. Strings and every other type give null.
    /// </summary>
    public static DateTime? Tarih(object? v) => v switch
    {
        DateTime d => d,
        DateTimeOffset o => o.UtcDateTime,
        _ => null
    };

    /// <summary>Satırları hem metin rapor tablosu hem veri ağacı olarak yazar. Metin değerler
    /// <b>maskelenmiş tek satır</b> olarak yazılır.</summary>
    public static void Tablo(Bolum b, string ad, IReadOnlyList<Dictionary<string, object?>> satirlar,
        string[]? kolonlar = null, int azamiGenislik = 60, int azamiSatir = 200)
    {
        // An empty set still writes an empty array and a placeholder line, so the report shows the
        // table name.
        var dugum = new System.Text.Json.Nodes.JsonArray();
        if (satirlar.Count == 0)
        {
            b.VeriyeYaz(ad, dugum);
            b.Satir("(" + ad + ": satır yok)");
            return;
        }
        // The columns default to the first row's keys. A later row lacking one of them gets null
        // through TryGetValue.
        kolonlar ??= satirlar[0].Keys.ToArray();

        var hucreler = new List<string[]>();
        foreach (var s in satirlar.Take(azamiSatir))
        {
            var o = new System.Text.Json.Nodes.JsonObject();
            var kay = new string[kolonlar.Length];
            for (var i = 0; i < kolonlar.Length; i++)
            {
                s.TryGetValue(kolonlar[i], out var v);
                // String cells are masked with a 500 limit. Other types are formatted by Metin,
                // and that text feeds both outputs.
                var metin = v is string ms ? DestekMaskesi.MetinTekSatir(ms, 500) : Metin(v);
                // The JSON keeps native numbers and bools, and widens short and byte to int. Dates
                // and any other types are stored as their Metin text.
                o[kolonlar[i]] = v switch
                {
                    null => null,
                    string => metin,
                    bool bo => bo,
                    int ii => ii,
                    long l => l,
                    short sh => (int)sh,
                    byte bt => (int)bt,
                    decimal dm => dm,
                    double dd => dd,
                    _ => metin
                };
                // The text-table cell is the same text passed through DestekMaskesi.TekSatir with
                // azamiGenislik, which is 60 by default.
                kay[i] = DestekMaskesi.TekSatir(metin, azamiGenislik)!;
            }
            dugum.Add(o);
            hucreler.Add(kay);
        }
        b.VeriyeYaz(ad, dugum);

        // Each width is the larger of the header length and the longest cell. For a header "ad"
        // with cells "x" and "abcd" the width is 4. Columns are joined by two spaces and trailing
        // padding is trimmed.
        var genislik = kolonlar.Select((k, i) => Math.Max(k.Length, hucreler.Max(h => h[i].Length))).ToArray();
        b.Satir(string.Join("  ", kolonlar.Select((k, i) => k.PadRight(genislik[i]))).TrimEnd());
        foreach (var h in hucreler)
        {
            b.Satir(string.Join("  ", h.Select((x, i) => x.PadRight(genislik[i]))).TrimEnd());
        }
        // Rows past azamiSatir appear in neither the JSON nor the text table; only their count is
        // shown. With 250 rows and the default 200, the line reads "(... 50 satır daha)".
        if (satirlar.Count > azamiSatir)
        {
            b.Satir($"(... {satirlar.Count - azamiSatir} satır daha)");
        }
    }
}
