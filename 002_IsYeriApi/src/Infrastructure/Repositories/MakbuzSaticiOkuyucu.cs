using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Makbuzun satıcı (temsilci) kodunun girdilerini okur: carinin temsilcisi ve kesenin rolü ile
/// kodları; kararı <see cref="MakbuzSaticiKodu.Coz"/> verir.
/// </summary>
internal static class MakbuzSaticiOkuyucu
{
    public static async Task<string> TahsilatIcinAsync(
        SqlConnection conn, string cariKod, int kullaniciId, CancellationToken ct)
    {
        string? cariTemsilci = null;
        MakbuzKeseni? kesen = null;
        await using (var cmd = new SqlCommand("""
            SELECT cari_temsilci_kodu FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari;
            SELECT rol, temsilci_kodu FROM dbo.APP_KULLANICILAR WHERE id = @uid;
            """, conn) { CommandTimeout = 15 })
        {
            cmd.Parameters.AddWithValue("@cari", cariKod);
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct) && !r.IsDBNull(0)) cariTemsilci = r.GetString(0);
            await r.NextResultAsync(ct);
            if (await r.ReadAsync(ct))
                kesen = new MakbuzKeseni(r.IsDBNull(0) ? null : r.GetString(0),
                    r.IsDBNull(1) ? null : r.GetString(1), null);
        }

        if (kesen is not null)
        {
            try
            {
                await using var cmd = new SqlCommand(
                    "SELECT bk_kendi_satici_kodu FROM dbo.APP_KULLANICILAR WHERE id = @uid;", conn)
                { CommandTimeout = 15 };
                cmd.Parameters.AddWithValue("@uid", kullaniciId);
                var o = await cmd.ExecuteScalarAsync(ct);
                kesen = kesen with { KendiKodu = o is null or DBNull ? null : o.ToString() };
            }
            catch (SqlException ex) when (ex.Number == 207)
            {
                // Kolon henüz yok: kendi kodu boş sayılır.
            }
        }

        return MakbuzSaticiKodu.Coz(cariTemsilci, kesen);
    }
}
