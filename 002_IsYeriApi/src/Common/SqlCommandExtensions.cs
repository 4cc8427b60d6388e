using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

public static class SqlCommandExtensions
{
    /// <summary>Null değer DBNull olarak gönderilir.</summary>
    public static SqlParameter AddNullable(this SqlCommand cmd, string ad, object? deger) =>
        cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);

    /// <summary>
    /// Her değer için <c>önek0, önek1…</c> parametresi ekler ve IN listesine yazılacak adları döner;
    /// boş listede <c>NULL</c> döner, böylece <c>IN (NULL)</c> hiçbir satırla eşleşmez.
    /// </summary>
    public static string AddInParameters<T>(this SqlCommand cmd, string onek, IEnumerable<T> degerler)
    {
        var adlar = new List<string>();
        foreach (var deger in degerler)
        {
            var ad = onek + adlar.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            cmd.Parameters.AddWithValue(ad, (object?)deger ?? DBNull.Value);
            adlar.Add(ad);
        }
        return adlar.Count == 0 ? "NULL" : string.Join(", ", adlar);
    }
}
