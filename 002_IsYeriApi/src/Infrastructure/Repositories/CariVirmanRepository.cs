/*
 * Plans and writes a two-line transfer between a customer card and a supplier card in the
 * CARI_HESAP_HAREKETLERI ledger table. The preview (OnizleAsync) and the apply path (UygulaAsync)
 * both run PlanCikarAsync. It checks the input, reads both cards and their balances, derives the
 * direction and amount when needed, collects warnings and looks for an identical transfer written
 * in the last 15 minutes. The first failure is stored on the Plan and ends planning. Apply opens a
 * transaction and takes the next document sequence under lock before planning. It then copies an
 * existing template line into a credit line and a debit line with YazmaSql, and commits only when
 * exactly two matching lines are confirmed.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Keeps no per-request state; each public call opens its own connection, and every command in that
/// call shares it.
/// </summary>
public sealed class CariVirmanRepository : ICariVirmanRepository
{
    SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// CurrentValue is read on each apply, so option changes take effect without rebuilding the
    /// repository.
    /// </summary>
    IOptionsMonitor<MikroDamgaKurali> _damga;
    // Şablon satırı iki kez kopyalanır (0. satır alacak, 1. satır borç), hesaplanan kolonlar hariç tabloya eklenir;
    // sonda doğru yazılan satırlar sayılır.
    internal const string YazmaSql = @"
SET NOCOUNT ON;

DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());      -- Mikro yerel TR (UTC+3)

SELECT *, CAST(0 AS int) AS rn INTO #y FROM dbo.CARI_HESAP_HAREKETLERI WHERE cha_Guid = @sablon;
INSERT INTO #y SELECT s.*, 1 FROM dbo.CARI_HESAP_HAREKETLERI s WHERE s.cha_Guid = @sablon;

UPDATE #y SET
    cha_Guid = CASE rn WHEN 0 THEN @guid0 ELSE @guid1 END,
    cha_create_user = @mu, cha_create_date = @now,
    cha_lastup_user = @mu, cha_lastup_date = @now,
    cha_iptal = 0, cha_hidden = 0, cha_kilitli = 0, cha_degisti = 0,
    cha_Hash = 0,
    cha_evrak_tip = @etip, cha_evrakno_seri = @seri, cha_evrakno_sira = @sira, cha_satir_no = rn,
    cha_tip = CASE rn WHEN 0 THEN 1 ELSE 0 END,                  -- 0. satir ALACAK, 1. satir BORC
    cha_kod = CASE rn WHEN 0 THEN @alacakKod ELSE @borcKod END,
    cha_tarihi = @tarih, cha_belge_tarih = @tarih, cha_belge_no = N'',
    cha_srmrkkodu = N'', cha_karsisrmrkkodu = N'', cha_satici_kodu = N'', cha_projekodu = N'',
    cha_trefno = N'', cha_uuid = N'', cha_ebelgeno_seri = N'', cha_ebelgeno_sira = 0,
    cha_meblag = @tutar, cha_aciklama = @aciklama;

ALTER TABLE #y DROP COLUMN rn;

DECLARE @cols nvarchar(max);
SELECT @cols = STRING_AGG(CAST(QUOTENAME(c.name) AS nvarchar(max)), N', ') WITHIN GROUP (ORDER BY c.column_id)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.CARI_HESAP_HAREKETLERI') AND c.is_computed = 0;

DECLARE @ins nvarchar(max) =
    N'INSERT INTO dbo.CARI_HESAP_HAREKETLERI (' + @cols + N') SELECT ' + @cols + N' FROM #y;';
EXEC sp_executesql @ins;

DROP TABLE #y;

SELECT COUNT(*) FROM dbo.CARI_HESAP_HAREKETLERI
WHERE cha_evrak_tip = @etip AND cha_evrakno_seri = @seri AND cha_evrakno_sira = @sira AND cha_iptal = 0
  AND ((cha_Guid = @guid0 AND cha_satir_no = 0 AND cha_tip = 1 AND cha_kod = @alacakKod)
    OR (cha_Guid = @guid1 AND cha_satir_no = 1 AND cha_tip = 0 AND cha_kod = @borcKod));";

    public CariVirmanRepository(SqlConnectionFactory connectionFactory, IOptionsMonitor<MikroDamgaKurali> damga)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
    }

    /// <summary>
    /// Runs the plan with no transaction and uygula false, so an automatic direction and a missing
    /// amount are accepted. A blocked plan is still returned, with Uygulanabilir false and the
    /// reason in EngelNedeni.
    /// </summary>
    public async Task<CariVirmanOnizleme> OnizleAsync(CariVirmanIstek istek, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // A null transaction makes Komut build commands without one, so preview reads are ordinary
        // autocommit reads.
        var plan = await PlanCikarAsync(conn, null, istek, uygula: false, ct);
        return plan.Onizleme();
    }

    /// <summary>
    /// Returns the written document, or throws CariVirmanException carrying the plan's block reason
    /// and message. Nothing is committed unless the written lines pass YazmaSql's final count
    /// check.
    /// </summary>
    public async Task<CariVirmanSonuc> UygulaAsync(
        CariVirmanIstek istek, int kullaniciId, string kullaniciAdi,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Resolved on the bare connection before the transaction starts, so a missing user mapping
        // throws before any lock is taken.
        var mikroKullanici = await MikroKullaniciNoAsync(conn, kullaniciId, ct);

        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // With XACT_ABORT ON, a runtime error in a later batch, including the dynamic INSERT,
            // aborts the whole transaction rather than leaving half the lines written.
            await using (var setCmd = new SqlCommand("SET XACT_ABORT ON;", conn, tx))
                await setCmd.ExecuteNonQueryAsync(ct);

            // Taken before planning so the UPDLOCK/HOLDLOCK range lock on the series is held to
            // commit; a concurrent apply waits here and then sees the first transfer in its
            // duplicate check.
            var sira = await SiraAlAsync(conn, tx, ct);

            // Planning inside the transaction makes the balances, duplicate check and template
            // read see the same locked state the write will use.
            var plan = await PlanCikarAsync(conn, tx, istek, uygula: true, ct);
            if (plan.Engel != null)
            {
                // Rolled back here so the thrown exception carries the plan's reason; the catch
                // below then finds the transaction finished and does not roll back again.
                await tx.RollbackAsync(ct);
                throw new CariVirmanException(plan.EngelNeden, plan.Engel);
            }

            // The first GUID goes to the credit line (row 0), the second to the debit line (row
            // 1), matching VirmanYazAsync's parameter order.
            await VirmanYazAsync(conn, tx, plan, Guid.NewGuid(), Guid.NewGuid(), sira, mikroKullanici, ct);
            await tx.CommitAsync(ct);

            return new CariVirmanSonuc
            {
                Seri = "X",
                Sira = sira,
                Tarih = plan.Tarih!.Value,
                Tutar = plan.Tutar,
                Aciklama = plan.Aciklama!,
                MusteriKod = plan.MusteriKod,
                TedarikciKod = plan.TedarikciKod,
                MusteriAlacak = plan.MusteriAlacak,
                MusteriBakiyeSonra = plan.MusteriBakiyeSonra,
                TedarikciBakiyeSonra = plan.TedarikciBakiyeSonra,
            };
        }
        catch
        {
            // Connection is null once the transaction has been committed or rolled back, so this
            // skips a second rollback after the explicit one above.
            if (tx.Connection != null)
                await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Önizleme de uygulama da bu tek planı çıkarır; fark (uygula) engel halinde transaction'ı düşürür.
    /// </summary>
    async Task<Plan> PlanCikarAsync(
        SqlConnection conn, SqlTransaction? tx, CariVirmanIstek istek, bool uygula, CancellationToken ct)
    {
        // Null codes become empty strings and whitespace is trimmed, so every later check and
        // query sees a non-null, trimmed code.
        var plan = new Plan
        {
            MusteriKod = (istek.MusteriKod ?? string.Empty).Trim(),
            TedarikciKod = (istek.TedarikciKod ?? string.Empty).Trim(),
        };

        // Checks run in a fixed order and each returns at its first failure, so a plan carries
        // exactly one reason.
        if (!CariVirmanHesabi.MusteriKoduMu(plan.MusteriKod))
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek,
                $"Müşteri kartı 120 ile başlamalı (girilen: {Bos(plan.MusteriKod)}).");
            return plan;
        }
        if (!CariVirmanHesabi.TedarikciKoduMu(plan.TedarikciKod))
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek,
                $"Tedarikçi kartı 320 ile başlamalı (girilen: {Bos(plan.TedarikciKod)}).");
            return plan;
        }

        // Uygulamada yön ve tutar, önizlemede gösterilen değerler olarak açıkça verilmeli.
        string? yon = CariVirmanHesabi.YonuCoz(istek.Yon);
        // YonuCoz returns null for unrecognised input; the values the code below branches on are
        // "otomatik", "musteri-alacak" and "musteri-borc".
        if (yon == null)
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek, "Yön geçersiz: " + istek.Yon + ".");
            return plan;
        }
        if (uygula && (yon == "otomatik" || istek.Tutar == null))
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek,
                "Uygulamada yön ve tutar açıkça verilmeli (önizlemede gösterilen değerler).");
            return plan;
        }

        // A blank description falls back to the same text SablonOkuAsync searches for.
        plan.Aciklama = string.IsNullOrWhiteSpace(istek.Aciklama)
            ? "120-320 AKTARIM"
            : istek.Aciklama.Trim();
        // The 127-character limit is measured after trimming.
        if (plan.Aciklama.Length > 127)
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek,
                "Açıklama en çok 127 karakter olabilir.");
            return plan;
        }

        // A missing date defaults to today at UTC+3; the time part is always dropped, and years
        // 2000 to 2100 inclusive pass.
        plan.Tarih = (istek.Tarih ?? BugunTr()).Date;
        if (plan.Tarih.Value.Year < 2000 || plan.Tarih.Value.Year > 2100)
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek, "Tarih geçersiz.");
            return plan;
        }

        // The limits below apply to the value returned by Kurus. A null amount matches neither
        // pattern, so it passes both checks and is derived later.
        decimal? girilenTutar = istek.Tutar == null ? null : CariVirmanHesabi.Kurus(istek.Tutar.Value);
        if (girilenTutar is <= 0)
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek, "Tutar sıfırdan büyük olmalı.");
            return plan;
        }
        // The upper bound is the largest value with two decimals that fits the decimal(18,2)
        // parameter built by Para.
        if (girilenTutar is > 999999999.99m)
        {
            plan.Engelle(CariVirmanNeden.GecersizIstek, "Tutar çok büyük; tek virmanda yazılamaz.");
            return plan;
        }

        // Customer card first, then supplier. The title is stored before the cancel, lock and
        // currency checks, so a blocked preview still shows it.
        foreach (var (kod, musteri) in new[] { (plan.MusteriKod, true), (plan.TedarikciKod, false) })
        {
            var kart = await KartOkuAsync(conn, tx, kod, ct);
            if (kart == null)
            {
                plan.Engelle(CariVirmanNeden.Bulunamadi, "Cari kartı bulunamadı: " + kod + ".");
                return plan;
            }
            if (musteri)
                plan.MusteriUnvan = kart.Unvan;
            else
                plan.TedarikciUnvan = kart.Unvan;

            if (kart.Iptal)
            {
                plan.Engelle(CariVirmanNeden.UygunDegil, "Cari kartı iptal edilmiş: " + kod + ".");
                return plan;
            }
            if (kart.Kilitli)
            {
                plan.Engelle(CariVirmanNeden.UygunDegil, "Cari kartı kilitli: " + kod + ".");
                return plan;
            }
            // Only cards with currency 0 are accepted.
            if (kart.DovizCinsi != 0)
            {
                plan.Engelle(CariVirmanNeden.UygunDegil,
                    kod + " dövizli bir kart; dövizli carilerde virman bu ekrandan yazılmaz (Mikro'dan girin).");
                return plan;
            }
        }

        // Both balances are read only after both cards pass; they are debit-minus-credit sums, so
        // positive means debit.
        plan.MusteriBakiyeOnce = await BakiyeAsync(conn, tx, plan.MusteriKod, ct);
        plan.TedarikciBakiyeOnce = await BakiyeAsync(conn, tx, plan.TedarikciKod, ct);

        // An explicit direction wins. Otherwise OtomatikYon decides from the balances. If it has
        // no answer but an amount was given, the customer gets the credit line. With neither,
        // planning stops.
        if (yon == "musteri-alacak")
            plan.MusteriAlacak = true;
        else if (yon == "musteri-borc")
            plan.MusteriAlacak = false;
        else if (CariVirmanHesabi.OtomatikYon(plan.MusteriBakiyeOnce, plan.TedarikciBakiyeOnce) is { } otomatik)
            plan.MusteriAlacak = otomatik;
        else if (girilenTutar == null)
        {
            plan.Engelle(CariVirmanNeden.UygunDegil,
                $"Mahsup edilecek karşıt bakiye yok: {plan.MusteriKod} {Bakiye(plan.MusteriBakiyeOnce)}, " +
                $"{plan.TedarikciKod} {Bakiye(plan.TedarikciBakiyeOnce)} (biri borç, diğeri alacak olmalı). " +
                "Tutarı ve yönü kendiniz girin.");
            return plan;
        }
        else
            plan.MusteriAlacak = true;

        // A given amount wins; otherwise NetlestirmeTutari derives it from both balances and the
        // chosen direction.
        plan.Tutar = girilenTutar ?? CariVirmanHesabi.NetlestirmeTutari(plan.MusteriBakiyeOnce, plan.TedarikciBakiyeOnce, plan.MusteriAlacak);
        if (plan.Tutar <= 0m)
        {
            plan.Engelle(CariVirmanNeden.UygunDegil,
                "Bu yönde mahsup edilecek bakiye yok; yönü değiştirin ya da tutarı kendiniz girin.");
            return plan;
        }

        // Example: customer 1000 debit, supplier -600 credit, customer credited 600. Etki is -600,
        // so the customer ends at 400 and the supplier ends at -600 - (-600) = 0.
        decimal etki = plan.MusteriAlacak ? -plan.Tutar : plan.Tutar;
        plan.MusteriBakiyeSonra = plan.MusteriBakiyeOnce + etki;
        plan.TedarikciBakiyeSonra = plan.TedarikciBakiyeOnce - etki;

        KartUyarisi(plan, plan.MusteriKod, plan.MusteriBakiyeOnce, plan.MusteriBakiyeSonra, plan.MusteriAlacak);
        // The supplier always receives the opposite side to the customer.
        KartUyarisi(plan, plan.TedarikciKod, plan.TedarikciBakiyeOnce, plan.TedarikciBakiyeSonra, !plan.MusteriAlacak);

        // Tarih geçmiş döneme de düşebilir; ileri tarih ve çok eski tarih sessizce geçirilmez.
        var bugun = BugunTr();
        // Date warnings never block. A date exactly 35 days back passes silently; 36 days back
        // warns.
        if (plan.Tarih.Value > bugun)
            plan.Uyarilar.Add("Belge tarihi bugünden ileri.");
        else if (plan.Tarih.Value < bugun.AddDays(-35))
            plan.Uyarilar.Add("Belge tarihi 35 günden eski.");

        // Çift-tık/çift-gönderim: az önce yazılmış AYNI virman varsa (az önce = 15 dakika) tekrar yazılmaz.
        var borcKod = plan.MusteriAlacak ? plan.TedarikciKod : plan.MusteriKod;
        // The credit code is the one on cha_tip 1 lines, matching row 0 in YazmaSql.
        var alacakKod = plan.MusteriAlacak ? plan.MusteriKod : plan.TedarikciKod;
        // Pairs a credit line with another line of the same document, then matches codes, date and
        // amount within half a kuruş. Creation time is compared with the same UTC+3 clock YazmaSql
        // stamps, and the newest sequence wins.
        await using (var cmd = Komut(conn, tx, @"
            SELECT TOP 1 a.cha_evrakno_sira
            FROM dbo.CARI_HESAP_HAREKETLERI a
            JOIN dbo.CARI_HESAP_HAREKETLERI b
              ON b.cha_evrak_tip = a.cha_evrak_tip AND b.cha_evrakno_seri = a.cha_evrakno_seri
             AND b.cha_evrakno_sira = a.cha_evrakno_sira AND b.cha_satir_no <> a.cha_satir_no
            WHERE a.cha_evrak_tip = @etip AND a.cha_evrakno_seri = @seri AND a.cha_iptal = 0 AND b.cha_iptal = 0
              AND a.cha_tip = 1 AND a.cha_kod = @alacak
              AND b.cha_tip = 0 AND b.cha_kod = @borc
              AND a.cha_tarihi = @tarih
              AND ABS(a.cha_meblag - @tutar) < 0.005
              AND a.cha_create_date >= DATEADD(MINUTE, -@dk, DATEADD(HOUR, 3, SYSUTCDATETIME()))
            ORDER BY a.cha_evrakno_sira DESC"))
        {
            cmd.Parameters.AddWithValue("@etip", 33);
            cmd.Parameters.AddWithValue("@seri", "X");
            cmd.Parameters.AddWithValue("@alacak", alacakKod);
            cmd.Parameters.AddWithValue("@borc", borcKod);
            cmd.Parameters.AddWithValue("@tarih", plan.Tarih.Value);
            // Sent as decimal(18,2) like the write, so both sides of the tolerance compare
            // two-decimal values.
            cmd.Parameters.Add(Para("@tutar", plan.Tutar));
            cmd.Parameters.AddWithValue("@dk", 15);
            var varOlan = await cmd.ExecuteScalarAsync(ct);
            // Any non-null result blocks the plan as ZatenVar and reports the existing document
            // number built by EvrakNo.
            if (varOlan != null && varOlan is not DBNull)
            {
                plan.MevcutVirman = CariVirmanHesabi.EvrakNo("X", Convert.ToInt32(varOlan));
                plan.Engelle(CariVirmanNeden.ZatenVar,
                    "Aynı virman az önce yazılmış görünüyor (" + plan.MevcutVirman + "); bakiyeleri yenileyip kontrol edin.");
                return plan;
            }
        }

        // Read last, so a missing template only blocks a plan that passed everything else; no
        // return is needed because planning ends here.
        plan.SablonGuid = await SablonOkuAsync(conn, tx, ct);
        if (plan.SablonGuid == null)
            plan.Engelle(CariVirmanNeden.SablonYok,
                "Şablon alınacak '120-320 AKTARIM' virmanı (X serisi) bulunamadı; "
                + "ilkini Mikro'dan elle girin.");

        return plan;
    }

    /// <summary>
    /// Adds at most one warning per card. It fires when the new line pushes the balance further on
    /// its current side or off zero, or when the line is larger than the balance and flips its
    /// side.
    /// </summary>
    static void KartUyarisi(Plan plan, string kod, decimal once, decimal sonra, bool alacakYaziliyor)
    {
        // Example: writing a credit to a card at 0 or below grows its credit balance; a balance of
        // exactly 0 is reported as having no balance.
        bool guclenir = alacakYaziliyor ? once <= 0m : once >= 0m;
        if (guclenir)
        {
            plan.Uyarilar.Add($"{kod} kartı zaten {(once == 0m ? "bakiyesiz" : alacakYaziliyor ? "alacaklı" : "borçlu")} " +
                              $"({Bakiye(once)}); {(alacakYaziliyor ? "Alacak" : "Borç")} yazmak bakiyeyi büyütür.");
            return;
        }
        // Eşik: ~1 kuruş.
        if ((once > 0m && sonra < -0.005m) || (once < 0m && sonra > 0.005m))
            plan.Uyarilar.Add($"{kod} kartı {YonAdi(once)} yönünden {YonAdi(sonra)} yönüne geçecek ({Bakiye(sonra)}); " +
                              "tutar bakiyeyi aşıyor.");
    }

    /// <summary>
    /// Returns null when no card row matches the code. The lock, cancel and currency flags are cast
    /// to int so each is read the same way.
    /// </summary>
    async Task<Kart?> KartOkuAsync(SqlConnection conn, SqlTransaction? tx, string kod, CancellationToken ct)
    {
        await using var cmd = Komut(conn, tx, @"
            SELECT cari_unvan1,
                   CAST(cari_iptal AS INT) AS iptal,
                   CAST(cari_kilitli AS INT) AS kilitli,
                   CAST(cari_cari_kilitli_flg AS INT) AS kilitli2,
                   CAST(cari_doviz_cinsi AS INT) AS doviz
            FROM dbo.CARI_HESAPLAR WHERE cari_kod = @kod");
        cmd.Parameters.AddWithValue("@kod", kod);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;
        // A card counts as locked when either of its two lock columns is 1.
        return new Kart(
            reader.GetStringOrNull("cari_unvan1")?.Trim(),
            reader.GetInt32OrZero("iptal") == 1,
            reader.GetInt32OrZero("kilitli") == 1 || reader.GetInt32OrZero("kilitli2") == 1,
            reader.GetInt32OrZero("doviz"));
    }

    /// <summary>
    /// Debit lines (cha_tip 0) add and all others subtract, and cancelled lines are skipped. The
    /// sum is rounded to two decimals away from zero, so 10.005 becomes 10.01.
    /// </summary>
    async Task<decimal> BakiyeAsync(SqlConnection conn, SqlTransaction? tx, string kod, CancellationToken ct)
    {
        await using var cmd = Komut(conn, tx, @"
            SELECT CAST(ISNULL(SUM(CASE WHEN cha_tip = 0 THEN cha_meblag ELSE -cha_meblag END), 0) AS DECIMAL(19,4))
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_kod = @kod AND cha_iptal = 0");
        cmd.Parameters.AddWithValue("@kod", kod);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return sonuc == null || sonuc is DBNull ? 0m : Math.Round(Convert.ToDecimal(sonuc), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Picks the newest matching line. cha_Hash &lt;&gt; 0 excludes lines written by YazmaSql,
    /// which sets cha_Hash to 0, so templates never come from this repository's own output.
    /// </summary>
    async Task<Guid?> SablonOkuAsync(SqlConnection conn, SqlTransaction? tx, CancellationToken ct)
    {
        await using var cmd = Komut(conn, tx, @"
            SELECT TOP 1 cha_Guid
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_evrak_tip = @etip AND cha_evrakno_seri = @seri AND cha_iptal = 0
              AND cha_cinsi = 5 AND cha_fis_sirano = 0 AND cha_Hash <> 0
              AND cha_aciklama = @aciklama
            ORDER BY cha_create_date DESC, cha_evrakno_sira DESC");
        cmd.Parameters.AddWithValue("@etip", 33);
        cmd.Parameters.AddWithValue("@seri", "X");
        cmd.Parameters.AddWithValue("@aciklama", "120-320 AKTARIM");
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // Returns null when no line matches or the value is not a Guid.
        return sonuc is Guid g ? g : null;
    }

    /// <summary>
    /// Returns MAX + 1 for the series, or 1 when the series is empty. The lock hints hold the range
    /// until the caller's transaction ends.
    /// </summary>
    static async Task<int> SiraAlAsync(SqlConnection conn, SqlTransaction tx, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(@"
            SELECT ISNULL(MAX(cha_evrakno_sira), 0) + 1
            FROM dbo.CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
            WHERE cha_evrakno_seri = @seri AND cha_evrak_tip = @etip", conn, tx);
        cmd.Parameters.AddWithValue("@seri", "X");
        cmd.Parameters.AddWithValue("@etip", 33);
        var son = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(son ?? 1);
    }

    static async Task VirmanYazAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan,
        Guid alacakGuid, Guid borcGuid, int sira, int mikroKullanici,
        CancellationToken ct)
    {
        // YazmaSql copies every non-computed column from the template, so columns not overwritten
        // in its UPDATE keep the template's values.
        await using var cmd = new SqlCommand(YazmaSql, conn, tx);
        cmd.Parameters.AddWithValue("@sablon", plan.SablonGuid!.Value);
        cmd.Parameters.AddWithValue("@guid0", alacakGuid);
        cmd.Parameters.AddWithValue("@guid1", borcGuid);
        cmd.Parameters.AddWithValue("@mu", mikroKullanici);
        cmd.Parameters.AddWithValue("@seri", "X");
        cmd.Parameters.AddWithValue("@etip", 33);
        cmd.Parameters.AddWithValue("@sira", sira);
        cmd.Parameters.AddWithValue("@tarih", plan.Tarih!.Value);
        cmd.Parameters.AddWithValue("@alacakKod", plan.MusteriAlacak ? plan.MusteriKod : plan.TedarikciKod);
        cmd.Parameters.AddWithValue("@borcKod", plan.MusteriAlacak ? plan.TedarikciKod : plan.MusteriKod);
        cmd.Parameters.AddWithValue("@aciklama", plan.Aciklama!);
        cmd.Parameters.Add(Para("@tutar", plan.Tutar));
        // A null result counts as 0. Anything other than exactly two confirmed lines throws, and
        // the caller's catch rolls the transaction back.
        var onay = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0);
        if (onay != 2)
            throw new CariVirmanException(
                CariVirmanNeden.UygunDegil, "Virman yazılamadı (satır doğrulaması tutmadı); işlem geri alındı.");
    }

    /// <summary>
    /// Preview passes a null transaction; apply passes the open one, which SqlClient requires on
    /// every command while a transaction is active.
    /// </summary>
    static SqlCommand Komut(SqlConnection conn, SqlTransaction? tx, string sql)
        => tx == null ? new SqlCommand(sql, conn) : new SqlCommand(sql, conn, tx);

    /// <summary>
    /// The scale is fixed at two rather than inferred from the value, so amounts reach SQL Server
    /// as decimal(18,2).
    /// </summary>
    static SqlParameter Para(string ad, decimal deger)
        => new(ad, System.Data.SqlDbType.Decimal) { Precision = 18, Scale = 2, Value = deger };

    // Mikro tarihleri TR yerel saatiyle (UTC+3) tutar; "bugün" de buna göre alınır.
    static DateTime BugunTr() => DateTime.UtcNow.AddHours(3).Date;

    /// <summary>
    /// Shows "boş" in messages for blank input, so an empty code is still visible to the user.
    /// </summary>
    static string Bos(string? s) => string.IsNullOrWhiteSpace(s) ? "boş" : s;
    /// <summary>
    /// Negative balances are credit; zero and positive are labelled debit.
    /// </summary>
    static string YonAdi(decimal bakiye) => bakiye < 0 ? "Alacak" : "Borç";

    /// <summary>
    /// Example: -1234.5 prints as "1.234,50 Alacak" with Turkish grouping; zero prints as "0,00"
    /// with no side.
    /// </summary>
    static string Bakiye(decimal bakiye)
        => bakiye == 0 ? "0,00" : Math.Abs(bakiye).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " " + YonAdi(bakiye);

    /// <summary>
    /// Runs outside any transaction. A missing user row or a null column passes null to the options
    /// rule, and a null result throws YetkiYokException.
    /// </summary>
    async Task<int> MikroKullaniciNoAsync(SqlConnection conn, int kullaniciId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT mikro_kullanici_no FROM dbo.APP_KULLANICILAR WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", kullaniciId);
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        short? mikroNo = sonuc is DBNull or null ? null : Convert.ToInt16(sonuc);
        return _damga.CurrentValue.KisiYoksaTeknoOtomasyonu(mikroNo)
            ?? throw new YetkiYokException("Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro " +
                "kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");
    }

    /// <summary>
    /// Mutable result of PlanCikarAsync. Fields are filled in check order, so a plan blocked early
    /// leaves later fields at their defaults.
    /// </summary>
    sealed class Plan
    {
        public string MusteriKod { get; set; } = string.Empty;
        public string? MusteriUnvan { get; set; }
        public string TedarikciKod { get; set; } = string.Empty;
        public string? TedarikciUnvan { get; set; }
        public bool MusteriAlacak { get; set; }
        public decimal MusteriBakiyeOnce { get; set; }
        public decimal TedarikciBakiyeOnce { get; set; }
        public decimal MusteriBakiyeSonra { get; set; }
        public decimal TedarikciBakiyeSonra { get; set; }
        public decimal Tutar { get; set; }
        public DateTime? Tarih { get; set; }
        public string Aciklama { get; set; } = "120-320 AKTARIM";
        public string? MevcutVirman { get; set; }
        public Guid? SablonGuid { get; set; }
        /// <summary>
        /// Set only through Engelle; a null value means the plan can be applied.
        /// </summary>
        public string? Engel { get; private set; }
        public CariVirmanNeden EngelNeden { get; private set; }

        /// <summary>
        /// Warnings never block; the same list instance is handed to the preview.
        /// </summary>
        public List<string> Uyarilar { get; } = new();

        public void Engelle(CariVirmanNeden neden, string mesaj)
        {
            if (Engel != null)
                return;                                        // ilk engel korunur
            Engel = mesaj;
            EngelNeden = neden;
        }

        /// <summary>
        /// Uygulanabilir is derived from Engel, so a preview is applicable exactly when no block
        /// was recorded.
        /// </summary>
        public CariVirmanOnizleme Onizleme() => new()
        {
            MusteriKod = MusteriKod,
            MusteriUnvan = MusteriUnvan,
            TedarikciKod = TedarikciKod,
            TedarikciUnvan = TedarikciUnvan,
            MusteriAlacak = MusteriAlacak,
            MusteriBakiyeOnce = MusteriBakiyeOnce,
            TedarikciBakiyeOnce = TedarikciBakiyeOnce,
            MusteriBakiyeSonra = MusteriBakiyeSonra,
            TedarikciBakiyeSonra = TedarikciBakiyeSonra,
            Tutar = Tutar,
            Tarih = Tarih,
            Aciklama = Aciklama,
            Uygulanabilir = Engel == null,
            EngelNedeni = Engel,
            Uyarilar = Uyarilar,
            MevcutVirman = MevcutVirman,
        };
    }

    /// <summary>
    /// Kilitli already combines both lock columns read by KartOkuAsync.
    /// </summary>
    sealed record Kart(string? Unvan, bool Iptal, bool Kilitli, int DovizCinsi);
}
