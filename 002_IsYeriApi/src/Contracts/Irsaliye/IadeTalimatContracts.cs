/*
 * Holds a document with series, sequence number, optional date and line items. Its item count and
 * its net, VAT and balance totals are not stored: they are recomputed from the items each time
 * they are read, so they follow the current list.
 */
namespace IsYeriApi.Contracts.Irsaliye;

public sealed record IadeTalimatKalemDto
{
    public int SatirNo { get; init; }

    public string StokKod { get; init; }

    public string StokIsim { get; init; }

    public decimal Miktar { get; init; }

    public string Birim { get; init; }

    public decimal BirimFiyat { get; init; }

    public decimal NetTutar { get; init; }

    public decimal KdvOrani { get; init; }

    public decimal Kdv { get; init; }

    public decimal BakiyeTutar { get; init; }
}

public sealed record IadeTalimatIrsaliyeDto
{
    public string Seri { get; init; }

    public int Sira { get; init; }

    public DateTime? Tarih { get; init; }

    /// <summary>
    /// Defaults to an empty array, so when no list is set the count and every total come out as 0.
    /// </summary>
    public IReadOnlyList<IadeTalimatKalemDto> Kalemler { get; init; } = Array.Empty<IadeTalimatKalemDto>();

    public string EvrakNo => IadeTalimatEvrakNo.Bicimle(Seri, Sira);

    public int SatirSayisi => Kalemler.Count;

    /// <summary>
    /// For example, items with NetTutar 100 and 50.25 give a NetToplam of 150.25.
    /// </summary>
    public decimal NetToplam => Kalemler.Sum(k => k.NetTutar);

    public decimal KdvToplam => Kalemler.Sum(k => k.Kdv);

    public decimal BakiyeToplam => Kalemler.Sum(k => k.BakiyeTutar);
}
