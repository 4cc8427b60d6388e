/*
 * Holds one stock line as an immutable record with value equality: identifiers, quantities,
 * monetary amounts, tax codes and optional account strings.
 */
namespace IsYeriApi.Common;

/// <summary>
/// Only TevkifatSifirlandi is optional, and it defaults to false.
/// </summary>
public sealed record FisStokSatiri(Guid SthGuid, string KaynakSeri, int KaynakSira, int SatirNo,
    string StokKod, decimal Miktar, decimal Miktar2, decimal Tutar, decimal Iskonto, decimal Masraf,
    decimal Vergi, int VergiPntr, int TevkifatTuru, decimal OtvOivTutari, int Cins, int NormalIade,
    int HarDovizCinsi, bool Vergisiz, string? StokSorumlulukMerkezi, string? ProjeKodu, string? SatisHesabi,
    decimal Katsayi2, decimal Katsayi3, decimal Katsayi4, bool TevkifatSifirlandi = false);
