namespace IsYeriApi.Common;

/// <summary>
/// İade faturası aday listesinin kuralları: tür etiketleri, arama ifadesinin
/// temizlenmesi ve LIKE deseni, stok kodu listesinin ayıklanması.
/// </summary>
public static class IadeFaturaAdayKurali
{
    public const int Azami = 100;
    public const int AzamiStok = 40;
    public const int AraAzami = 40;

    /// <summary>Cinsi alanının ekranda gösterilen etiketi.</summary>
    public static string TurEtiketi(int cinsi) => cinsi switch
    {
        6 => "Stok",
        8 => "Hizmet",
        14 => "Demirbaş",
        15 => "Fiyat farkı",
        _ => string.Empty,
    };

    /// <summary>Arama ifadesini kırpar — 40 hane sınırı; boşsa null.</summary>
    public static string? AraTemizle(string? ara)
    {
        // Trimming happens before the length check, so the 40-char limit counts only the inner
        // text, and whitespace-only input gives null.
        var temizlenmis = (ara ?? string.Empty).Trim();
        if (temizlenmis.Length == 0) return null;
        return temizlenmis.Length <= AraAzami ? temizlenmis : temizlenmis[..AraAzami];
    }

    /// <summary>
    /// <c>like</c> araması için <c>[</c>, <c>%</c> ve <c>_</c> karakterlerini kaçırır.
    /// </summary>
    public static string LikeKacis(string metin) =>
        metin.Replace("[", "[[]", StringComparison.Ordinal)
             .Replace("%", "[%]", StringComparison.Ordinal)
             .Replace("_", "[_]", StringComparison.Ordinal);

    /// <summary><c>'%...%'</c> biçiminde arama deseni; arama yoksa null.</summary>
    public static string? AraDeseni(string? ara)
    {
        var temizlenmis = AraTemizle(ara);
        // The cut happens before escaping, so the escaped pattern may be longer than 40 chars.
        return temizlenmis is null ? null : $"%{LikeKacis(temizlenmis)}%";
    }

    /// <summary>
    /// Boş ve (büyük/küçük harf duyarsız) yinelenen kodları ayıklar;
    /// en çok <see cref="AzamiStok"/> kod döndürür.
    /// </summary>
    public static IReadOnlyList<string> StokListesi(IEnumerable<string>? kodlar)
    {
        var görülen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dizi = new List<string>();
        foreach (var kod in kodlar ?? Enumerable.Empty<string>())
        {
            var temizlenmis = (kod ?? string.Empty).Trim();
            if (temizlenmis.Length == 0) continue;
            // The first spelling seen is kept: "ab" followed by "AB" yields only "ab".
            if (!görülen.Add(temizlenmis)) continue;

            dizi.Add(temizlenmis);
            // Stops at 40 distinct codes, and any later input is never read.
            if (dizi.Count >= AzamiStok) break;
        }
        return dizi;
    }
}
