/*
 * Returns up to 100 of the most recent sale lines of one stock item to one customer, as
 * earlier-price rows. The method trims and checks the inputs first. It optionally resolves the
 * document being edited, which sets the date ceiling and the branch filter. It then builds the SQL
 * from fixed text plus optional fragments, binds one parameter per fragment, and turns each row
 * into net unit prices and discount rates.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    public async Task<IReadOnlyList<OncekiFiyatDto>> GetOncekiFiyatlarAsync(
        string cariKod, string stokKod, DateTime baslangic, bool tamErisim, string? temsilciKodu,
        string? aktifSeri, int? aktifSira, DateTime? aktifTarih, string? srmrkKodu)
    {
        var gk = (cariKod ?? "").Trim();
        var sk = (stokKod ?? "").Trim();
        // A blank customer or stock code ends the call before any connection is opened.
        if (gk.Length == 0 || sk.Length == 0)
            return Array.Empty<OncekiFiyatDto>();

        // Temsilci filtresi
        var pasif = (!string.IsNullOrEmpty(temsilciKodu)
            ? temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList()
            : new List<string>());

        // Callers without full access must supply at least one representative code. Otherwise they
        // see nothing. A value like "a, ,b" yields the codes a and b.
        if (!tamErisim && pasif.Count == 0)
            return Array.Empty<OncekiFiyatDto>();

        await using var conn = await _factory.CreateOpenConnectionAsync();

        // The active document is looked up only when series, number and date are all present. Its
        // own date and customer then take precedence over the raw arguments.
        Belge? aktifBelge = (!string.IsNullOrWhiteSpace(aktifSeri) && aktifSira.HasValue && aktifTarih.HasValue)
            ? await BelgeCozAsync(conn, aktifSeri!.Trim(), aktifSira.Value, gk, aktifTarih.Value.Date, false)
            : null;
        var tavan = OncekiFiyatTavani(aktifBelge?.Tarih ?? aktifTarih);

        // The date range includes the whole ceiling day: rows are kept when they fall on or after
        // the start date and before the day after @tavan.
        var sql = $@"
            SELECT TOP 100
                   sth.sth_tarih AS tarih,
                   sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira,
                   sth.sth_miktar AS miktar, sto.sto_birim1_ad AS birim,
                   sth.sth_birimfiyat AS bfiyat, sth.sth_tutar AS tutar,
                   (ISNULL(sth.sth_iskonto1,0)+ISNULL(sth.sth_iskonto2,0)+ISNULL(sth.sth_iskonto3,0)
                   +ISNULL(sth.sth_iskonto4,0)+ISNULL(sth.sth_iskonto5,0)+ISNULL(sth.sth_iskonto6,0)) AS isk,
                   ISNULL(sth.sth_iskonto1,0) AS isk1, ISNULL(sth.sth_iskonto2,0) AS isk2,
                   ISNULL(sth.sth_iskonto3,0) AS isk3, ISNULL(sth.sth_iskonto4,0) AS isk4,
                   ISNULL(sth.sth_iskonto5,0) AS isk5, ISNULL(sth.sth_iskonto6,0) AS isk6
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_stok_kod = @stok
              AND sth.sth_cari_kodu = @cari
              AND sth.sth_iptal = 0
              AND sth.sth_tip = 1
              AND ISNULL(sth.sth_normal_iade, 0) = 0
              AND sth.sth_evraktip IN (1, 4)
              AND sth.sth_tarih >= @baslangic
              AND sth.sth_tarih < DATEADD(day, 1, @tavan)" +
            (aktifBelge != null ? $@"
              AND NOT EXISTS (SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI cha
                              WHERE cha.cha_Guid = sth.sth_fat_uid
                                AND cha.cha_Guid IN {FaturaBacakSetSql})" : "");

        // Without a resolved document, the branch filter falls back to the trimmed customer code
        // and the srmrkKodu argument.
        var taraKod = aktifBelge?.Cari ?? gk;
        var taraSrmrk = aktifBelge?.Srmrk
            ?? (string.IsNullOrWhiteSpace(srmrkKodu) ? null : srmrkKodu.Trim());
        var srmrkSuzgec = OncekiFiyatSrmrkSuzgeci(taraKod, taraSrmrk);
        sql += srmrkSuzgec;

        if (pasif.Count > 0)
        {
            var adlar = pasif.Select((_, i) => $"@pk{i}").ToList();
            // Each code gets its own @pk parameter. Turkish_CI_AI on both sides makes the match
            // ignore case and accents.
            sql += $" AND sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", adlar.Select(p => p + " COLLATE Turkish_CI_AI"))})";
        }

        // Combined with TOP 100, this ordering keeps the newest rows, with the higher document
        // number first on the same date.
        sql += " ORDER BY sth.sth_tarih DESC, sth.sth_evrakno_sira DESC";

        using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 60;
        cmd.Parameters.AddWithValue("@stok", sk);
        cmd.Parameters.AddWithValue("@cari", gk);
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);
        cmd.Parameters.AddWithValue("@tavan", tavan);
        // @srmrk is bound only when the branch fragment was appended, so the parameter list
        // matches the SQL.
        if (srmrkSuzgec.Length > 0)
            cmd.Parameters.AddWithValue("@srmrk", taraSrmrk);
        // This runs under the same condition that appended the NOT EXISTS fragment.
        if (aktifBelge != null)
            FatEkle(cmd, aktifBelge);
        for (int k = 0; k < pasif.Count; k++)
            cmd.Parameters.AddWithValue($"@pk{k}", pasif[k]);

        using var r = await cmd.ExecuteReaderAsync();

        decimal Dec(string kolon) => r[kolon] == DBNull.Value ? 0m : Convert.ToDecimal(r[kolon]);

        var liste = new List<OncekiFiyatDto>();
        while (await r.ReadAsync())
        {
            var miktar = Dec("miktar");
            var tutar = Dec("tutar");
            var isk = Dec("isk");
            var bfiyat = Dec("bfiyat");
            // For tutar 1000 and isk 150, net is 850, and with miktar 10 netBirim is 85.00. A
            // discount larger than the amount clamps net to 0.
            var net = tutar - isk;
            if (net < 0m)
                net = 0m;
            // A zero quantity gives a net unit price of 0 instead of dividing by zero.
            var netBirim = miktar != 0m ? Math.Round(net / miktar, 2, MidpointRounding.AwayFromZero) : 0m;
            var brut = R2(bfiyat * miktar);
            // The discount percentage is computed only when the gross amount (unit price times
            // quantity) is positive.
            var iskYuzde = brut > 0m
                ? Math.Round(isk / brut * new decimal(SabitParametrePayi), 2, MidpointRounding.AwayFromZero)
                : 0m;

            // Blank series and unit texts become null rather than empty strings.
            var seri = r["seri"]?.ToString()?.Trim();
            var birim = r["birim"]?.ToString()?.Trim();
            liste.Add(new OncekiFiyatDto
            {
                Tarih = r["tarih"] != DBNull.Value ? Convert.ToDateTime(r["tarih"]) : null,
                Seri = string.IsNullOrEmpty(seri) ? null : seri,
                Sira = r.GetInt32OrZero("sira"),
                Miktar = miktar,
                Birim = string.IsNullOrEmpty(birim) ? null : birim,
                BirimFiyat = bfiyat,
                NetBirimFiyat = netBirim,
                IskontoYuzde = iskYuzde,
                IskontoOranlari = KademeOranlari(brut, new[]
                {
                    Dec("isk1"), Dec("isk2"), Dec("isk3"),
                    Dec("isk4"), Dec("isk5"), Dec("isk6")
                })
            });
        }

        return liste;
    }
}
