/*
 * Immutable record holding five strings, with a ToString that shows only two of them.
 */
namespace IsYeriApi.Contracts.Lisans;

public sealed record LisansGelistiriciEmri(
    string Emir,
    string KullaniciAdi,
    string SifreHash,
    string Zaman,
    string Imza)
{
    /// <summary>
    /// Replaces the record's generated ToString, so SifreHash, Zaman and Imza never appear in the
    /// output.
    /// </summary>
    public override string ToString()
        => $"LisansGelistiriciEmri {{ Emir = {Emir}, KullaniciAdi = {KullaniciAdi} }}";
}
