/*
 * Reads pricing data for one document from SQL Server, as part of the invoice-pricing repository.
 * MasraflariGetirAsync turns the document's account-movement lines that have no live stock
 * movement into locked expense rows, deriving VAT, net amount and VAT rate from each line's
 * amounts. TeklifAdaylariAsync first gets the connection, document and bound line from
 * TeklifBaglamaKapilariAsync. It then runs one batch that returns candidate offer rows and a
 * second set of offers dropped by date. It caps the candidates at 30 and summarizes the dropped
 * offers.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    private static async Task<List<FiyatlamaSatirDto>> MasraflariGetirAsync(SqlConnection conn, Belge belge)
    {
        var list = new List<FiyatlamaSatirDto>();
        // Lines are kept only if their guid is in the stockless leg set and their kind is in the
        // listed kinds, and no non-cancelled stock movement (sth_iptal = 0) points to them. The
        // name falls back from expense account name to fixed asset name, then to the trimmed
        // description when it is not empty.
        using var cmd = new SqlCommand($@"
            SELECT CAST(cha.cha_Guid AS nvarchar(50)) AS chaGuid, cha.cha_satir_no AS satirno,
                   cha.cha_kasa_hizkod AS kod,
                   COALESCE(mh.his_isim, d.dem_isim, NULLIF(LTRIM(RTRIM(cha.cha_aciklama)), N'')) AS isim,
                   cha.cha_miktari AS miktar, cha.cha_birimfiyat AS bfiyat,
                   cha.cha_meblag AS meblag, cha.cha_kdv_toplam AS kdv
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.MASRAF_HESAPLARI mh ON mh.his_kod = cha.cha_kasa_hizkod
            LEFT JOIN dbo.DEMIRBASLAR       d  ON d.dem_kod  = cha.cha_kasa_hizkod
            WHERE cha.cha_Guid IN {StoksuzBacakSetSql}
              AND cha.cha_cinsi IN ({StoksuzCinsSql})
              AND NOT EXISTS (SELECT 1 FROM dbo.STOK_HAREKETLERI s
                               WHERE s.sth_fat_uid = cha.cha_Guid AND s.sth_iptal = 0)
            ORDER BY cha.cha_satir_no", conn);
        cmd.CommandTimeout = 60;
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();

        decimal Ondalik(string ad) => r.GetDecimalOrZero(ad);

        while (await r.ReadAsync())
        {
            var dmiktar = Ondalik("miktar");
            var dbf = Ondalik("bfiyat");
            var dmeblag = Ondalik("meblag");
            // When kdv is NULL, VAT is taken as the amount left over after unit price times
            // quantity; for example meblag 118, bfiyat 50 and miktar 2 give kdv 18.
            var dkdv = r["kdv"] == DBNull.Value ? dmeblag - dbf * dmiktar : Convert.ToDecimal(r["kdv"]);
            // Net is amount minus VAT, so the example above gives 100.
            var dkdvsiz = dmeblag - dkdv;
            var kodTrim = r["kod"]?.ToString()?.Trim() ?? "";
            // The VAT rate is kdv divided by net, times SabitParametrePayi, rounded half away from
            // zero to a whole number. A net of zero or below gives rate 0, so there is no division
            // by zero.
            list.Add(new FiyatlamaSatirDto
            {
                SthGuid = r["chaGuid"]?.ToString(),
                SatirNo = r.GetInt32OrZero("satirno"),
                StokKodu = kodTrim,                          // hizmet/demirbas kodu
                StokIsim = r["isim"]?.ToString()?.Trim() is { Length: > 0 } ism ? ism : kodTrim, // hesap/demirbas ismi, yoksa aciklama, o da yoksa kod
                Miktar = dmiktar,
                BirimFiyat = dbf,
                KdvOrani = dkdvsiz > 0 ? Math.Round(dkdv / dkdvsiz * SabitParametrePayi, 0, MidpointRounding.AwayFromZero) : 0,
                NetTutar = dkdvsiz,
                KdvTutar = dkdv,
                SatirToplam = dmeblag,
                Kilitli = true,          // masraf satirlari sabit, degistirilemez
                Masraf = true,
            });
        }
        return list;
    }

    public async Task<TeklifAdaylariYanit> TeklifAdaylariAsync(
        string seri, int sira,
        string? cariKod, DateTime tarih,
        string? sthGuid, bool tamErisim, string? temsilciKodlari)
    {
        // The returned connection is disposed by the await using on the next line, after both
        // result sets have been read.
        var (conn, belge, baglanan) = await TeklifBaglamaKapilariAsync(seri, sira, cariKod, tarih, sthGuid, tamErisim, temsilciKodlari);
        await using var _ = conn;

        using var cmd = new SqlCommand(TeklifAdayBatchSql(), conn);
        cmd.CommandTimeout = 30;
        cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = belge.Cari;
        cmd.Parameters.Add("@stok", SqlDbType.NVarChar, 25).Value = baglanan.Stok;
        cmd.Parameters.Add(new SqlParameter("@miktar", SqlDbType.Decimal) { Precision = 18, Scale = 6, Value = baglanan.Miktar });
        cmd.Parameters.Add("@srmrk", SqlDbType.NVarChar, 25).Value = belge.Srmrk;
        // At most 30 candidates are kept, matching the cap applied after reading.
        cmd.Parameters.Add("@azami", SqlDbType.Int).Value = 30;
        // Only the date part of the document date is passed, so the time of day plays no part in
        // the date comparison.
        cmd.Parameters.Add("@fatTarih", SqlDbType.Date).Value = belge.Tarih.Date;

        var adaylar = new List<TeklifAdayi>();
        var elenenler = new List<TeklifBaglamaKurali.ElenenTeklif>();

        // Ana SELECT + elenen ozeti: tek komut, iki result set.
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // Kalan and Yeterli are both worked out by TeklifBaglamaKurali from the ordered
                // quantity, the delivered quantity and, for Yeterli, the bound line's quantity.
                var miktar = r.GetDecimalOrZero("miktar");
                var teslim = r.GetDecimalOrZero("teslim");
                adaylar.Add(new TeklifAdayi
                {
                    SipGuid = r["sipGuid"]?.ToString()?.Trim() ?? string.Empty,
                    Seri = r["seri"]?.ToString()?.Trim() is { Length: > 0 } ss ? ss : null,
                    Sira = r.GetInt32OrZero("sira"),
                    SatirNo = r.GetInt32OrZero("satirno"),
                    Tarih = Convert.ToDateTime(r["tarih"]).Date,
                    Miktar = miktar,
                    Teslim = teslim,
                    Kalan = TeklifBaglamaKurali.Kalan(miktar, teslim),
                    BirimFiyat = r.GetDecimalOrZero("bfiyat"),
                    Plasiyer = r["plasiyer"]?.ToString()?.Trim() is { Length: > 0 } pl ? pl : null,
                    Yeterli = TeklifBaglamaKurali.Yeterli(miktar, teslim, baglanan.Miktar)
                });
            }
            // The second set lists offers dropped by date. If the batch returns no second set, the
            // dropped list stays empty and TarihNedeniyleElenen is 0.
            if (await r.NextResultAsync())
                while (await r.ReadAsync())
                    elenenler.Add(new TeklifBaglamaKurali.ElenenTeklif(
                        r["seri"]?.ToString()?.Trim() is { Length: > 0 } es ? es : null,
                        r.GetInt32OrZero("sira"),
                        Convert.ToDateTime(r["tarih"]).Date));
        }

        // If more than 30 rows arrive, Kesildi is set and the surplus is removed; for example 34
        // rows lose the last 4.
        var kesildi = adaylar.Count > 30;
        if (kesildi) adaylar.RemoveRange(30, adaylar.Count - 30);
        // The explanation is built from the first three dropped offers, the total number dropped
        // and the document date.
        return new TeklifAdaylariYanit
        {
            Adaylar = adaylar,
            StokKod = baglanan.Stok,
            StokIsim = baglanan.StokIsim,
            SatirMiktari = baglanan.Miktar,
            Kesildi = kesildi,
            TarihNedeniyleElenen = elenenler.Count,
            Aciklama = TeklifBaglamaKurali.ElenenAciklamasi(
                elenenler.Take(3).ToList(),
                elenenler.Count,
                belge.Tarih)
        };
    }
}
