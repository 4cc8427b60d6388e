/*
 * Holds one account's documents for a return instruction and recomputes every count and total on
 * each read by summing the Irsaliyeler list, so the totals always follow the list; a static helper
 * formats the document number.
 */
namespace IsYeriApi.Contracts.Irsaliye;

public sealed record IadeTalimatDto
{
    public string CariKod { get; init; } = "";
    public string Unvan { get; init; }
    public string VergiNo { get; init; }
    public string VergiDairesi { get; init; }
    public IReadOnlyList<IadeTalimatIrsaliyeDto> Irsaliyeler { get; init; } = [];

    public int BelgeSayisi => Irsaliyeler.Count;
    public int SatirSayisi => Irsaliyeler.Sum(i => i.SatirSayisi);
    public decimal NetToplam => Irsaliyeler.Sum(i => i.NetToplam);
    public decimal KdvToplam => Irsaliyeler.Sum(i => i.KdvToplam);
    public decimal KdvDahilToplam => NetToplam + KdvToplam;
    public decimal BakiyeToplam => Irsaliyeler.Sum(i => i.BakiyeToplam);
    /// <summary>
    /// The total including VAT minus the summed balances; an empty list makes every total, and so
    /// this difference, zero.
    /// </summary>
    public decimal BakiyeFarki => KdvDahilToplam - BakiyeToplam;
}

public static class IadeTalimatEvrakNo
{
    public static string Bicimle(string? seri, int sira)
    {
        var s = seri?.Trim();
        var n = sira.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Whitespace around the series is trimmed, and a null or blank series yields only the
        // number: (" A ", 7) gives "A-7", while (null, 7) gives "7".
        return string.IsNullOrEmpty(s) ? n : $"{s}-{n}";
    }
}
