/*
 * Creates an offer document in the ERP tables. OlusturAsync first checks the request, the customer
 * account and every stock code, then works out per-row discounts, tax and a grand total in memory.
 * It then hands off to SiparisYazAsync, which uses one transaction to read the header's sequence
 * number and defaults, write the rows in chunked INSERT batches, and optionally add a document
 * note. Any failure rolls back the whole write.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Text;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    /// <summary>
    /// Splits the positions 0..toplam-1 into consecutive groups of at most parcaBoyu. For example,
    /// toplam=7 and parcaBoyu=3 gives [0,1,2], [3,4,5], [6]. The last group holds the remainder.
    /// </summary>
    private static IReadOnlyList<int[]> Parcala(int toplam, int parcaBoyu)
    {
        var parcalar = new List<int[]>();
        for (var baslangic = 0; baslangic < toplam; baslangic += parcaBoyu)
            parcalar.Add(Enumerable.Range(baslangic, Math.Min(parcaBoyu, toplam - baslangic)).ToArray());
        return parcalar;
    }

    private static string SiparisSatirInsertSql(int i)
    {
        // The column list and the value templates both come from SiparisKolonlari in the same
        // order, so each column stays matched to its value expression.
        var kolonText = string.Join(", ", SiparisKolonlari.Select(c => c.Kolon));
        var degerText = string.Join(", ",
            SiparisKolonlari.Select(c => c.DegerSablonu.Replace("{seri}", "@seri").Replace("{i}", i.ToString())));
        return $"INSERT INTO dbo.SIPARISLER ({kolonText}) VALUES ({degerText});";
    }

    private static string SiparisSatirlarSql(IReadOnlyList<int> indeksler)
    {
        var sb = new StringBuilder();
        // XACT_ABORT makes any runtime error in the batch abort it and roll back the surrounding
        // transaction, instead of carrying on after a failed row. NOCOUNT suppresses the
        // per-INSERT row-count messages.
        sb.AppendLine("SET XACT_ABORT ON; SET NOCOUNT ON;");
        foreach (var i in indeksler)
            sb.AppendLine(SiparisSatirInsertSql(i));
        return sb.ToString();
    }

    /// <summary>
    /// Adds the parameters that every row in a batch shares, using the values read from the header
    /// query. Per-row parameters are added separately.
    /// </summary>
    private static void SiparisSabitParamEkle(SqlCommand cmd, string seri, string cariKod, short mikroKulNo,
        string srmrkKodu, SiparisBaslik baslik, int depoNo)
    {
        cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.AddWithValue("@cari", cariKod);
        cmd.Parameters.AddWithValue("@mu", mikroKulNo);
        // A null cost-centre code becomes empty before trimming, so Ilk25 is never called on null.
        cmd.Parameters.AddWithValue("@srm", (srmrkKodu ?? string.Empty).Trim().Ilk25());
        cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value = baslik.Sira;
        cmd.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = baslik.Simdi;
        cmd.Parameters.Add("@gun", System.Data.SqlDbType.DateTime).Value = baslik.Gun;
        cmd.Parameters.Add("@satici", System.Data.SqlDbType.NVarChar, 25).Value = baslik.Satici;
        cmd.Parameters.Add("@fln", System.Data.SqlDbType.Int).Value = baslik.FiyatListeNo;
        cmd.Parameters.Add("@opno", System.Data.SqlDbType.Int).Value = baslik.OdemePlanNo;
        cmd.Parameters.Add("@depo", System.Data.SqlDbType.Int).Value = depoNo;
    }

    private static void SiparisSatirParamEkle(
        SqlCommand cmd, string seri, string cariKod, short mikroKulNo, string srmrkKodu,
        SiparisBaslik baslik, int depoNo, IReadOnlyList<HesaplananSatir> parca)
    {
        SiparisSabitParamEkle(cmd, seri, cariKod, mikroKulNo, srmrkKodu, baslik, depoNo);
        foreach (var s in parca)
        {
            // Every per-row parameter name ends with the row's Index, so several rows can sit in
            // one batch without name clashes. These suffixes must match the {i} substitution in
            // SiparisSatirInsertSql.
            cmd.Parameters.AddWithValue($"@satirno_{s.Index}", s.Index);
            cmd.Parameters.AddWithValue($"@stok_{s.Index}", s.Stok);
            cmd.Parameters.AddWithValue($"@bfiyat_{s.Index}", s.BirimFiyat);
            cmd.Parameters.AddWithValue($"@miktar_{s.Index}", s.Miktar);
            // The quantity is bound twice, under @miktar and @miktar2.
            cmd.Parameters.AddWithValue($"@miktar2_{s.Index}", s.Miktar);
            cmd.Parameters.AddWithValue($"@tutar_{s.Index}", s.Tutar);
            // Exactly six discount parameters are added per row, so Iskonto must hold at least six
            // entries. OlusturAsync always allocates six.
            for (var k = 0; k < 6; k++)
                cmd.Parameters.AddWithValue($"@isk{k + 1}_{s.Index}", s.Iskonto[k]);
            cmd.Parameters.AddWithValue($"@vergi_{s.Index}", s.Vergi);
            cmd.Parameters.AddWithValue($"@vpntr_{s.Index}", s.VergiPntr);
            cmd.Parameters.AddWithValue($"@ack_{s.Index}", s.Aciklama);
        }
    }

    /// <summary>
    /// Sırayı al, başlığı ve tüm satırları yaz — tek atomik işlem. Satırlar parçalı,
    /// ardışık INSERT'lerle atılır.
    /// </summary>
    private static async Task<int> SiparisYazAsync(
        SqlConnection conn, string seri, string cariKod, short mikroKulNo,
        string? saticiFallback, string srmrkKodu, int depoNo, IReadOnlyList<HesaplananSatir> hesaplanan,
        CancellationToken ct, string? evrakNotu = null)
    {
        // The header read, all row batches and the optional note share this transaction, so the
        // document is saved in full or not at all.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            await using var baslikCmd = new SqlCommand(SiparisBaslikSql(), conn, tx)
            {
                CommandTimeout = 60
            };
            baslikCmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = seri;
            baslikCmd.Parameters.AddWithValue("@cari", cariKod);
            baslikCmd.Parameters.AddWithValue("@kullaniciAdi", (object?)saticiFallback ?? DBNull.Value);

            SiparisBaslik baslik;
            await using (var r = await baslikCmd.ExecuteReaderAsync(ct))
            {
                // The header SQL must return a row, and that row supplies the sequence number and
                // defaults used by every row. Without one, nothing is written.
                if (!await r.ReadAsync(ct))
                    throw new GecersizTeklifException("Evrak sırası belirlenemedi.");
                baslik = new SiparisBaslik(
                    r.GetInt32(0), r.GetDateTime(1), r.GetDateTime(2), r.GetString(3), r.GetInt32(4),
                    r.GetInt32(5));
            }

            // SatirParcalari yields groups of positions into hesaplanan. Each group becomes one
            // command, which keeps the parameter count of any single batch bounded.
            foreach (var komut in SatirParcalari(hesaplanan.Count))
            {
                var satirlar = Array.ConvertAll(komut, p => hesaplanan[p]);
                await using var satirCmd = new SqlCommand(
                    SiparisSatirlarSql(Array.ConvertAll(satirlar, h => h.Index)),
                    conn, tx)
                {
                    CommandTimeout = 60
                };
                SiparisSatirParamEkle(satirCmd, seri, cariKod, mikroKulNo, srmrkKodu, baslik, depoNo, satirlar);
                // The parameter count is checked after binding and before execution, so an
                // oversized batch fails here inside the transaction and the rollback below
                // discards earlier batches.
                if (satirCmd.Parameters.Count > SqlParametreSiniri)
                    throw new GecersizTeklifException(
                        $"Teklif tek yazma adımına sığmıyor ({satirCmd.Parameters.Count} SQL parametresi; " +
                        $"sınır {SqlParametreSiniri}). Satır başına parametre sayısı değiştiyse ParcaSatir güncellenmeli.");
                await satirCmd.ExecuteNonQueryAsync(ct);
            }

            if (evrakNotu != null)
                await EvrakNotuYazAsync(conn, tx, seri, baslik.Sira, mikroKulNo, baslik.Simdi, evrakNotu);

            await tx.CommitAsync(ct);
            return baslik.Sira;
        }
        catch
        {
            // Rollback'in kendi hatası orijinali örtmesin.
            try
            {
                // Rollback is attempted only on an open connection. It uses CancellationToken.None
                // so that a cancelled request still gets rolled back.
                if (tx.Connection != null && tx.Connection.State == System.Data.ConnectionState.Open)
                    await tx.RollbackAsync(CancellationToken.None);
            }
            catch { }
            // The bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    public async Task<TeklifOlusturResponse> OlusturAsync(
        TeklifOlusturRequest req, short mikroKulNo, string kullaniciAdi, string seri)
    {
        // All request checks run before any write, so a bad request leaves the database unchanged.
        if (req.Satirlar == null || req.Satirlar.Count == 0)
            throw new GecersizTeklifException("Teklif en az bir satır içermeli.");
        if (string.IsNullOrWhiteSpace(req.CariKod))
            throw new GecersizTeklifException("Cari seçilmeli.");

        var depoNo = AyarGerekli<int>(o => o.DepoNoGerekli());

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        await using (var cariCmd = new SqlCommand(
            "SELECT 1 FROM dbo.CARI_HESAPLAR WHERE cari_kod = @c AND cari_iptal = 0", conn))
        {
            cariCmd.Parameters.AddWithValue("@c", req.CariKod);
            if (await cariCmd.ExecuteScalarAsync() == null)
                throw new GecersizTeklifException("Cari bulunamadı.");
        }

        // Codes are trimmed and deduplicated case-insensitively, so each stock is queried once. A
        // null code becomes empty and is rejected on the next check.
        var stokKodlar = req.Satirlar
            .Select(s => s.StokKod?.Trim() ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (stokKodlar.Any(string.IsNullOrEmpty))
            throw new GecersizTeklifException("Stok kodu boş olamaz.");

        var vergiPntrMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // One named parameter is built per distinct code for the IN list, so no code text is
        // placed into the SQL.
        var stokParametreleri = stokKodlar.Select((_, i) => $"@sk{i}").ToList();
        await using (var stokCmd = new SqlCommand(
            @"SELECT sto_kod, sto_toptan_vergi, sto_perakende_vergi
                   FROM dbo.STOKLAR
                   WHERE sto_kod IN (" + string.Join(", ", stokParametreleri) + ")", conn))
        {
            for (var i = 0; i < stokKodlar.Count; i++)
                stokCmd.Parameters.AddWithValue($"@sk{i}", stokKodlar[i]);

            await using var r = await stokCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kod = r["sto_kod"]?.ToString()?.Trim() ?? string.Empty;
                var toptan = SqlDataReaderExtensions.GetInt32OrZero(r, "sto_toptan_vergi");
                var perakende = SqlDataReaderExtensions.GetInt32OrZero(r, "sto_perakende_vergi");
                // The wholesale tax pointer is used when it is positive. Otherwise the retail
                // pointer is used. GetInt32OrZero makes a missing value count as zero.
                vergiPntrMap[kod] = toptan > 0 ? toptan : perakende;
            }
        }

        // Both the map and this list compare codes case-insensitively, so a code differing only in
        // letter case from the database still matches.
        var eksikler = stokKodlar.Where(k => !vergiPntrMap.ContainsKey(k)).ToList();
        if (eksikler.Count > 0)
            throw new GecersizTeklifException("Stok bulunamadı: " + string.Join(", ", eksikler));

        var hesaplanan = new List<HesaplananSatir>(req.Satirlar.Count);
        var genelToplam = 0m;
        for (var i = 0; i < req.Satirlar.Count; i++)
        {
            var satir = req.Satirlar[i];
            // StokKod cannot be null here, because null codes were rejected above.
            var stok = satir.StokKod.Trim();
            if (satir.Miktar <= 0m)
                throw new GecersizTeklifException("Miktar 0'dan büyük olmalı.");
            if (satir.BirimFiyat < 0m)
                throw new GecersizTeklifException("Birim fiyat negatif olamaz.");

            var vergiPntr = vergiPntrMap[stok];
            var kdvYuzde = KdvPointerHelper.OranYuzde(vergiPntr);
            // The gross amount is rounded to two decimals with halves rounded away from zero. For
            // example, 3 × 1.335 = 4.005 becomes 4.01.
            var brut = Math.Round(satir.BirimFiyat * satir.Miktar, 2, MidpointRounding.AwayFromZero);

            var oranlar = satir.IskontoOranlari ?? Array.Empty<decimal>();
            var iskonto = new decimal[6];
            var kalan = brut;
            // Discounts cascade: each rate applies to what is left after the previous ones. For
            // example, brut 100 with rates [10, 5] gives 10 then 4.5, leaving 85.5. Negative rates
            // count as 0, rates above the sixth are ignored, and a rate over 100 is capped at the
            // remainder.
            for (var k = 0; k < 6; k++)
            {
                var oran = k < oranlar.Count ? oranlar[k] : 0m;
                if (oran < 0m)
                    oran = 0m;
                var iskTutar = kalan * oran / 100m;
                if (iskTutar > kalan)
                    iskTutar = kalan;
                iskonto[k] = iskTutar;
                kalan -= iskTutar;
            }

            var net = brut - iskonto.Sum();
            if (net < 0m)
                net = 0m;
            // Tax is applied to the net after discounts and is not rounded. For example, a net of
            // 85.5 at 20% gives 17.1.
            var vergi = net * kdvYuzde / 100m;

            // The row's own description wins over the request's, and the result is trimmed and cut
            // to at most 50 characters.
            var aciklama = !string.IsNullOrWhiteSpace(satir.Aciklama)
                ? satir.Aciklama.Trim()
                : !string.IsNullOrWhiteSpace(req.Aciklama)
                    ? req.Aciklama.Trim()
                    : string.Empty;
            if (aciklama.Length > 50)
                aciklama = aciklama.Substring(0, 50);

            // The gross amount brut, not the net, is passed into the row record, alongside the six
            // discount amounts.
            hesaplanan.Add(new HesaplananSatir(i, stok, satir.BirimFiyat, satir.Miktar, brut, iskonto, vergi,
                vergiPntr, aciklama));
            // The grand total adds up unrounded net plus tax for each row and is rounded only
            // once, in the response.
            genelToplam += net + vergi;
        }

        // CancellationToken.None is passed, so the write cannot be cancelled part-way through by a
        // request token.
        var sira = await SiparisYazAsync(conn, seri, req.CariKod, mikroKulNo, kullaniciAdi, req.SrmrkKodu,
            depoNo, hesaplanan, CancellationToken.None, req.EvrakNotu);

        return new TeklifOlusturResponse
        {
            Seri = seri,
            Sira = sira,
            SatirSayisi = hesaplanan.Count,
            GenelToplam = Math.Round(genelToplam, 2, MidpointRounding.AwayFromZero)
        };
    }
}
