/*
 * Builds SQL text for sales-return movements that have not yet been billed in STOK_HAREKETLERI.
 * The alias a is inserted as given. Kosul adds non-cancelled rows and customer codes starting
 * "120.". CariBasinaToplam sums NetTutar per customer.
 */
namespace IsYeriApi.Common;

/// <summary>
/// Fatura kesilmemiş satış iadesi irsaliyeleri için SQL parçaları. Satış
/// iadesi sth_tip = 0 ve sth_normal_iade = 1 şartıyla ayrılır; faturalanmamış
/// olmak boş sth_fat_uid ile anlaşılır.
/// </summary>
public static class BekleyenIadeSql
{
    public const int PseudoEvrakTip = 901;
    public const string EvrakAdi = "Satış İade İrsaliyesi";

    public static string SatisIadesiKosul(string a) =>
        $"{a}.sth_tip = 0 AND ISNULL({a}.sth_normal_iade, 0) = 1";

    public static string FaturalanmamisKosul(string a) =>
        $"{a}.sth_fat_uid = '{Guid.Empty.ToString()}'";

    public static string Kosul(string a) => $@"{a}.sth_iptal = 0
              AND {SatisIadesiKosul(a)}
              AND {FaturalanmamisKosul(a)}
              AND {a}.sth_cari_kodu LIKE N'120.%'";

    /// <summary>
    /// NULL discounts and tax count as 0. Example: amount 100, discount1 10, tax 18 gives 108.
    /// </summary>
    public static string NetTutar(string a) => $@"({a}.sth_tutar
              - ISNULL({a}.sth_iskonto1, 0) - ISNULL({a}.sth_iskonto2, 0) - ISNULL({a}.sth_iskonto3, 0)
              - ISNULL({a}.sth_iskonto4, 0) - ISNULL({a}.sth_iskonto5, 0) - ISNULL({a}.sth_iskonto6, 0)
              + ISNULL({a}.sth_vergi, 0))";

    public static string CariBasinaToplam(string a = "bis") => $@"
        SELECT {a}.sth_cari_kodu AS cari_kod, SUM({NetTutar(a)}) AS iadeTutar
        FROM dbo.STOK_HAREKETLERI {a}
        WHERE {Kosul(a)}
        GROUP BY {a}.sth_cari_kodu";
}
