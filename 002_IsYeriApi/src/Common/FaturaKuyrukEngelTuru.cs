namespace IsYeriApi.Common;

/// <summary>
/// e-Fatura kuyruğunu durduran engelin türü. Adlar nabız betiğinin ürettiği metinle birebir
/// aynıdır (Enum.TryParse ile okunur).
/// </summary>
public enum FaturaKuyrukEngelTuru
{
    EFaturaKaydiYok,
    CariAdresiEksik,
    SubeSeriUyumsuz,
    MuhasebeFisiUyumsuz,
    Hata,
}
