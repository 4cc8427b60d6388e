/*
 * Immutable records carry account panel data, and the last record bundles balances, names and
 * year-month flow rows with one nullable date.
 */
namespace IsYeriApi.Common;

public sealed record PatronMuhasebeBakiyesi(
    string Kod,
    decimal BorcEksiAlacak,
    DateTime? SonTarih);

public sealed record PatronHesapAdi(string Kod, string Ad);

public sealed record PatronMuhasebeAkisi(int Yil, int Ay, decimal Borc, decimal Alacak);

/// <summary>
/// Unlike PatronMuhasebeAkisi, each row keeps one combined BorcEksiAlacak amount instead of
/// separate Borc and Alacak values.
/// </summary>
public sealed record PatronMuhasebeSatiri(
    DateTime Tarih,
    int YevmiyeNo,
    int FisTuru,
    string Aciklama,
    string BelgeNo,
    decimal BorcEksiAlacak);

public sealed record PatronHesapPaneliHam(
    IReadOnlyList<PatronMuhasebeBakiyesi> Bakiyeler,
    IReadOnlyList<PatronHesapAdi> Adlar,
    IReadOnlyList<PatronMuhasebeAkisi> Akis,
    DateTime? MuhasebeSonFisTarihi);
