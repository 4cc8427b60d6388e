/*
 * Looks up an invoice's detail from its series and sequence number by trying three tables in turn
 * on one shared open connection. Each query skips cancelled rows, and the first non-empty
 * identifier found goes to GetFaturaDetayAsync. The e-invoice table is tried first, then stock
 * movements, then account movements matched on a rebuilt document number. Null is returned when no
 * lookup yields an identifier.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{
    public async Task<FaturaDetayDto?> GetFaturaDetayBySeriSiraAsync(string seri, int sira)
    {
        // Önce E_FATURA_ISLEMLERI — efi_uuid UUID
        await using var conn = await _db.CreateOpenConnectionAsync();
        using var cmdE = new SqlCommand(@"
            SELECT TOP 1 CAST(efi_uuid AS NVARCHAR(50)) AS uuid
            FROM dbo.E_FATURA_ISLEMLERI
            WHERE efi_evrakno_seri = @seri
              AND efi_evrakno_sira = @sira
              AND efi_iptal = 0", conn);
        cmdE.Parameters.AddWithValue("@seri", seri);
        cmdE.Parameters.AddWithValue("@sira", sira);

        string? uuid;
        // Each reader is closed in its own block before the next command runs on the same
        // connection, because an open reader blocks further commands on it unless multiple active
        // result sets are enabled.
        using (var r = await cmdE.ExecuteReaderAsync())
        {
            uuid = await r.ReadAsync() ? r["uuid"]?.ToString() : null;
        }
        if (!string.IsNullOrEmpty(uuid))
            return await GetFaturaDetayAsync(uuid);

        // e-fatura kaydı yoksa fiziksel fatura: STOK_HAREKETLERI.sth_fat_uid
        using var cmdS = new SqlCommand(@"
            SELECT TOP 1 CAST(sth_fat_uid AS NVARCHAR(50)) AS fatGuid
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri
              AND sth_evrakno_sira = @sira
              AND sth_iptal = 0", conn);
        cmdS.Parameters.AddWithValue("@seri", seri);
        cmdS.Parameters.AddWithValue("@sira", sira);

        string? fatGuid;
        using (var r2 = await cmdS.ExecuteReaderAsync())
        {
            fatGuid = await r2.ReadAsync() ? r2["fatGuid"]?.ToString() : null;
        }
        if (!string.IsNullOrEmpty(fatGuid))
            return await GetFaturaDetayAsync(fatGuid);

        // Bulunamazsa CARI_HESAP_HAREKETLERI.cha_belge_no üzerinden GIB numarası
        // (seri ön eki + "20" + seri son iki hanesi + sira.D9) ve cha_evrak_tip=63 (satış fatura) ile ara.
        string gibSer = seri.Length >= 2 ? seri[^2..] : "";
        string gibSerPrefix = seri.Length >= 2 ? seri[..^2] : seri;
        // Example: seri "ABC24" gives gibSer "24", a prefix of "ABC" and gibSeri "ABC2024". A
        // series shorter than two characters, or one whose last two characters don't parse as an
        // integer, is used unchanged.
        string gibSeri = int.TryParse(gibSer, out _) ? gibSerPrefix + "20" + gibSer : seri;
        // With sira 15 this yields "ABC2024000000015"; D9 pads to nine digits but never truncates
        // longer numbers.
        string gibNo = gibSeri + sira.ToString("D9");

        using var cmdC = new SqlCommand(@"
                SELECT TOP 1 CAST(cha_Guid AS NVARCHAR(50)) AS fatGuid
                FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_belge_no  = @gibNo
                  AND cha_satir_no  = 0
                  AND cha_iptal     = 0
                  AND cha_evrak_tip = 63", conn);
        cmdC.Parameters.AddWithValue("@gibNo", gibNo);

        using (var r3 = await cmdC.ExecuteReaderAsync())
        {
            if (await r3.ReadAsync())
            {
                string? guid = r3["fatGuid"]?.ToString();
                if (!string.IsNullOrEmpty(guid))
                    return await GetFaturaDetayAsync(guid);
            }
        }

        return null;
    }
}
