/*
 * Runs one read-only query over the invoice legs of a document and turns its single result row
 * into a verdict on whether the header total can be computed here. Five columns come back: an
 * extra-tax flag, the highest unrecognised withholding type, the highest unrecognised VAT pointer,
 * a withholding flag and a write-permission probe result. The checks run in a fixed priority
 * order, and the first failing one supplies the message. Every path returns the withholding flag,
 * so callers still learn about withholding when there is no problem.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
    {
        /// <summary>
        /// Fatura bacaklarında başlık toplamının buradan güvenle hesaplanmasını engelleyen bir durum var mı:
        /// ek vergi kalemleri, tanınmayan tevkifat türü, tanınmayan KDV işaretçisi ya da tevkifatlı belgede
        /// cha_tevkifat_toplam için UPDATE yetkisinin olmaması.
        /// Returns: sorun mesajı (null = sorun yok) + tevkifat var mı.
        /// </summary>
        private async Task<(string? Sorun, bool TevkifatVar)> FiyatTevkifatSorunuAsync(SqlConnection conn, Belge belge)
        {
            // ÖTV/stopaj/yuvarlama gibi ek vergi kalemleri (CARI_HESAP_HAREKETLERI'nde cha_) önce
            // raporlanır; yoksa tevkifat türü, KDV işaretçisi ve yazma yetkisi kontrollerine geçilir.
            // Salt okuma.
            string sql = $"""
            SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI c2
                                           WHERE c2.cha_Guid IN {FaturaBacakSetSql}
                                             AND (ISNULL(c2.cha_yuvarlama, 0) <> 0
                                               OR ISNULL(c2.cha_stopaj, 0) <> 0
                                               OR ISNULL(c2.cha_otvtutari, 0) <> 0
                                               OR ISNULL(c2.cha_oivtutari, 0) <> 0
                                               OR ISNULL(c2.cha_vergifon_toplam, 0) <> 0))
                             THEN 1 ELSE 0 END AS bit)                       AS ozelvergi,
                   (SELECT MAX(CAST(ISNULL(s.sth_Tevkifat_turu, 0) AS int))
                      FROM dbo.STOK_HAREKETLERI s
                     WHERE s.sth_fat_uid IN {FaturaBacakSetSql} AND s.sth_iptal = 0
                       AND ISNULL(s.sth_Tevkifat_turu, 0) NOT IN {TevkifatOrani.BilinenTurSql})
                                                                             AS bilinmeyenTur,
                   (SELECT MAX(CAST(ISNULL(s.sth_vergi_pntr, 0) AS int))
                      FROM dbo.STOK_HAREKETLERI s
                     WHERE s.sth_fat_uid IN {FaturaBacakSetSql} AND s.sth_iptal = 0
                       AND ISNULL(s.sth_vergi_pntr, 0) NOT IN {KdvPointerHelper.BilinenPointerSql})
                                                                             AS bilinmeyenKdv,
                   CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI s2
                                           WHERE s2.sth_fat_uid IN {FaturaBacakSetSql} AND s2.sth_iptal = 0
                                             AND ISNULL(s2.sth_Tevkifat_turu, 0) <> 0)
                                  OR EXISTS (SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI c3
                                              WHERE c3.cha_Guid IN {FaturaBacakSetSql}
                                                AND ISNULL(c3.cha_tevkifat_toplam, 0) <> 0)
                             THEN 1 ELSE 0 END AS bit)                       AS tevkifatVar,
                   {MikroYetkiYoklamasi.Ifade("CARI_HESAP_HAREKETLERI", "UPDATE", "cha_tevkifat_toplam")}
                                                                             AS tevkifatYetki
            """;
            await using var cmdK = new SqlCommand(sql, conn);
            // FatEkle gets the command before it executes, so whatever it adds to it is in place
            // when the interpolated query runs.
            FatEkle(cmdK, belge);
            await using var r = await cmdK.ExecuteReaderAsync();
            // If the reader yields no row at all, the result is no problem and no withholding.
            if (!await r.ReadAsync()) return (null, false);

            // tevkifatVar is cast to bit in SQL, which the reader returns as bool; any other value
            // is treated as false.
            bool tevkifat = r["tevkifatVar"] is bool b && b;
            // Permission counts as granted only when the probe column comes back as an int equal
            // to 1; DBNull or any other type counts as not granted.
            bool yazmaYetki = r["tevkifatYetki"] is int y && y == 1;

            // Column 0 is ozelvergi, so this depends on it staying first in the SELECT list.
            // Because it is a CASE over EXISTS, it is never NULL.
            if (r.GetBoolean(0))
                return ("Bu faturada ÖTV/stopaj/yuvarlama gibi ek vergi kalemleri var; başlık toplamı buradan " +
                        "güvenle hesaplanamaz. Fiyatı Mikro'da girin.", tevkifat);
            // MAX over no matching rows yields NULL, so the pattern fails unless an unknown type
            // exists. If unknown types 5 and 9 both appear, only 9 is reported.
            if (r["bilinmeyenTur"] is int tur)
                return ($"Bu faturada tanınmayan bir KDV tevkifat türü var (Mikro türü #{tur}); tevkifat " +
                        "tutarı buradan hesaplanamaz. Fiyatı Mikro'da girin.", tevkifat);
            // Checked only after the extra-tax and withholding-type checks pass. It reports just
            // the highest unrecognised pointer, as above.
            if (r["bilinmeyenKdv"] is int kdv)
                return ($"Bu faturada oranı tanınmayan bir KDV işaretçisi var (Mikro KDV #{kdv}); KDV " +
                        "tutarı buradan hesaplanamaz. Fiyatı Mikro'da girin.", tevkifat);
            // Missing UPDATE permission matters only for withheld documents. The message names the
            // login to grant, which is derived from this connection's connection string.
            if (tevkifat && !yazmaYetki)
                return ($"Bu fatura KDV tevkifatlı ve uygulama SQL girişinde CARI_HESAP_HAREKETLERI." +
                       $"cha_tevkifat_toplam UPDATE yetkisi yok; başlık toplamı yazılamaz. SSMS'te yetkili " +
                       $"hesapla: GRANT UPDATE ON dbo.CARI_HESAP_HAREKETLERI (cha_tevkifat_toplam) TO " +
                       $"{UygulamaSqlGirisi.GrantHedefi(conn.ConnectionString)}; o zamana kadar fiyatı Mikro'da girin.", tevkifat);
            // No blocking issue was found, but the withholding flag is still passed on for the
            // caller's total calculation.
            return (null, tevkifat);
        }
    }
}
