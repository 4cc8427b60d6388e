/*
 * Turns raw movement fields (three bytes and an optional account code) into one of the string
 * constants, and offers predicates and SQL IN-list fragments over those strings. Belirle decides
 * in a fixed order: type 2 first, then return rows with listed document types via IadeYonu, then
 * an exact tuple match, falling back to Diger. The SQL lists hold the same literals that SatisMi
 * and SatisIadesiMi test, so a changed constant must be changed in both places.
 */
namespace IsYeriApi.Application.Common;

/// <summary>
/// Stok hareketlerinin tip sınıflandırması.
/// </summary>
public static class StokHareketTipi
{
    public const string GirisFatura = "giris_fatura";
    public const string GirisIrsaliye = "giris_irsaliye";
    public const string CikisFatura = "cikis_fatura";
    public const string CikisIrsaliye = "cikis_irsaliye";
    public const string SatisIade = "satis_iade";
    public const string SatisIadeIptal = "satis_iade_iptal";
    public const string DalrezaIade = "dalreza_iade";

    [Obsolete("Yön belirsiz — Belirle() artık SatisIade/DalrezaIade üretir. Yalnız eski log okuma için.")]
    public const string GirisFaturaIade = "giris_fatura_iade";

    [Obsolete("Yön belirsiz — Belirle() artık SatisIade/DalrezaIade üretir. Yalnız eski log okuma için.")]
    public const string GirisIrsaliyeIade = "giris_irsaliye_iade";

    [Obsolete("Yön belirsiz — Belirle() artık SatisIade/DalrezaIade üretir. Yalnız eski log okuma için.")]
    public const string CikisFaturaIade = "cikis_fatura_iade";

    [Obsolete("Yön belirsiz — Belirle() artık SatisIade/DalrezaIade üretir. Yalnız eski log okuma için.")]
    public const string CikisIrsaliyeIade = "cikis_irsaliye_iade";

    public const string DepoGiris = "depo_giris";
    public const string DepoGirisIade = "depo_giris_iade";
    public const string DepoCikis = "depo_cikis";
    public const string DepoCikisIade = "depo_cikis_iade";
    public const string StokVirman = "stok_virman";
    public const string Transfer = "transfer";
    public const string Diger = "diger";

    /// <summary>
    /// KarZararKumesiSql is the union of the sales list and the sales-return list.
    /// </summary>
    public const string SatisTipleriSql = "'cikis_fatura','cikis_irsaliye','satis_iade_iptal'";
    public const string SatisIadeTipleriSql = "'satis_iade'";
    public const string KarZararKumesiSql = "'cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade'";

    public static string Belirle(byte sthTip, byte sthEvrakTip, byte sthNormalIade, string? cariKodu = null)
    {
        // Checked before the return flag, so a type 2 row is Transfer even when sthNormalIade is
        // 1.
        if (sthTip == 2)
        {
            return Transfer;
        }

        // Only document types 1, 3, 4, 13 and 16 are routed here; (0,12,1) and (1,0,1) skip this
        // branch and reach DepoGirisIade and DepoCikisIade in the switch below.
        if (sthNormalIade == 1 && sthEvrakTip is 1 or 3 or 4 or 13 or 16)
        {
            return IadeYonu(sthTip, cariKodu);
        }

        return (sthTip, sthEvrakTip, sthNormalIade) switch
        {
            (0, 3, 0) => GirisFatura,
            (0, 13, 0) => GirisIrsaliye,
            (1, 4, 0) => CikisFatura,
            (1, 1, 0) => CikisIrsaliye,
            (0, 12, 0) => DepoGiris,
            (0, 12, 1) => DepoGirisIade,
            (1, 0, 0) => DepoCikis,
            (1, 0, 1) => DepoCikisIade,
            (0, 6, 0) => StokVirman,
            _ => Diger
        };
    }

    private static string IadeYonu(byte sthTip, string? cariKodu)
    {
        // Leading spaces are trimmed before the ordinal prefix test. Example: " 120X" with sthTip
        // 1 gives SatisIadeIptal, and with sthTip 0 it gives SatisIade.
        var kod = cariKodu?.TrimStart();
        if (!string.IsNullOrEmpty(kod))
        {
            if (kod.StartsWith("120", StringComparison.Ordinal))
            {
                return sthTip != 0 ? SatisIadeIptal : SatisIade;
            }

            if (kod.StartsWith("320", StringComparison.Ordinal))
            {
                return DalrezaIade;
            }
        }

        // Reached for null, empty or unmatched codes, so the direction then depends only on sthTip
        // being zero or not.
        return sthTip != 0 ? DalrezaIade : SatisIade;
    }

    /// <summary>
    /// Only the two purchase entry types return true; return types never update cost here.
    /// </summary>
    public static bool MaliyetiGunceller(string tip) =>
        tip == GirisFatura || tip == GirisIrsaliye;

    public static bool SatisMi(string tip) =>
        tip == CikisFatura || tip == CikisIrsaliye || tip == SatisIadeIptal;

    public static bool SatisIadesiMi(string tip) => tip == SatisIade;

    public static bool DalrezaIadesiMi(string tip) => tip == DalrezaIade;

    public static bool AtlanirMi(string tip) => tip == Transfer;
}
