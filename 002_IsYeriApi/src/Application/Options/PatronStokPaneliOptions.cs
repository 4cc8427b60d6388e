/*
 * Maps a stock breakdown key to its stock-table column, and three of those columns to a subquery
 * that fetches a name. PatronStokPaneliOptions picks the panel depots and resolves its default
 * breakdown through the same Coz, so the key always exists in Kolonlar.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public static class PatronStokKirilimi
{
    public const string Varsayilan = "anagrup";

    public static readonly IReadOnlyDictionary<string, string> Kolonlar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["anagrup"] = "sto_anagrup_kod",
        ["altgrup"] = "sto_altgrup_kod",
        ["kategori"] = "sto_kategori_kodu",
        ["reyon"] = "sto_reyon_kodu",
        ["marka"] = "sto_marka_kodu",
        ["model"] = "sto_model_kodu",
        ["sektor"] = "sto_sektor_kodu",
        ["muhasebe"] = "sto_muh_kod"
    };

    /// <summary>
    /// Takes a column name, not a key. The subqueries refer to alias s, so the calling SQL must
    /// name the stock table s. Columns without a name table yield a typed NULL.
    /// </summary>
    public static string AdIfadesi(string kolon) => kolon switch
    {
        "sto_anagrup_kod" => "(SELECT TOP 1 g.san_isim FROM dbo.STOK_ANA_GRUPLARI g WHERE g.san_kod = s.sto_anagrup_kod)",
        "sto_altgrup_kod" => "(SELECT TOP 1 g.sta_isim FROM dbo.STOK_ALT_GRUPLARI g WHERE g.sta_kod = s.sto_altgrup_kod)",
        "sto_kategori_kodu" => "(SELECT TOP 1 g.ktg_isim FROM dbo.STOK_KATEGORILERI g WHERE g.ktg_kod = s.sto_kategori_kodu)",
        _ => "CAST(NULL AS nvarchar(100))"
    };

    public static string Coz(string? istenen, string varsayilan = Varsayilan)
    {
        string anahtar = (istenen ?? "").Trim().ToLowerInvariant();
        if (Kolonlar.ContainsKey(anahtar)) return anahtar;
        return Kolonlar.ContainsKey(varsayilan) ? varsayilan : Varsayilan;
    }

    /// <summary>
    /// This cannot throw, because Coz returns either a Kolonlar key or Varsayilan, which is one.
    /// "Marka" resolves to "marka" and then to "sto_marka_kodu".
    /// </summary>
    public static string Kolon(string anahtar) => Kolonlar[Coz(anahtar)];
}

public sealed class PatronStokPaneliOptions
{
    public int[]? Depolar { get; set; }
    public string VarsayilanKirilim { get; set; } = PatronStokKirilimi.Varsayilan;

    /// <summary>
    /// A non-empty Depolar is returned as the same array. A null or empty one yields a new array
    /// copied from the given balance depots.
    /// </summary>
    public int[] DepolariCoz(IReadOnlyList<int> stokBakiyeDepolari)
        => Depolar is { Length: > 0 } ? Depolar : [.. stokBakiyeDepolari];
    public int GrupSiniri { get; set; } = 100;
    public string? KarKaynagi { get; set; }
    public bool KarAcik => string.Equals(KarKaynagi?.Trim(), "hareket_maliyeti", StringComparison.OrdinalIgnoreCase);
    public bool GrupAdlari { get; set; }

    public string Kirilim() => PatronStokKirilimi.Coz(VarsayilanKirilim);
}
