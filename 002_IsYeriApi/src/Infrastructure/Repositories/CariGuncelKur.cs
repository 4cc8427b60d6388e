using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Cari döviz bakiyesini TL'ye çevirirken kullanılacak "güncel kur" SQL parçalarını
/// (gkur CTE'si, çarpan ifadeleri) ve bunların parametrelerini üretir. Güncel kur
/// doluysa o, değilse hareketin kendi kuru h.cha_d_kur kullanılır.
/// </summary>
internal static class CariGuncelKur
{
    /// <summary>
    /// A rate of zero or below from gkur counts as unset and falls back to the transaction's own
    /// rate, cha_d_kur.
    /// </summary>
    internal const string Carpan =
        "(CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)";

    /// <summary>
    /// Join condition for gkur; currencies other than 1 and 2 find no gkur row.
    /// </summary>
    internal const string Eslesme = "gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins";

    /// <summary>
    /// Same fallback, but reads the rates from the given card alias.
    /// </summary>
    internal static string KartKurlu(string kart) => $"(CASE WHEN h.cha_d_cins = 1 AND {kart}.kur_usd > 0 THEN {kart}.kur_usd WHEN h.cha_d_cins = 2 AND {kart}.kur_eur > 0 THEN {kart}.kur_eur ELSE h.cha_d_kur END)";

    /// <summary>
    /// Skaler çarpan: @kurUsd/@kurEur doluysa o, değilse hareketin kendi kuru cha_d_kur.
    /// </summary>
    internal static string SkalerCarpan(string hareket) => $"(CASE WHEN {hareket}.cha_d_cins = 1 AND @kurUsd > 0 THEN @kurUsd WHEN {hareket}.cha_d_cins = 2 AND @kurEur > 0 THEN @kurEur ELSE {hareket}.cha_d_kur END)";

    /// <summary>
    /// gkur alt toplamı: her (kod,cins) için işaretli toplam (cha_tip=0 → +1, aksi → −1);
    /// bakiye yönüne göre @usdVar/@usdBorc ya da @eurVar/@eurBorc seçilir.
    /// kartKosulu: WHERE'e eklenen ek koşul.
    /// </summary>
    internal static string Cte(string kartKosulu = "")
    {
        // The CTE picks one rate per account and currency by the sign of its net balance: cha_tip
        // 0 adds and any other type subtracts, so a net of zero or more takes @usdVar/@eurVar, a
        // negative net takes @usdBorc/@eurBorc. kartKosulu is appended verbatim after the IN list,
        // so it must start with AND.
        return @"gkur AS (
            SELECT s.kod, s.cins,
                   CASE s.cins WHEN 2 THEN CASE WHEN s.doviz >= 0 THEN @eurVar ELSE @eurBorc END
                               ELSE CASE WHEN s.doviz >= 0 THEN @usdVar ELSE @usdBorc END END AS k
            FROM (
                SELECT h.cha_kod AS kod, CAST(h.cha_d_cins AS int) AS cins,
                       SUM(CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) AS doviz
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0 AND h.cha_d_cins IN (1, 2) " + kartKosulu + @"
                GROUP BY h.cha_kod, h.cha_d_cins
            ) s
        )";
    }

    /// <summary>
    /// Güncel kuru okuyup parametrelerini komuta bağlar.
    /// </summary>
    internal static async Task BaglaAsync(SqlCommand cmd, SqlConnection conn, CancellationToken ct)
    {
        // Rate must be read before the parameters are bound to the command.
        var kur = await PatronRepository.GuncelKurSessizOkuAsync(conn, ct);
        PatronRepository.GuncelKurParametreleri(cmd, kur);
    }
}
