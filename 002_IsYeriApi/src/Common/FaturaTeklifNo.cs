/*
 * Builds teklif numbers from a series prefix and a sequence number, and writes teklif numbers onto
 * invoice rows whose SiparisUid is found in a lookup.
 */
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Common;

/// <summary>Fatura satirlarindaki teklif numarasi yardimcilari.</summary>
public static class FaturaTeklifNo
{
    /// <summary>
    /// The prefix is trimmed and joined with a hyphen, so " ABC " and 7 give "ABC-7"; a null or
    /// blank prefix gives just "7".
    /// </summary>
    public static string Birlestir(string? seri, int sira)
    {
        var onek = seri?.Trim() ?? string.Empty;
        return onek.Length == 0 ? sira.ToString() : $"{onek}-{sira}";
    }

    /// <summary>Siparis uid'si eslemede bulunan satirlara teklif numarasini yazar.</summary>
    public static void Uygula(List<FaturaSatirDto> satirlar, IReadOnlyDictionary<string, string> teklifNoMap)
    {
        if (teklifNoMap.Count == 0) return;
        for (int i = 0; i < satirlar.Count; i++)
        {
            var uid = satirlar[i].SiparisUid;
            // Rows with an empty uid or no map entry keep their teklif number; matched rows are
            // replaced in the list by a with-copy.
            if (!string.IsNullOrEmpty(uid) && teklifNoMap.TryGetValue(uid, out var no))
                satirlar[i] = satirlar[i] with {TeklifNo = no};
        }
    }
}
