/*
 * Fixed values and calculations for a VAT discount voucher issued against a sales invoice and
 * dated the following day.
 */
namespace IsYeriApi.Common;

public static class KdvIndirimiHesabi
{
    public const int DekontEvrakTipi = 32;

    public const string DekontSeri = "X";
    public const string DekontAciklama = "KDV indirimi";
    public const int SatisFaturasiEvrakTipi = 63;

    public static DateTime DekontTarihi(DateTime faturaTarihi) => faturaTarihi.Date.AddDays(1);

    /// <summary>
    /// Half the VAT, rounded down to the cent, e.g. 10.01 gives 1001 cents, then 500, then 5.00. A
    /// VAT of zero or less gives 0.
    /// </summary>
    public static decimal DekontTutari(decimal faturaKdv)
    {
        var kritik = Math.Round(faturaKdv * 100m, 0, MidpointRounding.AwayFromZero);
        return kritik <= 0 ? 0 : Math.Floor(kritik / 2m) / 100m;
    }

    public static string EvrakNo(string seri, int sira) => $"{seri}-{sira}";
}
