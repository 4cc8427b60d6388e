/*
 * Finds invoices and their line items by running raw SQL against the stock movement table
 * (STOK_HAREKETLERI) and the current-account movement table (CARI_HESAP_HAREKETLERI). The
 * series+sequence and e-invoice-number lookups first resolve a single invoice GUID and then pass
 * it to GetFaturaDetayAsync for the full detail. The bulk-line and summary queries join
 * stock-based invoices with service, expense, fixed-asset and price-difference invoices from the
 * current-account table, and a NOT EXISTS guard stops a document from being counted twice. Two
 * static helpers test whether a document number belongs to an invoice and build an estimated GIB
 * number from a series and sequence. Each async method opens its own connection from
 * _connectionFactory and runs its commands on it one after another, never with two open at once.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{

    /// <summary>
    /// Belgedeki numara 10 haneliyse alıcıya VKN, 11 haneliyse TCKN olarak yazılır;
    /// diğer durumlarda alıcı olduğu gibi döner.
    /// </summary>
    private static AliciDto AliciKimliginiBelgeyeGoreDuzelt(AliciDto alici, string? belgedekiNo)
    {
        // Trimming happens first, so " 1234567890 " has length 10 and is treated as a VKN, and
        // null input stays null.
        var belgeli = belgedekiNo?.Trim();
        // A with expression returns a changed copy and leaves the caller's alici as it was. The
        // identity that does not apply is set to null so that VKN and TCKN are never both filled.
        // Any length other than 10 or 11, including null or empty, returns the input unchanged.
        return belgeli is { Length: 10 }
            ? alici with { Vkn = belgeli, Tckn = null }
            : belgeli is { Length: 11 }
                ? alici with { Tckn = belgeli, Vkn = null }
                : alici;
    }

    /// <summary>
    /// Fatura detayında aynı belgenin satırlarını önce stok (STOK_HAREKETLERI), yoksa
    /// hizmet/masraf (CARI_HESAP_HAREKETLERI, cinsi 8/15) üzerinden seri+sıra eşleştirir.
    /// </summary>
    public async Task<FaturaDetayDto?> GetFaturaDetayBySeriSiraAsync(string seri, int sira)
    {
        // The stock table is checked first, and only rows that carry an sth_fat_uid are used. The
        // value read back is that invoice GUID, not the stock row's own key.
        const string stokSql = @"
            SELECT TOP 1
                CAST(sth_fat_uid AS NVARCHAR(50)) AS uuid
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri
              AND sth_evrakno_sira = @sira
              AND sth_iptal = 0
              AND sth_fat_uid IS NOT NULL
              AND sth_fat_uid <> '00000000-0000-0000-0000-000000000000'";

        // This fallback accepts expense (8) and price-difference (15) rows. They must either have
        // evrak tip 63, or have evrak tip 20 with cha_tip 1 on a customer card flagged by
        // cari_satis_fat_gormus or cari_satis_irsaliye_gormus. The row's own cha_Guid becomes the
        // invoice GUID.
        const string hizSql = @"
            SELECT TOP 1
                CAST(cha.cha_Guid AS NVARCHAR(50)) AS uuid
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            JOIN dbo.CARI_HESAP_ANA_KARTI k ON k.cari_kod = cha.cha_kod
            WHERE cha.cha_evrakno_seri = @seri AND cha.cha_evrakno_sira = @sira
              AND cha.cha_iptal = 0
              AND cha.cha_cinsi IN (8, 15)
              AND (cha.cha_evrak_tip = 63 OR (cha.cha_evrak_tip = 20 AND cha.cha_tip = 1 AND (k.cari_satis_fat_gormus = 1 OR k.cari_satis_irsaliye_gormus = 1)))";

        // One connection serves both queries. The first command and its reader are disposed inside
        // the using block before the second command runs, because a SqlConnection without MARS
        // allows only one open reader at a time.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        string? efiUuid = null;

        await using (var cmd = new SqlCommand(stokSql, conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // If several stock rows share the series and sequence, TOP 1 keeps only one of
                // them. All lines of one stock invoice point to the same sth_fat_uid, so that
                // single GUID is enough.
                efiUuid = r["uuid"]?.ToString();
            }
        }

        // The service query runs only when the stock query gave no row or gave a null or empty
        // GUID.
        if (string.IsNullOrEmpty(efiUuid))
        {
            await using var cmd2 = new SqlCommand(hizSql, conn);
            cmd2.Parameters.AddWithValue("@seri", seri);
            cmd2.Parameters.AddWithValue("@sira", sira);
            await using var r2 = await cmd2.ExecuteReaderAsync();
            if (await r2.ReadAsync())
            {
                efiUuid = r2["uuid"]?.ToString();
            }
        }

        // If neither source yields a GUID, the method returns null and GetFaturaDetayAsync is not
        // called.
        return !string.IsNullOrEmpty(efiUuid)
            ? await GetFaturaDetayAsync(efiUuid)
            : null;
    }

    public async Task<FaturaDetayDto?> GetFaturaDetayByGibNoAsync(string gibNo)
    {
        // efi_gib_seri_sira holds the number assigned to the e-invoice by GIB. Only non-cancelled
        // records match, and the efi_uuid of the first match is handed to the shared detail
        // loader.
        const string sql = @"
            SELECT TOP 1 CAST(efi_uuid AS NVARCHAR(50)) AS uuid
            FROM dbo.E_FATURA_ISLEMLERI
            WHERE efi_gib_seri_sira = @gibNo
              AND efi_iptal = 0";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@gibNo", gibNo);
        string? efiUuid = null;
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
                efiUuid = reader["uuid"]?.ToString();
        }

        // No match, or a NULL uuid, gives null instead of an empty detail object.
        return !string.IsNullOrEmpty(efiUuid) ? await GetFaturaDetayAsync(efiUuid) : null;
    }

    /// <summary>
    /// The two-argument overload fixes the waybill type to Satis and forwards to the three-argument
    /// overload.
    /// </summary>
    public Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(string temsilciKodu, DateTime baslangic)
        => GetBekleyenIrsaliyelerAsync(temsilciKodu, baslangic, BekleyenIrsaliyeTuru.Satis);

    public async Task<CariFaturaKalemleriResponseDto> GetFaturaKalemleriBulkAsync(string kod, DateTime baslangic, DateTime bitis)
    {
        // Both passes below share this connection, and the first reader is closed before the
        // second command executes.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        var satirSelect = FaturaSatirSelectFrom;
        // The shared FaturaSatirSelectFrom fragment is wrapped as a derived table, and the extra
        // predicates start with AND, so the fragment must end inside an open WHERE clause. The
        // date range is half-open: bas is inclusive and bit is exclusive. The LEFT JOIN on
        // faturaGuid supplies the document's series and sequence from the current-account row when
        // one exists.
        var sql = $@"
            SELECT
                k.*,
                cha.cha_evrakno_seri AS belgeSeri,
                cha.cha_evrakno_sira AS belgeSira
            FROM (
                {satirSelect}
                AND sth.sth_cari_kodu = @kod
                AND sth.sth_tarih >= @bas
                AND sth.sth_tarih < @bit
            ) k
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI cha
                ON cha.cha_Guid = k.faturaGuid AND cha.cha_iptal = 0
            ORDER BY k.tarih, belgeSeri, belgeSira, k.satirNo";

        // Example for a row with cha_kdv_toplam NULL, miktar 2, birimfiyat 50 and meblag 118: KDV
        // is 118 - 100 = 18, net is 100, and kdvOrani is ROUND(18 / 100 * 100, 0) = 18. When net
        // is 0 or negative the CASE returns 0, which avoids dividing by zero. brutTutar and
        // netTutar are the same expression, because these rows have no discount.
        const string hizSql = @"
            
            SELECT
                CAST(cha.cha_Guid AS NVARCHAR(50)) AS satirGuid,
                CAST(cha.cha_Guid AS NVARCHAR(50)) AS faturaGuid,
                CASE WHEN cha.cha_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(cha.cha_sip_uid AS NVARCHAR(50)) ELSE NULL END AS siparisUid,
                cha.cha_evrakno_seri        AS seri,
                cha.cha_evrakno_sira        AS sira,
                cha.cha_satir_no            AS satirNo,
                -- Android FaturaSatir.cariBorcMu rengi sth_evraktip kodlarına göredir (3/6=mal girişi=yeşil,
                -- diğer=borç=kırmızı). cha_evrak_tip 0(alış)→3, 63(satış)→4'e eşlenir ki masraf/demirbaş/
                -- fiyat-farkı satırları da stok faturalarıyla tutarlı renklensin (alış yeşil, satış kırmızı).
                CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END AS evrakTip,
                cha.cha_cinsi               AS hareketCinsi,
                cha.cha_belge_no            AS belgeNo,
                cha.cha_kasa_hizkod         AS stokKodu,
                COALESCE(mh.his_isim, d.dem_isim, cha.cha_aciklama) AS isim,
                cha.cha_miktari             AS miktar,
                cha.cha_birimfiyat          AS birimFiyat,
                -- KDV gerçek satır KDV'sinden (cha_kdv_toplam) okunur; net = meblag - KDV. Fiyat farkı
                -- (cinsi=15) gibi miktar/birimfiyat=0 satırlarda eski 'meblag - bf*miktar' tüm tutarı KDV
                -- sanıyordu. cha_kdv_toplam NULL ise eski formüle düşülür; masraf/demirbaşta ikisi eşittir.
                cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS brutTutar,
                cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS netTutar,
                ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS kdvTutar,
                cha.cha_meblag              AS genelTutar,
                CASE WHEN (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))) > 0
                     THEN ROUND(ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))
                                / (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))) * 100, 0)
                     ELSE 0 END             AS kdvOrani,
                cha.cha_tarihi              AS tarih,
                cha.cha_kod                 AS cariKodu,
                cha.cha_d_cins              AS dovizCinsi,
                cha.cha_d_kur               AS dovizKuru,
                cha.cha_aciklama            AS aciklama
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.MASRAF_HESAPLARI mh ON mh.his_kod = cha.cha_kasa_hizkod
            LEFT JOIN dbo.DEMIRBASLAR       d  ON d.dem_kod  = cha.cha_kasa_hizkod
            WHERE cha.cha_iptal = 0
              AND cha.cha_cinsi IN (8, 14, 15)
              AND cha.cha_evrak_tip IN (0, 63)
              -- Fiyat farkı (cinsi=15) faturasının STOK_HAREKETLERI satırları VARDIR (sth_cins=9,
              -- değer-only). O belgede cha satırı kalem değil, stok satırlarının TOPLAMIDIR; kalem
              -- diye eklenirse belge iki kez sayılır (isimsiz, 0 miktarlı hayalet satır). Masraf(8) ve
              -- demirbaş(14) hiç stok satırı üretmez, bu yüzden onlar etkilenmez.
              AND NOT EXISTS (
                    SELECT 1 FROM dbo.STOK_HAREKETLERI s
                    WHERE s.sth_fat_uid = cha.cha_Guid)
              AND cha.cha_kod = @kod
              AND cha.cha_tarihi >= @bas
              AND cha.cha_tarihi < @bit
            ORDER BY cha.cha_evrakno_seri, cha.cha_evrakno_sira, cha.cha_satir_no";

        // The stock pass and the service pass bind the same three parameters separately, because
        // each SqlCommand carries its own parameter collection.
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kod", kod);
        cmd.Parameters.AddWithValue("@bas", baslangic);
        cmd.Parameters.AddWithValue("@bit", bitis);

        // index, gruplar, satirListeleri and satirSayisi are shared by both passes through
        // SatiriGrubaEkle. BelgeSayisi and SatirSayisi therefore cover stock lines and service
        // lines together.
        var index = new Dictionary<string, int>();
        var gruplar = new List<CariFaturaKalemGrubuDto>();
        var satirListeleri = new List<List<FaturaSatirDto>>();
        var satirSayisi = 0;

        using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var satir = MapFaturaSatir(reader);
                // When the current-account join found no row, belgeSeri and belgeSira are NULL and
                // the line's own series and sequence are used instead.
                var belgeSeri = reader["belgeSeri"] == DBNull.Value ? satir.Seri : reader["belgeSeri"]?.ToString();
                var belgeSira = reader["belgeSira"] == DBNull.Value ? satir.Sira : Convert.ToInt32(reader["belgeSira"]);
                SatiriGrubaEkle(satir, belgeSeri, belgeSira, index, gruplar, satirListeleri, ref satirSayisi);
            }
        }

        // Service lines are added only after every stock line has been read. Their order follows
        // the ORDER BY of hizSql, so stock-based groups come first in gruplar.
        using (var hizCmd = new SqlCommand(hizSql, conn))
        {
            hizCmd.Parameters.AddWithValue("@kod", kod);
            hizCmd.Parameters.AddWithValue("@bas", baslangic);
            hizCmd.Parameters.AddWithValue("@bit", bitis);
            using var hizReader = await hizCmd.ExecuteReaderAsync();
            while (await hizReader.ReadAsync())
            {
                var satir = MapHizmetSatir(hizReader);
                SatiriGrubaEkle(satir, satir.Seri, satir.Sira, index, gruplar, satirListeleri, ref satirSayisi);
            }
        }

        // BelgeSayisi is the number of groups created. An empty date range returns zero counts and
        // an empty Belgeler list, not null.
        return new CariFaturaKalemleriResponseDto
        {
            BelgeSayisi = gruplar.Count,
            SatirSayisi = satirSayisi,
            Belgeler = gruplar
        };
    }

    public static bool BelgeNoFaturaninMi(string? belgeNo, string? faturaSeri, bool bagli)
    {
        // A blank or null document number never belongs to an invoice, even when bagli is true.
        if (string.IsNullOrWhiteSpace(belgeNo))
            return false;
        // A linked document is accepted without comparing it to the invoice series.
        if (bagli)
            return true;
        var belge = belgeNo.Trim();
        // If the invoice has no series there is nothing to compare, so any non-blank document
        // number is accepted.
        if (string.IsNullOrWhiteSpace(faturaSeri))
            return true;
        var seriOnEk = faturaSeri.Trim();
        // Only the first three characters of the series are compared, ignoring case. For example,
        // belgeNo "ABC123" with faturaSeri "abcd" gives true. If either trimmed value is shorter
        // than 3 characters, the result is false.
        return belge.Length >= 3
            && seriOnEk.Length >= 3
            && belge.StartsWith(seriOnEk.Substring(0, 3), StringComparison.OrdinalIgnoreCase);
    }

    public static string? TahminiGibNo(string? seri, int sira)
    {
        // A blank series, or a sequence of zero or less, gives null.
        if (string.IsNullOrWhiteSpace(seri) || sira <= 0)
            return null;
        var temiz = seri.Trim();
        string onEk;
        // A series whose last four characters parse as a number of at least 2000 is used as the
        // prefix unchanged. For example, "ABC2024" stays "ABC2024".
        if (temiz.Length >= 5 && int.TryParse(temiz.Substring(temiz.Length - 4), out var yil) && yil >= 2000)
        {
            onEk = temiz;
        }
        else if (temiz.Length >= 3 && int.TryParse(temiz.Substring(temiz.Length - 2), out var kisaYil))
        {
            // A series ending in a two-digit number has "20" inserted before those digits. For
            // example, "ABC24" has last four "BC24", which fails to parse, so it becomes "ABC" +
            // "20" + "24" = "ABC2024".
            onEk = temiz.Substring(0, temiz.Length - 2) + "20" + kisaYil.ToString("D2");
        }
        else
        {
            // Series that fit neither form, such as "AB", give no estimate.
            return null;
        }
        // The sequence is left-padded to nine digits. For example, "ABC2024" with sira 15 gives
        // "ABC2024000000015".
        return onEk + sira.ToString("D9");
    }

    public async Task<IReadOnlyList<FaturaSummaryDto>> GetFaturalarAsync(string kod, int? evrakTip, int? limit)
    {
        // TOP takes @topN as a parameter in parentheses, and the outer ORDER BY applies it after
        // both branches are combined, so the newest documents are kept whichever table they come
        // from. The service branch always reports ettn as NULL and discount as 0, because it has
        // no e-invoice join and no discount columns.
        const string sql = @"
            SELECT TOP (@topN) *
            FROM (
                -- Stok faturaları
                -- sth_tutar BRÜT (iskontolardan önceki) tutardır. iskontoTutar ve
                -- genelToplam'ın 6 iskonto kademesini de düşmesi gerekir; ISNULL şart,
                -- aksi halde tek bir iskonto NULL ise tüm satır SUM'dan düşer (mali hata).
                SELECT
                    CAST(MIN(sth.sth_fat_uid) AS NVARCHAR(50))        AS faturaGuid,
                    MAX(CAST(efi.efi_uuid AS NVARCHAR(50)))            AS ettn,
                    sth.sth_evrakno_seri                               AS seri,
                    sth.sth_evrakno_sira                               AS sira,
                    MIN(sth.sth_tarih)                                 AS tarih,
                    MIN(sth.sth_evraktip)                              AS evrakTip,
                    MIN(sth.sth_belge_no)                              AS belgeNo,
                    MIN(sth.sth_aciklama)                              AS aciklama,
                    SUM(sth.sth_tutar)                                 AS toplamTutar,
                    SUM(ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                      + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))
                                                                       AS iskontoTutar,
                    SUM(ISNULL(sth.sth_vergi, 0))                      AS kdvTutar,
                    SUM(sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                        - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                        + ISNULL(sth.sth_vergi, 0))                    AS genelToplam,
                    COUNT(*)                                           AS satirSayisi
                FROM dbo.STOK_HAREKETLERI sth
                LEFT JOIN dbo.E_FATURA_ISLEMLERI efi
                    ON  efi.efi_evrakno_seri = sth.sth_evrakno_seri
                    AND efi.efi_evrakno_sira = sth.sth_evrakno_sira
                    AND efi.efi_iptal        = 0
                WHERE sth.sth_cari_kodu = @kod
                  AND sth.sth_iptal     = 0
                  AND (@evrakTip IS NULL OR sth.sth_evraktip = @evrakTip)
                GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira

                UNION ALL

                -- Hizmet/masraf/demirbaş faturaları (stok hareketi yoktur):
                --   cha_cinsi=8  → masraf/hizmet (MASRAF_HESAPLARI)
                --   cha_cinsi=14 → demirbaş/sabit kıymet (DEMIRBASLAR)
                --   cha_cinsi=15 → fiyat farkı / mastersız diğer (ad yalnız cha_aciklama)
                -- Fiyat farkı (cinsi=15) faturasının STOK_HAREKETLERI satırları VARDIR (sth_cins=9,
                -- değer-only) ve o satırlar cha ile AYNI (seri,sira)'yı taşır → belge zaten üstteki
                -- stok kolundan gelir. NOT EXISTS olmadan iki kez listelenir. Masraf(8)/demirbaş(14)
                -- hiç stok satırı üretmez, bu yüzden onlar etkilenmez (HizmetSatirSelectFrom ile aynı guard).
                SELECT
                    CAST(MIN(cha.cha_Guid) AS NVARCHAR(50)) AS faturaGuid,
                    NULL                                     AS ettn,
                    cha.cha_evrakno_seri                     AS seri,
                    cha.cha_evrakno_sira                     AS sira,
                    MIN(cha.cha_tarihi)                      AS tarih,
                    -- evrakTip'i stok kolununkiyle aynı domene (sth_evraktip) çevir: cha 0(alış)→3,
                    -- 63(satış)→4. Aksi halde tek kolon iki ayrı kod kümesi taşır ve EvrakTipAdi
                    -- (ve @evrakTip filtresi) anlamsızlaşır. HizmetSatirSelectFrom ile aynı eşleme.
                    MIN(CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END) AS evrakTip,
                    MIN(cha.cha_belge_no)                    AS belgeNo,
                    MIN(cha.cha_aciklama)                    AS aciklama,
                    SUM(cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))) AS toplamTutar,
                    0                                                                AS iskontoTutar,
                    SUM(ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)))                 AS kdvTutar,
                    SUM(cha.cha_meblag)                                              AS genelToplam,
                    COUNT(*)                                                         AS satirSayisi
                FROM dbo.CARI_HESAP_HAREKETLERI cha
                WHERE cha.cha_kod      = @kod
                  AND cha.cha_iptal    = 0
                  AND cha.cha_cinsi    IN (8, 14, 15)
                  AND cha.cha_evrak_tip IN (0, 63)
                  -- @evrakTip de sth domenindedir (3/4); yukarıdaki CASE ile aynı ifade.
                  AND (@evrakTip IS NULL OR CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END = @evrakTip)
                  -- Korelasyon kolonları MUTLAKA nitelikli (s./cha.) — niteliksiz yazım sessizce hep-0 döner.
                  AND NOT EXISTS (
                        SELECT 1 FROM dbo.STOK_HAREKETLERI s
                        WHERE s.sth_fat_uid = cha.cha_Guid)
                GROUP BY cha.cha_evrakno_seri, cha.cha_evrakno_sira
            ) t
            ORDER BY tarih DESC, sira DESC";

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // With no limit, at most 100 documents are returned.
        var topN = limit ?? 100;
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kod", kod);
        // A null evrakTip is sent as DBNull, which makes @evrakTip IS NULL true in both branches
        // and turns the type filter off.
        cmd.Parameters.AddWithValue("@evrakTip", (object?)evrakTip ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@topN", topN);

        using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<FaturaSummaryDto>();
        while (await reader.ReadAsync())
        {
            // evrakTip can be NULL when the stock group's sth_evraktip is NULL, and the display
            // name helper receives null in that case.
            int? tip = reader["evrakTip"] != DBNull.Value
                ? Convert.ToInt32(reader["evrakTip"])
                : null;
            list.Add(new FaturaSummaryDto
            {
                FaturaGuid = reader.GetStringOrNull("faturaGuid"),
                Ettn = reader.GetStringOrNull("ettn"),
                Seri = reader["seri"]?.ToString(),
                Sira = Convert.ToInt32(reader["sira"]),
                Tarih = reader["tarih"],
                EvrakTip = tip,
                EvrakTipAdi = EvrakTipHelper.ToDisplayName(tip),
                BelgeNo = reader["belgeNo"]?.ToString(),
                Aciklama = reader["aciklama"]?.ToString(),
                ToplamTutar = reader.GetDecimalOrZero("toplamTutar"),
                IskontoTutar = reader.GetDecimalOrZero("iskontoTutar"),
                KdvTutar = reader.GetDecimalOrZero("kdvTutar"),
                GenelToplam = reader.GetDecimalOrZero("genelToplam"),
                SatirSayisi = Convert.ToInt32(reader["satirSayisi"])
            });
        }
        return list;
    }

    public async Task<string?> GetCariKodByFaturaGuidAsync(string guid)
    {
        // The parameter is cast to uniqueidentifier on the server, so the guid string must be in a
        // GUID format SQL Server accepts.
        const string sql = @"
            SELECT TOP 1 cha_kod
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_Guid = CAST(@guid AS uniqueidentifier) AND cha_iptal = 0";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@guid", guid);
        var sonuc = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync returns null when there is no row and DBNull when cha_kod is NULL,
        // and both of these become null.
        return sonuc is null or DBNull ? null : sonuc.ToString();
    }

    public async Task<bool> FaturaSrmrkEslesiyorMuAsync(string guid, string srmrkKodu)
    {
        // Both sides are trimmed, and a NULL cha_srmrkkodu is compared as an empty string. A blank
        // srmrkKodu therefore matches a non-cancelled row that has no srmrk code.
        const string sql = @"
            SELECT TOP 1 1
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_Guid = CAST(@guid AS uniqueidentifier)
              AND cha_iptal = 0
              AND LTRIM(RTRIM(ISNULL(cha_srmrkkodu, N''))) = LTRIM(RTRIM(@srmrk))";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@guid", guid);
        cmd.Parameters.AddWithValue("@srmrk", srmrkKodu);
        var sonuc = await cmd.ExecuteScalarAsync();
        // The query returns the constant 1 when a row matches and no row otherwise, so a null
        // scalar means false.
        return sonuc != null;
    }

    public async Task<string?> GetCariKodBySeriSiraAsync(string seri, int sira)
    {
        // The current-account movement is tried first, and the stock movement is used only when
        // that gives nothing.
        const string sql = @"
            SELECT TOP 1 cha_kod
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira AND cha_iptal = 0";
        const string stokSql = @"
            SELECT TOP 1 sth_cari_kodu
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri AND sth_evrakno_sira = @sira
              AND sth_iptal = 0
              AND sth_cari_kodu IS NOT NULL AND LTRIM(RTRIM(sth_cari_kodu)) <> ''";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);
        var sonuc = await cmd.ExecuteScalarAsync();
        // Both a missing row and a NULL cha_kod move on to the stock lookup.
        if (sonuc != null && sonuc is not DBNull)
            return sonuc.ToString();

        // This second command reuses the open connection. ExecuteScalarAsync has already closed
        // its reader, so the connection is free to run it.
        using var fb = new SqlCommand(stokSql, conn);
        fb.Parameters.AddWithValue("@seri", seri);
        fb.Parameters.AddWithValue("@sira", sira);
        var stokSonuc = await fb.ExecuteScalarAsync();
        return stokSonuc is null or DBNull ? null : stokSonuc.ToString();
    }

    public async Task<string?> GetPlasiyerKoduByFaturaGuidAsync(string guid)
    {
        // Only stock lines carry the salesperson code here, and blank codes are skipped. An
        // invoice with no stock rows, such as an expense-only one, therefore yields null.
        const string sql = @"
            SELECT TOP 1 sth_plasiyer_kodu
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_fat_uid = CAST(@guid AS uniqueidentifier) AND sth_iptal = 0
              AND sth_plasiyer_kodu IS NOT NULL AND LTRIM(RTRIM(sth_plasiyer_kodu)) <> ''";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@guid", guid);
        var sonuc = await cmd.ExecuteScalarAsync();
        // null is returned both when no stock line matches the GUID and when the value read is
        // NULL.
        return sonuc is null or DBNull ? null : sonuc.ToString();
    }

}
