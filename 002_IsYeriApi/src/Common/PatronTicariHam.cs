/*
 * Defines the fixed commercial panel list and the raw card and monthly-total records used for it.
 * PatronTicariHam bundles cards with their month rows.
 */
using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>Ticari paneller: kasa, banka, banka kredileri ve kredi kartları ile bakiye yönleri.</summary>
public static class PatronTicariPanelleri
{
    public const string Kasa = "kasa";
    public const string Banka = "banka";
    public const string Kredi = "kredi";
    public const string KrediKarti = "kredi_karti";
    /// <summary>
    /// Kasa and Banka are treated as assets, while bank credits and credit cards are treated as
    /// debts.
    /// </summary>
    public static readonly IReadOnlyList<PatronHesapKodlari.Panel> Hepsi =
    [
        new(Kasa, "Kasa", [], [], PatronBakiyeYonu.Varlik),
        new(Banka, "Banka", [], [], PatronBakiyeYonu.Varlik),
        new(Kredi, "Banka Kredileri", [], [], PatronBakiyeYonu.Borc),
        new(KrediKarti, "Kredi Kartları", [], [], PatronBakiyeYonu.Borc),
    ];
}

public sealed record PatronTicariKart(int Cins, string Kod, string Ad, int Tip,
    string MuhKod, bool Iptal, int? DovizCinsi, DateTime? SonHareketTarihi = null,
    bool NakitAkisDisi = false);

public sealed record PatronTicariAy(int Cins, string Kod, int Grup, int Yil, int Ay,
    decimal AnaBorc, decimal AnaAlacak, decimal OrjBorc, decimal OrjAlacak);

public sealed record PatronTicariHam(IReadOnlyList<PatronTicariKart> Kartlar,
    IReadOnlyList<PatronTicariAy> Aylar)
{
    /// <summary>
    /// Computed once at construction; cards without a date are ignored, and the result is null when
    /// no card has one or the list is empty.
    /// </summary>
    public DateTime? SonHareketTarihi { get; } = Kartlar.Max(k => k.SonHareketTarihi);
}
