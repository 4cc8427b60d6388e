/*
 * Reads stock items, their balances, movement history, order status, sales prices, price lists,
 * images and VAT rates from SQL Server and maps the rows into DTOs. Each public method that
 * reaches the database opens its own connection through SqlConnectionFactory and runs
 * parameterised commands whose text is either fixed or assembled from helper SQL fragments.
 * Results are read with SqlDataReader or ExecuteScalar. Depot scope comes from StokOptions:
 * balance and order-status queries use BakiyeDepolari, the movement screen uses HareketDepolari,
 * and DepoKapsami turns either list into CASE and filter expressions. No state is kept between
 * calls apart from the injected factory and options.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using IsYeriApi.Common;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Repository over the stock tables. Lookups that find no row return null, and the list and map
/// methods return an empty collection.
/// </summary>
public class StokRepository : IStokRepository
{
    /// <summary>
    /// Source of open connections. Every method disposes the connection it gets with await using,
    /// so no connection outlives a call.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// The depot lists and the order age limit are read from this at call time, through Depolar,
    /// HareketDepolari and GelecekSiparisGunSiniri.
    /// </summary>
    private readonly IOptions<StokOptions> _stokOptions;

    public StokRepository(SqlConnectionFactory connectionFactory, IOptions<StokOptions> stokOptions)
    {
        _connectionFactory = connectionFactory;
        _stokOptions = stokOptions;
    }

    /// <summary>
    /// Stok miktarı/eldeki hesabına dahil edilen depolar (BakiyeDepolari).
    /// </summary>
    private int[] Depolar => _stokOptions.Value.BakiyeDepolari;

    /// <summary>
    /// Hareket ekranının kapsadığı depolar (HareketDepolari).
    /// </summary>
    private int[] HareketDepolari => _stokOptions.Value.HareketDepolari;

    /// <summary>
    /// Builds a "count-checksum" version string over the active item list, so two calls return the
    /// same string while that list is unchanged.
    /// </summary>
    public async Task<string> GetMetadataVersionAsync()
    {
        // Sürüm yalnız aktif stokların kod/isim/birim alanlarından hesaplanır;
        // stok hareketleri sürümü değiştirmez.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // The count and checksum use the same active-row filter as GetMetadataItemsAsync. Adding,
        // removing, deactivating or renaming an item in that list normally changes the pair.
        // ISNULL turns the checksum over zero rows into 0.
        const string sql = """
            SELECT
                COUNT(*) AS TotalCount,
                ISNULL(CHECKSUM_AGG(CHECKSUM(sto_kod, sto_isim, sto_birim1_ad)), 0) AS DataChecksum
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0
            """;

        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        // An aggregate without GROUP BY always returns one row, so this branch is only a guard. It
        // yields the same "0-0" that an empty table produces.
        if (!await reader.ReadAsync())
            return "0-0";

        var totalCount = Convert.ToInt32(reader["TotalCount"]);
        var checksum = Convert.ToInt32(reader["DataChecksum"]);

        // Example: 1500 active items with an aggregate checksum of 734221 give "1500-734221". A
        // negative checksum keeps its sign, for example "1500--42".
        return $"{totalCount}-{checksum}";
    }

    /// <summary>
    /// Lists every active item with its code, name and first unit name, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<StokMetadataDto>> GetMetadataItemsAsync()
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // This is the same row set whose count and checksum GetMetadataVersionAsync reports.
        const string sql = """
            SELECT
                sto_kod,
                sto_isim,
                sto_birim1_ad
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0
            ORDER BY sto_isim
            """;

        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        var list = new List<StokMetadataDto>();

        while (await reader.ReadAsync())
        {
            // Each column is turned into text with ToString. A database NULL becomes the empty
            // string, since DBNull.ToString returns "".
            list.Add(new StokMetadataDto
            {
                Kod = reader["sto_kod"]?.ToString(),
                Isim = reader["sto_isim"]?.ToString(),
                Birim = reader["sto_birim1_ad"]?.ToString(),
            });
        }

        return list;
    }

    /// <summary>
    /// Returns one row per active item with its quantity summed over the balance depots. Cancelled
    /// movements and movements with sth_cins 9 are left out.
    /// </summary>
    public async Task<IReadOnlyList<StokMiktarDto>> GetMiktarlarAsync()
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Captured once so that the quantity expression and the scope filter below are built from
        // the same depot array.
        var depolar = Depolar;
        // The movements are grouped by stock code before the LEFT JOIN. Each item therefore meets
        // at most one total and is never multiplied. Items with no movement in scope are still
        // listed, and ISNULL gives them 0.
        string sql = $"""
            SELECT
                s.sto_kod,
                ISNULL(h.miktar, 0) AS miktar
            FROM dbo.STOKLAR s
            LEFT JOIN (
                SELECT
                    sth_stok_kod,
                    SUM({DepoKapsami.MiktarCaseSql(depolar, "")}) AS miktar
                FROM dbo.STOK_HAREKETLERI
                WHERE sth_iptal = 0
                  -- cins=9: yıl-sonu sayım / fiili kayıt hareketleri — fiziksel stok değil,
                  -- Mikro on-hand'e katmaz (katarsak eldeki şişer).
                  AND sth_cins <> 9
                  AND {DepoKapsami.KapsamSql(depolar, "")}
                GROUP BY sth_stok_kod
            ) h ON h.sth_stok_kod = s.sto_kod
            WHERE s.sto_pasif_fl = 0
            """;

        await using var cmd = new SqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        var list = new List<StokMiktarDto>();

        while (await reader.ReadAsync())
        {
            list.Add(new StokMiktarDto
            {
                Kod = reader["sto_kod"]?.ToString(),
                Miktar = reader.GetDecimalOrZero("miktar"),
            });
        }

        return list;
    }

    /// <summary>
    /// Returns the item's movements in the movement depots, newest first, capped by limit and
    /// optionally narrowed by salesperson codes. One batch first yields the scope balance and then
    /// the rows, and that balance is copied into every DTO.
    /// </summary>
    public async Task<IReadOnlyList<StokHareketDto>> GetHareketlerAsync(string kod, int? limit, string plasiyerKodu, bool sadecePlasiyerli)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Example: a null limit gives TOP 2000, 50000 is cut to 10000, and 0 or a negative value
        // is raised to 1.
        var top = Math.Clamp(limit ?? 2000, 1, 10000);
        var topSql = $"TOP {top}";
        // The movement scope can differ from BakiyeDepolari. EldekiKapsam may therefore differ
        // from the quantity GetMiktarlarAsync reports for the same item.
        var depolar = HareketDepolari;

        // The first statement returns a one-row balance for this item within the movement depots.
        // It ignores the salesperson filter appended later, so EldekiKapsam stays the full scope
        // balance even when the list is narrowed.
        string eldekiSql = $"""
            SELECT ISNULL(SUM({DepoKapsami.MiktarCaseSql(depolar, "")}), 0) AS eldeki
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_stok_kod = @kod AND sth_iptal = 0 AND sth_cins <> 9
              AND {DepoKapsami.KapsamSql(depolar, "")};
            """;

        // The second statement lists the movements themselves. Unlike the balance, it does not
        // exclude sth_cins 9. Its text ends inside the WHERE clause, so the salesperson conditions
        // below can be appended with AND before ORDER BY.
        string sql = eldekiSql + "\n" + $"""
            SELECT {topSql}
                sth.sth_Guid,
                sth.sth_tarih,
                sth.sth_evraktip,
                {DepoKapsami.YonCaseSql(depolar, "sth.")} AS sth_tip,
                sth.sth_evrakno_seri,
                sth.sth_evrakno_sira,
                -- Belge no: sth_belge_no Mikro'da DUZENSIZ dolar (dalreza faturalarinin bir kisminda
                -- bos). Bos ise AYNI EVRAKA ait cari hareket kaydindan alinir.
                -- Evrak no esitligi sarti KRITIK: sth_fat_uid cogu zaman satiri FATURALAYAN baska
                -- bir belgeyi gosterir (irsaliye satirinda faturanin cha'si). Olculdu (2025+):
                -- bos 55.011 satirin 28.133'unde cha FARKLI evraka ait — sartsiz COALESCE o kadar
                -- satira BASKA belgenin numarasini yazardi. Sartla 6.060 satir dogru doluyor,
                -- kalani (irsaliye/depo fisi) veride gercekten yok → bos kalir, uydurulmaz.
                -- TEK ISTISNA (03.10.2026): satiri faturalayan belge bir DALREZA FATURASI ise (cha_evrak_tip=0)
                -- evrak no'lari farkli olsa da onun belge no'su alinir. Dalreza irsaliyesi (IRS2026/13755)
                -- tedarikcinin faturasiyla (PRS2026/4425, belge no PRS2026000004425) kapanir; irsaliyede
                -- belge no hic yazilmaz, kullanicinin aradigi numara faturadadir ve satira cift tik da o
                -- faturaya gider (faturaUid). Olculdu (2025+): dalreza irsaliyesi bos 18.770 satirin
                -- 13.469'u boyle dolar. Satis tarafinda (irsaliye → satis faturasi) sart AYNEN kalir.
                COALESCE(NULLIF(LTRIM(RTRIM(sth.sth_belge_no)), ''),
                         NULLIF(LTRIM(RTRIM(cha.cha_belge_no)), '')) AS belgeNo,
                sth.sth_aciklama,
                sth.sth_cari_kodu,
                c.cari_unvan1            AS cariUnvan,
                -- VKN/TCKN. Bu kurulumda gerçek numara cari_vdaire_no'da durur (cari.VergiNo boş).
                -- İstemci aynı-müşteri vurgusunu kod + ünvan + bu numaranın herhangi biriyle kurar.
                c.cari_vdaire_no         AS cariVergiNo,
                -- İade ayrı bir evraktip DEĞİL: tek sinyal bu bayrak (bkz. EvrakTipHelper).
                sth.sth_normal_iade      AS iade,
                -- Bu hareketi faturalayan cari hareket (cha_Guid); sıfır GUID = henüz faturalanmamış.
                CASE WHEN sth.sth_fat_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(sth.sth_fat_uid AS NVARCHAR(50)) ELSE NULL END AS faturaUid,
                -- GR (Gider Reyonu) hareketinde gercek musteri = sorumluluk merkezi.
                -- som_isim doğru ad; bazı SM'lerde kod (sth_cari_srm_merkezi) ile aynı, bazılarında
                -- kod sayısal/farklı → som_isim'i tercih edip yoksa koda düş.
                COALESCE(NULLIF(LTRIM(RTRIM(som.som_isim)), ''),
                         NULLIF(LTRIM(RTRIM(sth.sth_cari_srm_merkezi)), '')) AS srmAdi,
                sth.sth_plasiyer_kodu,
                d.depoNo,
                dp.dep_adi               AS depoAdi,
                sth.sth_miktar,
                st.sto_birim1_ad         AS birim,
                sth.sth_tutar,
                sth.sth_birimfiyat       AS birimFiyat,
                -- Kademe ifadeleri IskontoKademe'den; baz = ROUND(bf*miktar,2), yani Mikro'nun
                -- sth_tutar'a yazdığı değer. Ham çarpım bazı burada 40,00 yerine 40,01 basardı.
                {IskontoKademe.StokHareketYuzdeSql(0)}          AS iskonto1Oran,
                {IskontoKademe.StokHareketYuzdeSql(1)}          AS iskonto2Oran,
                {IskontoKademe.StokHareketYuzdeSql(2)}          AS iskonto3Oran,
                -- ISNULL: tek bir iskonto NULL ise tüm genelTutar NULL'a düşüyordu.
                sth.sth_tutar - (ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                 + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))
                 + ISNULL(sth.sth_vergi, 0) AS genelTutar,
                -- Kaynak sipariş satırı (SIPARISLER.sip_Guid); boş GUID = siparişe bağlı değil.
                -- Teklif kaleminden gelindiğinde sevk gören hareketi vurgulamak için.
                CASE WHEN sth.sth_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(sth.sth_sip_uid AS NVARCHAR(50)) ELSE NULL END AS kaynakSiparisUid
            FROM dbo.STOK_HAREKETLERI sth
            -- Hareketin KAPSAMDAKI deposu (giriste hedef, cikista kaynak) -- yonle ayni dallar.
            CROSS APPLY (SELECT {DepoKapsami.DepoNoCaseSql(depolar, "sth.")} AS depoNo) d
            LEFT JOIN dbo.DEPOLAR dp      ON dp.dep_no = d.depoNo
            LEFT JOIN dbo.STOKLAR st      ON st.sto_kod = sth.sth_stok_kod
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON som.som_kod = sth.sth_cari_srm_merkezi AND som.som_iptal = 0
            -- Belge no yedegi. cha_Guid satir anahtaridir → en fazla 1 eslesme (hareket cogalmaz).
            -- Evrak no esitligi olmadan bu join YANLIS belgenin numarasini getirir; bkz. belgeNo.
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI cha
                ON  cha.cha_Guid          = sth.sth_fat_uid
                AND cha.cha_iptal         = 0
                AND (   (cha.cha_evrakno_seri = sth.sth_evrakno_seri AND cha.cha_evrakno_sira = sth.sth_evrakno_sira)
                     OR cha.cha_evrak_tip = 0)
            WHERE sth.sth_stok_kod = @kod AND sth.sth_iptal = 0
              AND {DepoKapsami.KapsamHareketSql(depolar, "sth.")}
            """;

        // The input is split on commas, each code is trimmed and blanks are dropped. For example,
        // "A1, ,B2 " becomes ["A1", "B2"]. Null or empty input gives an empty list, which means no
        // salesperson filter.
        var plasiyerler = string.IsNullOrEmpty(plasiyerKodu)
            ? new List<string>()
            : plasiyerKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

        if (plasiyerler.Count > 0)
        {
            // Each code gets its own parameter (@pk0, @pk1, ...). Both sides of the IN use
            // Turkish_CI_AI, so the match ignores case and accents; a code typed in lower case
            // still matches.
            var paramAdlari = plasiyerler.Select((_, i) => $"@pk{i}").ToList();
            sql += "\n  AND sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI IN ("
                + string.Join(", ", paramAdlari.Select(p => p + " COLLATE Turkish_CI_AI"))
                + ")";
        }
        else if (sadecePlasiyerli)
        {
            // Applies only when no explicit codes are given. It keeps movements that carry any
            // non-blank salesperson code; an explicit code list already implies that.
            sql += "\n  AND LTRIM(RTRIM(sth.sth_plasiyer_kodu)) <> ''";
        }

        // Appended last so it follows every optional filter. TOP then keeps the newest rows by
        // date.
        sql += "\nORDER BY sth.sth_tarih DESC";

        await using var cmd = new SqlCommand(sql, conn);
        // The single @kod parameter serves both statements of the batch.
        cmd.Parameters.AddWithValue("@kod", kod);
        // These names must match the @pk{i} placeholders generated above, index for index.
        for (var i = 0; i < plasiyerler.Count; i++)
            cmd.Parameters.AddWithValue($"@pk{i}", plasiyerler[i]);

        await using var reader = await cmd.ExecuteReaderAsync();

        decimal eldeki = 0m;
        // The balance statement is an aggregate and returns one row; the 0 stays only as a
        // fallback.
        if (await reader.ReadAsync())
            eldeki = reader.GetDecimalOrZero("eldeki");

        // Moves the reader to the movement rows. Without this call, the loop below would read the
        // balance result set.
        await reader.NextResultAsync();

        var list = new List<StokHareketDto>();

        while (await reader.ReadAsync())
        {
            // EldekiKapsam repeats the batch balance on every row. Iade is true only for a flag
            // value of 1; NULL or any other value gives false. GrMu is true when the cari code,
            // with leading spaces removed, starts with the fixed prefix under ordinal comparison.
            list.Add(new StokHareketDto
            {
                Guid = reader["sth_Guid"].ToString(),
                Tarih = reader["sth_tarih"] is DBNull ? null : Convert.ToDateTime(reader["sth_tarih"]),
                EvrakTip = reader.GetInt32OrZero("sth_evraktip"),
                Tip = reader.GetInt32OrZero("sth_tip"),
                Seri = reader["sth_evrakno_seri"]?.ToString(),
                Sira = reader.GetInt32OrZero("sth_evrakno_sira"),
                BelgeNo = reader["belgeNo"] is DBNull ? null : reader["belgeNo"]?.ToString(),
                Aciklama = reader["sth_aciklama"]?.ToString(),
                CariKodu = reader["sth_cari_kodu"]?.ToString(),
                CariUnvan = reader["cariUnvan"]?.ToString(),
                CariVergiNo = reader["cariVergiNo"] is DBNull ? null : reader["cariVergiNo"]?.ToString(),
                Iade = reader["iade"] is not DBNull && Convert.ToInt32(reader["iade"]) == 1,
                FaturaUid = reader["faturaUid"] is DBNull ? null : reader["faturaUid"]?.ToString(),
                GrMu = (reader["sth_cari_kodu"]?.ToString()?.TrimStart() ?? "").StartsWith("120.20.0001", StringComparison.Ordinal),
                SrmAdi = reader["srmAdi"] is DBNull ? null : reader["srmAdi"]?.ToString(),
                PlasiyerKodu = reader["sth_plasiyer_kodu"]?.ToString(),
                DepoNo = reader["depoNo"] is DBNull ? null : Convert.ToInt32(reader["depoNo"]),
                DepoAdi = reader["depoAdi"] is DBNull ? null : reader["depoAdi"]?.ToString()?.Trim(),
                EldekiKapsam = eldeki,
                Miktar = reader.GetDecimalOrZero("sth_miktar"),
                Birim = reader["birim"]?.ToString(),
                Tutar = reader.GetDecimalOrZero("sth_tutar"),
                BirimFiyat = reader.GetDecimalOrZero("birimFiyat"),
                Iskonto1Oran = reader.GetDecimalOrZero("iskonto1Oran"),
                Iskonto2Oran = reader.GetDecimalOrZero("iskonto2Oran"),
                Iskonto3Oran = reader.GetDecimalOrZero("iskonto3Oran"),
                GenelTutar = reader.GetDecimalOrZero("genelTutar"),
                KaynakSiparisUid = reader.GetStringOrNull("kaynakSiparisUid"),
            });
        }

        // When the item has no movements in scope, the list is empty and the computed balance is
        // not returned, since no row carries it.
        return list;
    }

    /// <summary>
    /// Returns the on-hand, incoming and pending quantities and the default sales price for one
    /// item. It returns null for a blank code or an unknown item.
    /// </summary>
    public async Task<StokSiparisDurumuDto> GetSiparisDurumuAsync(string stokKod, CancellationToken ct = default)
    {
        // Blank input returns null before any connection is opened.
        if (string.IsNullOrWhiteSpace(stokKod))
            return null;

        var depolar = Depolar;
        var gunSiniri = _stokOptions.Value.GelecekSiparisGunSiniri;
        // Example: a limit of 30 counts purchase orders dated from 30 days before today onward.
        // Zero or a negative limit uses 1900-01-01 as the start, which removes the age limit.
        var gelecekBaslangic = gunSiniri <= 0
            ? new DateTime(1900, 1, 1)
            : DateTime.Today.AddDays(-gunSiniri);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Each OUTER APPLY aggregates on its own, so the three quantities never multiply each
        // other as joined rows would. An APPLY with no matching rows still yields one row with a
        // NULL sum, which ISNULL turns into 0. Only the undelivered part is counted: an order of
        // 100 with 40 delivered adds 60, and fully delivered lines are excluded.
        string sql = $"""
            SELECT
                s.sto_kod,
                ISNULL(h.eldeki, 0)   AS eldeki,
                ISNULL(g.gelecek, 0)  AS gelecek,
                ISNULL(b.bekleyen, 0) AS bekleyen,
                p.fiyat AS satisFiyati,
                ISNULL(p.doviz, 0) AS satisDoviz
            FROM dbo.STOKLAR s
            OUTER APPLY (
                SELECT SUM({DepoKapsami.MiktarCaseSql(depolar, "")}) AS eldeki
                FROM dbo.STOK_HAREKETLERI
                WHERE sth_stok_kod = s.sto_kod
                  AND sth_iptal = 0
                  -- cins=9: yıl-sonu sayım — fiziksel stok değil (GetMiktarlarAsync ile aynı kural).
                  AND sth_cins <> 9
                  AND {DepoKapsami.KapsamSql(depolar, "")}
            ) h
            OUTER APPLY (
                -- GELECEK: verilen (satın alma) sipariş, teslim alınmamış kısım, yaş sınırı içinde.
                SELECT SUM(sip.sip_miktar - sip.sip_teslim_miktar) AS gelecek
                FROM dbo.SIPARISLER sip
                WHERE sip.sip_stok_kod = s.sto_kod
                  AND {SiparisBelgeTipi.VerilenKosulFor("sip")}
                  AND sip.sip_iptal = 0
                  AND sip.sip_hidden = 0
                  AND sip.sip_kapat_fl = 0
                  AND sip.sip_teslim_miktar < sip.sip_miktar
                  AND sip.sip_tarih >= @gelecekBaslangic
            ) g
            OUTER APPLY (
                -- BEKLEYEN: onaylı alınan sipariş, müşteriye gönderilmemiş kısım (onaysız = teklif).
                SELECT SUM(sip.sip_miktar - sip.sip_teslim_miktar) AS bekleyen
                FROM dbo.SIPARISLER sip
                WHERE sip.sip_stok_kod = s.sto_kod
                  AND {SiparisBelgeTipi.KosulFor("sip")}
                  AND sip.sip_iptal = 0
                  AND sip.sip_hidden = 0
                  AND sip.sip_OnaylayanKulNo > 0
                  AND sip.sip_kapat_fl = 0
                  AND sip.sip_teslim_miktar < sip.sip_miktar
            ) b
            OUTER APPLY (
                -- SATIS FIYATI: fiyat listesi 1 (cari yok → varsayılan liste), en güncel aktif satır.
                -- GetSatisFiyatAsync'in cari=null yolundaki satırla AYNI sıralama (otomatik fiyat ↔ pencere parite).
                SELECT TOP 1 ff.sfiyat_fiyati AS fiyat, ff.sfiyat_doviz AS doviz
                FROM dbo.STOK_SATIS_FIYAT_LISTELERI ff
                WHERE ff.sfiyat_stokkod = s.sto_kod
                  AND ff.sfiyat_iptal = 0
                  AND ff.sfiyat_listesirano = 1
                ORDER BY ff.sfiyat_lastup_date DESC, ff.sfiyat_create_date DESC
            ) p
            WHERE s.sto_kod = @kod
            """;

        await using var cmd = new SqlCommand(sql, conn);
        // The code is trimmed here, whereas GetSatisFiyatAsync and GetFiyatListeleriAsync pass
        // their stock code as received.
        cmd.Parameters.AddWithValue("@kod", stokKod.Trim());
        cmd.Parameters.AddWithValue("@gelecekBaslangic", gelecekBaslangic);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // No row means the code is not in STOKLAR. The filter uses only the code, so inactive
        // items still get a status.
        if (!await reader.ReadAsync(ct))
            return null;

        // A missing price row reads as 0. Zero or negative prices are reported as null rather than
        // 0.
        var satisFiyati = reader.GetDecimalOrZero("satisFiyati");

        return new StokSiparisDurumuDto
        {
            Kod = reader["sto_kod"]?.ToString(),
            Eldeki = reader.GetDecimalOrZero("eldeki"),
            Gelecek = reader.GetDecimalOrZero("gelecek"),
            Bekleyen = reader.GetDecimalOrZero("bekleyen"),
            SatisFiyati = satisFiyati > 0m ? satisFiyati : null,
            SatisFiyatiDoviz = reader.GetInt32OrZero("satisDoviz"),
        };
    }

    /// <summary>
    /// Resolves the sales price for an item for a given cari. It combines the cari's price list
    /// (falling back to list 1), the discount definition behind the price row's discount code, and
    /// any valid sales condition, which takes precedence. It also adds unit, VAT and cost details.
    /// </summary>
    public async Task<StokFiyatDto> GetSatisFiyatAsync(string stokKod, string cariKod)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // @liste becomes the cari's list number, with 0 or NULL mapped to 1. When @cari is NULL or
        // unknown, the assignment SELECT matches no row and @liste stays 1. @kur is NULL when the
        // rate table is empty, and birimMaliyet is then NULL. Example: a dollar cost of 2.5 at a
        // rate of 32 gives 80.
        const string sql = """
            DECLARE @liste int = 1;
            SELECT @liste = ISNULL(NULLIF(cari_satis_fk, 0), 1)
            FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari;
            SET @liste = ISNULL(@liste, 1);

            -- Güncel birim TL maliyet için en yeni USD satış kuru (FabrikaSiparis ile aynı).
            DECLARE @kur decimal(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);

            SELECT
                s.sto_isim                          AS stokIsim,
                s.sto_birim1_ad                     AS birimAdi,
                s.sto_birim2_ad                     AS birim2Ad,
                s.sto_birim2_katsayi                AS birim2Katsayi,
                s.sto_birim3_ad                     AS birim3Ad,
                s.sto_birim3_katsayi                AS birim3Katsayi,
                s.sto_toptan_vergi                  AS toptanVergi,
                s.sto_perakende_vergi               AS perakendeVergi,
                @liste                              AS cariListe,
                CASE WHEN dm.dolar_maliyeti > 0 AND @kur > 0
                     THEN CAST(dm.dolar_maliyeti * @kur AS float) END AS birimMaliyet,
                f.sfiyat_fiyati                     AS brutFiyat,
                f.sfiyat_iskontokod                 AS iskKod,
                f.sfiyat_doviz                      AS doviz,
                f.sfiyat_listesirano                AS listeNo,
                i.isk_isk1_yuzde AS y1, i.isk_isk2_yuzde AS y2, i.isk_isk3_yuzde AS y3,
                i.isk_isk4_yuzde AS y4, i.isk_isk5_yuzde AS y5, i.isk_isk6_yuzde AS y6,
                ss.ssVar AS ssVar, ss.ssBrut AS ssBrut,
                ss.sy1 AS sy1, ss.sy2 AS sy2, ss.sy3 AS sy3, ss.sy4 AS sy4, ss.sy5 AS sy5, ss.sy6 AS sy6
            FROM dbo.STOKLAR s
            LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = s.sto_kod
            -- Carinin listesi (yoksa liste 1) için en güncel aktif fiyat satırı.
            OUTER APPLY (
                SELECT TOP 1 ff.sfiyat_fiyati, ff.sfiyat_iskontokod, ff.sfiyat_doviz, ff.sfiyat_listesirano
                FROM dbo.STOK_SATIS_FIYAT_LISTELERI ff
                WHERE ff.sfiyat_stokkod = s.sto_kod AND ff.sfiyat_iptal = 0
                  AND ff.sfiyat_listesirano IN (@liste, 1)
                -- create_date ikincil anahtar: eşit lastup_date'te seçilen satır deterministik olsun
                -- ve GetFiyatListeleriAsync ile aynı list-1 satırını seçsin (otomatik fiyat ↔ seçici parite).
                ORDER BY CASE WHEN ff.sfiyat_listesirano = @liste THEN 0 ELSE 1 END,
                         ff.sfiyat_lastup_date DESC, ff.sfiyat_create_date DESC
            ) f
            -- İskonto kodunu kademeli yüzdelere çöz; cariye özel tanım varsa onu, yoksa genel (boş cari) tanımı.
            OUTER APPLY (
                SELECT TOP 1 ii.isk_isk1_yuzde, ii.isk_isk2_yuzde, ii.isk_isk3_yuzde,
                             ii.isk_isk4_yuzde, ii.isk_isk5_yuzde, ii.isk_isk6_yuzde
                FROM dbo.STOK_CARI_ISKONTO_TANIMLARI ii
                WHERE ii.isk_stok_kod = f.sfiyat_iskontokod AND ii.isk_iptal = 0
                ORDER BY CASE WHEN ii.isk_cari_kod = @cari THEN 0
                              WHEN LTRIM(RTRIM(ISNULL(ii.isk_cari_kod, ''))) = '' THEN 1 ELSE 2 END
            ) i
            -- Cariye + stoga ozel SATIS BAGLANTI SARTI (Mikro baglanti sarti) -- en yuksek oncelik.
            -- Gecerli (iptal=0, tarih araliginda) satirin kademeli iskontolari + brut fiyati.
            OUTER APPLY (
                SELECT TOP 1 1 AS ssVar, ss0.sat_brut_fiyat AS ssBrut,
                    ss0.sat_det_isk_yuzde1 AS sy1, ss0.sat_det_isk_yuzde2 AS sy2, ss0.sat_det_isk_yuzde3 AS sy3,
                    ss0.sat_det_isk_yuzde4 AS sy4, ss0.sat_det_isk_yuzde5 AS sy5, ss0.sat_det_isk_yuzde6 AS sy6
                FROM dbo.SATIS_SARTLARI ss0
                WHERE ss0.sat_cari_kod = @cari AND ss0.sat_stok_kod = s.sto_kod
                  AND ISNULL(ss0.sat_iptal, 0) = 0
                  AND (ss0.sat_basla_tarih IS NULL OR CAST(ss0.sat_basla_tarih AS date) <= CAST(GETDATE() AS date))
                  AND (ss0.sat_bitis_tarih IS NULL OR ss0.sat_bitis_tarih < '1900-01-01'
                       OR CAST(ss0.sat_bitis_tarih AS date) >= CAST(GETDATE() AS date))
                ORDER BY ss0.sat_basla_tarih DESC, ss0.sat_lastup_date DESC
            ) ss
            WHERE s.sto_kod = @stok
            """;

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@stok", stokKod);
        // A NULL cari makes every comparison with @cari false. No cari-specific discount or sales
        // condition then applies, and list 1 is used.
        cmd.Parameters.AddWithValue("@cari", (object)cariKod ?? DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync();

        // Returns null only when the stock code does not exist. An item without any price row
        // still returns a row, with FiyatBulundu false.
        if (!await reader.ReadAsync())
            return null;

        // These local helpers read the current row of this reader. They are valid only after
        // ReadAsync returned true.
        decimal DecimalOrZero(string kolon) =>
            reader[kolon] is DBNull ? 0m : Convert.ToDecimal(reader[kolon]);

        int IntOrZero(string kolon) =>
            reader[kolon] is DBNull ? 0 : Convert.ToInt32(reader[kolon]);

        string TrimOrNull(string kolon)
        {
            var deger = reader[kolon]?.ToString()?.Trim();
            return string.IsNullOrEmpty(deger) ? null : deger;
        }

        // Mikro katsayısı: negatif = çarpan (mutlak değeri), pozitif = bölen (1/katsayı).
        decimal Carpan(string kolon)
        {
            // Examples: a coefficient of -12 gives 12, a coefficient of 4 gives 0.25, and NULL or
            // 0 give 0, meaning no usable conversion.
            if (reader[kolon] is DBNull)
                return 0m;

            var katsayi = Convert.ToDecimal(reader[kolon]);
            if (katsayi < 0m)
                return -katsayi;
            if (katsayi > 0m)
                return 1m / katsayi;
            return 0m;
        }

        var toptanVergi = IntOrZero("toptanVergi");
        var perakendeVergi = IntOrZero("perakendeVergi");
        // The wholesale VAT pointer wins when it is positive. For example, toptan 0 with perakende
        // 4 uses 4, and both 0 give 0.
        var vergiPntr = toptanVergi > 0 ? toptanVergi : perakendeVergi;

        // FiyatBulundu follows whether a price row exists, not its value, so a stored price of 0
        // still counts as found.
        var fiyatBulundu = reader["brutFiyat"] is not DBNull;
        // Without a price row, the list number falls back to the cari's resolved list, so the DTO
        // still reports which list was searched.
        var listeNo = reader["listeNo"] is not DBNull ? IntOrZero("listeNo") : IntOrZero("cariListe");
        var brutFiyat = DecimalOrZero("brutFiyat");
        var iskontoKodu = TrimOrNull("iskKod");
        // The default rates come from the resolved discount definition. Without a definition, all
        // six rates are 0.
        var oranlar = new[]
        {
            DecimalOrZero("y1"), DecimalOrZero("y2"), DecimalOrZero("y3"),
            DecimalOrZero("y4"), DecimalOrZero("y5"), DecimalOrZero("y6"),
        };

        // Satış bağlantı şartı varsa iskontoları ve (pozitifse) brüt fiyatı o belirler.
        if (reader["ssVar"] is not DBNull)
        {
            // A valid sales condition replaces all six rates, even those that are 0. The discount
            // code is cleared because the rates no longer come from it.
            oranlar = new[]
            {
                DecimalOrZero("sy1"), DecimalOrZero("sy2"), DecimalOrZero("sy3"),
                DecimalOrZero("sy4"), DecimalOrZero("sy5"), DecimalOrZero("sy6"),
            };
            iskontoKodu = null;

            var ssBrut = DecimalOrZero("ssBrut");
            // The gross price is replaced only when the condition's price is positive. Otherwise
            // the list price and its FiyatBulundu value are kept.
            if (ssBrut > 0m)
            {
                brutFiyat = ssBrut;
                fiyatBulundu = true;
            }
        }

        // DovizCinsi is 0 when there is no price row. BirimMaliyet is 0 when the cost or the rate
        // is missing or not positive.
        return new StokFiyatDto
        {
            StokKod = stokKod,
            StokIsim = reader["stokIsim"]?.ToString()?.Trim(),
            BirimAdi = TrimOrNull("birimAdi"),
            FiyatBulundu = fiyatBulundu,
            BirimFiyat = brutFiyat,
            FiyatListeNo = listeNo,
            IskontoKodu = iskontoKodu,
            IskontoOranlari = oranlar,
            VergiPntr = vergiPntr,
            KdvOrani = KdvPointerHelper.OranYuzde(vergiPntr),
            DovizCinsi = IntOrZero("doviz"),
            BirimMaliyet = DecimalOrZero("birimMaliyet"),
            Birim2Ad = TrimOrNull("birim2Ad"),
            Birim2Carpan = Carpan("birim2Katsayi"),
            Birim3Ad = TrimOrNull("birim3Ad"),
            Birim3Carpan = Carpan("birim3Katsayi"),
        };
    }

    /// <summary>
    /// Returns the newest active price row of every active price list for the item, ordered by list
    /// number. The cari only affects which discount definition is resolved for each row.
    /// </summary>
    public async Task<IReadOnlyList<StokFiyatListeDto>> GetFiyatListeleriAsync(string stokKod, string cariKod)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Unlike GetSatisFiyatAsync, this returns every list rather than only the cari's list and
        // list 1. Price rows whose list definition is missing or cancelled are dropped by the
        // INNER JOIN.
        const string sql = """
            ;WITH fiyatlar AS (
                SELECT
                    ff.sfiyat_listesirano AS listeNo,
                    ff.sfiyat_fiyati      AS brutFiyat,
                    ff.sfiyat_iskontokod  AS iskKod,
                    ff.sfiyat_doviz       AS doviz,
                    ff.sfiyat_lastup_date AS guncel,
                    -- En güncel satır; eşit lastup_date'te create_date ile deterministik kır (yoksa rn=1 belirsiz).
                    ROW_NUMBER() OVER (PARTITION BY ff.sfiyat_listesirano
                                       ORDER BY ff.sfiyat_lastup_date DESC, ff.sfiyat_create_date DESC) AS rn
                FROM dbo.STOK_SATIS_FIYAT_LISTELERI ff
                WHERE ff.sfiyat_stokkod = @stok AND ff.sfiyat_iptal = 0
            )
            SELECT
                f.listeNo,
                t.sfl_aciklama AS listeAdi,
                f.brutFiyat,
                f.iskKod,
                f.doviz,
                f.guncel,
                i.isk_isk1_yuzde AS y1, i.isk_isk2_yuzde AS y2, i.isk_isk3_yuzde AS y3,
                i.isk_isk4_yuzde AS y4, i.isk_isk5_yuzde AS y5, i.isk_isk6_yuzde AS y6
            FROM fiyatlar f
            -- INNER: tanımı iptal edilmiş (sfl_iptal=1) listelerin yetim fiyat satırlarını ele —
            -- adsız ("Liste {no}") seçenekler seçiciye/eşleştirmeye sızmasın (sfl_sirano benzersiz → 1:1).
            INNER JOIN dbo.STOK_SATIS_FIYAT_LISTE_TANIMLARI t
                ON t.sfl_sirano = f.listeNo AND t.sfl_iptal = 0
            -- İskonto kodunu kademeli yüzdelere çöz; cariye özel tanım varsa onu, yoksa genel (boş cari).
            OUTER APPLY (
                SELECT TOP 1 ii.isk_isk1_yuzde, ii.isk_isk2_yuzde, ii.isk_isk3_yuzde,
                             ii.isk_isk4_yuzde, ii.isk_isk5_yuzde, ii.isk_isk6_yuzde
                FROM dbo.STOK_CARI_ISKONTO_TANIMLARI ii
                WHERE ii.isk_stok_kod = f.iskKod AND ii.isk_iptal = 0
                ORDER BY CASE WHEN ii.isk_cari_kod = @cari THEN 0
                              WHEN LTRIM(RTRIM(ISNULL(ii.isk_cari_kod, ''))) = '' THEN 1 ELSE 2 END
            ) i
            WHERE f.rn = 1
            -- SIRA = sfl_sirano ASC (liste tanımının kendi sırası), fiyat satırının tarihi DEĞİL.
            -- Mikro'da yeni liste HER ZAMAN daha küçük sirano alır (blok blok aşağı doğru: 746-770 =
            -- 2026, 776-800 = 2025, 826-850 = 2024 …, 984-999 = insert 2026-7 → insert 2024-1), yani
            -- sirano ASC = yeniden eskiye. Eskiden birincil anahtar sfiyat_lastup_date DESC idi ve o
            -- tarih listenin değil O STOĞUN o listedeki fiyat satırının son dokunulma anıdır: 06.08.2026
            -- 09:45:41'deki toplu fiyat güncellemesi 2026-2/2026-3'ü milisaniyelerle 2026-7'nin önüne
            -- geçirdi → seçicide insert 2026-2, insert 2026-3, insert 2026-7 sırası çıktı (kullanıcı
            -- bildirimi 29.08.2026). Sirano TAM sıralama olduğundan istemcinin süzmesi (TL / 2..999
            -- aralığı / insert grubu) sırayı bozmaz — tek kural, üç okuyucu yapısal olarak korunur.
            -- Bilinen sapma: dönem bloğu dışında elle açılmış listeler (100 = BİEN KAMPANYA KASIM
            -- 2024, 823-825/851-855 = tire adlı listeler) adlarının ima ettiği tarihte değil,
            -- siranolarının yerinde çıkar; 35 + ~167 stoğu ilgilendirir, eşleştirmeyi bozmaz.
            ORDER BY f.listeNo ASC
            """;

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@stok", stokKod);
        // With a NULL cari, the first CASE branch never matches, so discount definitions with a
        // blank cari rank first.
        cmd.Parameters.AddWithValue("@cari", (object)cariKod ?? DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync();

        decimal DecimalOrZero(string kolon) =>
            reader[kolon] is DBNull ? 0m : Convert.ToDecimal(reader[kolon]);

        int IntOrZero(string kolon) =>
            reader[kolon] is DBNull ? 0 : Convert.ToInt32(reader[kolon]);

        var list = new List<StokFiyatListeDto>();

        while (await reader.ReadAsync())
        {
            // A blank discount code or list name becomes null in the DTO.
            var iskKod = reader["iskKod"]?.ToString()?.Trim();
            var listeAdi = reader["listeAdi"]?.ToString()?.Trim();

            list.Add(new StokFiyatListeDto
            {
                ListeNo = IntOrZero("listeNo"),
                ListeAdi = string.IsNullOrEmpty(listeAdi) ? null : listeAdi,
                BrutFiyat = DecimalOrZero("brutFiyat"),
                IskontoKodu = string.IsNullOrEmpty(iskKod) ? null : iskKod,
                IskontoOranlari = new[]
                {
                    DecimalOrZero("y1"), DecimalOrZero("y2"), DecimalOrZero("y3"),
                    DecimalOrZero("y4"), DecimalOrZero("y5"), DecimalOrZero("y6"),
                },
                DovizCinsi = IntOrZero("doviz"),
                GuncellemeTarihi = reader["guncel"] is DBNull ? null : Convert.ToDateTime(reader["guncel"]),
            });
        }

        // The list is empty when the item has no active price row in an active list.
        return list;
    }

    /// <summary>
    /// Maps each requested stock code to the bytes of its first image. Codes without an image, or
    /// unknown codes, are simply absent from the map.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari)
    {
        // Keys compare case-insensitively under ordinal rules, so "ab01" and "AB01" are one entry.
        // Input duplicates in any casing collapse before the query runs.
        var sonuc = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        var kodlar = stokKodlari
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing to query, the empty map is returned without opening a connection.
        if (kodlar.Count == 0)
            return sonuc;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Batches of 500 keep each command under SQL Server's 2100-parameter limit. Example: 1200
        // codes run three commands with 500, 500 and 200 parameters, each batch numbering from
        // @k0.
        for (var ofs = 0; ofs < kodlar.Count; ofs += 500)
        {
            var parca = kodlar.Skip(ofs).Take(500).ToList();
            var paramAdlari = parca.Select((_, i) => "@k" + i).ToList();

            // CROSS APPLY drops items that have no image. TOP 1 by the lowest ImageID picks the
            // same image that GetStokResmiAsync returns.
            var sql = """
                SELECT s.sto_kod AS kod, i.Data AS resim
                FROM dbo.STOKLAR s
                CROSS APPLY (
                    SELECT TOP 1 m.Data
                    FROM dbo.mye_ImageData m
                    WHERE m.TableID = 13 AND m.Record_uid = s.sto_Guid AND m.Data IS NOT NULL
                    ORDER BY m.ImageID
                ) i
                WHERE s.sto_kod IN (
                """ + string.Join(",", paramAdlari) + ")";

            await using var cmd = new SqlCommand(sql, conn);
            for (var i = 0; i < parca.Count; i++)
                cmd.Parameters.AddWithValue(paramAdlari[i], parca[i]);

            await using var r = await cmd.ExecuteReaderAsync();

            while (await r.ReadAsync())
            {
                if (r["resim"] is DBNull)
                    continue;

                // The key is the trimmed code as stored in the database, not the caller's
                // spelling. The ignore-case comparer still lets the caller look it up in its own
                // casing.
                var kod = r["kod"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(kod))
                    sonuc[kod] = (byte[])r["resim"];
            }
        }

        return sonuc;
    }

    /// <summary>
    /// Returns "ImageID-length" for the item's first image, for example "57-20480". It returns null
    /// for a blank code or when there is no image. The text describes the same row
    /// GetStokResmiAsync returns, so a different image ID or data length changes it.
    /// </summary>
    public async Task<string> GetStokResimDamgasiAsync(string stokKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(stokKod))
            return null;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        const string sql = """
            SELECT TOP 1 CAST(m.ImageID AS varchar(11)) + '-' + CAST(DATALENGTH(m.Data) AS varchar(20))
            FROM dbo.STOKLAR s
            JOIN dbo.mye_ImageData m
                ON m.TableID = 13 AND m.Record_uid = s.sto_Guid AND m.Data IS NOT NULL
            WHERE s.sto_kod = @kod
            ORDER BY m.ImageID
            """;

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kod", stokKod.Trim());

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync gives null when no row is returned and DBNull for a NULL value; both
        // map to null.
        return sonuc is null or DBNull ? null : sonuc.ToString();
    }

    /// <summary>
    /// Returns the bytes of the item's first image, chosen by lowest ImageID, or null.
    /// </summary>
    public async Task<byte[]> GetStokResmiAsync(string stokKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(stokKod))
            return null;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        const string sql = """
            SELECT TOP 1 m.Data
            FROM dbo.STOKLAR s
            JOIN dbo.mye_ImageData m
                ON m.TableID = 13 AND m.Record_uid = s.sto_Guid AND m.Data IS NOT NULL
            WHERE s.sto_kod = @kod
            ORDER BY m.ImageID
            """;

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kod", stokKod.Trim());

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        var resim = sonuc as byte[];
        // An empty byte array is reported as null, the same as a missing image.
        return resim != null && resim.Length != 0 ? resim : null;
    }

    /// <summary>
    /// Maps each requested stock code to its VAT rate in percent, derived from the wholesale VAT
    /// pointer.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, decimal>> GetKdvOranlariAsync(IReadOnlyCollection<string> stokKodlari)
    {
        // DbCollation.Comparer is used for both deduplication and the keys, so matching here
        // follows that comparer rather than the ordinal ignore-case used for images.
        var sonuc = new Dictionary<string, decimal>(DbCollation.Comparer);

        var kodlar = stokKodlari
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(DbCollation.Comparer)
            .ToList();

        // With nothing to query, the empty map is returned without opening a connection.
        if (kodlar.Count == 0)
            return sonuc;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        for (var ofs = 0; ofs < kodlar.Count; ofs += 500)
        {
            var parca = kodlar.Skip(ofs).Take(500).ToList();
            var paramAdlari = parca.Select((_, i) => "@k" + i).ToList();

            // Only sto_toptan_vergi is read. Unlike GetSatisFiyatAsync, there is no fallback to
            // sto_perakende_vergi, so an item with a zero wholesale pointer gets OranYuzde(0).
            var sql = """
                SELECT s.sto_kod AS kod, s.sto_toptan_vergi AS vergiPntr
                FROM dbo.STOKLAR s
                WHERE s.sto_kod IN (
                """ + string.Join(",", paramAdlari) + ")";

            await using var cmd = new SqlCommand(sql, conn);
            for (var i = 0; i < parca.Count; i++)
                cmd.Parameters.AddWithValue(paramAdlari[i], parca[i]);

            await using var r = await cmd.ExecuteReaderAsync();

            while (await r.ReadAsync())
            {
                var kod = r["kod"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(kod))
                    continue;

                var vergiPntr = r.GetInt32OrZero("vergiPntr");
                // Codes not found in STOKLAR are left out of the result. A code returned twice
                // keeps its last value.
                sonuc[kod] = KdvPointerHelper.OranYuzde(vergiPntr);
            }
        }

        return sonuc;
    }
}
