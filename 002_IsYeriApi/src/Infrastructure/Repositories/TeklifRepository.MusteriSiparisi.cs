/*
 * Handles the customer-order side of the offer repository against SQL Server. It writes an order's
 * multi-line note, loads stock images, creates a customer order from requested stock lines, and
 * builds a short order summary. EvrakNotuGuncelleAsync checks the order's rows for blocking states
 * and the caller's representative scope, then calls EvrakNotuYazAsync, which runs the
 * update-or-insert SQL from EvrakNotuYazSql with the @enN values from EvrakNotuParametreleri.
 * MusteriSiparisiOlusturAsync validates the customer and stock codes and prices each line through
 * the stock repository and SatirHesapla. It then hands the computed lines to SiparisYazAsync,
 * which returns the new sequence number. SiparisBaslikSql allocates the next sequence number of a
 * series under a range lock.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    // Sipariş notu EVRAK_ACIKLAMALARI'nda egk_evracik1..10 sütunlarına yazılır: kayıt varsa
    // güncellenir, yoksa siparişin tip/cins'iyle fileid = 66 olan bir kayıt eklenir.
    private static string EvrakNotuYazSql()
    {
        // All three lists walk the same 1..EvrakNotuSatirSayisi range, so column egk_evracikN
        // always pairs with parameter @enN in both the UPDATE and the INSERT; with a count of 3
        // the assign list is "egk_evracik1=@en1, egk_evracik2=@en2, egk_evracik3=@en3".
        string satirSetAssign = string.Join(", ", Enumerable.Range(1, EvrakNotuSatirSayisi).Select(i => $"egk_evracik{i}=@en{i}"));
        string satirSetCols = string.Join(", ", Enumerable.Range(1, EvrakNotuSatirSayisi).Select(i => $"egk_evracik{i}"));
        string satirSetVals = string.Join(", ", Enumerable.Range(1, EvrakNotuSatirSayisi).Select(i => $"@en{i}"));
        // The UPDATE only hits a note row whose hareket/evr tip equal those of a live order row
        // with the same seri/sira. When it changes nothing, @@ROWCOUNT is 0 and the INSERT copies
        // tip and cins from the order. SELECT TOP 1 limits the insert to at most one row, and it
        // inserts nothing when no live matching order exists.
        return $@"
UPDATE egk SET {satirSetAssign}, egk_lastup_user=@mu, egk_lastup_date=@now
FROM dbo.EVRAK_ACIKLAMALARI egk
WHERE egk.egk_iptal = 0
  AND egk.egk_dosyano = 21
  AND egk.egk_evr_seri = @seri
  AND egk.egk_evr_sira = @sira
  AND EXISTS (SELECT 1 FROM dbo.SIPARISLER s
              WHERE s.sip_evrakno_seri = egk.egk_evr_seri
                AND s.sip_evrakno_sira = egk.egk_evr_sira
                AND s.sip_iptal = 0
                AND {SiparisBelgeTipi.KosulFor("s")}
                AND s.sip_tip  = egk.egk_hareket_tip
                AND s.sip_cins = egk.egk_evr_tip);
IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.EVRAK_ACIKLAMALARI
        (egk_Guid, egk_DBCno, egk_SpecRECno, egk_iptal, egk_fileid, egk_hidden, egk_kilitli,
         egk_degisti, egk_checksum, egk_create_user, egk_create_date, egk_lastup_user, egk_lastup_date,
         egk_special1, egk_special2, egk_special3,
         egk_MainProgramNo, egk_VersionNo, egk_MenuNo,
         egk_MikroSpecial1, egk_MikroSpecial2, egk_MikroSpecial3,
         egk_ExternalProgramType, egk_ExternalProgramId, egk_Hash,
         egk_dosyano, egk_hareket_tip, egk_evr_tip, egk_evr_seri, egk_evr_sira,
         egk_evr_ustkod, egk_evr_doksayisi, {satirSetCols},
         egk_sipgenkarorani, egk_kargokodu, egk_kargono, egk_tesaltarihi, egk_tesalkisi,
         egk_prevwiewsayisi, egk_emailsayisi, egk_Evrakopno_verildi_fl)
    SELECT TOP 1
         NEWID(), 0, 0, 0, 66, 0, 0,
         0, 0, @mu, @now, @mu, @now,
         N'', N'', N'',
         21, N'17.07a', N'31110',
         N'', N'', N'',
         0, N'', 0,
         21, s.sip_tip, s.sip_cins, @seri, @sira,
         N'', 0, {satirSetVals},
         0, N'', N'', '18991230', N'',
         0, 0, 0
    FROM dbo.SIPARISLER s
    WHERE s.sip_evrakno_seri = @seri AND s.sip_evrakno_sira = @sira AND s.sip_iptal = 0
      AND {SiparisBelgeTipi.KosulFor("s")};
END
";
    }

    /// Notun satırlarını @en1..@enN parametrelerine dağıtır.
    private static IReadOnlyList<(string Ad, object Deger)> EvrakNotuParametreleri(string notu)
    {
        // Parameter names are 1-based to match the @en1..@enN placeholders in EvrakNotuYazSql. The
        // SQL references every placeholder, so the array from EvrakNotuSatirlari must supply
        // EvrakNotuSatirSayisi entries or the command fails with an undeclared parameter.
        string[] satirlar = EvrakNotuSatirlari(notu);
        var liste = new List<(string, object)>(EvrakNotuSatirSayisi);
        for (int i = 0; i < satirlar.Length; i++)
            liste.Add(($"@en{i + 1}", (object)satirlar[i]));
        return liste;
    }

    /// <summary>
    /// Runs the checks in a fixed order before writing the note: the order must exist, no line may
    /// be blocked, and a caller without full access must own the order's salesperson code. Any
    /// failure throws before the write.
    /// </summary>
    public async Task EvrakNotuGuncelleAsync(string seri, int sira, string notu, short mikroKulNo, bool tamErisim, string temsilciKodlari)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        string teklifSatici = "";
        bool satirVar = false, engel = false;
        {
            // Reads every live line of the document filtered to tip 0 and cins 0; one row comes
            // back per order line.
            const string kapsamSql = @"
            SELECT sip_satici_kod AS satici, sip_OnaylayanKulNo AS onay, sip_kapat_fl AS kapat,
                   ISNULL(sip_teslim_miktar,0) AS teslim
            FROM dbo.SIPARISLER
            WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_iptal=0
              AND sip_tip = 0 AND sip_cins = 0";
            await using var kapsamCmd = new SqlCommand(kapsamSql, conn);
            kapsamCmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = seri;
            kapsamCmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value = sira;
            await using var kr = await kapsamCmd.ExecuteReaderAsync();
            while (await kr.ReadAsync())
            {
                satirVar = true;
                // The salesperson is taken from the first row that yields a non-empty trimmed
                // code, so a blank code on line one falls through to the next line.
                if (teklifSatici.Length == 0) teklifSatici = kr["satici"]?.ToString()?.Trim() ?? "";
                bool onayli = kr["onay"] != DBNull.Value && Convert.ToInt32(kr["onay"]) > 0;
                bool kapali = kr["kapat"] != DBNull.Value && Convert.ToBoolean(kr["kapat"]);
                bool sevk = kr["teslim"] != DBNull.Value && Convert.ToDecimal(kr["teslim"]) > 0;
                // A single approved (approver number above 0), closed or partly delivered line
                // blocks the whole document; NULL columns count as not blocking.
                if (onayli || kapali || sevk) engel = true;
            }
        }
        // Existence is checked first, so an unknown document reports "not found" rather than a
        // scope error.
        if (!satirVar) throw new GecersizTeklifException("Teklif bulunamadı.");
        if (engel) throw new GecersizTeklifException("Onaylı, kapalı veya sevk görmüş teklifin açıklaması değiştirilemez.");

        if (!tamErisim)
        {
            // Codes are split on commas, trimmed and blanks dropped: " A1, ,b2" gives [A1, b2],
            // and salesperson "B2" then matches case-insensitively. A null or empty list denies
            // every order, including one whose salesperson code is empty.
            var kodlar = (temsilciKodlari ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
            if (!kodlar.Any(k => k.Equals(teklifSatici, StringComparison.OrdinalIgnoreCase)))
                throw new YetkiYokException("Bu teklif sizin kapsamınızda değil.");
        }

        // No transaction is passed, so the UPDATE/INSERT batch runs on its own; a null note is
        // written as empty lines and the timestamp is local server time.
        await EvrakNotuYazAsync(conn, null, seri, sira, mikroKulNo, DateTime.Now, notu ?? string.Empty);
    }

    private static async Task EvrakNotuYazAsync(SqlConnection conn, SqlTransaction? tx, string seri, int sira, short mikroKulNo, DateTime simdi, string notu)
    {
        // The connection and optional transaction come from the caller, and the SQL text is
        // rebuilt on each call.
        await using var cmd = new SqlCommand(EvrakNotuYazSql(), conn, tx) { CommandTimeout = 60 };
        cmd.Parameters.Add("@seri", System.Data.SqlDbType.NVarChar, 20).Value = seri;
        cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value = sira;
        cmd.Parameters.Add("@mu", System.Data.SqlDbType.SmallInt).Value = mikroKulNo;
        cmd.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = simdi;
        // Each note line is bound as NVarChar sized EvrakNotuSatirUzunluk, matching the @enN names
        // the SQL expects.
        foreach (var (ad, deger) in EvrakNotuParametreleri(notu))
            cmd.Parameters.Add(ad, System.Data.SqlDbType.NVarChar, EvrakNotuSatirUzunluk).Value = deger;
        await cmd.ExecuteNonQueryAsync();
    }

    /// Baskı portalı için stok resmi (modül: belgelerim). mye_ImageData'da TableID=13
    /// ve Record_uid=sto_Guid. Bir stokta birden fazla satır olabilir; ImageID'si en düşük
    /// olan resmi alıyoruz.
    public async Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari)
    {
        // Keys compare case-insensitively, so callers can look up an image with any casing of the
        // stock code.
        var sonuc = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Blank codes are dropped and the rest are trimmed and de-duplicated case-insensitively;
        // an empty result returns before any connection is opened.
        var kodlar = stokKodlari.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (kodlar.Count == 0) return sonuc;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // Codes go out in batches of 500 parameters, below SQL Server's 2100-parameter limit per
        // request; 1,234 codes run as three queries of 500, 500 and 234.
        for (int ofs = 0; ofs < kodlar.Count; ofs += 500)
        {
            var parca = kodlar.Skip(ofs).Take(500).ToList();
            // Names restart at @k0 in every batch because each batch builds a fresh command.
            var parametreler = parca.Select((_, i) => "@k" + i).ToList();
            const string sqlKalip = @"
                SELECT s.sto_kod AS kod, i.Data AS resim
                FROM dbo.STOKLAR s
                CROSS APPLY (
                    SELECT TOP 1 m.Data
                    FROM dbo.mye_ImageData m
                    WHERE m.TableID = 13 AND m.Record_uid = s.sto_Guid AND m.Data IS NOT NULL
                    ORDER BY m.ImageID
                ) i
                WHERE s.sto_kod IN ({0})";
            // Only the generated parameter names are formatted into the IN list; the code values
            // themselves are bound as parameters.
            await using var cmd = new SqlCommand(string.Format(sqlKalip, string.Join(",", parametreler)), conn);
            for (int i = 0; i < parca.Count; i++) cmd.Parameters.AddWithValue(parametreler[i], parca[i]);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // CROSS APPLY already drops stocks without an image, so codes with no picture are
                // simply absent from the result.
                if (r["resim"] == DBNull.Value) continue;
                string kod = r["kod"]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrEmpty(kod)) continue;
                // The key is the trimmed database spelling of sto_kod, not the caller's input; the
                // case-insensitive dictionary still lets the caller's spelling find it.
                sonuc[kod] = (byte[])r["resim"];
            }
        }

        return sonuc;
    }

    /// <summary>
    /// UTC values are first converted to local time so the date part is the local calendar day;
    /// Local and Unspecified values keep their clock time and only lose the time of day.
    /// </summary>
    private static DateTime NormalizeDate(DateTime value)
    {
        if (value.Kind == DateTimeKind.Utc)
            value = value.ToLocalTime();
        return value.Date;
    }

    /// <summary>
    /// Validates the input, resolves the customer's representative and the canonical stock codes,
    /// and prices every line in memory. Only then does it call SiparisYazAsync once, so a
    /// validation or pricing error leaves the database untouched.
    /// </summary>
    public async Task<TeklifOlusturResponse> MusteriSiparisiOlusturAsync(string cariKod, string aciklama, IReadOnlyList<(string StokKodu, decimal Miktar)> satirlar, string? srmrkKodu, CancellationToken ct = default)
    {
        // A request must have between 1 and 100 lines.
        if (satirlar == null || satirlar.Count == 0)
            throw new GecersizTeklifException("Sipariş en az bir satır içermeli.");
        if (satirlar.Count > 100)
            throw new GecersizTeklifException($"Bir siparişte en fazla {100} satır olabilir.");
        if (string.IsNullOrWhiteSpace(cariKod))
            throw new GecersizTeklifException("Sipariş yazılacak cari belirlenemedi.");

        // Seri + depo no config'den okunur.
        string seri = AyarGerekli(o => o.SeriGerekli());
        int depoNo = AyarGerekli(o => o.DepoNoGerekli());

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // 1) Cari var mı + temsilci.
        string temsilci;
        // ISNULL turns an existing customer without a representative into an empty string, while a
        // missing or cancelled customer returns no row. This lets the code tell "not found" apart
        // from "no representative".
        await using (var cariCmd = new SqlCommand(@"SELECT LEFT(LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))), 25) AS temsilci
                                                    FROM dbo.CARI_HESAPLAR
                                                    WHERE cari_kod = @c AND cari_iptal = 0", conn))
        {
            cariCmd.Parameters.AddWithValue("@c", cariKod);
            var cariObj = await cariCmd.ExecuteScalarAsync(ct);
            if (cariObj == null || cariObj == DBNull.Value) throw new GecersizTeklifException("Cari bulunamadı.");
            temsilci = cariObj.ToString()?.Trim() ?? string.Empty;
        }
        if (temsilci.Length == 0)
            throw new GecersizTeklifException("Satış temsilciniz atanmamış, lütfen bizimle iletişime geçin.");

        // 2) Stok kodları: yalnız pasif olmayan stoklar kabul edilir.
        var istenenKodlar = satirlar.Select(s => (s.StokKodu ?? string.Empty).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (istenenKodlar.Any(k => k.Length == 0))
            throw new GecersizTeklifException("Stok kodu boş olamaz.");

        var kanonik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        {
            // One parameter per distinct code with no batching; the 100-line cap keeps this to at
            // most 100 parameters.
            var parametreler = istenenKodlar.Select((_, i) => $"@sk{i}").ToList();
            await using var k1 = new SqlCommand(
                $"SELECT sto_kod FROM dbo.STOKLAR WHERE sto_kod IN ({string.Join(", ", parametreler)}) AND sto_pasif_fl = 0", conn);
            for (int i = 0; i < istenenKodlar.Count; i++)
                k1.Parameters.AddWithValue($"@sk{i}", istenenKodlar[i]);
            await using var r1 = await k1.ExecuteReaderAsync(ct);
            while (await r1.ReadAsync(ct))
            {
                string gercek = r1["sto_kod"]?.ToString()?.Trim() ?? "";
                // The map is keyed case-insensitively with the stored spelling as value, so later
                // lines are written with the database's own code.
                if (gercek.Length > 0) kanonik[gercek] = gercek;
            }
        }
        // Codes that don't exist and passive stocks are reported together in one message.
        var kayipKodlar = istenenKodlar.Where(k => !kanonik.ContainsKey(k)).ToList();
        if (kayipKodlar.Count > 0)
            throw new GecersizTeklifException("Stok bulunamadı: " + string.Join(", ", kayipKodlar));

        string ack = (aciklama ?? string.Empty).Trim();
        ack = TeklifRepoExt.Ilk50((MusteriSiparisAciklamaOnEki + ack).Trim());

        decimal genelToplam = 0m;
        var fiyatCache = new Dictionary<string, Contracts.Teklif.StokFiyatDto>(StringComparer.OrdinalIgnoreCase);

        // 3) Kalemler: fiyat+iskonto+KDV hesabı.
        var hesaplanan = new List<HesaplananSatir>(satirlar.Count);
        for (int idx = 0; idx < satirlar.Count; idx++)
        {
            var (stokKoduRaw, miktar) = satirlar[idx];
            // This lookup cannot miss, because every distinct trimmed code was confirmed in
            // kanonik above.
            string stok = kanonik[(stokKoduRaw ?? string.Empty).Trim()];

            // Quantities must lie in the range (0, 1,000,000].
            if (miktar <= 0m)
                throw new GecersizTeklifException($"{stok}: miktar 0'dan büyük olmalı.");
            if (miktar > 1_000_000m)
                throw new GecersizTeklifException($"{stok}: miktar çok büyük.");

            // Aynı stoktan birden fazla kalem gelirse ilk okunan fiyat bütün siparişe uygulanır.
            if (!fiyatCache.TryGetValue(stok, out StokFiyatDto? fiyat))
            {
                // The price depends on both stock and customer; a null result is treated as an
                // unknown stock.
                var okunanFiyat = await _stokRepository.GetSatisFiyatAsync(stok, cariKod);
                fiyat = okunanFiyat ?? throw new GecersizTeklifException($"Stok bulunamadı: {stok}");
                fiyatCache[stok] = fiyat;
            }
            if (!fiyat.FiyatBulundu || fiyat.BirimFiyat <= 0m)
                throw new GecersizTeklifException($"{stok} için fiyat tanımlı değil.");
            // Only prices with currency type 0 are accepted, so every line total stays in the same
            // currency.
            if (fiyat.DovizCinsi != 0)
                throw new GecersizTeklifException($"{stok} için fiyat dövizli tanımlı, portalden sipariş edilemez. Lütfen bizimle iletişime geçin.");

            var (bfiyat, oranlar, onvergisizFiyat, kdvTutarKurus) =
                SatirHesapla(fiyat.BirimFiyat, miktar, fiyat.IskontoOranlari, fiyat.VergiPntr);

            hesaplanan.Add(new HesaplananSatir(idx, stok, fiyat.BirimFiyat, miktar,
                bfiyat, oranlar, kdvTutarKurus, fiyat.VergiPntr, ack));

            // Line nets plus VAT are summed unrounded and rounded once, away from zero, in the
            // response.
            genelToplam += (onvergisizFiyat + kdvTutarKurus);
        }

        int siraNo = await SiparisYazAsync(conn, seri, cariKod, 0, temsilci, srmrkKodu, depoNo, hesaplanan, ct);

        return new TeklifOlusturResponse
        {
            Seri = seri,
            Sira = siraNo,
            SatirSayisi = hesaplanan.Count,
            GenelToplam = Math.Round(genelToplam, 2, MidpointRounding.AwayFromZero),
        };
    }

    /// 6 iskonto oranı + KDV pointer'a göre sipariş satır fiyat+KDV hesabı.
    private static (decimal bfiyat, decimal[] oranlar, decimal onvergisizFiyat, decimal kdvTutarKurus) SatirHesapla(
        decimal bfiyat, decimal miktar, IReadOnlyList<decimal> oranlar, int vpntr)
    {
        // Returns the rounded gross line total rather than the unit price. Discounts are applied
        // in cascade: price 12.345 × 3 = 37.035 rounds to 37.04, 10% cuts 3.704 leaving 33.336,
        // and 5% cuts 1.6668 leaving 31.6692 as net. With a 20% rate, VAT would be 6.33384, kept
        // unrounded.
        decimal kdvOran = KdvPointerHelper.OranYuzde(vpntr);
        decimal bfiyatSiparisYuv = Math.Round(bfiyat * miktar, 2, MidpointRounding.AwayFromZero);
        var kayit = new decimal[6];
        decimal matrah = bfiyatSiparisYuv;
        // A null list means no discount, and slots beyond the supplied count use 0%, so there are
        // always exactly six entries.
        var girilen = oranlar ?? Array.Empty<decimal>();
        for (int i = 0; i < 6; i++)
        {
            decimal kesinti = matrah * TeklifRepoExt.coerceNonNeg(i < girilen.Count ? girilen[i] : 0m) / 100m;
            // A rate above 100 would cut more than the remaining base; the cap stops the base at
            // zero.
            if (kesinti > matrah) kesinti = matrah;
            kayit[i] = kesinti;
            matrah -= kesinti;
        }
        decimal OnvergisizFiyat = bfiyatSiparisYuv - kayit.Sum();
        if (OnvergisizFiyat < 0m) OnvergisizFiyat = 0m;
        decimal kdvTutarKurus = OnvergisizFiyat * kdvOran / 100m;
        return (bfiyatSiparisYuv, kayit, OnvergisizFiyat, kdvTutarKurus);
    }

    /// Sipariş özeti (bildirim metni için): cari, satıcı, belge no, kalem sayısı ve ilk kalem.
    public async Task<PortalSiparisOzeti?> PortalSiparisOzetiAsync(string seri, int sira, CancellationToken ct = default)
    {
        // The summary takes the first line by sip_satirno. COUNT(*) OVER () is evaluated before
        // TOP (1), so it still yields the document's total line count. The title falls back from
        // the responsibility-centre name to the customer title to the bare customer code.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Yardımcı tablolara (CARI_HESAPLAR/SORUMLULUK_MERKEZLERI/STOKLAR) LEFT JOIN:
        // bir kaydın eksikliği sipariş özetini düşürmesin.
        await using var cmd = new SqlCommand(@"
            SELECT TOP (1)
                   LTRIM(RTRIM(s.sip_musteri_kod))                           AS cari_kod,
                   COALESCE(
                       NULLIF(LTRIM(RTRIM(sm.som_isim)),   N''),
                       NULLIF(LTRIM(RTRIM(c.cari_unvan1)), N''),
                       LTRIM(RTRIM(s.sip_musteri_kod)))                      AS baslik,
                   NULLIF(LTRIM(RTRIM(ISNULL(s.sip_satici_kod, N''))), N'')  AS satici,
                   NULLIF(LTRIM(RTRIM(ISNULL(s.sip_belgeno,    N''))), N'')  AS belge_no,
                   COUNT(*) OVER ()                                          AS kalem_sayisi,
                   NULLIF(LTRIM(RTRIM(ISNULL(sto.sto_isim, N''))), N'')      AS stok_adi,
                   CAST(s.sip_miktar AS decimal(18, 4))                      AS miktar,
                   NULLIF(LTRIM(RTRIM(ISNULL(sto.sto_birim1_ad, N''))), N'') AS birim_adi
            FROM dbo.SIPARISLER s
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = s.sip_musteri_kod
            LEFT JOIN dbo.STOKLAR     sto ON sto.sto_kod = s.sip_stok_kod
            OUTER APPLY (
                SELECT TOP (1) m.som_isim
                FROM dbo.SORUMLULUK_MERKEZLERI m
                WHERE m.som_iptal = 0 AND m.som_hidden = 0
                  AND m.som_kod = s.sip_cari_sormerk
                  AND LTRIM(RTRIM(ISNULL(s.sip_cari_sormerk, N''))) <> N''
            ) sm
            WHERE s.sip_evrakno_seri = @seri
              AND s.sip_evrakno_sira = @sira
              AND s.sip_iptal = 0
              AND " + SiparisBelgeTipi.KosulFor("s") + @"
            -- Tek kalemli siparişte metne girecek ürün: evrağın İLK satırı.
            ORDER BY s.sip_satirno;", conn);
        cmd.CommandTimeout = EvrakNotuSatirSayisi;
        // A null series is sent as an empty string, which matches no document.
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri ?? string.Empty;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // No live row for this series/sequence yields null instead of an exception.
        if (!await reader.ReadAsync(ct)) return null;

        // The ordinals 0–7 follow the SELECT list order, so reordering columns there requires
        // matching changes here.
        return new PortalSiparisOzeti(
            CariKod:     reader.GetString(0),
            Baslik:      reader.GetString(1),
            SaticiKodu:  reader.IsDBNull(2) ? null : reader.GetString(2),
            BelgeNo:     reader.IsDBNull(3) ? null : reader.GetString(3),
            KalemSayisi: reader.GetInt32(4),
            StokAdi:     reader.IsDBNull(5) ? null : reader.GetString(5),
            Miktar:      reader.GetDecimal(6),
            BirimAdi:    reader.IsDBNull(7) ? null : reader.GetString(7));
    }

    /// Sipariş başlığı için sıra numarası tahsisi ve cariden satıcı/fiyat listesi/ödeme planı okuması.
    private static string SiparisBaslikSql() => @"SET XACT_ABORT ON; SET NOCOUNT ON;
          DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());
          DECLARE @gun datetime = CAST(CAST(@now AS date) AS datetime);
          DECLARE @satici nvarchar(25) = N'', @fln int = 1, @opno int = 0;
          -- @opno = evrağın ödeme planı (sip_opno). Mikro sipariş formunda bu alan cari kartından
          -- OTOMATİK dolar; biz 01.09.2026'ya kadar sabit 0 yazıyorduk, dolayısıyla vadeli
          -- müşteriye app'ten kesilen teklif Mikro'nun kendi ekranında 'Peşin' görünüyordu
          -- (TS serisindeki 104 evrak). Aynı konvansiyon: 0 = plan yok, negatif = gün sayısı,
          -- pozitif = ODEME_PLANLARI.odp_no.
          SELECT @satici = LEFT(LTRIM(RTRIM(ISNULL(cari_temsilci_kodu, N''))), 25),
                 @fln = ISNULL(NULLIF(cari_satis_fk, 0), 1),
                 @opno = ISNULL(cari_odemeplan_no, 0)
          FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari;
          IF LTRIM(RTRIM(ISNULL(@satici, N''))) = N'' SET @satici = LEFT(LTRIM(RTRIM(ISNULL(@kullaniciAdi, N''))), 25);
          SET @satici = ISNULL(@satici, N''); SET @fln = ISNULL(@fln, 1); SET @opno = ISNULL(@opno, 0);
          DECLARE @sira int;
          -- ⚠ TİP SÜZGECİ YOK: numara tahsisi HER İKİ belge ailesini de görmek zorunda.
          -- tip=0'a daraltılsaydı, aynı seride bir VERİLEN siparişin kullandığı sıra yeniden
          -- dağıtılır ve kod (seri, sıra) çakışmasını KENDİSİ üretirdi. Üretimde 935 evrak
          -- zaten bu şekilde çakışmış durumda (gerekçenin tamamı: Common/SiparisBelgeTipi.cs).
          SELECT @sira = ISNULL(MAX(sip_evrakno_sira), 0) + 1 FROM dbo.SIPARISLER WITH (UPDLOCK, HOLDLOCK) WHERE sip_evrakno_seri = @seri;
          SELECT @sira AS sira, @now AS simdi, @gun AS gun, @satici AS satici, @fln AS fln, @opno AS opno;";

    /// Sipariş satırlarını ParcaSatir'lık parçalara böler.
    private static IReadOnlyList<int[]> SatirParcalari(int toplamSatir) => Parcala(toplamSatir, ParcaSatir);
}
