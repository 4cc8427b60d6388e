/*
 * Issues a VAT-discount debit note in the X series against a customer invoice, either as a
 * read-only preview or as a real write. Both paths call PlanCikarAsync. It reads the invoice legs
 * and checks them in a fixed order: one account that passes GrKoduMu, not a return, one
 * responsibility center, one date and a positive amount. It then checks that the account card is
 * live, that no matching note exists and that a template note exists, and stops at the first
 * failure. The preview maps the plan to a response without a transaction. The apply path reserves
 * the next X number under a range lock, rebuilds the plan inside the same transaction and copies
 * the template row on the server with the new values.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fatura KDV İndirimi: müşteriye satış faturasının KDV'sinin yarısı kadar
/// Borç Dekontu (X serisi) kesilir.
///
/// • Dekont tarihi ve tutarı KdvIndirimiHesabi'na göre faturadan hesaplanır.
/// • Sorumluluk merkezi ve cari faturayla aynı.
/// • Dekont, aynı serideki son 'KDV indirimi' dekontu şablon alınarak yazılır.
/// İade faturası bu işlemin konusu değildir.
/// </summary>
public sealed class KdvIndirimiRepository : IKdvIndirimiRepository
{
    /// <summary>
    /// Used by both entry points; each call opens its own connection and disposes it at the end of
    /// the call.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through CurrentValue on every apply, so a changed stamping rule takes effect without
    /// restarting.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;

    public KdvIndirimiRepository(SqlConnectionFactory connectionFactory, IOptionsMonitor<MikroDamgaKurali> damga)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
    }

    /// <summary>
    /// Runs the same plan as UygulaAsync but with no transaction and no locks, so a later apply can
    /// still be blocked, for example by a note written in between. When the plan is blocked early,
    /// fields such as DekontTarihi or CariUnvan stay null in the response.
    /// </summary>
    public async Task<KdvIndirimiOnizleme> OnizleAsync(KdvIndirimiIstek istek, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var plan = await PlanCikarAsync(conn, null, istek, ct);
        return new KdvIndirimiOnizleme
        {
            FaturaSeri = plan.Seri,
            FaturaSira = plan.Sira,
            FaturaTarihi = plan.FaturaTarihi,
            FaturaKdv = plan.FaturaKdv,
            DekontTutar = plan.Tutar,
            DekontTarihi = plan.DekontTarihi,
            CariKod = plan.CariKod,
            CariUnvan = plan.CariUnvan,
            SorumlulukMerkezi = plan.Srmrk,
            Uygulanabilir = plan.Engel == null,
            EngelNedeni = plan.Engel,
            Uyarilar = plan.Uyarilar,
            MevcutDekont = plan.MevcutDekont
        };
    }

    public async Task<KdvIndirimiSonuc> UygulaAsync(KdvIndirimiIstek istek, int kullaniciId, string kullaniciAdi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Resolved before the transaction begins, so a user without a Mikro number fails before
        // any lock is taken.
        var mikroKullanici = await MikroKullaniciNoAsync(conn, kullaniciId, ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // With XACT_ABORT on, any runtime error inside the write batch makes SQL Server roll
            // back the whole transaction rather than leave a half-finished statement behind.
            await using (var setCmd = new SqlCommand("SET XACT_ABORT ON;", conn, tx))
                await setCmd.ExecuteNonQueryAsync(ct);

            // The number is reserved before the plan is built on purpose. The UPDLOCK/HOLDLOCK
            // range lock makes a second concurrent apply wait here until this one commits. Its
            // plan then finds this note in the duplicate check instead of writing a second one.
            var dekontSira = await SiraAlAsync(conn, tx, ct);
            var plan = await PlanCikarAsync(conn, tx, istek, ct);
            // The plan is checked again inside the transaction because the preview the user saw
            // may be out of date.
            if (plan.Engel != null)
            {
                // After this rollback the transaction no longer has a connection, so the catch
                // block below does not try to roll it back a second time.
                await tx.RollbackAsync(ct);
                throw new KdvIndirimiException(plan.EngelNeden, plan.Engel);
            }

            var guid = Guid.NewGuid();
            await DekontYazAsync(conn, tx, plan, guid, dekontSira, mikroKullanici, ct);
            await tx.CommitAsync(ct);

            return new KdvIndirimiSonuc
            {
                FaturaSeri = plan.Seri,
                FaturaSira = plan.Sira,
                FaturaKdv = plan.FaturaKdv,
                DekontSeri = "X",
                DekontSira = dekontSira,
                DekontTarihi = plan.DekontTarihi!.Value,
                Tutar = plan.Tutar,
                CariKod = plan.CariKod,
                SorumlulukMerkezi = plan.Srmrk
            };
        }
        catch
        {
            // Connection becomes null once the transaction has ended, either through the explicit
            // rollback above or through a server-side abort under XACT_ABORT. Calling
            // RollbackAsync then would throw and hide the original exception.
            if (tx.Connection != null)
                await tx.RollbackAsync(ct);
            throw;
        }
    }

    // ------------------------------------------------------------------ plan

    private sealed class Plan
    {
        /// <summary>
        /// Engel set to non-null is the single signal that the plan cannot be applied; EngelNeden
        /// keeps the matching reason code for the exception.
        /// </summary>
        public string? Engel { get; private set; }
        public KdvIndirimiNeden EngelNeden { get; private set; }

        public void Engelle(KdvIndirimiNeden neden, string mesaj)
        {
            if (Engel != null) return; // ilk sebep kazanır
            Engel = mesaj;
            EngelNeden = neden;
        }

        public string? Seri { get; set; }
        public int Sira { get; set; }
        public DateTime? FaturaTarihi { get; set; }
        public decimal FaturaKdv { get; set; }
        public decimal Tutar { get; set; }
        public DateTime? DekontTarihi { get; set; }
        public string? CariKod { get; set; }
        public string? CariUnvan { get; set; }
        public string? Srmrk { get; set; }
        public string? MevcutDekont { get; set; }
        /// <summary>
        /// Guid of the existing row that the write copies; null here blocks the plan.
        /// </summary>
        public Guid? SablonGuid { get; set; }
        /// <summary>
        /// Warnings never block the plan; they are only passed on to the preview.
        /// </summary>
        public List<string> Uyarilar { get; } = new();
    }

    /// <summary>Plan çıkarımı: evrak → faturanın KDV toplamı → dekont tutarı/tarihi → bağlam (cari ünvanı, mükerrer, şablon).</summary>
    private async Task<Plan> PlanCikarAsync(SqlConnection conn, SqlTransaction? tx, KdvIndirimiIstek istek, CancellationToken ct)
    {
        // Null series input becomes an empty string, so the query below matches documents whose
        // series is empty.
        var plan = new Plan
        {
            Seri = (istek.Seri ?? string.Empty).Trim(),
            Sira = istek.Sira
        };
        // Zero or negative numbers are rejected before any database call.
        if (istek.Sira <= 0)
        {
            plan.Engelle(KdvIndirimiNeden.GecersizIstek, "Fatura sıra numarası geçersiz.");
            return plan;
        }

        // Sets with a case-insensitive comparer let the loop count distinct values across all
        // legs, so legs that differ only by case or by spaces around the code count as one.
        var cariler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merkezler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tarihler = new HashSet<DateTime>();
        var bacak = 0;
        var iade = false;
        decimal kdv = 0;

        // Reads every non-cancelled leg of the document with type 63 and this series and number;
        // the loop adds up their VAT.
        await using (var cmd = Komut(conn, tx, @"
            SELECT cha_kod, cha_srmrkkodu, cha_tarihi,
                   CAST(cha_normal_Iade AS INT)         AS iade,
                   CAST(cha_kdv_toplam AS DECIMAL(19,4)) AS kdv
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira
              AND cha_evrak_tip = @tip AND cha_iptal = 0"))
        {
            cmd.Parameters.AddWithValue("@seri", plan.Seri);
            cmd.Parameters.AddWithValue("@sira", plan.Sira);
            cmd.Parameters.AddWithValue("@tip", 63);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                bacak++;
                var kod = reader.GetStringOrNull("cha_kod")?.Trim();
                if (!string.IsNullOrEmpty(kod)) cariler.Add(kod);
                var srm = reader.GetStringOrNull("cha_srmrkkodu")?.Trim();
                // A missing center is stored as an empty string, not skipped. Legs with "M1" and
                // null give {"M1", ""}, a count of 2, so Srmrk stays null and the
                // different-centers message below is chosen.
                merkezler.Add(srm ?? string.Empty);
                // Only the date part is kept, so legs stamped at different times on the same day
                // still count as one date.
                if (reader.GetDateTimeOrNull("cha_tarihi") is { } t) tarihler.Add(t.Date);
                if (reader.GetInt32OrZero("iade") == 1) iade = true;
                kdv += reader.GetDecimalOrZero("kdv");
            }
        }

        if (bacak == 0)
        {
            plan.Engelle(KdvIndirimiNeden.Bulunamadi, "Satış faturası bulunamadı ya da iptal edilmiş.");
            return plan;
        }

        // Rounded once after summing. Legs of 10.0025 and 5.0025 add to 15.005, which becomes
        // 15.01 with AwayFromZero.
        plan.FaturaKdv = Math.Round(kdv, 2, MidpointRounding.AwayFromZero);
        plan.CariKod = cariler.Count == 1 ? cariler.First() : null;
        plan.Srmrk = merkezler.Count == 1 ? merkezler.First() : null;
        plan.FaturaTarihi = tarihler.Count == 1 ? tarihler.First() : null;

        // The checks run in this order and each one returns at once, so only the first failing
        // reason is ever reported.
        if (cariler.Count != 1)
        {
            plan.Engelle(KdvIndirimiNeden.FaturaUygunDegil, "Faturanın cari bacakları farklı carilerde görünüyor; işlem güvenli değil.");
            return plan;
        }
        if (!MusteriGrCiftleri.GrKoduMu(plan.CariKod))
        {
            plan.Engelle(KdvIndirimiNeden.GecersizIstek, "KDV indirimi yalnız GR carilerinde yapılır; " + plan.CariKod + " bir GR carisi değil.");
            return plan;
        }
        if (iade)
        {
            plan.Engelle(KdvIndirimiNeden.FaturaUygunDegil, "İade faturasında bu işlem yapılmaz (iade için Borç Dekontu 'KDV indirimi İADE' gerekir).");
            return plan;
        }
        if (string.IsNullOrWhiteSpace(plan.Srmrk))
        {
            plan.Engelle(KdvIndirimiNeden.FaturaUygunDegil, merkezler.Count > 1
                ? "Faturanın bacakları farklı sorumluluk merkezlerinde (müşterilerde) görünüyor; işlem güvenli değil."
                : "Faturada sorumluluk merkezi (müşteri) yok; dekontun hangi müşteriye yazılacağı belirsiz.");
            return plan;
        }
        if (plan.FaturaTarihi is not { } tarih)
        {
            plan.Engelle(KdvIndirimiNeden.FaturaUygunDegil, "Faturanın bacaklarında farklı tarihler var; dekont tarihi belirlenemiyor.");
            return plan;
        }
        plan.DekontTarihi = KdvIndirimiHesabi.DekontTarihi(tarih);
        plan.Tutar = KdvIndirimiHesabi.DekontTutari(plan.FaturaKdv);
        // Covers both zero or negative VAT and an amount that rounds to nothing. The message is
        // chosen from FaturaKdv to say which of the two applies.
        if (plan.Tutar <= 0m)
        {
            plan.Engelle(KdvIndirimiNeden.FaturaUygunDegil, plan.FaturaKdv <= 0m
                ? "Faturada KDV yok; indirilecek bir tutar çıkmıyor."
                : "KDV tutarının yarısı bir kuruşun altında kalıyor; dekont yazılmaz.");
            return plan;
        }

        // Cari bilgisi (onay ekranı için) + kartın iptal olmadığı doğrulaması.
        await using (var cmd = Komut(conn, tx, @"
            SELECT cari_unvan1, CAST(cari_iptal AS INT) AS iptal
            FROM dbo.CARI_HESAPLAR WHERE cari_kod = @kod"))
        {
            // This and the later queries run in the caller's transaction when there is one, so
            // during an apply they see the same locked state.
            cmd.Parameters.AddWithValue("@kod", plan.CariKod);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                plan.Engelle(KdvIndirimiNeden.GecersizIstek, "Cari kartı bulunamadı: " + plan.CariKod + ".");
                return plan;
            }
            plan.CariUnvan = reader.GetStringOrNull("cari_unvan1")?.Trim();
            if (reader.GetInt32OrZero("iptal") == 1)
            {
                plan.Engelle(KdvIndirimiNeden.GecersizIstek, "Cari kartı iptal edilmiş: " + plan.CariKod + ".");
                return plan;
            }
        }

        // Aynı cari/merkez/tarih/tutar için daha önce kesilmiş KDV indirimi dekontu var mı?
        await using (var cmd = Komut(conn, tx, @"
            SELECT TOP 1 cha_evrakno_sira
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrak_tip = @etip AND cha_evrakno_seri = @dseri AND cha_iptal = 0
              AND cha_kod = @kod AND cha_srmrkkodu = @srm AND cha_tarihi = @tarih
              AND cha_aciklama LIKE N'KDV ind%'
              AND ABS(cha_meblag - @tutar) < 0.005
            ORDER BY cha_evrakno_sira DESC"))
        {
            // Matches on the note's own date and amount, not the invoice date. LIKE 'KDV ind%'
            // also catches hand-entered variants of the text. With the 0.005 tolerance, a stored
            // 12.50 still matches a computed 12.50 despite decimal scale differences.
            cmd.Parameters.AddWithValue("@etip", 32);
            cmd.Parameters.AddWithValue("@dseri", "X");
            cmd.Parameters.AddWithValue("@kod", plan.CariKod);
            cmd.Parameters.AddWithValue("@srm", plan.Srmrk);
            cmd.Parameters.AddWithValue("@tarih", plan.DekontTarihi!.Value);
            cmd.Parameters.Add(Para("@tutar", plan.Tutar));
            var bulunan = await cmd.ExecuteScalarAsync(ct);
            if (bulunan is not null and not DBNull)
            {
                // Of several matches, the highest number is reported because of the DESC ordering.
                plan.MevcutDekont = KdvIndirimiHesabi.EvrakNo("X", Convert.ToInt32(bulunan));
                plan.Engelle(KdvIndirimiNeden.ZatenVar, "Bu fatura için KDV indirimi dekontu zaten kesilmiş görünüyor (" + plan.MevcutDekont + ").");
                return plan;
            }
        }

        // Looked up only after the duplicate check, so an existing note is reported as ZatenVar
        // even when no template exists.
        plan.SablonGuid = await SablonOkuAsync(conn, tx, ct);
        if (plan.SablonGuid is null)
        {
            plan.Engelle(KdvIndirimiNeden.SablonYok,
                "Şablon alınacak 'KDV indirimi' dekontu (X serisi) bulunamadı; ilk dekontu Mikro'dan elle girin.");
            return plan;
        }

        // A future date only adds a warning; the note is still written.
        if (plan.DekontTarihi!.Value > BugunTr())
            plan.Uyarilar.Add("Dekont tarihi bugünden ileri (faturanın ertesi günü).");

        return plan;
    }

    /// <summary>Şablon: X serisindeki, iptal edilmemiş en son 'KDV indirimi' borç dekontu.</summary>
    private static async Task<Guid?> SablonOkuAsync(SqlConnection conn, SqlTransaction? tx, CancellationToken ct)
    {
        // Rows written by this code get cha_Hash = 0 in YazmaSql, and this query requires cha_Hash
        // <> 0, so the template is always a note that was not written by this code. It also needs
        // the exact text 'KDV indirimi', and the newest creation date wins, with the higher number
        // breaking ties.
        await using var cmd = Komut(conn, tx, @"
            SELECT TOP 1 cha_Guid
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrak_tip = @etip AND cha_evrakno_seri = @dseri AND cha_iptal = 0
              AND cha_tip = 1 AND cha_cinsi = 5 AND cha_fis_sirano = 0 AND cha_Hash <> 0
              AND cha_aciklama = @aciklama
            ORDER BY cha_create_date DESC, cha_evrakno_sira DESC");
        cmd.Parameters.AddWithValue("@etip", 32);
        cmd.Parameters.AddWithValue("@dseri", "X");
        cmd.Parameters.AddWithValue("@aciklama", "KDV indirimi");
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return sonuc is Guid g ? g : null;
    }

    private static async Task<int> SiraAlAsync(SqlConnection conn, SqlTransaction? tx, CancellationToken ct)
    {
        // The filter has no cha_iptal condition, so cancelled notes still count and their numbers
        // are not reused. An empty series gives MAX NULL, then 0 + 1 = 1.
        await using var cmd = new SqlCommand(@"
            SELECT ISNULL(MAX(cha_evrakno_sira), 0) + 1
            FROM dbo.CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
            WHERE cha_evrakno_seri = @dseri AND cha_evrak_tip = @etip", conn, tx);
        cmd.Parameters.AddWithValue("@dseri", "X");
        cmd.Parameters.AddWithValue("@etip", 32);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(sonuc ?? 1);
    }

    // Şablon satırı sunucu tarafında tüm sütunlarıyla kopyalanır, sonra
    // belge-kimliği + yaratıcı/tarih + hash=0 + tutar/tarih/cari/merkez değişir;
    // son SELECT yazılan satırı doğrular.
    internal const string YazmaSql = @"
SET NOCOUNT ON;

DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());      -- Mikro yerel TR (UTC+3)

SELECT * INTO #y FROM dbo.CARI_HESAP_HAREKETLERI WHERE cha_Guid = @sablon;

UPDATE #y SET
    cha_Guid = @guid,
    cha_create_user = @mu, cha_create_date = @now,
    cha_lastup_user = @mu, cha_lastup_date = @now,
    cha_iptal = 0, cha_hidden = 0, cha_kilitli = 0, cha_degisti = 0,
    cha_Hash = 0,
    cha_evrakno_seri = @dseri, cha_evrakno_sira = @sira, cha_satir_no = 0,
    cha_tarihi = @tarih, cha_belge_tarih = @tarih, cha_belge_no = N'',
    cha_kod = @kod, cha_srmrkkodu = @srm,
    cha_karsisrmrkkodu = N'', cha_satici_kodu = N'', cha_projekodu = N'',
    cha_trefno = N'', cha_uuid = N'', cha_ebelgeno_seri = N'', cha_ebelgeno_sira = 0,
    cha_meblag = @tutar, cha_aciklama = @aciklama;

DECLARE @cols nvarchar(max);
SELECT @cols = STRING_AGG(CAST(QUOTENAME(c.name) AS nvarchar(max)), N', ') WITHIN GROUP (ORDER BY c.column_id)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.CARI_HESAP_HAREKETLERI') AND c.is_computed = 0;

DECLARE @ins nvarchar(max) =
    N'INSERT INTO dbo.CARI_HESAP_HAREKETLERI (' + @cols + N') SELECT ' + @cols + N' FROM #y;';
EXEC sp_executesql @ins;

DROP TABLE #y;

SELECT COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI
WHERE cha_Guid = @guid AND cha_kod = @kod AND cha_evrak_tip = 32 AND cha_evrakno_seri = @dseri
  AND cha_evrakno_sira = @sira AND cha_iptal = 0;";

    /// <summary>
    /// YazmaSql copies the template row into #y, overwrites identity, audit, date, account, center
    /// and amount columns, and inserts it with a column list built from sys.columns without
    /// computed columns, which cannot be inserted. If the template row is gone by now, #y is empty,
    /// nothing is inserted and the final count is 0.
    /// </summary>
    private static async Task DekontYazAsync(SqlConnection conn, SqlTransaction tx, Plan plan, Guid guid, int dekontSira, int mikroKullanici, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(YazmaSql, conn, tx);
        cmd.Parameters.AddWithValue("@sablon", plan.SablonGuid!.Value);
        cmd.Parameters.AddWithValue("@guid", guid);
        cmd.Parameters.AddWithValue("@mu", mikroKullanici);
        cmd.Parameters.AddWithValue("@dseri", "X");
        cmd.Parameters.AddWithValue("@sira", dekontSira);
        cmd.Parameters.AddWithValue("@tarih", plan.DekontTarihi!.Value);
        cmd.Parameters.AddWithValue("@kod", plan.CariKod);
        cmd.Parameters.AddWithValue("@srm", plan.Srmrk);
        cmd.Parameters.AddWithValue("@aciklama", "KDV indirimi");
        cmd.Parameters.Add(Para("@tutar", plan.Tutar));
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // Anything other than exactly one matching row throws, and the catch in UygulaAsync rolls
        // the transaction back.
        if (Convert.ToInt32(sonuc ?? 0) != 1)
            throw new KdvIndirimiException(KdvIndirimiNeden.FaturaUygunDegil, "Dekont yazılamadı (satır doğrulaması tutmadı); işlem geri alındı.");
    }

    /// <summary>
    /// Lets the same query code run both in the preview, where there is no transaction, and inside
    /// the apply transaction.
    /// </summary>
    private static SqlCommand Komut(SqlConnection conn, SqlTransaction? tx, string sql)
        => tx != null ? new SqlCommand(sql, conn, tx) : new SqlCommand(sql, conn);

    /// <summary>
    /// Fixes the parameter at decimal(18,2) instead of letting the driver infer a type from the
    /// value. The duplicate comparison and the written amount therefore both use two decimals.
    /// </summary>
    private static SqlParameter Para(string ad, decimal deger) => new(ad, SqlDbType.Decimal)
    {
        Precision = 18,
        Scale = 2,
        Value = deger
    };

    // "Bugün" = TR günü (UTC+3).
    private static DateTime BugunTr()
    {
        // A fixed +3 hour offset from UTC, the same as @now in YazmaSql. At 22:30 UTC the result
        // is already the next day.
        var trNow = DateTime.UtcNow.AddHours(3);
        return trNow.Date;
    }

    /// <summary>
    /// API kullanıcısının Mikro kullanıcı numarası; eşleşme yoksa işlem durur.
    /// </summary>
    private async Task<int> MikroKullaniciNoAsync(SqlConnection conn, int kullaniciId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT mikro_kullanici_no FROM dbo.APP_KULLANICILAR WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", kullaniciId);
        var deger = await cmd.ExecuteScalarAsync(ct);
        // A missing user row and a NULL column both become null. Convert.ToInt16 throws if the
        // stored number does not fit in a short.
        short? tanimli = deger is null or DBNull ? null : Convert.ToInt16(deger);
        // A null result from the configured rule ends the call with YetkiYokException before any
        // transaction is opened.
        return _damga.CurrentValue.KisiYoksaTeknoOtomasyonu(tanimli)
            ?? throw new YetkiYokException(
                "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");
    }
}
