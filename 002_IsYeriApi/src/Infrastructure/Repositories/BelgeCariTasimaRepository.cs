/*
 * Moves one document, chosen by Tur, EvrakTip, Seri and Sira, from its current account code to
 * another account with the same cari_muh_kod. It rewrites the account columns in
 * CARI_HESAP_HAREKETLERI, STOK_HAREKETLERI, ODEME_EMIRLERI, SIPARISLER and several APP_ tables.
 * HedeflerAsync lists candidate target accounts. OnizleAsync and TasiAsync both call
 * PlanCikarAsync, which reads the document into a private Plan, counts the rows each table should
 * change, and records the first blocking reason. TasiAsync rebuilds the plan inside a transaction
 * with XACT_ABORT on, runs one UPDATE per table, compares every actual row count with the planned
 * count, writes a log row, and commits only when all counts match.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Bir belgeyi (fatura, makbuz, dekont, irsaliye, sipariş) aynı muhasebe kodlu
/// başka bir cariye taşır; yevmiye fişine dokunmaz.
/// </summary>
public sealed class BelgeCariTasimaRepository : IBelgeCariTasimaRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through CurrentValue on each MikroKullaniciNoAsync call, so a changed option takes
    /// effect on the next move without rebuilding the repository.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;

    private const string BosGuid = "00000000-0000-0000-0000-000000000000";

    /// <summary>
    /// Resmî mi — olası mı? <c>E_FATURA_ISLEMLERI.efi_uuid</c> ↔︎
    /// <c>cha.cha_uuid</c>. Gönderildi bayrağı ya da dolu GİB seri/sırası
    /// olan belge resmîleşmiş sayılır.
    /// </summary>
    private const string ResmilestiCaseSql =
        @"
        CASE WHEN EXISTS (
            SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
            WHERE efi.efi_uuid = cha.cha_uuid
              AND (efi.efi_gonderildi_fl = 1 OR LTRIM(RTRIM(efi.efi_gib_seri_sira)) <> '')
        ) THEN 1 ELSE 0 END";

    /// <summary>
    /// Only stores its dependencies; no connection is opened until a public method runs.
    /// </summary>
    public BelgeCariTasimaRepository(
        SqlConnectionFactory connectionFactory, IOptionsMonitor<MikroDamgaKurali> damga)
    {
        _connectionFactory = connectionFactory;
        _damga = damga;
    }

    // ----------------------------------------------------------- hedef cari

    public async Task<IReadOnlyList<BelgeCariTasimaHedef>> HedeflerAsync(
        string cariKod, CancellationToken ct = default)
    {
        // A null or blank code becomes empty and returns an empty list before any connection is
        // opened.
        var kod = (cariKod ?? string.Empty).Trim();
        if (kod.Length == 0) return [];

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Yalnız seçilen cariyle aynı muhasebe kodundaki cariler.
        await using var cmd = new SqlCommand(
            @"
            SELECT c.cari_kod, c.cari_unvan1, c.cari_muh_kod
            FROM dbo.CARI_HESAPLAR c
            JOIN dbo.CARI_HESAPLAR k ON k.cari_kod = @kod
            WHERE c.cari_iptal = 0
              AND LTRIM(RTRIM(ISNULL(k.cari_muh_kod, ''))) <> ''
              AND LTRIM(RTRIM(ISNULL(c.cari_muh_kod, ''))) = LTRIM(RTRIM(k.cari_muh_kod))
              AND c.cari_kod <> @kod
            ORDER BY c.cari_kod", conn);
        // The same @kod both finds the selected account k and excludes it from the results, so the
        // selected account never appears in its own list. If k has a blank cari_muh_kod, or @kod
        // matches no account, the join yields no rows and the list is empty.
        cmd.Parameters.AddWithValue("@kod", kod);

        var liste = new List<BelgeCariTasimaHedef>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A null cari_kod becomes an empty string. Unvan and MuhKod stay null when their
            // column is null. All three values are trimmed before use.
            liste.Add(new BelgeCariTasimaHedef(
                Kod: reader.GetStringOrNull("cari_kod")?.Trim() ?? string.Empty,
                Unvan: reader.GetStringOrNull("cari_unvan1")?.Trim(),
                MuhKod: reader.GetStringOrNull("cari_muh_kod")?.Trim()));
        }

        return liste;
    }

    // ----------------------------------------------------------- önizleme

    public async Task<BelgeCariTasimaOnizleme> OnizleAsync(
        BelgeCariTasimaIstek istek, CancellationToken ct = default)
    {
        // The preview reads without a transaction (tx: null), so the state it shows can change
        // before a move. TasiAsync therefore recomputes the plan instead of reusing this one.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Throws BelgeCariTasimaException only for an unknown Tur, an empty target code or an
        // EvrakTip that does not fit the Tur. Every other problem comes back as plan.Engel, so the
        // preview can display it.
        var plan = await PlanCikarAsync(conn, tx: null, istek, ct);
        // OrtakMuhKod is filled only when nothing blocked the plan, because only then has the
        // shared cari_muh_kod been compared. Etki carries the row counts the move is expected to
        // change.
        return new BelgeCariTasimaOnizleme
        {
            Tur = istek.Tur,
            EvrakTip = istek.EvrakTip,
            Seri = istek.Seri,
            Sira = istek.Sira,
            Tarih = plan.Tarih,
            Tutar = plan.Tutar,
            MevcutCariKod = plan.MevcutCari,
            MevcutCariUnvan = plan.MevcutUnvan,
            HedefCariKod = plan.HedefCari,
            HedefCariUnvan = plan.HedefUnvan,
            OrtakMuhKod = plan.Engel is null ? plan.HedefMuh : null,
            Tasinabilir = plan.Engel is null,
            EngelNedeni = plan.Engel,
            Uyarilar = plan.Uyarilar,
            Etki = plan.Etki(),
        };
    }

    /// <summary>
    /// Runs the move in a fixed order: user stamp, transaction, XACT_ABORT, fresh plan, per-table
    /// UPDATEs, count check, log, commit. Any exception rolls the transaction back and is rethrown
    /// to the caller.
    /// </summary>
    public async Task<BelgeCariTasimaSonuc> TasiAsync(
        BelgeCariTasimaIstek istek, int kullaniciId, string kullaniciAdi,
        CancellationToken ct = default)
    {
        // The user number is resolved before the transaction starts, so a YetkiYokException from
        // MikroKullaniciNoAsync leaves nothing to roll back.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Mikro kullanıcı numarası olmayan kişi taşıma yapamaz; yazılan her
        // kayıt yazan kişinin numarasıyla damgalanır.
        var mikroKullanici = await MikroKullaniciNoAsync(conn, kullaniciId, ct);

        // Every later command is created with this tx. SqlClient refuses to run a command without
        // its transaction on a connection that has a pending local transaction.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // With XACT_ABORT ON, SQL Server rolls back the whole transaction on a runtime error
            // in any later statement, rather than leaving it open after a single failed statement.
            await using (var xact = new SqlCommand("SET XACT_ABORT ON;", conn, tx))
                await xact.ExecuteNonQueryAsync(ct);

            // Plan aynı transaction'da yeniden çıkarılıyor — önizlemede okunan
            // duruma güvenilmiyor.
            var plan = await PlanCikarAsync(conn, tx, istek, ct);
            // A blocked plan is rolled back and thrown with the reason that Plan.Engelle recorded
            // first.
            if (plan.Engel != null)
            {
                // After this explicit rollback tx.Connection becomes null, so the catch block
                // below skips a second rollback and only rethrows.
                await tx.RollbackAsync(ct);
                throw new BelgeCariTasimaException(plan.EngelNeden, plan.Engel);
            }

            // The expected counts come from the plan read inside this transaction, before any
            // UPDATE runs. For example, a FATURA with 2 cari rows, 5 stock rows and 3 APP rows
            // expects (2, 5, 0, 0, 3).
            var beklenen = plan.Etki();
            // Each helper returns 0 without touching the database when its planned count is zero.
            // Otherwise it returns the @@ROWCOUNT of its UPDATE, as reported by UpdateSayAsync.
            var chaSatir   = await ChaTasiAsync(conn, tx, plan, mikroKullanici, ct);
            var sthSatir   = await SthTasiAsync(conn, tx, plan, istek, mikroKullanici, ct);
            var sckSatir   = await SckTasiAsync(conn, tx, plan, istek, mikroKullanici, ct);
            var sipSatir   = await SiparisTasiAsync(conn, tx, plan, istek, mikroKullanici, ct);
            var appSatir   = await AppTasiAsync(conn, tx, plan, istek, ct);

            // Güncellenen satır sayıları planda sayılanlarla tutmuyorsa taşıma
            // geri alınır.
            if (chaSatir != beklenen.CariHareket || sthSatir != beklenen.StokHareket ||
                sckSatir != beklenen.Portfoy || sipSatir != beklenen.Siparis ||
                appSatir != beklenen.AppKopya)
            {
                // Every UPDATE also filters on the old account code. If another session changed
                // one of 2 planned cari rows, the UPDATE reports 1, the counts differ, and the
                // whole move is undone here.
                await tx.RollbackAsync(ct);
                throw new BelgeCariTasimaException(BelgeCariTasimaNeden.BelgeUygunDegil,
                    "Belge işlem sırasında değişti (beklenen satır sayısı tutmadı); taşıma iptal edildi.");
            }

            // These are the actual counts; at this point they equal the planned ones.
            var etki = new BelgeCariTasimaEtki
            {
                CariHareket = chaSatir, StokHareket = sthSatir,
                Portfoy = sckSatir, Siparis = sipSatir, AppKopya = appSatir,
            };
            // The log row is inserted in the same transaction, so it commits or rolls back
            // together with the updates.
            var logId = await LogYazAsync(conn, tx, istek, plan, etki, kullaniciId, kullaniciAdi, ct);

            await tx.CommitAsync(ct);
            // The ! operators hold because an unblocked plan has HedefCari from CariOkuAsync and a
            // MevcutCari that PlanCikarAsync checked for null.
            return new BelgeCariTasimaSonuc
            {
                Tur = istek.Tur, Seri = istek.Seri, Sira = istek.Sira,
                EskiCariKod = plan.MevcutCari!,
                YeniCariKod = plan.HedefCari!, YeniCariUnvan = plan.HedefUnvan,
                Etki = etki, LogId = logId,
            };
        }
        catch
        {
            // Rolls back only while the transaction is still live. After a commit or an explicit
            // rollback, Connection is null and the exception simply propagates.
            if (tx.Connection != null) await tx.RollbackAsync(ct);
            throw;
        }
    }

    // ================================================================= plan

    /// <summary>
    /// Önizleme ve asıl taşıma burada aynı kararı verir.
    /// </summary>
    private async Task<Plan> PlanCikarAsync(
        SqlConnection conn, SqlTransaction? tx, BelgeCariTasimaIstek istek, CancellationToken ct)
    {
        // Three input errors throw immediately. Every later problem goes through plan.Engelle and
        // returns the plan early, which lets the preview show the reason instead of failing.
        var plan = new Plan();
        // Trimmed and null-safe, so a whitespace-only target code falls into the empty-code error
        // below.
        var yeniKod = (istek.YeniCariKod ?? string.Empty).Trim();

        if (!BelgeCariTuru.Gecerli(istek.Tur))
            throw new BelgeCariTasimaException(BelgeCariTasimaNeden.GecersizIstek,
                "Bilinmeyen belge türü: " + istek.Tur);
        if (yeniKod.Length == 0)
            throw new BelgeCariTasimaException(BelgeCariTasimaNeden.GecersizIstek,
                "Hedef cari kodu boş olamaz.");
        // For example, Tur FATURA with EvrakTip 1 throws here, since FATURA accepts only 0 or 63.
        if (!EvrakTipiUyumlu(istek.Tur, istek.EvrakTip))
            throw new BelgeCariTasimaException(BelgeCariTasimaNeden.GecersizIstek,
                $"{istek.Tur} türü {istek.EvrakTip} evrak tipiyle taşınamaz.");

        // The target is read first. A missing or cancelled target blocks with GecersizIstek before
        // the document is read at all.
        var hedef = await CariOkuAsync(conn, tx, yeniKod, ct);
        if (hedef == null || hedef.Value.Iptal)
        {
            plan.Engelle(BelgeCariTasimaNeden.GecersizIstek, "Hedef cari bulunamadı ya da iptal: " + yeniKod);
            return plan;
        }
        (plan.HedefCari, plan.HedefUnvan, plan.HedefMuh) = (hedef.Value.Kod, hedef.Value.Unvan, hedef.Value.MuhKod);

        // --- Belgeyi oku
        if (istek.Tur == "IRSALIYE")
            await IrsaliyeOkuAsync(conn, tx, istek, plan, ct);
        else if (istek.Tur == "SIPARIS")
            await SiparisOkuAsync(conn, tx, istek, plan, ct);
        else
            await ChaBelgesiOkuAsync(conn, tx, istek, plan, ct);

        // A reader may already have blocked the plan, for example for mixed accounts or an
        // invoiced waybill. That reason wins, because Engelle keeps only the first reason it
        // receives.
        if (plan.Engel != null) return plan;

        // MevcutCari stays null when no row matched. Every reader filters out cancelled rows
        // through its *_iptal = 0 condition.
        if (plan.MevcutCari == null)
        {
            plan.Engelle(BelgeCariTasimaNeden.Bulunamadi,
                $"{istek.Seri}-{istek.Sira} nolu belge bulunamadı (iptal edilmiş olabilir).");
            return plan;
        }
        // Compared ignoring case, like every other account-code comparison in this class.
        if (string.Equals(plan.MevcutCari, plan.HedefCari, StringComparison.OrdinalIgnoreCase))
        {
            plan.Engelle(BelgeCariTasimaNeden.GecersizIstek, "Belge zaten " + plan.HedefCari + " carisinde.");
            return plan;
        }

        // --- Muhasebe kodu aynı olmalı
        var muh = await CariOkuAsync(conn, tx, plan.MevcutCari, ct);
        // The current account is read again to get its title, accounting code and tax identity. If
        // it no longer exists, muh is null, eskiMuh is empty, and the check below blocks.
        plan.MevcutUnvan = muh?.Unvan;
        var eskiMuh  = (muh?.MuhKod ?? string.Empty).Trim();
        var yeniMuh  = (plan.HedefMuh ?? string.Empty).Trim();
        // Both codes must be non-empty and equal, ignoring case, after trimming. For example,
        // "120.01 " and "120.01" pass, while "120.01" and "120.02" block with MuhKoduUyusmuyor.
        if (eskiMuh.Length == 0 || yeniMuh.Length == 0 ||
            !eskiMuh.Equals(yeniMuh, StringComparison.OrdinalIgnoreCase))
        {
            plan.Engelle(BelgeCariTasimaNeden.MuhKoduUyusmuyor,
                $"İki carinin muhasebe kodu aynı değil ({(eskiMuh.Length == 0 ? "boş" : eskiMuh)} ≠ " +
                $"{(yeniMuh.Length == 0 ? "boş" : yeniMuh)}). Taşıma yevmiye fişini de değiştirmek " +
                "zorunda kalırdı; bu araç muhasebe fişine dokunmaz.");
            return plan;
        }

        // --- Vergi kimliği — belge gönderilmişse farklı kimlik engeldir
        var eskiVkn = (muh?.VergiKimlik ?? string.Empty).Trim();
        // VergiKimlik is whichever value CariOkuAsync chose for each account. Two empty values
        // count as equal, so they produce neither a block nor a warning.
        var yeniVkn = (hedef.Value.VergiKimlik ?? string.Empty).Trim();
        if (!eskiVkn.Equals(yeniVkn, StringComparison.OrdinalIgnoreCase))
        {
            // Resmilesti is set only by ChaBelgesiOkuAsync. For waybills and orders a differing
            // tax identity therefore always ends as a warning rather than a block.
            if (plan.Resmilesti)
            {
                plan.Engelle(BelgeCariTasimaNeden.GidenBelge,
                    "Belge e-belge olarak gönderilmiş ve iki carinin vergi kimliği farklı " +
                    $"({(eskiVkn.Length == 0 ? "boş" : eskiVkn)} ≠ {(yeniVkn.Length == 0 ? "boş" : yeniVkn)}). " +
                    "Resmî belgenin muhatabı değiştirilemez.");
                return plan;
            }
            // This warning does not stop the move; the plan stays unblocked.
            plan.Uyarilar.Add("İki carinin vergi kimlik numarası farklı — aynı kişinin alt kartı olmayabilir.");
        }

        // Warnings never block. Kilitli and Resmilesti are set only by ChaBelgesiOkuAsync, so
        // these two warnings can appear only for FATURA, MAKBUZ and DEKONT.
        if (plan.Kilitli)    plan.Uyarilar.Add("Belge Mikro'da kilitli; taşıma yine de yapılır (kilit ekranı korur, veriyi değil).");
        if (plan.Resmilesti) plan.Uyarilar.Add("Belge e-belge olarak gönderilmiş; GİB'e giden XML değişmez, yalnız ön muhasebe kartı değişir.");

        return plan;
    }

    /// <summary>
    /// Belge türünün kabul ettiği evrak tipleri.
    /// </summary>
    private static bool EvrakTipiUyumlu(string tur, int tip) => tur switch
    {
        "FATURA"   => tip is 0 or 63,
        "MAKBUZ"   => tip is 1 or 64,
        "DEKONT"   => tip is >= 31 and <= 35 or 57,
        "IRSALIYE" => tip is 0 or 1 or 13,
        "SIPARIS"  => true, // SIPARISLER sorgusu sip_tip = 0 ile sınırlı
        _          => false,
    };

    // --------------------------------------------------------- belge okuma

    private async Task ChaBelgesiOkuAsync(
        SqlConnection conn, SqlTransaction? tx, BelgeCariTasimaIstek istek, Plan plan, CancellationToken ct)
    {
        // Becomes true when rows of the same document carry different cha_kod values.
        bool kariskCari = false;

        // A document can span several non-cancelled rows with the same seri, sira and evrak tip;
        // all of them are read. The embedded ResmilestiCaseSql is correlated on cha.cha_uuid, row
        // by row.
        await using (var cmd = Komut(conn, tx,
            @"
            SELECT CAST(cha.cha_Guid AS NVARCHAR(50)) AS guid,
                   cha.cha_kod                        AS kod,
                   cha.cha_tarihi                     AS tarih,
                   cha.cha_meblag                     AS meblag,
                   cha.cha_trefno                     AS trefno,
                   CAST(cha.cha_kilitli AS INT)       AS kilitli,
                   " + ResmilestiCaseSql + @"                AS resmilesti
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_evrakno_seri = @seri AND cha.cha_evrakno_sira = @sira
              AND cha.cha_evrak_tip = @tip AND cha.cha_iptal = 0"))
        {
            // A null Seri is sent as an empty string, the same as in the other document readers.
            cmd.Parameters.AddWithValue("@seri", istek.Seri ?? string.Empty);
            cmd.Parameters.AddWithValue("@sira", istek.Sira);
            cmd.Parameters.AddWithValue("@tip", istek.EvrakTip);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The GUID is read as text and parsed. A row whose text does not parse is neither
                // counted in ChaSatir nor targeted by ChaTasiAsync.
                var guidText = reader.GetStringOrNull("guid");
                if (guidText != null && Guid.TryParse(guidText, out var g)) plan.ChaGuidler.Add(g);

                // The first row's code becomes MevcutCari. Any later row whose code differs,
                // ignoring case, marks the document as mixed.
                var kod = reader.GetStringOrNull("kod")?.Trim();
                if (plan.MevcutCari == null) plan.MevcutCari = kod;
                else if (!string.Equals(plan.MevcutCari, kod, StringComparison.OrdinalIgnoreCase)) kariskCari = true;

                // Tarih is taken from the first row that has a date. Tutar adds up every row, so
                // rows of 100 and 18 give 118.
                plan.Tarih ??= reader.GetDateTimeOrNull("tarih");
                plan.Tutar += reader.GetDecimalOrZero("meblag");
                var tref = reader.GetStringOrNull("trefno")?.Trim();
                // trefno values are kept distinct and in read order. MakbuzPortfoyOkuAsync and
                // SckTasiAsync both bind them as @t0, @t1… in this same order.
                if (!string.IsNullOrEmpty(tref) && !plan.Trefnolar.Contains(tref)) plan.Trefnolar.Add(tref);
                // A single locked or official row marks the whole plan.
                if (reader.GetInt32OrZero("kilitli") == 1)    plan.Kilitli = true;
                if (reader.GetInt32OrZero("resmilesti") == 1) plan.Resmilesti = true;
            }
        }

        // ChaSatir equals the number of parsed GUIDs, which is exactly the set the cha UPDATE
        // matches by cha_Guid.
        plan.ChaSatir = plan.ChaGuidler.Count;
        if (plan.ChaSatir == 0) return; // bulunamadı
        if (kariskCari)
        {
            plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                "Belgenin cari bacakları farklı carilerde görünüyor; taşıma güvenli değil.");
            return;
        }

        // Only FATURA and MAKBUZ have linked rows to read; a DEKONT moves only its cari rows.
        if (istek.Tur == "FATURA") await FaturaStokOkuAsync(conn, tx, plan, ct);
        else if (istek.Tur == "MAKBUZ") await MakbuzPortfoyOkuAsync(conn, tx, istek, plan, ct);
    }

    /// <summary>
    /// Faturanın stok tarafı GUID bağıyla bulunur (sth.sth_fat_uid). İrsaliyede
    /// başka faturaya ait satır varsa taşıma engellenir.
    /// </summary>
    private async Task FaturaStokOkuAsync(
        SqlConnection conn, SqlTransaction? tx, Plan plan, CancellationToken ct)
    {
        // The placeholder list @g0,@g1… is built once and reused in every query below. Each
        // command must bind the same names through GuidParametreleri.
        var inClause = GuidIn(plan.ChaGuidler);

        await using (var cmd = Komut(conn, tx,
            $@"
            SELECT sth_evraktip AS tip, sth_evrakno_seri AS seri, sth_evrakno_sira AS sira, COUNT(*) AS satir
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_fat_uid IN ({inClause}) AND sth_iptal = 0
            GROUP BY sth_evraktip, sth_evrakno_seri, sth_evrakno_sira"))
        {
            GuidParametreleri(cmd, plan.ChaGuidler);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Adds one entry per distinct (tip, seri, sira) of stock rows linked to the
                // invoice, and SthSatir sums their line counts. For example, waybills with 4 and 2
                // linked lines give two entries and SthSatir 6.
                plan.StokEvraklari.Add((
                    reader.GetInt32OrZero("tip"),
                    reader.GetStringOrNull("seri")?.Trim() ?? string.Empty,
                    reader.GetInt32OrZero("sira")));
                plan.SthSatir += reader.GetInt32OrZero("satir");
            }
        }

        // Without linked stock rows, the method returns here, before the waybill check and before
        // any APP counts are added.
        if (plan.StokEvraklari.Count == 0) return;

        // With prefix "e" and the tip column included, this builds (s.sth_evrakno_seri = @es0 AND
        // s.sth_evrakno_sira = @en0 AND s.sth_evraktip = @et0) OR …, with one group per waybill.
        var (ayrilmis, ayrilmisDeger) = EvrakInClause(plan.StokEvraklari, "e", "s.sth_evraktip");
        await using (var cmd = Komut(conn, tx,
            $@"
            SELECT COUNT(*) FROM dbo.STOK_HAREKETLERI s
            WHERE s.sth_iptal = 0 AND ({ayrilmis})
              AND s.sth_fat_uid NOT IN ({inClause})"))
        {
            GuidParametreleri(cmd, plan.ChaGuidler);
            foreach (var (a, v) in ayrilmisDeger) cmd.Parameters.AddWithValue(a, v);
            var digerFat = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0);
            // Any non-cancelled line in those waybills that is linked to a different invoice GUID
            // blocks the move.
            if (digerFat > 0)
            {
                plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                    $"Faturanın irsaliyesinde başka faturaya ait {digerFat} satır var; " +
                    "taşıma irsaliyeyi iki cariye bölerdi.");
                return;
            }
        }

        // --- Fatura ve irsaliyenin uygulama katmanı kopyaları
        plan.AppSatir += await SayAsync(conn, tx,
            $"SELECT COUNT(*) FROM dbo.APP_FATURA_ILK_FIYAT WHERE fatura_guid IN ({inClause})",
            c => GuidParametreleri(c, plan.ChaGuidler), ct);
        // APP_IRSALIYE_FIYATLAMA is counted by fatura_guid, matching the fatura_guid UPDATE that
        // AppTasiAsync runs for FATURA.
        plan.AppSatir += await SayAsync(conn, tx,
            $"SELECT COUNT(*) FROM dbo.APP_IRSALIYE_FIYATLAMA WHERE fatura_guid IN ({inClause})",
            c => GuidParametreleri(c, plan.ChaGuidler), ct);
        // The e-waybill queue is matched by seri and sira only, not by tip. AppTasiAsync builds
        // the same clause, so the planned and actual counts refer to the same rows.
        plan.AppSatir += await EvrakAppSayAsync(conn, tx, "dbo.APP_EIRSALIYE_KUYRUK",
            plan.StokEvraklari, ct);
    }

    /// <summary>
    /// Makbuzun ödeme emirleri cha_trefno ↔ sck_refno bağıyla, uygulama
    /// kopyası cha_guid bağıyla sayılır.
    /// </summary>
    private async Task MakbuzPortfoyOkuAsync(
        SqlConnection conn, SqlTransaction? tx, BelgeCariTasimaIstek istek, Plan plan, CancellationToken ct)
    {
        // Without any trefno values, SckSatir stays 0 and SckTasiAsync skips ODEME_EMIRLERI
        // entirely.
        if (plan.Trefnolar.Count > 0)
        {
            var trIn = string.Join(",", plan.Trefnolar.Select((_, i) => $"@t{i}"));

            // Only rows still owned by the current account with the document's sira are counted.
            // The UPDATE in SckTasiAsync uses the same filter.
            plan.SckSatir = await SayAsync(conn, tx,
                $@"
                SELECT COUNT(*) FROM dbo.ODEME_EMIRLERI
                WHERE sck_refno IN ({trIn}) AND sck_iptal = 0
                  AND sck_ilk_evrak_sira_no = @sira AND sck_sahip_cari_kodu = @eski",
                c => {
                    for (int i = 0; i < plan.Trefnolar.Count; i++)
                        c.Parameters.AddWithValue($"@t{i}", plan.Trefnolar[i]);
                    c.Parameters.AddWithValue("@sira", istek.Sira);
                    c.Parameters.AddWithValue("@eski", plan.MevcutCari ?? string.Empty);
                }, ct);
        }

        // APP_TAHSILAT_MAKBUZ yalnız cha_guid ile bağlı
        var guidIn = GuidIn(plan.ChaGuidler);
        // This table is linked to the receipt only through cha_guid.
        plan.AppSatir += await SayAsync(conn, tx,
            $"SELECT COUNT(*) FROM dbo.APP_TAHSILAT_MAKBUZ WHERE cha_guid IN ({guidIn})",
            c => GuidParametreleri(c, plan.ChaGuidler), ct);
    }

    private async Task IrsaliyeOkuAsync(
        SqlConnection conn, SqlTransaction? tx, BelgeCariTasimaIstek istek, Plan plan, CancellationToken ct)
    {
        // EvrakTip 0 considers every tip under this seri and sira, and the query then requires
        // exactly one tip. Any other value, such as 13, appends AND sth_evraktip = @tip.
        var ekTip = istek.EvrakTip == 0 ? string.Empty : " AND sth_evraktip = @tip";
        // Assigned only inside the using block below. Every path that skips an assignment returns
        // before these values are used.
        int tipSonuc;
        string? cariMin, cariMax;
        bool faturali;

        await using (var cmd = Komut(conn, tx,
            $@"
            SELECT COUNT(*)                         AS satir,
                   COUNT(DISTINCT sth_evraktip)     AS tipAdet,
                   MIN(sth_evraktip)                AS tip,
                   MIN(sth_cari_kodu)               AS cariMin,
                   MAX(sth_cari_kodu)               AS cariMax,
                   MIN(sth_tarih)                   AS tarih,
                   SUM(sth_tutar)                   AS tutar,
                   SUM(CASE WHEN sth_fat_uid <> @bos THEN 1 ELSE 0 END) AS faturali
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_evrakno_seri = @seri AND sth_evrakno_sira = @sira
              AND sth_iptal = 0{ekTip}"))
        {
            // @tip is bound only when the tip filter was added to the SQL text.
            if (istek.EvrakTip != 0) cmd.Parameters.AddWithValue("@tip", istek.EvrakTip);
            cmd.Parameters.AddWithValue("@seri", istek.Seri ?? string.Empty);
            cmd.Parameters.AddWithValue("@sira", istek.Sira);
            // Typed as UniqueIdentifier so the comparison with sth_fat_uid is done on GUID values.
            cmd.Parameters.Add("@bos", SqlDbType.UniqueIdentifier).Value = Guid.Parse(BosGuid);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY returns one row even when nothing matches. The
            // not-found case is satir = 0, checked next.
            if (!await reader.ReadAsync(ct)) return;

            plan.SthSatir = reader.GetInt32OrZero("satir");
            if (plan.SthSatir == 0) return;

            cariMin = reader.GetStringOrNull("cariMin")?.Trim();
            cariMax = reader.GetStringOrNull("cariMax")?.Trim();
            // MIN of the account codes becomes MevcutCari. The MIN/MAX comparison below ensures it
            // stands for every line.
            plan.MevcutCari = cariMin;
            plan.Tarih = reader.GetDateTimeOrNull("tarih");
            plan.Tutar = reader.GetDecimalOrZero("tutar");
            faturali = reader.GetInt32OrZero("faturali") > 0;
            tipSonuc = reader.GetInt32OrZero("tip");

            // For example, EvrakTip 0 with lines of tips 1 and 13 under the same seri and sira
            // gives tipAdet 2 and is blocked.
            if (reader.GetInt32OrZero("tipAdet") > 1)
            {
                plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                    "Aynı seri/sırada birden çok evrak tipi var; taşınacak belge belirsiz.");
                return;
            }
            if (!string.Equals(cariMin, cariMax, StringComparison.OrdinalIgnoreCase))
            {
                plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                    "İrsaliyenin satırları farklı carilerde; taşıma güvenli değil.");
                return;
            }
            if (faturali)
            {
                plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                    "İrsaliye faturalanmış; carisi faturanın üzerinden taşınmalı " +
                    "(yoksa fatura ile irsaliye iki ayrı cariye düşer).");
                return;
            }
        }

        // The entry stores the tip actually found, not istek.EvrakTip. With EvrakTip 0, the later
        // UPDATE in SthTasiAsync still filters on the real tip.
        plan.StokEvraklari.Add((tipSonuc, istek.Seri ?? string.Empty, istek.Sira));
        // The three APP tables are counted by seri and sira. AppTasiAsync updates the same tables
        // with the same clause for IRSALIYE.
        plan.AppSatir += await EvrakAppSayAsync(conn, tx, "dbo.APP_IRSALIYE", plan.StokEvraklari, ct);
        plan.AppSatir += await EvrakAppSayAsync(conn, tx, "dbo.APP_IRSALIYE_FIYATLAMA", plan.StokEvraklari, ct);
        plan.AppSatir += await EvrakAppSayAsync(conn, tx, "dbo.APP_EIRSALIYE_KUYRUK", plan.StokEvraklari, ct);
    }

    private async Task SiparisOkuAsync(
        SqlConnection conn, SqlTransaction? tx, BelgeCariTasimaIstek istek, Plan plan, CancellationToken ct)
    {
        // The filter sip_tip = 0 AND sip_cins = 0 must stay identical to the one in
        // SiparisTasiAsync, or the row counts will not match.
        await using var cmd = Komut(conn, tx,
            @"
            SELECT COUNT(*)              AS satir,
                   MIN(sip_musteri_kod)  AS cariMin,
                   MAX(sip_musteri_kod)  AS cariMax,
                   MIN(sip_tarih)        AS tarih,
                   SUM(sip_tutar)        AS tutar
            FROM dbo.SIPARISLER
            WHERE sip_evrakno_seri = @seri AND sip_evrakno_sira = @sira AND sip_iptal = 0
              AND sip_tip = 0 AND sip_cins = 0");
        cmd.Parameters.AddWithValue("@seri", istek.Seri ?? string.Empty);
        cmd.Parameters.AddWithValue("@sira", istek.Sira);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // As with the waybill query, one aggregate row always comes back; SipSatir 0 means not
        // found.
        if (!await reader.ReadAsync(ct)) return;

        plan.SipSatir = reader.GetInt32OrZero("satir");
        if (plan.SipSatir == 0) return;

        var cariMin = reader.GetStringOrNull("cariMin")?.Trim();
        var cariMax = reader.GetStringOrNull("cariMax")?.Trim();
        plan.MevcutCari = cariMin;
        plan.Tarih = reader.GetDateTimeOrNull("tarih");
        plan.Tutar = reader.GetDecimalOrZero("tutar");

        // Kilitli and Resmilesti are not read for orders. The only check made here is that all
        // lines share one account.
        if (!string.Equals(cariMin, cariMax, StringComparison.OrdinalIgnoreCase))
            plan.Engelle(BelgeCariTasimaNeden.BelgeUygunDegil,
                "Siparişin satırları farklı carilerde; taşıma güvenli değil.");
    }

    // -------------------------------------------------------------- taşıma

    private static async Task<int> ChaTasiAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan, int mikroKullanici, CancellationToken ct)
    {
        // Adding cha_kod = @eski to the WHERE clause means rows changed by another session are not
        // counted. TasiAsync then sees the difference and rolls back.
        if (plan.ChaGuidler.Count == 0) return 0;

        await using var cmd = new SqlCommand(
            $@"
            UPDATE dbo.CARI_HESAP_HAREKETLERI
               SET cha_kod = @yeni, cha_lastup_user = @mu, cha_lastup_date = GETDATE()
             WHERE cha_Guid IN ({GuidIn(plan.ChaGuidler)}) AND cha_kod = @eski", conn, tx);
        GuidParametreleri(cmd, plan.ChaGuidler);
        cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
        cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
        cmd.Parameters.AddWithValue("@mu", mikroKullanici);
        return await UpdateSayAsync(cmd, ct);
    }

    private static async Task<int> SthTasiAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan, BelgeCariTasimaIstek istek,
        int mikroKullanici, CancellationToken ct)
    {
        // SthSatir is non-zero only for FATURA and IRSALIYE, so MAKBUZ, DEKONT and SIPARIS return
        // here.
        if (plan.SthSatir == 0) return 0;

        // Fatura stoku: sth.sth_fat_uid bağıyla.
        if (istek.Tur == "FATURA")
        {
            // For an invoice, every linked stock line is updated across all its waybills, matching
            // the SthSatir sum from FaturaStokOkuAsync.
            await using var cmd = new SqlCommand(
                $@"
                UPDATE dbo.STOK_HAREKETLERI
                   SET sth_cari_kodu = @yeni, sth_lastup_user = @mu, sth_lastup_date = GETDATE()
                 WHERE sth_fat_uid IN ({GuidIn(plan.ChaGuidler)})
                   AND sth_cari_kodu = @eski AND sth_iptal = 0", conn, tx);
            GuidParametreleri(cmd, plan.ChaGuidler);
            cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
            cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
            cmd.Parameters.AddWithValue("@mu", mikroKullanici);
            return await UpdateSayAsync(cmd, ct);
        }

        // Reached only for IRSALIYE, where IrsaliyeOkuAsync added exactly one entry to
        // StokEvraklari.
        var (tip, seri, sira) = plan.StokEvraklari[0];
        await using (var cmd = new SqlCommand(
            @"
            UPDATE dbo.STOK_HAREKETLERI
               SET sth_cari_kodu = @yeni, sth_lastup_user = @mu, sth_lastup_date = GETDATE()
             WHERE sth_evraktip = @tip AND sth_evrakno_seri = @seri AND sth_evrakno_sira = @sira
               AND sth_cari_kodu = @eski AND sth_iptal = 0", conn, tx))
        {
            cmd.Parameters.AddWithValue("@tip", tip);
            cmd.Parameters.AddWithValue("@seri", seri);
            cmd.Parameters.AddWithValue("@sira", sira);
            cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
            cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
            cmd.Parameters.AddWithValue("@mu", mikroKullanici);
            return await UpdateSayAsync(cmd, ct);
        }
    }

    private static async Task<int> SckTasiAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan, BelgeCariTasimaIstek istek,
        int mikroKullanici, CancellationToken ct)
    {
        // SckSatir is non-zero only for MAKBUZ with at least one trefno.
        if (plan.SckSatir == 0) return 0;

        // The @tN names are rebuilt from Trefnolar in the same order used when counting.
        var trIn = string.Join(",", plan.Trefnolar.Select((_, i) => $"@t{i}"));
        await using var cmd = new SqlCommand(
            $@"
            UPDATE dbo.ODEME_EMIRLERI
               SET sck_sahip_cari_kodu = @yeni, sck_borclu = @unvan,
                   sck_lastup_user = @mu, sck_lastup_date = GETDATE()
             WHERE sck_refno IN ({trIn}) AND sck_iptal = 0
               AND sck_ilk_evrak_sira_no = @sira AND sck_sahip_cari_kodu = @eski", conn, tx);
        for (int i = 0; i < plan.Trefnolar.Count; i++) cmd.Parameters.AddWithValue($"@t{i}", plan.Trefnolar[i]);
        cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
        cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
        cmd.Parameters.AddWithValue("@sira", istek.Sira);
        // sck_borclu receives the target title cut to 50 characters by Kirp.
        cmd.Parameters.AddWithValue("@unvan", Kirp(plan.HedefUnvan, 50));
        cmd.Parameters.AddWithValue("@mu", mikroKullanici);
        return await UpdateSayAsync(cmd, ct);
    }

    private static async Task<int> SiparisTasiAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan, BelgeCariTasimaIstek istek,
        int mikroKullanici, CancellationToken ct)
    {
        // SipSatir is non-zero only for a SIPARIS that was found.
        if (plan.SipSatir == 0) return 0;

        await using var cmd = new SqlCommand(
            @"
            UPDATE dbo.SIPARISLER
               SET sip_musteri_kod = @yeni, sip_lastup_user = @mu, sip_lastup_date = GETDATE()
             WHERE sip_evrakno_seri = @seri AND sip_evrakno_sira = @sira
               AND sip_musteri_kod = @eski AND sip_iptal = 0
               AND sip_tip = 0 AND sip_cins = 0", conn, tx);
        cmd.Parameters.AddWithValue("@seri", istek.Seri ?? string.Empty);
        cmd.Parameters.AddWithValue("@sira", istek.Sira);
        cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
        cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
        cmd.Parameters.AddWithValue("@mu", mikroKullanici);
        return await UpdateSayAsync(cmd, ct);
    }

    private static async Task<int> AppTasiAsync(
        SqlConnection conn, SqlTransaction tx, Plan plan, BelgeCariTasimaIstek istek, CancellationToken ct)
    {
        // Each block below runs only for the Tur whose plan counted the same table, so the total
        // can be compared with AppSatir.
        int toplam = 0;
        // Yields "NULL" for an empty list, but every use below is guarded by ChaGuidler.Count > 0.
        var guidIn = GuidIn(plan.ChaGuidler);

        if (istek.Tur == "FATURA" && plan.ChaGuidler.Count > 0)
        {
            toplam += await AppUpdateAsync(conn, tx,
                $"UPDATE dbo.APP_FATURA_ILK_FIYAT SET cari_kod = @yeni WHERE fatura_guid IN ({guidIn})",
                c => GuidParametreleri(c, plan.ChaGuidler), plan, ct);
            toplam += await AppUpdateAsync(conn, tx,
                $@"UPDATE dbo.APP_IRSALIYE_FIYATLAMA SET cari_kod = @yeni, cari_unvan = @unvan
                    WHERE fatura_guid IN ({guidIn})",
                c => { GuidParametreleri(c, plan.ChaGuidler); c.Parameters.AddWithValue("@unvan", Kirp(plan.HedefUnvan, 80)); },
                plan, ct);
        }

        if (istek.Tur == "MAKBUZ" && plan.ChaGuidler.Count > 0)
        {
            toplam += await AppUpdateAsync(conn, tx,
                $@"UPDATE dbo.APP_TAHSILAT_MAKBUZ SET cari_kod = @yeni, cari_unvan = @unvan
                    WHERE cha_guid IN ({guidIn})",
                c => { GuidParametreleri(c, plan.ChaGuidler); c.Parameters.AddWithValue("@unvan", Kirp(plan.HedefUnvan, 80)); },
                plan, ct);
        }

        // StokEvraklari is non-empty only for an IRSALIYE, or for a FATURA with linked stock
        // lines.
        if (plan.StokEvraklari.Count > 0)
        {
            // Prefix "a" with no tip column matches on bare seri and sira columns, the same clause
            // EvrakAppSayAsync used while counting.
            var (nerede, parametreler) = EvrakInClause(plan.StokEvraklari, "a", null);
            // For FATURA, APP_IRSALIYE_FIYATLAMA was already updated by fatura_guid above, and
            // APP_IRSALIYE was never counted, so both stay limited to IRSALIYE.
            if (istek.Tur == "IRSALIYE")
            {
                toplam += await AppUpdateAsync(conn, tx,
                    $"UPDATE dbo.APP_IRSALIYE SET cari_kod = @yeni, cari_unvan = @unvan WHERE {nerede}",
                    c => { EvrakParametreleri(c, parametreler); c.Parameters.AddWithValue("@unvan", Kirp(plan.HedefUnvan, 80)); },
                    plan, ct);
                toplam += await AppUpdateAsync(conn, tx,
                    $"UPDATE dbo.APP_IRSALIYE_FIYATLAMA SET cari_kod = @yeni, cari_unvan = @unvan WHERE {nerede}",
                    c => { EvrakParametreleri(c, parametreler); c.Parameters.AddWithValue("@unvan", Kirp(plan.HedefUnvan, 80)); },
                    plan, ct);
            }
            // The e-waybill queue is updated for both FATURA and IRSALIYE, with the account code
            // only.
            toplam += await AppUpdateAsync(conn, tx,
                $"UPDATE dbo.APP_EIRSALIYE_KUYRUK SET cari_kod = @yeni WHERE {nerede}",
                c => EvrakParametreleri(c, parametreler), plan, ct);
        }

        return toplam;
    }

    private static async Task<int> AppUpdateAsync(
        SqlConnection conn, SqlTransaction tx, string sql,
        Action<SqlCommand> parametreler, Plan plan, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
        parametreler(cmd);
        return await UpdateSayAsync(cmd, ct);
    }

    /// <summary>
    /// UPDATE'in etkilediği satır sayısını <c>SELECT @@ROWCOUNT</c> ile döndürür.
    /// </summary>
    private static async Task<int> UpdateSayAsync(SqlCommand cmd, CancellationToken ct)
    {
        // Strips trailing semicolons and appends SELECT @@ROWCOUNT. For example, "UPDATE … AND
        // cha_kod = @eski" becomes "UPDATE … AND cha_kod = @eski;" followed by a new line and
        // "SELECT @@ROWCOUNT;". The command text is changed in place, so call this once per
        // command.
        cmd.CommandText = cmd.CommandText.TrimEnd().TrimEnd(';') +
                          ";" + Environment.NewLine + "SELECT @@ROWCOUNT;";
        // The UPDATE returns no result set, so the scalar is the first column of the SELECT, which
        // is the rows affected.
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(sonuc ?? 0);
    }

    private static async Task<long> LogYazAsync(
        SqlConnection conn, SqlTransaction tx, BelgeCariTasimaIstek istek, Plan plan,
        BelgeCariTasimaEtki etki, int kullaniciId, string kullaniciAdi, CancellationToken ct)
    {
        // Builds geri_alma_json by hand in the form
        // {"chaGuid":[…],"trefno":[…],"stokEvrak":["tip/seri/sira"]}. For example, one GUID, no
        // trefno and a waybill 1/A/42 give "trefno":[] and "stokEvrak":["1/A/42"].
        var geri = new System.Text.StringBuilder();
        geri.Append("{\"chaGuid\":[");
        geri.Append(string.Join(",", plan.ChaGuidler.Select(g => $"\"{g}\"")));
        geri.Append("],\"trefno\":[");
        geri.Append(string.Join(",", plan.Trefnolar.Select(t => "\"" + t + "\"")));
        geri.Append("],\"stokEvrak\":[");
        geri.Append(string.Join(",", plan.StokEvraklari.Select(e => $"\"{e.Tip}/{e.Seri}/{e.Sira}\"")));
        geri.Append("]}");

        // SCOPE_IDENTITY returns the identity created by this INSERT in the same batch, cast to
        // BIGINT for the long result.
        await using var cmd = new SqlCommand(
            @"
            INSERT INTO dbo.APP_BELGE_CARI_TASIMA_LOG
                (belge_turu, evrak_tip, seri, sira, eski_cari, yeni_cari, muh_kod,
                 cha_satir, sth_satir, sck_satir, siparis_satir, app_satir,
                 kullanici_id, kullanici_adi, geri_alma_json)
            VALUES (@tur, @tip, @seri, @sira, @eski, @yeni, @muh,
                    @cha, @sth, @sck, @sip, @app, @kid, @kad, @json);
            SELECT CAST(SCOPE_IDENTITY() AS BIGINT);", conn, tx);
        cmd.Parameters.AddWithValue("@tur", istek.Tur);
        cmd.Parameters.AddWithValue("@tip", istek.EvrakTip);
        // A null Seri or HedefMuh is stored as DB NULL rather than an empty string.
        cmd.Parameters.AddWithValue("@seri", (object?)istek.Seri ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sira", istek.Sira);
        cmd.Parameters.AddWithValue("@eski", plan.MevcutCari);
        cmd.Parameters.AddWithValue("@yeni", plan.HedefCari);
        cmd.Parameters.AddWithValue("@muh", (object?)plan.HedefMuh ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cha", etki.CariHareket);
        cmd.Parameters.AddWithValue("@sth", etki.StokHareket);
        cmd.Parameters.AddWithValue("@sck", etki.Portfoy);
        cmd.Parameters.AddWithValue("@sip", etki.Siparis);
        cmd.Parameters.AddWithValue("@app", etki.AppKopya);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        // The user name is cut to 64 characters.
        cmd.Parameters.AddWithValue("@kad", (object?)Kirp(kullaniciAdi, 64) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@json", geri.ToString());

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // Returns 0 when no identity value comes back.
        return (sonuc == null || sonuc is DBNull) ? 0 : Convert.ToInt64(sonuc);
    }

    // ======================================================== yardımcılar

    private static SqlCommand Komut(SqlConnection conn, SqlTransaction? tx, string sql) =>
        tx != null ? new SqlCommand(sql, conn, tx) : new SqlCommand(sql, conn);

    private static string GuidIn(List<Guid> guidler) =>
        guidler.Count == 0 ? "NULL" : string.Join(",", guidler.Select((_, i) => $"@g{i}"));

    private static void GuidParametreleri(SqlCommand cmd, List<Guid> guidler)
    {
        // Binds the names GuidIn generated, in the same index order, so @g0 is always the first
        // GUID in the list.
        for (int i = 0; i < guidler.Count; i++) cmd.Parameters.AddWithValue($"@g{i}", guidler[i]);
    }

    /// <summary>
    /// (seri=@s0 AND sira=@n0 AND tip=@t0) OR ... — tip kolonu verilmezse
    /// yalnız seri/sıra ile eşler.
    /// </summary>
    private static (string SQL, List<(string Ad, object Deger)> Parametreler) EvrakInClause(
        List<(int Tip, string Seri, int Sira)> evraklar, string onek, string? tipKolonu = "s.sth_evraktip")
    {
        // An empty list returns an empty SQL string. Every caller checks Count before building the
        // clause.
        var parcalar = new List<string>();
        var parametreler = new List<(string, object)>();
        for (int i = 0; i < evraklar.Count; i++)
        {
            var (tip, seri, sira) = evraklar[i];
            // With no tip column, bare seri/sira names are used for the APP_ tables; otherwise the
            // s.-qualified STOK_HAREKETLERI columns are used.
            var seriAd   = tipKolonu == null ? "seri" : "s.sth_evrakno_seri";
            var siraAd   = tipKolonu == null ? "sira" : "s.sth_evrakno_sira";
            // The prefix keeps names distinct from other parameters in the same command, so "a"
            // gives @as0 and @an0, while "e" gives @es0, @en0 and @et0.
            var icerik   = $"({seriAd} = @{onek}s{i} AND {siraAd} = @{onek}n{i}";
            parametreler.Add(($"@{onek}s{i}", seri));
            parametreler.Add(($"@{onek}n{i}", sira));
            if (tipKolonu != null)
            {
                icerik += $" AND {tipKolonu} = @{onek}t{i}";
                parametreler.Add(($"@{onek}t{i}", tip));
            }
            parcalar.Add(icerik + ")");
        }
        // The groups are joined with OR, so the clause matches rows of any listed document.
        return (string.Join(" OR ", parcalar), parametreler);
    }

    private static void EvrakParametreleri(SqlCommand cmd, List<(string Ad, object Deger)> parametreler)
    {
        // Binds every name and value pair produced by EvrakInClause, unchanged.
        foreach (var (ad, deger) in parametreler) cmd.Parameters.AddWithValue(ad, deger);
    }

    private static async Task<int> EvrakAppSayAsync(
        SqlConnection conn, SqlTransaction? tx, string tablo,
        List<(int Tip, string Seri, int Sira)> evraklar, CancellationToken ct)
    {
        // With no documents, returns 0 without querying, so the table is never scanned without a
        // filter.
        if (evraklar.Count == 0) return 0;
        var (nerede, parametreler) = EvrakInClause(evraklar, "a", null);
        return await SayAsync(conn, tx, $"SELECT COUNT(*) FROM {tablo} WHERE {nerede}",
            c => EvrakParametreleri(c, parametreler), ct);
    }

    private static async Task<int> SayAsync(
        SqlConnection conn, SqlTransaction? tx, string sql, Action<SqlCommand> parametreler, CancellationToken ct)
    {
        await using var cmd = Komut(conn, tx, sql);
        parametreler(cmd);
        // A null scalar counts as 0.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0);
    }

    /// <summary>
    /// Returns null when the code matches no row. A cancelled account is still returned, with Iptal
    /// true, so the caller decides what to do with it.
    /// </summary>
    private static async Task<(string Kod, string? Unvan, string? MuhKod, string? VergiKimlik, bool Iptal)?> CariOkuAsync(
        SqlConnection conn, SqlTransaction? tx, string kod, CancellationToken ct)
    {
        await using var cmd = Komut(conn, tx,
            @"
            SELECT cari_kod, cari_unvan1, cari_muh_kod, cari_vdaire_no, cari_VergiKimlikNo,
                   CAST(cari_iptal AS INT) AS iptal
            FROM dbo.CARI_HESAPLAR WHERE cari_kod = @kod");
        cmd.Parameters.AddWithValue("@kod", kod);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        // Vergi dairesi numarası doluysa o, değilse vergi kimlik numarası kullanılır.
        var vdaire = reader.GetStringOrNull("cari_vdaire_no")?.Trim();
        var vkn    = reader.GetStringOrNull("cari_VergiKimlikNo")?.Trim();
        // Kod falls back to the requested code when the column is null. VergiKimlik prefers
        // cari_vdaire_no and uses cari_VergiKimlikNo only when the former is null or empty.
        return (reader.GetStringOrNull("cari_kod")?.Trim() ?? kod,
                reader.GetStringOrNull("cari_unvan1")?.Trim(),
                reader.GetStringOrNull("cari_muh_kod")?.Trim(),
                string.IsNullOrEmpty(vdaire) ? vkn : vdaire,
                reader.GetInt32OrZero("iptal") == 1);
    }

    /// <summary>
    /// Runs without a transaction, because TasiAsync calls it before beginning one.
    /// </summary>
    private async Task<int> MikroKullaniciNoAsync(SqlConnection conn, int kullaniciId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT mikro_kullanici_no FROM dbo.APP_KULLANICILAR WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", kullaniciId);

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // The value is converted to short, so a stored number outside that range throws
        // OverflowException. NULL or no row gives null.
        short? numara = (sonuc == null || sonuc is DBNull) ? null : Convert.ToInt16(sonuc);

        // When KisiYoksaTeknoOtomasyonu returns null, YetkiYokException is thrown. Otherwise its
        // value is written as the *_lastup_user stamp in every UPDATE.
        return _damga.CurrentValue.KisiYoksaTeknoOtomasyonu(numara)
            ?? throw new YetkiYokException(
                "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro " +
                "kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");
    }

    /// <summary>
    /// Null or empty input gives an empty string; longer text keeps only its first characters. For
    /// example, a 60-character title with limit 50 keeps the first 50.
    /// </summary>
    private static string Kirp(string? deger, int uzunluk) =>
        string.IsNullOrEmpty(deger) ? string.Empty : (deger.Length <= uzunluk ? deger : deger[..uzunluk]);

    // ======================================================= plan + sonuç

    private sealed class Plan
    {
        public string? MevcutCari { get; set; }
        public string? MevcutUnvan { get; set; }
        public string? HedefCari { get; set; }
        public string? HedefUnvan { get; set; }
        /// <summary>
        /// The target's cari_muh_kod, which the plan proved equal to the current account's code
        /// before the move is allowed.
        /// </summary>
        public string? HedefMuh { get; set; }
        public DateTime? Tarih { get; set; }
        public decimal Tutar { get; set; }
        public bool Kilitli { get; set; }
        public bool Resmilesti { get; set; }
        /// <summary>
        /// ChaSatir through AppSatir are planned counts. TasiAsync compares them one by one with
        /// the UPDATE results, and Etki exposes them for the preview.
        /// </summary>
        public int ChaSatir { get; set; }
        public int SthSatir { get; set; }
        public int SckSatir { get; set; }
        public int SipSatir { get; set; }
        public int AppSatir { get; set; }

        public List<Guid> ChaGuidler { get; } = [];
        /// <summary>
        /// Filled only by ChaBelgesiOkuAsync and used only for MAKBUZ payment rows and the log
        /// JSON.
        /// </summary>
        public List<string> Trefnolar { get; } = [];
        /// <summary>
        /// Each entry is (tip, seri, sira). Waybills store the tip found, and invoices store one
        /// entry per linked waybill.
        /// </summary>
        public List<(int Tip, string Seri, int Sira)> StokEvraklari { get; } = [];
        /// <summary>
        /// Non-blocking messages shown in the preview.
        /// </summary>
        public List<string> Uyarilar { get; } = [];

        /// <summary>
        /// Null means the move may proceed; otherwise it holds the first blocking message.
        /// </summary>
        public string? Engel { get; private set; }

        /// <summary>
        /// Only meaningful when Engel is non-null; TasiAsync passes it to the exception.
        /// </summary>
        public BelgeCariTasimaNeden EngelNeden { get; private set; }

        /// <summary>
        /// For example, a reader blocks with BelgeUygunDegil, and a later MuhKoduUyusmuyor call
        /// leaves both the message and the reason unchanged.
        /// </summary>
        public void Engelle(BelgeCariTasimaNeden neden, string mesaj)
        {
            if (Engel != null) return;   // ilk neden kalır
            Engel = mesaj;
            EngelNeden = neden;
        }

        /// <summary>
        /// Builds a new result object on each call, used both for the preview's Etki and as the
        /// expected counts in TasiAsync.
        /// </summary>
        public BelgeCariTasimaEtki Etki() => new()
        {
            CariHareket = ChaSatir, StokHareket = SthSatir,
            Portfoy = SckSatir, Siparis = SipSatir, AppKopya = AppSatir,
        };
    }
}
