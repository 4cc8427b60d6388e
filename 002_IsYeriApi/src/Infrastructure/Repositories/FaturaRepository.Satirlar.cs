/*
 * Reads invoice data from SQL Server for the invoice repository. A few small lookups each return
 * one scalar: a salesperson code, an account code or an existence flag. GetFaturaSatirlariAsync
 * finds the stock-movement rows that belong to an invoice, either through a set of sibling
 * account-movement Guids or through seri/sira, and sums their amounts. It then enriches those rows
 * in place with price-list and order numbers and resolves display names through private helpers
 * that share its open connection. GetFaturaSubeDurumAsync reports an invoice's branch and whether
 * it may be changed. Each public method opens its own connection from _connectionFactory and
 * disposes it when it finishes.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{
    /// <summary>
    /// Returns the first non-blank sth_plasiyer_kodu among the non-cancelled stock rows for this
    /// series and number, or null when no such row exists. TOP 1 has no ORDER BY, so if rows hold
    /// different codes, which one comes back is not fixed.
    /// </summary>
    public async Task<string?> GetPlasiyerKoduBySeriSiraAsync(string seri, int sira)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 sth_plasiyer_kodu
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri AND sth_evrakno_sira = @sira AND sth_iptal = 0
              AND sth_plasiyer_kodu IS NOT NULL AND LTRIM(RTRIM(sth_plasiyer_kodu)) <> ''", conn);
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        var v = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync gives null when no row is returned and DBNull when the column is
        // NULL, and both become null here.
        return v is null or DBNull ? null : v.ToString();
    }

    /// <summary>
    /// Finds an account code by matching efi_gib_seri_sira and joining to non-cancelled account
    /// movements on series and number. As above, TOP 1 without ORDER BY picks an arbitrary row when
    /// several match.
    /// </summary>
    public async Task<string?> GetCariKodByGibNoAsync(string gibNo)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 cha.cha_kod
            FROM dbo.E_FATURA_ISLEMLERI efi
            INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha
                ON cha.cha_evrakno_seri = efi.efi_evrakno_seri
               AND cha.cha_evrakno_sira = efi.efi_evrakno_sira
            WHERE efi.efi_gib_seri_sira = @gibNo AND cha.cha_iptal = 0", conn);
        cmd.Parameters.AddWithValue("@gibNo", gibNo);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? null : v.ToString();
    }

    /// <summary>
    /// True when at least one non-cancelled stock row for seri/sira has sth_evraktip = 1, sth_tip =
    /// 1 and the all-zero sth_fat_uid.
    /// </summary>
    public async Task<bool> IsBekleyenIrsaliyeAsync(string seri, int sira)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri
              AND sth_evrakno_sira = @sira
              AND sth_iptal        = 0
              AND sth_evraktip     = 1
              AND sth_tip          = 1
              AND sth_fat_uid      = '00000000-0000-0000-0000-000000000000'", conn);
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        var v = await cmd.ExecuteScalarAsync();
        // The query selects the constant 1, which is never DBNull, so any non-null result means a
        // row was found.
        return v is not null;
    }

    /// <summary>
    /// Works in two modes. When guid is given, rows are matched by sth_fat_uid against the Guids of
    /// every account movement that shares the guid record's series, number, type, account and
    /// calendar day. Otherwise rows are matched by sira, and also by seri when seri is non-empty.
    /// Totals are summed as rows are read, before enrichment. When no stock rows exist, the result
    /// comes from GetHizmetFaturaSatirlariAsync with the document-level fields laid over it.
    /// </summary>
    public async Task<FaturaSatirResponseDto> GetFaturaSatirlariAsync(string? guid, string? seri, int? sira)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Fatura Guid'i verilmişse önce o belgenin (cha) seri/sira/tip/cari/tarih bilgisini bul;
        // aynı (seri,sira,tip,cari,tarih)'e düşen tüm cha kayıtlarının Guid'lerini topla.
        // Satırlar bu liste üzerinden (sth.sth_fat_uid IN (...)) çekilir.
        List<string>? fatUids = null;
        // Both PDF flags stay false when guid is null or when the guid record does not resolve to
        // a series, a positive number and a type.
        var orijinalVar = false;
        var kendiPdfVar = false;
        string? fatBelgeNo = null;
        string? belgeCariKod = null;
        string? belgeSrmrkKod = null;

        if (guid is not null)
        {
            await using var gi = new SqlCommand(@"
                SELECT TOP 1 cha_evrakno_seri, cha_evrakno_sira, cha_evrak_tip, cha_kod, cha_tarihi,
                             cha_belge_no, cha_srmrkkodu
                FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_Guid = CAST(@g AS uniqueidentifier) AND cha_iptal = 0", conn);
            gi.Parameters.AddWithValue("@g", guid);
            string? fatSeri = null, fatCari = null;
            // -1 and 0 are "missing" markers. A NULL cha_evrak_tip or a zero number then fails the
            // >= 0 and > 0 checks below.
            int fatSira = 0, fatEvrakTip = -1;
            DateTime? fatTarih = null;
            await using (var gr = await gi.ExecuteReaderAsync())
            {
                if (await gr.ReadAsync())
                {
                    fatSeri = gr["cha_evrakno_seri"]?.ToString();
                    fatSira = gr.GetInt32OrZero("cha_evrakno_sira");
                    fatEvrakTip = gr["cha_evrak_tip"] is DBNull ? -1 : Convert.ToInt32(gr["cha_evrak_tip"]);
                    fatCari = gr["cha_kod"]?.ToString();
                    fatTarih = gr["cha_tarihi"] is DBNull ? null : Convert.ToDateTime(gr["cha_tarihi"]);
                    // Belge seviyesi: cha_belge_no ve sorumluluk merkezi kodu (boşsa null).
                    var bno = (gr["cha_belge_no"]?.ToString() ?? string.Empty).Trim();
                    fatBelgeNo = bno.Length > 0 ? bno : null;
                    belgeCariKod = fatCari;
                    var smc = (gr["cha_srmrkkodu"]?.ToString() ?? string.Empty).Trim();
                    belgeSrmrkKod = smc.Length > 0 ? smc : null;
                }
            }
            // All five keys must be present to build the sibling query. Otherwise fatUids stays
            // null here and the fallback below supplies it.
            if (!string.IsNullOrEmpty(fatSeri) && fatSira > 0 && fatEvrakTip >= 0
                && !string.IsNullOrEmpty(fatCari) && fatTarih is not null)
            {
                // Dates are compared after CAST to date, so movements at different times on the
                // same day still match. For example, 10:15 and 16:40 on one day both qualify.
                await using (var gu = new SqlCommand(@"
                    SELECT CAST(cha_Guid AS NVARCHAR(50)) AS g
                    FROM dbo.CARI_HESAP_HAREKETLERI
                    WHERE cha_evrakno_seri = @s AND cha_evrakno_sira = @si AND cha_iptal = 0
                      AND cha_evrak_tip = @et
                      AND cha_kod       = @ck
                      AND CAST(cha_tarihi AS date) = CAST(@dt AS date)", conn))
                {
                    gu.Parameters.AddWithValue("@s", fatSeri);
                    gu.Parameters.AddWithValue("@si", fatSira);
                    gu.Parameters.AddWithValue("@et", fatEvrakTip);
                    gu.Parameters.AddWithValue("@ck", fatCari);
                    gu.Parameters.AddWithValue("@dt", fatTarih);
                    await using var r = await gu.ExecuteReaderAsync();
                    // The list is created before reading. A query that returns no rows therefore
                    // leaves it empty, and the next statement replaces it.
                    fatUids = new List<string>();
                    while (await r.ReadAsync())
                    {
                        var u = r["g"]?.ToString();
                        if (!string.IsNullOrEmpty(u)) fatUids.Add(u!);
                    }
                }
            }
            // On the guid path fatUids always ends up non-empty: either the sibling Guids or just
            // the input guid. An unknown guid therefore gives [guid] and a one-item IN list, never
            // the seri/sira filter.
            fatUids = fatUids is { Count: > 0 } ? fatUids : new List<string> { guid };

            if (!string.IsNullOrEmpty(fatSeri) && fatSira > 0 && fatEvrakTip >= 0)
            {
                // Alış faturasında e-fatura orijinal belgesi aranır; diğer tiplerde kendi PDF'imiz vardır.
                var isDalreza = EvrakTipToFaturaTipi(fatEvrakTip) == "DALREZA";
                kendiPdfVar = !isDalreza;
                if (isDalreza) orijinalVar = await OrijinalBelgeVarMiAsync(conn, fatSeri, fatSira);
            }
        }

        var select = FaturaSatirSelectFrom;

        // Only the placeholder names @g0, @g1, … are built into the SQL, and the Guid values are
        // bound as parameters. In the other branch, NULLIF(@seri, '') turns off the series filter
        // for a null or empty seri. For example, seri "" with sira 42 matches number 42 in every
        // series.
        var sql = fatUids != null
            ? " AND sth.sth_fat_uid IN (" + string.Join(", ", fatUids.Select((_, i) => $"CAST(@g{i} AS uniqueidentifier)")) + ")"
            : " AND sth.sth_evrakno_sira = @sira AND (NULLIF(@seri, '') IS NULL OR sth.sth_evrakno_seri = @seri)";
        await using var cmd = new SqlCommand(
            select + sql + " ORDER BY sth.sth_satirno",
            conn);
        if (fatUids != null)
        {
            for (var i = 0; i < fatUids.Count; i++) cmd.Parameters.AddWithValue($"@g{i}", fatUids[i]);
        }
        else
        {
            // A null sira is bound as DBNull. "= NULL" then matches no rows under default
            // ANSI_NULLS, which leads to the service-invoice path below.
            cmd.Parameters.AddWithValue("@sira", sira ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        }

        var satirlar = new List<FaturaSatirDto>();
        var toplamTutar = 0m;
        var toplamKdv = 0m;
        var genelToplam = 0m;

        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Each mapped line's BrutTutar, KdvTutar and GenelTutar feed the decimal totals,
                // in reading order.
                var s = MapFaturaSatir(reader);
                toplamTutar += s.BrutTutar;
                toplamKdv += s.KdvTutar;
                genelToplam += s.GenelTutar;
                satirlar.Add(s);
            }
        }

        // Fiyat listesi bilgisi: satır birim fiyatından liste çözülür
        await FiyatListeleriniIsleAsync(conn, satirlar);

        // Sipariş ile faturalanmışsa sipariş no (teklif) satıra çözülür
        await TeklifNolariniIsleAsync(conn, satirlar);

        // Belge cari/şube bilgisi: Guid ile bulunamadıysa cari ilk satırdan, sorumluluk merkezi
        // (gerekiyorsa) seri+sira filtreli ayrı sorgudan çekilir.
        belgeCariKod ??= satirlar.FirstOrDefault()?.CariKodu;
        // The separate lookup runs only when the guid record gave no responsibility-center code
        // and GrKoduMu accepts the account code. It filters by the caller's seri/sira, and with a
        // null sira it returns null without querying.
        if (belgeSrmrkKod is null && MusteriGrCiftleri.GrKoduMu(belgeCariKod))
            belgeSrmrkKod = await BelgeSrmrkKoduAsync(conn, seri, sira);
        // Gösterim adı: cari_unvan1 + sorumluluk merkezi adı.
        var (cariUnvan, srmrkIsim) = await CariGosterimAdiAsync(conn, belgeCariKod, belgeSrmrkKod);

        // The account, title, responsibility center and PDF flags worked out above still apply in
        // this case.
        if (satirlar.Count == 0)
        {
            // Stok hareketi yok (ör. hizmet-bedeli faturası): cari hareket fatura toplamından satır
            var hizmet = await GetHizmetFaturaSatirlariAsync(guid, seri, sira);
            // `with` copies the service-invoice response and keeps its lines and totals, replacing
            // only the document-level fields computed here.
            return hizmet with { OrijinalVar = orijinalVar, KendiPdfVar = kendiPdfVar, BelgeNo = fatBelgeNo, CariKodu = belgeCariKod, CariUnvan = cariUnvan, SrmrkKodu = belgeSrmrkKod, SrmrkIsim = srmrkIsim };
        }

        return new FaturaSatirResponseDto
        {
            SatirSayisi = satirlar.Count,
            ToplamTutar = toplamTutar,
            ToplamKdv = toplamKdv,
            GenelToplam = genelToplam,
            Satirlar = satirlar,
            OrijinalVar = orijinalVar,
            KendiPdfVar = kendiPdfVar,
            BelgeNo = fatBelgeNo,
            CariKodu = belgeCariKod,
            CariUnvan = cariUnvan,
            SrmrkKodu = belgeSrmrkKod,
            SrmrkIsim = srmrkIsim
        };
    }

    // Belge seviyesi sorumluluk merkezi: seri+sira+iptal filtreli ilk satırın
    // sth_cari_srm_merkezi değeri.
    private static async Task<string?> BelgeSrmrkKoduAsync(SqlConnection conn, string? seri, int? sira)
    {
        // Without a number no query runs, because filtering by series alone could match unrelated
        // documents.
        if (sira is null) return null;
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 sth.sth_cari_srm_merkezi AS srmrk
            FROM dbo.STOK_HAREKETLERI sth
            WHERE sth.sth_iptal = 0
              AND sth.sth_evrakno_sira = @sira
              AND (NULLIF(@seri, '') IS NULL OR sth.sth_evrakno_seri = @seri)", conn)
        { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@sira", sira.Value);
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        // A missing row gives null and a NULL column gives DBNull, whose ToString() is empty. Both
        // therefore become "" and then null after the trim.
        var raw = (await cmd.ExecuteScalarAsync())?.ToString() ?? string.Empty;
        // A whitespace-only code also yields null.
        return raw.Trim() is { Length: > 0 } v ? v : null;
    }

    // Fatura → cari unvanı ve sorumluluk merkezi adı (tek sorguda iki alt sorgu).
    private static async Task<(string? CariUnvan, string? SrmrkIsim)> CariGosterimAdiAsync(
        SqlConnection conn, string? cariKod, string? srmrkKod)
    {
        // A blank account code skips the query and returns no names.
        if (string.IsNullOrWhiteSpace(cariKod)) return (null, null);
        // Both subqueries are scalar, so the outer SELECT returns one row even when nothing
        // matches; a miss gives NULL in that column. A null srmrkKod binds as NULL, and som_kod =
        // NULL matches nothing.
        await using var cmd = new SqlCommand(@"
            SELECT
                (SELECT TOP 1 c.cari_unvan1
                 FROM dbo.CARI_HESAPLAR c
                 WHERE c.cari_kod = @ck)                                    AS unvan,
                (SELECT TOP 1 som.som_isim
                 FROM dbo.SORUMLULUK_MERKEZLERI som
                 WHERE som.som_kod = @sk AND som.som_iptal = 0)             AS srmrkIsim", conn)
        { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@ck", cariKod);
        cmd.Parameters.AddWithValue("@sk", (object?)srmrkKod ?? DBNull.Value);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (null, null);
        return (KesinMetin(reader["unvan"]), KesinMetin(reader["srmrkIsim"]));
    }

    /// <summary>
    /// Collects the distinct trimmed stock codes, ignoring case, and loads their price-list data in
    /// one call. Then, for each row, it passes that code's entry and the row's BirimFiyat to
    /// FiyatListeEslestirici.Eslesen. Rows with a match are replaced by a copy carrying
    /// FiyatListeNo and FiyatListeAdi, and the others stay unchanged.
    /// </summary>
    private static async Task FiyatListeleriniIsleAsync(SqlConnection conn,
        List<FaturaSatirDto> satirlar)
    {
        var stoklar = satirlar.Select(s => s.StokKodu?.Trim() ?? "").Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing is queried when no row has a non-blank stock code.
        if (stoklar.Count == 0) return;
        var ekstra = await FiyatListeEslestirici.ToplulukAsync(conn, stoklar);
        // Rows are records updated with `with`, so each new instance is written back by index. The
        // caller's list sees the changes.
        for (var i = 0; i < satirlar.Count; i++)
        {
            var s = satirlar[i];
            var k = FiyatListeEslestirici.Eslesen(
                ekstra.GetValueOrDefault(s.StokKodu?.Trim() ?? ""), s.BirimFiyat);
            if (k is not null) satirlar[i] = s with { FiyatListeNo = k.ListeNo, FiyatListeAdi = k.Gosterim };
        }
    }

    /// <summary>
    /// Resolves each row's SiparisUid to an order number built by FaturaTeklifNo.Birlestir from the
    /// order's series and number, then applies the map to the rows.
    /// </summary>
    private static async Task TeklifNolariniIsleAsync(SqlConnection conn, List<FaturaSatirDto> satirlar)
    {
        // Blank Guids are dropped and duplicates are removed ignoring case, so each order is
        // queried once.
        var uids = satirlar.Select(s => s.SiparisUid).Where(u => !string.IsNullOrEmpty(u)).Select(u => u!)
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (uids.Count == 0) return;
        var teklifNoMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // SQL 2100 parametre sınırı altında kalmak için guid'ler 500'lük gruplarla sorgulanır.
        foreach (var grup in uids.Chunk(500))
        {
            // Placeholders restart at @u0 for every chunk, which is fine because each chunk gets
            // its own command. For example, 1,234 Guids run three queries with 500, 500 and 234
            // parameters.
            var pl = string.Join(", ", grup.Select((_, i) => $"CAST(@u{i} AS uniqueidentifier)"));
            await using var cmd = new SqlCommand($@"
                SELECT CAST(sip.sip_Guid AS NVARCHAR(50)) AS g,
                       sip.sip_evrakno_seri               AS seri,
                       sip.sip_evrakno_sira               AS sira
                FROM dbo.SIPARISLER sip
                WHERE sip.sip_iptal = 0
                  AND {SiparisBelgeTipi.KosulFor("sip")}
                  AND sip.sip_Guid IN ({pl})", conn)
            { CommandTimeout = 10 };
            for (var i = 0; i < grup.Length; i++) cmd.Parameters.AddWithValue($"@u{i}", grup[i]);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var g = reader["g"]?.ToString();
                if (!string.IsNullOrEmpty(g))
                    teklifNoMap[g] = FaturaTeklifNo.Birlestir(reader["seri"]?.ToString(), reader.GetInt32OrZero("sira"));
            }
        }
        FaturaTeklifNo.Uygula(satirlar, teklifNoMap);
    }

    /// <summary>
    /// True when a non-cancelled e-invoice record with a non-null efi_uuid exists for this series
    /// and number. The constant 1 marks a found row.
    /// </summary>
    private static async Task<bool> OrijinalBelgeVarMiAsync(SqlConnection conn, string seri, int sira)
    {
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM dbo.E_FATURA_ISLEMLERI
            WHERE efi_evrakno_seri = @seri
              AND efi_evrakno_sira = @sira
              AND efi_iptal = 0
              AND efi_uuid IS NOT NULL", conn)
        { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        var v = await cmd.ExecuteScalarAsync();
        return v is not null;
    }

    /// <summary>
    /// Returns null when there is no non-cancelled account movement with cha_evrak_tip 63 for
    /// seri/sira. Otherwise it reports the account, branch, lock and resmileşme state together with
    /// the branch list.
    /// </summary>
    public async Task<FaturaSubeDurumDto?> GetFaturaSubeDurumAsync(string seri, int sira)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        string? cariKod = null, cariUnvan = null; int mevcutSube = 0; bool kilitli = false, resmilesti = false; bool bulundu = false;
        // resmilesti is 1 when an e-invoice record shares the movement's cha_uuid and is either
        // sent (efi_gonderildi_fl = 1) or carries a non-blank efi_gib_seri_sira.
        await using (var cmd = new SqlCommand(@"
            SELECT
                cha.cha_kod                   AS cariKod,
                ch.cari_unvan1                AS cariUnvan,
                cha.cha_subeno                AS sube,
                CAST(cha.cha_kilitli AS INT)  AS kilitli,
                
            CASE WHEN EXISTS (
                SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                WHERE efi.efi_uuid = cha.cha_uuid
                  AND (efi.efi_gonderildi_fl = 1 OR LTRIM(RTRIM(efi.efi_gib_seri_sira)) <> '')
            ) THEN 1 ELSE 0 END           AS resmilesti
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR ch ON ch.cari_kod = cha.cha_kod
            WHERE cha.cha_evrakno_seri = @seri AND cha.cha_evrakno_sira = @sira
              AND cha.cha_evrak_tip = 63 AND cha.cha_iptal = 0", conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                bulundu = true;
                // ??= keeps the first non-null account code and title across rows.
                cariKod   ??= reader.GetStringOrNull("cariKod");
                cariUnvan ??= reader.GetStringOrNull("cariUnvan");
                // The branch number is overwritten on each row, so the last row read wins. The
                // lock and resmilesti flags, by contrast, become true if any row has them.
                mevcutSube = reader.GetInt32OrZero("sube");
                if (reader.GetInt32OrZero("kilitli") == 1) kilitli = true;
                if (reader.GetInt32OrZero("resmilesti") == 1) resmilesti = true;
            }
        }
        if (!bulundu) return null;

        // SubeleriGetirAsync loads the branch list over the same open connection.
        var subeler = await SubeleriGetirAsync(conn);
        // A lock takes precedence over resmileşme in the message. A null reason means the branch
        // may be changed.
        var engel = kilitli ? "Fatura kilitli olduğu için şubesi değiştirilemez."
            : resmilesti ? "Fatura resmileşmiş (e-belge gönderilmiş) olduğu için şubesi değiştirilemez."
            : null;
        return new FaturaSubeDurumDto
        {
            Seri = seri, Sira = sira,
            CariKod = cariKod?.Trim(), CariUnvan = cariUnvan?.Trim(),
            MevcutSube = mevcutSube,
            MevcutSubeAdi = subeler.FirstOrDefault(s => s.No == mevcutSube)?.Ad,
            Kilitli = kilitli, Resmilesti = resmilesti,
            Degistirilebilir = engel == null, EngelNedeni = engel,
            Subeler = subeler
        };
    }

}
