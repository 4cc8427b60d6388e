namespace IsYeriApi.Common;

/// <summary>
/// Cari listeleme ve portföy raporlarında kullanılan cari grup süzgeci.
/// </summary>
public sealed class CariGrupSuzgeci
{
    /// <summary>Boş kabul edilmeyen, benzersiz ve trimlenmiş cari grup kodları.</summary>
    public IReadOnlyList<string> Kodlar { get; }

    /// <summary>Gruba atanmamış (grup kodu boş) cariler de listeye dahil mi?</summary>
    public bool BosDahil { get; }

    private CariGrupSuzgeci(IReadOnlyList<string> kodlar, bool bosDahil)
    {
        Kodlar = kodlar;
        BosDahil = bosDahil;
    }

    /// <summary>
    /// Ham sorgu değerlerinden süzgeç üretir. Virgülle ayrılmış kodlar kırpılır, boş olanlar atılır ve
    /// büyük/küçük harf ayrımı gözetmeden tekilleştirilir. Geriye kod kalmaz ve <paramref name="bosDahil"/>
    /// <c>true</c> değilse <c>null</c> döner.
    /// </summary>
    public static CariGrupSuzgeci? Olustur(string? kodlarCsv, bool? bosDahil)
    {
        // A null or all-comma input yields an empty list, e.g. " a, A ,,b" becomes ["a","b"]; the
        // first spelling seen is kept.
        var kodlar = (kodlarCsv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no codes and no request to include ungrouped accounts there is nothing to filter
        // on, so the caller gets null and lists everything.
        if (kodlar.Count == 0 && bosDahil != true)
            return null;
        // Kodlar may be empty only when BosDahil is true.
        return new CariGrupSuzgeci(kodlar, bosDahil == true);
    }

    /// <summary>Önbellek anahtarı; kodlar sıralandığından verilme sırası farklı olsa da aynı süzgeç aynı anahtarı üretir.</summary>
    public string Anahtar => string.Join('+', Kodlar.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        + (BosDahil ? "+_bos" : string.Empty);
}
