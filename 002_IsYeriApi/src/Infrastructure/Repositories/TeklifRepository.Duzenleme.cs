/*
 * Edits an existing quote whose rows live in dbo.SIPARISLER. DuzenleAsync loads the current rows
 * and rejects edits to approved, closed or delivered quotes. It checks the representative's scope,
 * resolves each stock's tax pointer from dbo.STOKLAR, and turns the request into an ordered list
 * of DuzenlemeIslemi steps: updates, inserts, deletions, a bump, reordering and an optional note.
 * DuzenlemeYazAsync then writes those steps on the same connection inside one transaction: it
 * reads header values first, then executes the steps in chunked commands that share a set of fixed
 * parameters. GetDuzenlemeLogAsync reads the edit log back, and EvrakNotuSatirlari splits a
 * document note into fixed-size lines.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    /// <summary>
    /// Each chunk gets its own SqlCommand with its own parameter collection, so this runs once per
    /// chunk. It adds the fixed parameters from SiparisSabitParamEkle plus the user name and user
    /// id.
    /// </summary>
    private static void DuzenlemeSabitParamEkle(SqlCommand cmd, string seri, string cariKod, short mikroKulNo,
        string? srmrkKodu, string? kullaniciAdi, int kullaniciId, SiparisBaslik baslik, int depoNo)
    {
        SiparisSabitParamEkle(cmd, seri, cariKod, mikroKulNo, srmrkKodu, baslik, depoNo);
        // A null user name is bound as DBNull so the parameter is sent as SQL NULL.
        cmd.Parameters.AddWithValue("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
    }

    /// <summary>Düzenleme adımlarını tek transaction'da yazar.</summary>
    private static async Task DuzenlemeYazAsync(SqlConnection conn, string seri, int sira, string cariKod,
        short mikroKulNo, string? srmrkKodu, string? kullaniciAdi, int kullaniciId, int depoNo,
        IReadOnlyList<DuzenlemeIslemi> islemler)
    {
        // The header read and every chunk write share this transaction, so a failure at any point
        // leaves the quote as it was.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            SiparisBaslik baslik;
            // The header query must return a row; columns 0 to 4 (two dates, a string, two ints)
            // become the SiparisBaslik used by every chunk. With no row the edit stops before
            // anything is written.
            await using (var komut = new SqlCommand(DuzenleBaslikSql(), conn, tx) { CommandTimeout = 60 })
            {
                komut.Parameters.AddWithValue("@cari", cariKod);
                komut.Parameters.AddWithValue("@kullaniciAdi", (object?)kullaniciAdi ?? DBNull.Value);
                komut.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = seri;
                komut.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
                await using var okuyucu = await komut.ExecuteReaderAsync();
                if (!await okuyucu.ReadAsync())
                    throw new GecersizTeklifException("Teklif başlık değerleri çözülemedi.");
                baslik = new SiparisBaslik(sira, okuyucu.GetDateTime(0), okuyucu.GetDateTime(1),
                    okuyucu.GetString(2), okuyucu.GetInt32(3), okuyucu.GetInt32(4));
            }

            // DuzenlemeParcalari groups step indexes. Each group becomes one command whose SQL is
            // built from just those steps.
            foreach (var parcaIndeks in DuzenlemeParcalari(islemler.Count))
            {
                await using var cmd = new SqlCommand(DuzenlemeParcaSql(islemler, parcaIndeks), conn, tx)
                {
                    CommandTimeout = 60
                };
                DuzenlemeSabitParamEkle(cmd, seri, cariKod, mikroKulNo, srmrkKodu, kullaniciAdi, kullaniciId, baslik, depoNo);
                // Each step's own parameters are appended after the fixed ones, in step order.
                foreach (var indeks in parcaIndeks)
                    foreach (var (ad, deger) in islemler[indeks].Parametreler)
                        cmd.Parameters.AddWithValue(ad, deger);
                // The count is checked after all parameters are added and before execution.
                // Exceeding SqlParametreSiniri throws, and the catch below rolls back any chunks
                // already run.
                if (cmd.Parameters.Count > SqlParametreSiniri)
                    throw new GecersizTeklifException(
                        $"Teklif düzenlemesi tek yazma adımına sığmıyor ({cmd.Parameters.Count} SQL parametresi; " +
                        $"sınır {SqlParametreSiniri}). İşlem başına parametre sayısı değiştiyse {nameof(DuzenlemeIslemBasiParametre)} güncellenmeli.");
                await cmd.ExecuteNonQueryAsync();
            }

            // Commit happens only after every chunk has executed.
            await tx.CommitAsync();
        }
        catch
        {
            try
            {
                // Rollback is attempted only while the connection is still open. Any rollback
                // error is swallowed, so the bare throw rethrows the original exception unchanged.
                if (tx.Connection != null && tx.Connection.State == ConnectionState.Open)
                    await tx.RollbackAsync();
            }
            catch
            {
                /* rollback hatası orijinal hatayı gizlemesin */
            }
            throw;
        }
    }

    public async Task<TeklifOlusturResponse> DuzenleAsync(string seri, int sira, TeklifOlusturRequest req,
        short mikroKulNo, string? kullaniciAdi, int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        // An empty row list is rejected before any connection is opened.
        if (req.Satirlar == null || req.Satirlar.Count == 0)
            throw new GecersizTeklifException("Teklif en az bir satır içermeli.");

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        var mevcut = new List<MevcutSatir>();
        string teklifSatici = "";
        string teklifCari = "";
        // Reads the non-cancelled rows of this series and number with sip_tip 0 and sip_cins 0.
        // The discount total adds the six discount columns, treating NULL as 0.
        await using (var cmd = new SqlCommand(@"
            SELECT sip_satirno AS sno, sip_stok_kod AS kod, sip_b_fiyat AS bf, sip_miktar AS mk,
                   ISNULL(sip_iskonto_1,0)+ISNULL(sip_iskonto_2,0)+ISNULL(sip_iskonto_3,0)
                   +ISNULL(sip_iskonto_4,0)+ISNULL(sip_iskonto_5,0)+ISNULL(sip_iskonto_6,0) AS isk,
                   sip_OnaylayanKulNo AS onay, sip_kapat_fl AS kapat, ISNULL(sip_teslim_miktar,0) AS teslim,
                   sip_satici_kod AS satici, sip_musteri_kod AS cari
            FROM dbo.SIPARISLER
            WHERE sip_evrakno_seri=@seri AND sip_evrakno_sira=@sira AND sip_iptal=0
              AND sip_tip = 0 AND sip_cins = 0", conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Seller and customer come from the first row that yields a non-empty value.
                if (teklifSatici.Length == 0)
                    teklifSatici = r["satici"]?.ToString()?.Trim() ?? "";
                if (teklifCari.Length == 0)
                    teklifCari = r["cari"]?.ToString()?.Trim() ?? "";
                // A row counts as approved when the approver number is above 0. A NULL close flag
                // counts as open.
                mevcut.Add(new MevcutSatir(
                    Convert.ToInt32(r["sno"]),
                    r["kod"]?.ToString()?.Trim() ?? "",
                    Convert.ToDecimal(r["bf"]),
                    Convert.ToDecimal(r["mk"]),
                    Convert.ToDecimal(r["isk"]),
                    r["onay"] != DBNull.Value && Convert.ToInt32(r["onay"]) > 0,
                    r["kapat"] != DBNull.Value && Convert.ToBoolean(r["kapat"]),
                    Convert.ToDecimal(r["teslim"])));
            }
        }

        // Checks run in order: missing quote first, then any approved, closed or partly delivered
        // row, which blocks the whole edit.
        if (mevcut.Count == 0)
            throw new GecersizTeklifException("Teklif bulunamadı.");
        if (mevcut.Any(m => m.Onayli || m.Kapali || m.Teslim > 0))
            throw new GecersizTeklifException("Onaylı, kapalı veya sevk görmüş teklif düzenlenemez.");

        // Tam erişimi olmayan temsilci yalnız kendi kapsamındaki teklifi düzenleyebilir.
        if (!tamErisim)
        {
            // The scope list is comma-separated, trimmed, with blanks dropped, and matched
            // case-insensitively. Example: " A1, b2 ," gives A1 and b2, so seller "B2" passes. A
            // null list gives an empty scope, which always fails.
            var kapsamKodlari = (temsilciKodlari ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
            if (!kapsamKodlari.Any(k => k.Equals(teklifSatici, StringComparison.OrdinalIgnoreCase)))
                throw new YetkiYokException("Bu teklif sizin kapsamınızda değil.");
        }

        // Codes are de-duplicated case-insensitively. A null code becomes empty and is rejected on
        // the next check.
        var stokKodlar = req.Satirlar.Select(s => s.StokKod?.Trim() ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (stokKodlar.Any(string.IsNullOrEmpty))
            throw new GecersizTeklifException("Stok kodu boş olamaz.");

        var vergiPntrMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // One parameter per distinct code (@sk0, @sk1, …) fills the IN list, so codes never enter
        // the SQL text.
        var prms = stokKodlar.Select((_, i) => $"@sk{i}").ToList();
        await using (var cmd = new SqlCommand(
            $"SELECT sto_kod, sto_toptan_vergi, sto_perakende_vergi FROM dbo.STOKLAR WHERE sto_kod IN ({string.Join(", ", prms)})", conn))
        {
            for (int i = 0; i < stokKodlar.Count; i++)
                cmd.Parameters.AddWithValue($"@sk{i}", stokKodlar[i]);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var sto = r["sto_kod"]?.ToString()?.Trim() ?? string.Empty;
                var tv = r.GetInt32OrZero("sto_toptan_vergi");
                var pv = r.GetInt32OrZero("sto_perakende_vergi");
                // The wholesale tax pointer is used when it is above 0; otherwise the retail one
                // is. Keys are trimmed and looked up case-insensitively.
                vergiPntrMap[sto] = tv > 0 ? tv : pv;
            }
        }

        // Every requested code must have a STOKLAR row, which lets the loop below index
        // vergiPntrMap directly.
        var eksik = stokKodlar.Where(k => !vergiPntrMap.ContainsKey(k)).ToList();
        if (eksik.Count > 0)
            throw new GecersizTeklifException("Stok bulunamadı: " + string.Join(", ", eksik));

        // The customer stored on the quote wins; the request's CariKod is used only when the rows
        // carried none.
        var cariKod = teklifCari.Length > 0 ? teklifCari : req.CariKod;
        var islemler = new List<DuzenlemeIslemi>();
        var mevcutMap = mevcut.ToDictionary(m => m.SatirNo);
        // Row numbers the client kept; existing rows missing from this set are candidates for
        // deletion.
        var istenenNolar = req.Satirlar.Where(s => s.SatirNo.HasValue).Select(s => s.SatirNo!.Value).ToHashSet();
        int logMaxSatirNo = -1;
        await using (var cmd = new SqlCommand(
            "SELECT ISNULL(MAX(satirno), -1) FROM dbo.APP_TEKLIF_DUZENLEME_LOG WHERE seri = @seri AND sira = @sira", conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            var sonuc = await cmd.ExecuteScalarAsync();
            if (sonuc != null && sonuc != DBNull.Value)
                logMaxSatirNo = Convert.ToInt32(sonuc);
        }
        // New row numbers start above both existing rows and logged row numbers. Example: existing
        // max 4, log max 7, so inserts get 8, 9 and so on, and numbers already in the log are not
        // reused.
        int maxSatirNo = Math.Max(mevcut.Count == 0 ? -1 : mevcut.Max(m => m.SatirNo), logMaxSatirNo);
        int yeniSatirNo = maxSatirNo + 1;
        decimal genelToplam = 0m;
        int devamSira = 0;
        var eslesmisPermutasyon = new List<(int satirNo, string stok)>();
        int? depoNo = null;

        for (int i = 0; i < req.Satirlar.Count; i++)
        {
            var satir = req.Satirlar[i];
            var stok = satir.StokKod.Trim();
            // Validation happens per row inside the loop. The first bad row throws while nothing
            // has been written yet.
            if (satir.Miktar <= 0) throw new GecersizTeklifException("Miktar 0'dan büyük olmalı.");
            if (satir.BirimFiyat < 0) throw new GecersizTeklifException("Birim fiyat negatif olamaz.");

            int tv = vergiPntrMap[stok];
            var (brut, iskontolar, tutar, kdv) = SatirHesapla(satir.BirimFiyat, satir.Miktar, satir.IskontoOranlari, tv);
            // The grand total adds each row's net amount plus VAT, including rows left unchanged.
            genelToplam += tutar + kdv;

            var hesap = new HesaplananSatir(i, stok, satir.BirimFiyat, satir.Miktar, brut, iskontolar,
                kdv, tv, TeklifRepoExt.Ilk50((satir.Aciklama ?? "").Trim()));

            // A SatirNo found among existing rows means update. A missing or unknown SatirNo means
            // insert under a fresh number.
            if (satir.SatirNo.HasValue && mevcutMap.TryGetValue(satir.SatirNo.Value, out var eski))
            {
                eslesmisPermutasyon.Add((satir.SatirNo.Value, stok));
                // The comparison uses stock code (case-sensitive), quantity, unit price and
                // discount total. Example: "abc" versus "ABC" counts as changed. An unchanged row
                // adds no step but stays in the permutation list.
                bool aynı = eski.Stok == stok && eski.Miktar == satir.Miktar
                            && eski.BFiyat == satir.BirimFiyat && eski.IskToplam == iskontolar.Sum();
                if (aynı) continue;
                // devamSira increments for every step, giving all steps one running order.
                islemler.Add(DuzenlemeGuncelleIslemi(hesap, satir.SatirNo.Value, devamSira++,
                    DegisiklikDetay(eski, stok, satir.Miktar, satir.BirimFiyat, iskontolar.Sum())));
            }
            else
            {
                // The depot setting is read only when the first insert appears. With no inserts it
                // stays null and 0 is passed on.
                depoNo ??= AyarGerekli<int>(o => o.DepoNoGerekli());
                int yeni = yeniSatirNo++;
                eslesmisPermutasyon.Add((yeni, stok));
                islemler.Add(DuzenlemeEkleIslemi(hesap, yeni, devamSira++, $"yeni: {satir.Miktar:0.##} × {satir.BirimFiyat:0.00}"));
            }
        }

        // İstemci gördüğü satırların listesini gönderdiyse yalnız o listedeki eksik satırlar silinir;
        // liste gönderilmediyse istekte bulunmayan tüm mevcut satırlar silinir.
        var gorunenNolar = req.GorunenSatirNolar != null && req.GorunenSatirNolar.Count > 0
            ? req.GorunenSatirNolar.ToHashSet()
            : null;
        // Example: existing rows 1, 2 and 3, and the request keeps 1. With visible list {2}, only
        // row 2 is deleted. Without a list, rows 2 and 3 are deleted.
        bool silinenVar = false;
        foreach (var silinecek in mevcut.Where(m => !istenenNolar.Contains(m.SatirNo)))
            if (gorunenNolar == null || gorunenNolar.Contains(silinecek.SatirNo))
            {
                silinenVar = true;
                islemler.Add(DuzenlemeSilIslemi(silinecek.SatirNo, silinecek.Stok, devamSira++,
                    $"kalem çıkarıldı: {silinecek.Miktar:0.##} × {silinecek.BFiyat:0.00}"));
            }

        // Reorder steps are derived from the matched (row number, stock) pairs in request order,
        // numbered onward from devamSira.
        var siraPermutasyonu = await SiraPermutasyonIslemleriAsync(conn, seri, sira, eslesmisPermutasyon, devamSira);
        // The bump step is added only when rows are deleted or reordered, and it is placed before
        // the reorder steps.
        if (silinenVar || siraPermutasyonu.Count > 0)
            islemler.Add(new DuzenlemeIslemi(DuzenlemeLastupBumpSql, Array.Empty<(string, object)>()));
        islemler.AddRange(siraPermutasyonu);

        // The note is written whenever it is non-null, including an empty string.
        if (req.EvrakNotu != null)
            islemler.Add(new DuzenlemeIslemi(EvrakNotuYazSql(), EvrakNotuParametreleri(req.EvrakNotu)));

        await DuzenlemeYazAsync(conn, seri, sira, cariKod, mikroKulNo, req.SrmrkKodu,
            kullaniciAdi, kullaniciId, depoNo.GetValueOrDefault(), islemler);

        // SatirSayisi counts all request rows. The total is rounded to 2 places away from zero, so
        // 10.005 becomes 10.01.
        return new TeklifOlusturResponse
        {
            Seri = seri,
            Sira = sira,
            SatirSayisi = req.Satirlar.Count,
            GenelToplam = Math.Round(genelToplam, 2, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// Lists only the fields that differ, joined by "; ". The fixed text is the fallback when
    /// nothing differs.
    /// </summary>
    private static string DegisiklikDetay(MevcutSatir esk, string yeniStok, decimal yeniMiktar, decimal yeniFiyat, decimal yeniIskToplam)
    {
        var parcalar = new List<string>();
        if (esk.Stok != yeniStok) parcalar.Add($"stok {esk.Stok}→{yeniStok}");
        if (esk.Miktar != yeniMiktar) parcalar.Add($"miktar {esk.Miktar:0.##}→{yeniMiktar:0.##}");
        if (esk.BFiyat != yeniFiyat) parcalar.Add($"fiyat {esk.BFiyat:0.00}→{yeniFiyat:0.00}");
        if (esk.IskToplam != yeniIskToplam) parcalar.Add($"iskonto {esk.IskToplam:0.00}→{yeniIskToplam:0.00}");
        return parcalar.Count > 0 ? string.Join("; ", parcalar) : "güncellendi";
    }

    public async Task<IReadOnlyList<TeklifDuzenleLogDto>> GetDuzenlemeLogAsync(string? seri, int? sira, int? limit)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // The limit defaults to 200 and is clamped to between 1 and SiraYorungePayi. The clamped
        // integer goes straight into TOP, while seri and sira are bound as parameters.
        int ust = Math.Clamp(limit ?? 200, 1, SiraYorungePayi);
        var filtreler = new List<string>();
        if (!string.IsNullOrWhiteSpace(seri)) filtreler.Add("seri = @seri");
        if (sira != null) filtreler.Add("sira = @sira");
        // Filters are joined with AND. With none, the newest log entries of every quote are
        // returned.
        string where = filtreler.Count > 0 ? "WHERE " + string.Join(" AND ", filtreler) : "";
        await using var cmd = new SqlCommand($@"
            SELECT TOP {ust} id, seri, sira, satirno, stok_kod, aksiyon, detay, kullanici_adi, olusturma_t
            FROM dbo.APP_TEKLIF_DUZENLEME_LOG {where}
            ORDER BY id DESC", conn);
        if (!string.IsNullOrWhiteSpace(seri)) cmd.Parameters.AddWithValue("@seri", seri);
        if (sira != null) cmd.Parameters.AddWithValue("@sira", sira.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var liste = new List<TeklifDuzenleLogDto>();
        while (await r.ReadAsync())
        {
            DateTime? zaman = null;
            if (r["olusturma_t"] != DBNull.Value)
                zaman = DateTime.SpecifyKind(Convert.ToDateTime(r["olusturma_t"]), DateTimeKind.Utc);
            liste.Add(new TeklifDuzenleLogDto
            {
                Id = Convert.ToInt64(r["id"]),
                Seri = r["seri"]?.ToString(),
                Sira = r.GetInt32OrZero("sira"),
                SatirNo = r.GetInt32OrZero("satirno"),
                StokKod = r["stok_kod"]?.ToString()?.Trim(),
                Aksiyon = r["aksiyon"]?.ToString(),
                Detay = r["detay"]?.ToString(),
                KullaniciAdi = r["kullanici_adi"]?.ToString(),
                Zaman = zaman
            });
        }
        return liste;
    }

    /// <summary>
    /// Always returns EvrakNotuSatirSayisi strings, padded with empty ones. Line endings are
    /// normalised, blank lines skipped, each line trimmed and cut to EvrakNotuSatirUzunluk, and
    /// extra lines dropped. Example: "a\r\n\r\n b " gives "a", "b", then empties.
    /// </summary>
    private static string[] EvrakNotuSatirlari(string? notu)
    {
        var satirlar = new string[EvrakNotuSatirSayisi];
        for (int i = 0; i < satirlar.Length; i++)
            satirlar[i] = "";
        if (string.IsNullOrWhiteSpace(notu))
            return satirlar;
        var parcalar = notu.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int k = 0;
        foreach (var p in parcalar)
        {
            if (k >= EvrakNotuSatirSayisi)
                break;
            var s = p.Trim();
            if (s.Length == 0)
                continue;
            satirlar[k++] = s.Length > EvrakNotuSatirUzunluk ? s.Substring(0, EvrakNotuSatirUzunluk) : s;
        }
        return satirlar;
    }
}
