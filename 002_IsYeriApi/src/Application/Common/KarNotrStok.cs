/*
 * Builds an SQL filter fragment that matches a column against exact stock codes or code prefixes,
 * and binds the matching parameters to a SqlCommand. Ifade and ParametreEkle must get the same
 * lists in the same order, because both derive parameter names from the shared prefixes plus the
 * list index.
 */
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Common;

/// <summary>
/// Kâr hesabında nötr sayılan stok kodları/önekleri için SQL filtre ifadesi ve parametreleri.
/// </summary>
public static class KarNotrStok
{
    private const string KodPrefix = "@karNotrStok";
    private const string OnekPrefix = "@karNotrOnek";

    public static string? Ifade(string kolon, IReadOnlyList<string> kodlar, IReadOnlyList<string> onekler)
    {
        var parcalar = new List<string>();
        if (kodlar.Count > 0)
        {
            var parametreler = string.Join(", ", Enumerable.Range(0, kodlar.Count).Select(i => KodPrefix + i));
            parcalar.Add(kolon + " IN (" + parametreler + ")");
        }

        for (int i = 0; i < onekler.Count; i++)
        {
            parcalar.Add($"{kolon} LIKE {OnekPrefix}{i}");
        }

        if (parcalar.Count != 0)
        {
            return "(" + string.Join(" OR ", parcalar) + ")";
        }

        return null;
    }

    public static void ParametreEkle(SqlCommand cmd, IReadOnlyList<string> kodlar, IReadOnlyList<string> onekler)
    {
        for (int i = 0; i < kodlar.Count; i++)
        {
            cmd.Parameters.AddWithValue(KodPrefix + i, kodlar[i]);
        }

        for (int i = 0; i < onekler.Count; i++)
        {
            // The appended "%" turns each prefix into a starts-with LIKE pattern.
            cmd.Parameters.AddWithValue(OnekPrefix + i, onekler[i] + "%");
        }
    }
}
