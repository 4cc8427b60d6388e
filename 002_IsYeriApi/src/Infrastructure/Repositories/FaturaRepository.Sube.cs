/*
 * Moves an active sales invoice to another branch inside one transaction, and supplies helpers for
 * branch lookups, order references, e-invoice QR text, code-to-label mapping and reading lines of
 * invoices that have no stock lines. The branch move reads every matching header row and refuses
 * the change when any row is locked or has an issued e-document record, or when the target branch
 * is unknown or unchanged. It then updates the account, stock and ledger tables by the collected
 * guids. SubeAdiAsync, ResolveSiparislerAsync and GetHizmetFaturaSatirlariAsync open their own
 * connection from the factory. SubeleriGetirAsync and SubeUpdateAsync run on a connection handed
 * to them. The remaining helpers need no database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IsYeriApi.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Infrastructure.Repositories
{
    public partial class FaturaRepository : IFaturaRepository
    {
        /// <summary>
        /// Aktif bir satış faturasını cari, stok ve muhasebe satırlarıyla birlikte seçilen şubeye taşır.
        /// </summary>
        public async Task<SubeDegistirResponse> FaturaSubeDegistirAsync(string seri, int sira, int yeniSubeNo, int kullaniciId, string kullaniciAdi)
        {
            // One connection serves the header read, the branch list and the transaction. Each
            // reader is therefore disposed before the next command starts, because a connection
            // allows only one open reader unless multiple active result sets are enabled.
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // 1) Evrak kütüğü başlığının guid'i (cha_Guid) — satırlar ve stok/muhasebe aynı guid'i
            //    paylaşır. Aktif (iptal edilmemiş) satış faturası olduğu garanti edilir. Aynı seri-sıra
            //    birden fazla olursa tüm parçalar birlikte taşınır.
            var guidler = new List<Guid>();
            int mevcutSube = 0;
            // The lock and e-document flags carry over across rows, so a single locked or issued
            // part blocks the move of every part.
            bool kilitli = false, resmilesti = false;
            await using (var cmd = new SqlCommand(@"
            SELECT
                CAST(cha.cha_Guid AS NVARCHAR(50))  AS guid,
                cha.cha_subeno                      AS sube,
                CAST(cha.cha_kilitli AS INT)        AS kilitli,
                
            CASE WHEN EXISTS (
                SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                WHERE efi.efi_uuid = cha.cha_uuid
                  AND (efi.efi_gonderildi_fl = 1 OR LTRIM(RTRIM(efi.efi_gib_seri_sira)) <> '')
            ) THEN 1 ELSE 0 END                 AS resmilesti
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_evrakno_seri = @seri AND cha.cha_evrakno_sira = @sira
              AND cha.cha_evrak_tip = 63 AND cha.cha_iptal = 0", conn))
            {
                cmd.Parameters.AddWithValue("@seri", seri);
                cmd.Parameters.AddWithValue("@sira", sira);
                // This reader is scoped to the enclosing block, so it is closed before
                // SubeleriGetirAsync reuses the connection.
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var g = reader.GetStringOrNull("guid");
                    // A guid that is null or fails to parse is skipped. If no row yields a guid,
                    // the not-found error below is thrown even when rows exist.
                    if (g is not null && Guid.TryParse(g, out var gg)) guidler.Add(gg);
                    // With several matching rows, the branch of the last row read wins, because
                    // the query sets no order. The same-branch check below compares against that
                    // value.
                    mevcutSube = reader.GetInt32OrZero("sube");
                    if (reader.GetInt32OrZero("kilitli") == 1) kilitli = true;
                    if (reader.GetInt32OrZero("resmilesti") == 1) resmilesti = true;
                }
            }

            // The checks run in a fixed order. A missing invoice is reported before a lock, and a
            // lock before an issued e-document, even when several apply.
            if (guidler.Count == 0)
                throw new SubeDegistirmeException(SubeDegistirmeNeden.Bulunamadi, $"{seri}-{sira} nolu aktif satış faturası bulunamadı.");
            if (kilitli)
                throw new SubeDegistirmeException(SubeDegistirmeNeden.Kilitli, "Fatura kilitli olduğu için şubesi değiştirilemez.");
            if (resmilesti)
                throw new SubeDegistirmeException(SubeDegistirmeNeden.Resmilesti, "Fatura resmileşmiş (e-belge gönderilmiş) olduğu için şubesi değiştirilemez.");

            // 2) Hedef şube tanımlı mı?
            var subeler = await SubeleriGetirAsync(conn);
            // Validating against the full list lets the same list also supply the current branch's
            // name a few lines below.
            var yeni = subeler.FirstOrDefault(s => s.No == yeniSubeNo);
            if (yeni is null)
                throw new SubeDegistirmeException(SubeDegistirmeNeden.GecersizSube, $"{yeniSubeNo} numaralı şube tanımlı değil.");
            // This check follows the validity check, so a target that is both undefined and equal
            // to the current branch is reported as invalid.
            if (mevcutSube == yeniSubeNo)
                throw new SubeDegistirmeException(SubeDegistirmeNeden.AyniSube, $"Fatura zaten \"{yeni.Ad}\" şubesinde.");
            // This is null when the current branch number has no definition, and the response then
            // carries no old name.
            var eskiAdi = subeler.FirstOrDefault(s => s.No == mevcutSube)?.Ad;

            // 3) Toplu güncelle — cari satırlar, stok satırları ve muhasebe fişi aynı işlemde.
            //    Yalnızca bir parçası yeni şubeye geçerse aynı fatura farklı şubelerde görünür.
            var inClause = string.Join(",", guidler.Select((_, i) => $"@g{i}"));
            await using var tx = await conn.BeginTransactionAsync();
            try
            {
                // With XACT_ABORT ON, SQL Server rolls back the whole transaction on a run-time
                // error in any statement. A failure in one table therefore cannot leave the other
                // tables updated.
                await using (var xact = new SqlCommand("SET XACT_ABORT ON;", conn, (SqlTransaction)tx))
                    await xact.ExecuteNonQueryAsync();

                // Each update returns its affected row count for the response. A zero stock or
                // ledger count is not treated as an error, so invoices without such rows still
                // move.
                int cariN = await SubeUpdateAsync(conn, (SqlTransaction)tx,
                    $"UPDATE dbo.CARI_HESAP_HAREKETLERI SET cha_subeno = @yeni WHERE cha_Guid IN ({inClause})", yeniSubeNo, guidler);
                int stokN = await SubeUpdateAsync(conn, (SqlTransaction)tx,
                    $"UPDATE dbo.STOK_HAREKETLERI SET sth_subeno = @yeni WHERE sth_fat_uid IN ({inClause})", yeniSubeNo, guidler);
                int muhN = await SubeUpdateAsync(conn, (SqlTransaction)tx,
                    $"UPDATE dbo.MUHASEBE_FISLERI SET fis_subeno = @yeni WHERE fis_ticari_uid IN ({inClause})", yeniSubeNo, guidler);
                // The commit happens only after all three tables are updated, so callers see
                // either the full move or none of it.
                await tx.CommitAsync();

                return new SubeDegistirResponse
                {
                    Hata = false, Seri = seri, Sira = sira,
                    EskiSube = mevcutSube, EskiSubeAdi = eskiAdi,
                    YeniSube = yeniSubeNo, YeniSubeAdi = yeni.Ad,
                    CariSatir = cariN, StokSatir = stokN, MuhasebeSatir = muhN
                };
            }
            catch
            {
                // The rollback is followed by a bare rethrow, so the caller gets the original
                // exception. The validation exceptions above are thrown before the transaction
                // starts and never reach this block.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Tek tablo için şube güncellemesi; guid listesi @g0..@gN parametreleriyle bağlanır.
        /// </summary>
        private static async Task<int> SubeUpdateAsync(SqlConnection conn, SqlTransaction tx, string sql, int yeniSube, List<Guid> guidler)
        {
            // The command joins the caller's transaction. The SQL text must already contain @yeni
            // and exactly the names @g0 through @gN that this loop binds, one per guid, in list
            // order.
            await using var cmd = new SqlCommand(sql, conn, tx);
            cmd.Parameters.AddWithValue("@yeni", yeniSube);
            for (int i = 0; i < guidler.Count; i++)
                cmd.Parameters.AddWithValue($"@g{i}", guidler[i]);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Mikro şube tanımları.</summary>
        private static async Task<IReadOnlyList<SubeDto>> SubeleriGetirAsync(SqlConnection conn)
        {
            // Branches come back in ascending number order. When two rows share a number,
            // FirstOrDefault in the caller takes the first one.
            await using var cmd = new SqlCommand("SELECT Sube_no, Sube_adi FROM dbo.SUBELER ORDER BY Sube_no", conn);
            var list = new List<SubeDto>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new SubeDto
                {
                    No = reader.GetInt32OrZero("Sube_no"),
                    Ad = reader.GetStringOrNull("Sube_adi")?.Trim() ?? string.Empty
                });
            }
            return list;
        }

        /// <summary>
        /// DateTime tarih-düzeyinde normalize edilir. UTC gelirse yerele çevrilir, sonra gün alınır.
        /// </summary>
        private static DateTime NormalizeDate(DateTime value)
        {
            // Only UTC values are converted; Local and Unspecified values keep their clock time.
            // For example, 22:30 UTC on a machine three hours ahead of UTC becomes 01:30 local
            // time, so midnight of the following day is returned.
            var v = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            return v.Date;
        }

        /// <summary>
        /// Şube adını döndürür; bulunamaz ya da okunamazsa null.
        /// </summary>
        private async Task<string?> SubeAdiAsync(int subeNo)
        {
            try
            {
                // Opening the connection happens inside the try, so any SqlException from
                // connecting or querying yields null. Other exception types still propagate.
                await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT TOP 1 Sube_adi FROM dbo.SUBELER WHERE Sube_no = @no", conn);
                cmd.Parameters.AddWithValue("@no", subeNo);
                var v = await cmd.ExecuteScalarAsync();
                // A missing row gives null from ExecuteScalar, and a database null converts to an
                // empty string. Both cases end as null, as do blank names.
                var s = v?.ToString()?.Trim();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                // İsim okunamazsa yalnızca isim eksik kalır.
                return null;
            }
        }

        /// <summary>
        /// Sipariş guid'lerinden sipariş numarası ve tarihini okur; tarihe, sonra numaraya göre sıralar.
        /// </summary>
        private async Task<List<SiparisRefDto>> ResolveSiparislerAsync(IReadOnlyList<string> sipUids)
        {
            // The early return avoids sending an empty IN () list, which would be a syntax error.
            if (sipUids.Count == 0) return new List<SiparisRefDto>();
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            var inParams = string.Join(", ", sipUids.Select((_, i) => $"CAST(@u{i} AS uniqueidentifier)"));
            // DISTINCT collapses rows with the same number and date, so a guid passed twice
            // returns one entry. Each guid is bound separately and cast on the server; three guids
            // give @u0, @u1 and @u2.
            await using var cmd = new Microsoft.Data.SqlClient.SqlCommand($@"
            SELECT DISTINCT
                -- Seri ile sıra arasına '-' : seri tek harf olabildiği için (E + 16004)
                -- birleşik yazım E16004 gibi okunamaz bir numara üretiyordu. GİB'e giden
                -- belgede Mikro E-16004 basıyor; ayraç oraya uyumlu. Serisi boş evrakta
                -- baştaki tire düşer.
                CASE WHEN LTRIM(RTRIM(ISNULL(sip_evrakno_seri, ''))) = ''
                     THEN CAST(sip_evrakno_sira AS NVARCHAR(20))
                     ELSE LTRIM(RTRIM(sip_evrakno_seri)) + '-' + CAST(sip_evrakno_sira AS NVARCHAR(20))
                END                                                       AS siparisNo,
                sip_tarih AS siparisTarihi
            FROM dbo.SIPARISLER
            WHERE sip_iptal = 0 AND sip_Guid IN ({inParams})", conn);
            for (int i = 0; i < sipUids.Count; i++) cmd.Parameters.AddWithValue($"@u{i}", sipUids[i]);

            var list = new List<SiparisRefDto>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var no = r["siparisNo"]?.ToString();
                // Rows whose built number is blank are dropped instead of being returned with an
                // empty number.
                if (!string.IsNullOrWhiteSpace(no))
                    list.Add(new SiparisRefDto { SiparisNo = no, SiparisTarihi = TarihAl(r["siparisTarihi"]) });
            }
            // Orders without a date sort last through DateTime.MaxValue. Ties are broken by
            // ordinal string order, so on the same date "A-10" sorts before "A-2".
            return list.OrderBy(s => s.SiparisTarihi ?? DateTime.MaxValue).ThenBy(s => s.SiparisNo, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// E-fatura karekodunun JSON içeriğini üretir; KDV grupları oran anahtarıyla yazılır.
        /// </summary>
        private static string BuildQrKodIcerigi(string saticiVkn, string aliciVkn, string senaryo, string faturaTipi, DateTime? faturaTarihi,
            string faturaNo, string ettn, string paraBirimi, TutarlarDto tutarlar)
        {
            // Tutarlar iki ondalık basamakla, kültürden bağımsız yazılır.
            string F(decimal m) => m.ToString("0.00", CultureInfo.InvariantCulture);

            // JsonObject keeps insertion order. The serialized text lists the fixed keys first,
            // then the VAT pairs by ascending rate, then the two grand totals. A null invoice date
            // is written as an empty string.
            var qr = new JsonObject
            {
                ["vkntckn"] = saticiVkn,
                ["avkntckn"] = aliciVkn,
                ["senaryo"] = senaryo,
                ["tip"] = faturaTipi,
                ["tarih"] = faturaTarihi?.ToString("yyyy-MM-dd") ?? "",
                ["no"] = faturaNo,
                ["ettn"] = ettn,
                ["parabirimi"] = paraBirimi,
                ["malhizmettoplam"] = F(tutarlar.ToplamMalHizmet),
            };
            // Oran tam sayı olarak anahtar adına girer ("20.0000" → "20").
            foreach (var k in (tutarlar.KdvDetay ?? Array.Empty<KdvDetayDto>()).OrderBy(k => k.Oran))
            {
                // A null KdvDetay writes no VAT keys. A group with rate 20 and base 1000 writes
                // kdvmatrah(20) as "1000.00", and hesaplanankdv(20) as its tax amount in the same
                // two-decimal format.
                var oran = k.Oran.ToString("0", CultureInfo.InvariantCulture);
                qr["kdvmatrah(" + oran + ")"] = F(k.Matrah);
                qr["hesaplanankdv(" + oran + ")"] = F(k.Tutar);
            }
            // These two totals are added after the loop so they follow every VAT pair in the
            // output.
            qr["vergidahil"] = F(tutarlar.GenelToplam);
            qr["odenecek"] = F(tutarlar.OdenecekTutar);
            return qr.ToJsonString();
        }

        /// <summary>
        /// E-belge türünü fatura senaryosu koduna çevirir; e-arşivde her zaman EARSIVFATURA.
        /// </summary>
        private static string ResolveSenaryo(bool isEarsiv, int? ebelgeTuru) => isEarsiv ? "EARSIVFATURA" : ebelgeTuru switch
        {
            0 => "TICARIFATURA",
            1 => "TEMELFATURA",
            2 => "YOLCUBERABERFATURA",
            3 => "IHRACAT",
            6 => "KAMU",
            _ => "TICARIFATURA",
        };

        /// <summary>
        /// Mikro evrak tipini DALREZA ya da SATIS sınıfına eşler.
        /// </summary>
        private static string EvrakTipToFaturaTipi(int evrakTip) => evrakTip switch
        {
            0 or 3 or 13 or 16 or 5 or 6 => "DALREZA",
            _ => "SATIS",
        };

        /// <summary>Mikro döviz cinsini ISO 4217 koduna çevirir.</summary>
        private static string DovizCinsiToIsoCode(int cinsi) => cinsi switch
        {
            1 => "USD",
            2 => "EUR",
            3 => "GBP",
            _ => "TRY"
        };

        // Stok satırı olmayan masraf, demirbaş ve fiyat farkı faturalarının satırlarını
        // cari hesap hareketlerinden okur.
        private async Task<FaturaSatirResponseDto> GetHizmetFaturaSatirlariAsync(
            string? guid, string? seri, int? sira)
        {
            // Both the guid lookup and the line query run on this connection, one after the other.
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // Guid verilmişse evrakın seri ve sırası cari hareketinden bulunur.
            if (!string.IsNullOrEmpty(guid))
            {
                // Series and number are overwritten only when an active row is found. An unknown
                // guid therefore falls back to the series and number passed in. This reader lives
                // only inside the block, so it is closed before the main query runs.
                await using var locCmd = new SqlCommand(@"
                SELECT TOP 1 cha_evrakno_seri, cha_evrakno_sira
                FROM dbo.CARI_HESAP_HAREKETLERI
                WHERE cha_Guid = CAST(@g AS uniqueidentifier) AND cha_iptal = 0", conn);
                locCmd.Parameters.AddWithValue("@g", guid);
                await using var lr = await locCmd.ExecuteReaderAsync();
                if (await lr.ReadAsync())
                {
                    seri = lr["cha_evrakno_seri"]?.ToString();
                    sira = lr.GetInt32OrNull("cha_evrakno_sira");
                }
            }

            // The tax expression is repeated in each column. With meblag 120 and a tax total of
            // 20, net is 100, tax is 20 and the rate is ROUND(20/100*100) = 20. With a null tax
            // total, unit price 50, quantity 2 and meblag 118, tax is 18, net is 100 and the rate
            // is 18. A net of zero or less gives rate 0, which avoids dividing by zero.
            await using var cmd = new SqlCommand(@"
            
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
              AND cha.cha_evrakno_sira = @sira
              AND (NULLIF(@seri, '') IS NULL OR cha.cha_evrakno_seri = @seri)
            ORDER BY cha.cha_satir_no", conn);
            // A null sira binds a database null, and equality against NULL matches no row, so the
            // result is empty with zero totals. A null or empty seri turns off the series filter
            // through NULLIF, so any series matches.
            cmd.Parameters.AddWithValue("@sira", (object?)sira ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<FaturaSatirDto>();
            // The totals are accumulated from the mapped rows in line-number order. When no rows
            // are found, all three stay at zero and SatirSayisi is zero.
            decimal toplamTutar = 0, toplamKdv = 0, genelToplam = 0;
            while (await reader.ReadAsync())
            {
                var dto = MapHizmetSatir(reader);
                toplamTutar += dto.BrutTutar;
                toplamKdv += dto.KdvTutar;
                genelToplam += dto.GenelTutar;
                list.Add(dto);
            }

            return new FaturaSatirResponseDto
            {
                SatirSayisi = list.Count,
                ToplamTutar = toplamTutar,
                ToplamKdv = toplamKdv,
                GenelToplam = genelToplam,
                Satirlar = list
            };
        }

    }
}
