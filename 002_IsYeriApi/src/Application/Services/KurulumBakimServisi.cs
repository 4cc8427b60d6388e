/*
 * Runs schema and synonym maintenance on the configured application database as a hosted
 * background task. It waits 30 seconds after start and then runs a round. After that it waits 24
 * hours, or 5 minutes when a startup round ended in an error and retries remain. Each round holds
 * the maintenance DDL lock, opens one connection and refreshes company titles. It then takes a
 * single-database path or, when more than one company is configured, applies scripts to the shared
 * database and then to each company database. Synonyms are retargeted only when the wizard is
 * closed and the stored target record matches configuration; otherwise a policy warning explains
 * what to do. Progress is reported to the shared BakimDurumu through TurBasladi, BetigeBasladi,
 * TurBitti and TurDustu.
 */
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Açılıştan kısa süre sonra, ardından günde bir kez aktif veritabanında eksik tabloları,
/// nesneleri ve onarımları uygulayan servis.
/// </summary>
public sealed class KurulumBakimServisi : BackgroundService
{
    internal const int AcilisTekrarSayisi = 6;

    /// <summary>
    /// Spacing used instead of 24 hours after a failed startup round; six such retries cover
    /// roughly 30 minutes.
    /// </summary>
    internal static readonly TimeSpan AcilisTekrarAraligi = TimeSpan.FromMinutes(5);

    private readonly IConfiguration yapilandirma;
    private readonly SqlConnectionFactory baglantiFabrikasi;
    private readonly SemaKurucu semaKurucu;
    private readonly KurulumService kurulumService;
    private readonly BakimDurumu bakimDurumu;
    private readonly ILogger<KurulumBakimServisi> logger;

    /// <summary>
    /// Database names already warned about AUTO_CLOSE, so each warning is logged once until it
    /// clears. Names compare case-insensitively, so "AppDb" and "appdb" share one entry. The set
    /// lives as long as the service instance.
    /// </summary>
    private readonly HashSet<string> autoCloseUyarilanlar;

    public KurulumBakimServisi(
        IConfiguration yapilandirma,
        SqlConnectionFactory baglantiFabrikasi,
        SemaKurucu semaKurucu,
        KurulumService kurulumService,
        BakimDurumu bakimDurumu,
        ILogger<KurulumBakimServisi> logger)
    {
        this.yapilandirma = yapilandirma;
        this.baglantiFabrikasi = baglantiFabrikasi;
        this.semaKurucu = semaKurucu;
        this.kurulumService = kurulumService;
        this.bakimDurumu = bakimDurumu;
        this.logger = logger;
        autoCloseUyarilanlar = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Outcome of deciding whether a round may retarget synonyms. Only YenidenHedefle turns on
    /// yenidenHedefle in the synonym calls below; every other value leaves existing synonyms
    /// pointing where they are.
    /// </summary>
    public enum BakimHedefKarari
    {
        YenidenHedefle,
        SihirbazAcik,
        KayitYok,
        KayitUyusmuyor,
    }

    /// <summary>
    /// Both names are trimmed and compared ordinally, ignoring case, so " IsYeri " and "ISYERI"
    /// match. A blank configured name, or a null connected name, never matches.
    /// </summary>
    public static bool HedefDogruMu(string yapilandirilanVeritabani, string bagliOlunanVeritabani)
    {
        if (string.IsNullOrWhiteSpace(yapilandirilanVeritabani))
        {
            return false;
        }

        return string.Equals(
            yapilandirilanVeritabani.Trim(),
            bagliOlunanVeritabani?.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bakımın şemayı uygulayacağı uygulama veritabanının adı; belirlenmemişse null.
    /// </summary>
    public static string? SemaTuruHedefi(IConfiguration yapilandirma)
    {
        // The null-conditional indexer turns a null configuration into null. A whitespace-only
        // value counts as unset, so schema maintenance is off in both cases.
        string? uygulamaDb = yapilandirma?["Kurulum:UygulamaVeritabani"];
        return string.IsNullOrWhiteSpace(uygulamaDb) ? null : uygulamaDb;
    }

    /// <summary>
    /// True exactly when SemaTuruHedefi returns a name; ExecuteAsync applies the same test before
    /// each round.
    /// </summary>
    public static bool SemaTuruEtkinMi(IConfiguration yapilandirma)
        => SemaTuruHedefi(yapilandirma) is not null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during the initial 30-second wait ends the service before any round
            // runs.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Retry budget for startup failures. Once a round does not fail, the budget is zeroed for
        // good, so later failures wait the full 24 hours.
        int tekrarHakki = 6;

        // The target is re-read from configuration on every pass. A name added or removed at
        // runtime therefore takes effect at the next wake-up without a restart.
        while (!stoppingToken.IsCancellationRequested)
        {
            // hedef belirlenmemişse şemaya dokunulmaz.
            if (SemaTuruHedefi(yapilandirma) is not null)
            {
                await TurAsync(stoppingToken);
            }

            // Açılıştaki turlar hatayla biterse kısa aralıkla yeniden denenir, aksi hâlde 24 saat beklenir.
            var aralik = TimeSpan.FromHours(24);
            // The short interval is chosen only while retries remain and the status after the
            // round is Hata. For example, fail, fail, succeed gives 5 min, 5 min, then 24 h. After
            // the success the counter is 0, so a later failure still waits 24 h.
            if (tekrarHakki > 0 && bakimDurumu.Durum == BakimDurumu.Asama.Hata)
            {
                tekrarHakki--;
                aralik = AcilisTekrarAraligi;
            }
            else
            {
                tekrarHakki = 0;
            }

            try
            {
                await Task.Delay(aralik, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Shutdown during the wait leaves the loop quietly, with no status change.
                break;
            }
        }
    }

    /// <summary>
    /// One maintenance round. Every exception is caught here and turned into a TurDustu call, so a
    /// failing round never stops the ExecuteAsync loop.
    /// </summary>
    private async Task TurAsync(CancellationToken ct)
    {
        bakimDurumu.TurBasladi();
        string? uygulamaDb = null;

        try
        {
            // The lock is held for the whole round: connection, synonym work and every script. The
            // target is read again inside it because configuration may have changed while the
            // round waited for the lock.
            using (await KurulumDdlKilidi.Surec.BakimIcinAlAsync(ct))
            {
                uygulamaDb = SemaTuruHedefi(yapilandirma);
                if (uygulamaDb is null)
                {
                    // The target disappeared between the loop check and acquiring the lock, so the
                    // round is closed with zero applied and zero skipped.
                    bakimDurumu.TurBitti(0, 0);
                    return;
                }
                string? mikroDb = yapilandirma["Kurulum:MikroVeritabani"];
                bool sihirbazAcik = kurulumService.SihirbazAcik();
                // Computed once per round and passed down to the leftover checks. An old synonym
                // target that another company or the Mikro centre still uses is then not reported
                // as a leftover.
                var kullanilanlar = KullanilanVeritabanlari(yapilandirma);

                await using var conn = await baglantiFabrikasi.CreateOpenConnectionAsync(ct);

                var firmalar = CalismaFirmalari.Coz(yapilandirma);
                // Titles are refreshed before the branch, so both the single-company and the
                // multi-company paths get them.
                await FirmaUnvanlariniTazeleAsync(conn, firmalar, ct);

                // Two or more companies take the multi-company route. Zero or one company
                // continues on the single-database path below.
                if (firmalar.Count > 1)
                {
                    await CokFirmaliTurAsync(conn, uygulamaDb, firmalar, sihirbazAcik, kullanilanlar, ct);
                    return;
                }

                // Guard before any DDL: the open connection must already be on the configured
                // database. Otherwise the mismatch is logged, the round is recorded as dropped,
                // and nothing is changed.
                if (!HedefDogruMu(uygulamaDb, conn.Database))
                {
                    logger.LogError(
                        "Kurulum bakımı ATLANDI: bağlantı {Bagli} veritabanına açık, yapılandırma {Beklenen} diyor — DDL koşulmadı",
                        conn.Database,
                        uygulamaDb);
                    bakimDurumu.TurDustu(
                        $"Hedef veritabanı uyuşmuyor: bağlı {conn.Database}, beklenen {uygulamaDb}");
                    return;
                }

                // ADV-03: ana veritabanları için AUTO_CLOSE.
                await AutoCloseKapatAsync(conn, uygulamaDb, ct);
                var acikModuller = kurulumService.AcikModuller();

                // Mikro synonyms and audits run only when a Mikro database is configured and
                // reachable. When it is unreachable, MikroErisimiVarAsync logs why and the
                // application's own scripts below still run.
                if (!string.IsNullOrWhiteSpace(mikroDb) && await MikroErisimiVarAsync(conn, mikroDb, uygulamaDb, "Kurulum:MikroVeritabani", ct))
                {
                    var yetki = await HedefKarariAsync(conn, "CaltavexMikroHedef", mikroDb, sihirbazAcik, ct);
                    // The stored target record is consulted first. Existing synonyms are repointed
                    // only on a YenidenHedefle decision; missing ones are created according to
                    // SemaKurucu's own rules.
                    SynonymKurulumSonucu sonuc = await semaKurucu.SynonymKurAsync(conn, mikroDb, ct, yenidenHedefle: yetki.Karar == BakimHedefKarari.YenidenHedefle);

                    if (sonuc.Acilan > 0)
                    {
                        logger.LogWarning("Kurulum bakımı: {Yeni} yeni Mikro synonym'i ({Mikro})", sonuc.Acilan, mikroDb);
                    }

                    await SynonymSonucunuBildirAsync(conn, sonuc, yetki, "CaltavexMikroHedef", mikroDb, uygulamaDb, "Kurulum:MikroVeritabani", kullanilanlar, ct);

                    // Each company is audited against its own Mikro database, falling back to the
                    // configured one when it has none. Audit findings are logged but do not fail
                    // the round.
                    foreach (CalismaFirmasi firma in CalismaFirmalari.Coz(yapilandirma))
                    {
                        var hedef = string.IsNullOrWhiteSpace(firma.MikroVeritabani) ? mikroDb : firma.MikroVeritabani!;
                        var sema = await MikroSemaDenetimi.DenetleAsync(conn, hedef, acikModuller, logger, ct);
                        if (!sema.Temiz)
                        {
                            logger.LogError(
                                "Kurulum bakımı: {Firma} ({Mikro}) — {Ozet}",
                                firma.Kod, hedef, sema.Ozet());
                        }

                        await MikroYetkiDenetimi.BakimdaDenetleAsync(conn, acikModuller, firma.Kod, logger, ct);
                    }
                }

                // A null degistirmeci means no scope filter, so every script is considered.
                // BetigeBasladi is handed over as a callback so the status can track the script
                // currently running.
                SemaKurulumSonucu sonuc2 = await semaKurucu.UygulaAsync(conn, yapilandirmaKapsamiDamgasi: LisansNabizService.SurumDamgasi(), ct, degistirmeci: null, betikBaslangic: bakimDurumu.BetigeBasladi, acikModuller);

                if (sonuc2.Uygulanan.Count > 0)
                {
                    logger.LogWarning(
                        "Kurulum bakımı: şema güncellendi — {Sayi} betik: {Betikler}",
                        sonuc2.Uygulanan.Count,
                        string.Join(", ", sonuc2.Uygulanan));
                }

                foreach (var uyari in sonuc2.Uyarilar)
                {
                    logger.LogWarning("Kurulum bakımı uyarısı ({App}): {Uyari}", uygulamaDb, uyari);
                }

                // Reached only on the single-database path; the multi-company path reports its own
                // totals.
                bakimDurumu.TurBitti(sonuc2.Uygulanan.Count, sonuc2.Atlanan);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            bakimDurumu.TurDustu("Kapanış nedeniyle yarıda kesildi");
        }
        catch (Exception ex)
        {
            // The failure is recorded with the exception message. ExecuteAsync then reads the
            // resulting status to choose the next interval.
            logger.LogError(ex, "Kurulum bakımı başarısız ({App}); sonraki turda denenecek", uygulamaDb);
            bakimDurumu.TurDustu(ex.Message);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: an open wizard wins, then a blank record, then the match flag.
    /// For example, (false, "DbA", true) gives YenidenHedefle, (false, " ", true) gives KayitYok,
    /// and (true, "DbA", true) gives SihirbazAcik.
    /// </summary>
    internal static BakimHedefKarari HedefKarari(bool sihirbazAcik, string? kayit, bool kayitUyusuyor)
    {
        if (sihirbazAcik)
        {
            return BakimHedefKarari.SihirbazAcik;
        }

        if (string.IsNullOrWhiteSpace(kayit))
        {
            return BakimHedefKarari.KayitYok;
        }

        return kayitUyusuyor ? BakimHedefKarari.YenidenHedefle : BakimHedefKarari.KayitUyusmuyor;
    }

    /// <summary>
    /// Returns the decision together with the raw record text, which PolitikaUyarisi quotes. With
    /// the wizard open the record is not read at all.
    /// </summary>
    private async Task<(BakimHedefKarari Karar, string? Kayit)> HedefKarariAsync(
        SqlConnection conn, string kayitAdi, string? hedef, bool sihirbazAcik, CancellationToken ct)
    {
        if (sihirbazAcik)
        {
            return (HedefKarari(true, null, false), null);
        }

        try
        {
            var (kayit, kayitUyusuyor) = await SemaKurucu.HedefKaydiOkuAsync(conn, kayitAdi, hedef, ct);
            return (HedefKarari(false, kayit, kayitUyusuyor), kayit);
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Kurulum bakımı: hedef kaydı ({Kayit}) okunamadı ({Db}); yeniden hedefleme yapılmayacak", kayitAdi, conn.Database);
            return (HedefKarari(false, null, false), null);
        }
    }

    /// <summary>
    /// Bakımın kullandığı veritabanları: firmaların Mikro veritabanları, yapılandırmadaki Mikro
    /// veritabanı, Mikro merkezi, ortak uygulama veritabanı ve firmaların uygulama veritabanları.
    /// </summary>
    internal static IReadOnlyList<string> KullanilanVeritabanlari(IConfiguration yapilandirma)
    {
        var firmalar = CalismaFirmalari.Coz(yapilandirma);
        string? ortakDb = SemaTuruHedefi(yapilandirma);
        var sonuc = new List<string>();
        // Order of candidates: company Mikro databases, the configured Mikro database, the Mikro
        // centre, the shared application database, then each company's application database.
        var adlar = firmalar.Select(f => f.MikroVeritabani)
            .Append(yapilandirma["Kurulum:MikroVeritabani"])
            .Append(MikroMerkeziVeritabani.Adi(yapilandirma))
            .Append(ortakDb);
        // Company application database names are derived from the shared name, so none are added
        // when no shared target is configured.
        var firmaAdlari = ortakDb is null
            ? Enumerable.Empty<string?>()
            : firmalar.Select(f => CalismaFirmalari.UygulamaVeritabaniAdi(f, ortakDb));

        // Blank entries are dropped, the rest trimmed and deduplicated ordinally. The comparison
        // is case-sensitive, so "Db" and "db" both stay in the list.
        sonuc.AddRange(adlar.Concat(firmaAdlari)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d!.Trim())
            .Distinct(StringComparer.Ordinal));

        return sonuc;
    }

    /// <summary>
    /// Reports one synonym result. A policy error is logged when synonyms point away from the
    /// configured target. If some were retargeted, a warning follows with one note per old target
    /// about any leftover application user there.
    /// </summary>
    private async Task SynonymSonucunuBildirAsync(
        SqlConnection conn, SynonymKurulumSonucu sonuc, (BakimHedefKarari Karar, string? Kayit) yetki,
        string kayitAdi, string yapilandirilan, string db, string anahtar,
        IReadOnlyCollection<string> kullanilanlar, CancellationToken ct)
    {
        if (sonuc.YanlisHedefliler.Count > 0)
        {
            logger.LogError("{Uyari}", PolitikaUyarisi(
                db, yapilandirilan, anahtar, kayitAdi, yetki.Karar, yetki.Kayit,
                sonuc.YanlisHedefliler, sonuc.EksiklerAcilmadi));
        }

        // Without retargeting there are no old targets to explain, so only the policy error above
        // can have been logged.
        if (sonuc.YenidenHedeflenen == 0)
        {
            return;
        }

        var notlar = new List<string>();

        // The retargeting counts as partial when SemaKurucu flags it, or when there are more
        // errors than dropped batches. For example, 3 errors with 2 dropped batches is partial.
        bool yarim = sonuc.Kismi || sonuc.Hatalar.Count > sonuc.DusenBatchler.Count;
        if (yarim)
        {
            // A partial run produces a single cautionary note. The per-target checks are skipped
            // through the empty collection in the loop below, because some synonyms may still use
            // the old databases.
            notlar.Add(YarimYenidenHedeflemeNotu(sonuc.EskiHedefler));
        }

        foreach (var eski in yarim ? [] : sonuc.EskiHedefler)
        {
            // Entries beginning with '(' are passed over without a database lookup.
            if (eski.StartsWith('('))
            {
                continue;
            }

            try
            {
                // Each old target is checked with the product's login name and the list of
                // databases in use. A SQL error on one target becomes a note, and the loop goes on
                // to the next target.
                notlar.Add(KalintiNotu(eski, await SemaKurucu.EskiHedefDurumuAsync(conn, eski, kullanilanlar, kurulumService.UygulamaLoginAdi(), ct)));
            }
            catch (SqlException ex) when (!ct.IsCancellationRequested)
            {
                notlar.Add($"{eski}: uygulama kullanıcısının orada kalıp kalmadığı denetlenemedi ({ex.Message}).");
            }
        }

        // Everything goes into one warning line: count, old targets, new target and all notes.
        logger.LogWarning(
            "Kurulum bakımı ({App}): {Sayi} synonym {Eski} veritabanını gösteriyordu, {Yeni} veritabanına yönlendirildi (yapılandırma ve sihirbazın hedef kaydı bu hedefte uyuşuyor). {Notlar}",
            db,
            sonuc.YenidenHedeflenen,
            string.Join(", ", sonuc.EskiHedefler),
            yapilandirilan,
            string.Join(" ", notlar));
    }

    internal static string YarimYenidenHedeflemeNotu(IEnumerable<string> eskiHedefler)
        => $"Yeniden hedefleme YARIM kaldı: bazı synonym'ler hâlâ {string.Join(", ", eskiHedefler)} veritabanını gösteriyor olabilir. Oradaki uygulama kullanıcısına DOKUNMAYIN; bir sonraki bakım turu (servisi yeniden başlatma ya da 24 saat) kalanları tamamlayınca eski veritabanı için kesin not yazılır.";

    /// <summary>
    /// Checks run in order: a database still in use by this installation is never flagged, then a
    /// round running under another login is never flagged. Only under the product identity does
    /// UrunKimligiNotu decide, with the sysadmin message put in front when that login is a server
    /// administrator.
    /// </summary>
    internal static string KalintiNotu(string eski, EskiHedefDurumu d)
    {
        if (d.Kullanilan)
        {
            return $"{eski} veritabanını bu kurulumun başka bir firması (ya da Mikro merkezi) KULLANIYOR; oradaki uygulama kullanıcısı kalıntı DEĞİL — DOKUNMAYIN.";
        }

        if (!d.UrunKimligi)
        {
            return $"Bakım turu ürünün uygulama kimliğiyle değil {d.Login} kimliğiyle {(d.Sysadmin ? "(sunucu yöneticisi) " : "")}koşuyor; bu kimliğin {eski} veritabanındaki erişimi kalıntı değildir, DOKUNMAYIN (başka uygulamalar da kullanıyor olabilir).";
        }

        var urunKimliginde = UrunKimligiNotu(eski, d);
        return d.Sysadmin ? $"{VeritabaniKimligi.UrunKimligiSysadminMesaji(d.Login)} {urunKimliginde}" : urunKimliginde;
    }

    /// <summary>
    /// Checks run in order: database absent or invisible, leftover user present, access through
    /// another route, not ONLINE, not multi-user, and finally nothing left.
    /// </summary>
    private static string UrunKimligiNotu(string eski, EskiHedefDurumu d)
    {
        if (!d.Var)
        {
            // The suggested query escapes ']' in the database name and "'" in the login, so a name
            // such as a]b becomes [a]]b] and the statement stays valid T-SQL.
            return !d.Gorur
                ? $"{eski} veritabanı uygulama kimliğine ({d.Login}) görünmüyor (VIEW ANY DATABASE yok); orada uygulama kullanıcısı kalıp kalmadığı DENETLENEMEDİ. Veritabanı yöneticisi SSMS'te bakmalı: USE [{eski.Replace("]", "]]")}]; SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(N'{d.Login.Replace("'", "''")}');"
                : $"{eski} veritabanı artık bu sunucuda yok; yapılacak bir şey yok.";
        }

        var kalintiKullanici = d.Kullanici;
        if (kalintiKullanici is not null)
        {
            return $"{eski} veritabanında uygulama kullanıcısı ({kalintiKullanici}) HÂLÂ VAR ve okuma/yazma yetkisi duruyor; veritabanı yöneticisi SSMS'te şunu koşmalı: {VeritabaniKimligi.DropUserKomutu(eski, kalintiKullanici)}";
        }

        if (d.Erisim)
        {
            return $"{eski} veritabanında uygulama kimliğinin kendi kullanıcısı yok (erişim guest, bir Windows grubu ya da sunucu rolü üzerinden); kalıntı değil, yapılacak bir şey yok.";
        }

        if (!string.Equals(d.Durum, "ONLINE", StringComparison.OrdinalIgnoreCase))
        {
            // An empty state string is replaced with readable text so the message never shows a
            // blank reason.
            return VeritabaniKimligi.KalintiDenetlenemediMesaji([(eski, d.Durum.Length == 0 ? "durum okunamadı" : d.Durum)], d.Login);
        }

        if (!VeritabaniKimligi.CokKullaniciMi(d.KullaniciErisimi))
        {
            // A database in single or restricted user mode cannot be inspected reliably, so the
            // note says the check was not possible rather than claiming a result.
            return VeritabaniKimligi.KalintiDenetlenemediMesaji([(eski, d.KullaniciErisimi.Length == 0 ? "kullanıcı kipi okunamadı" : d.KullaniciErisimi)], d.Login);
        }

        return $"{eski} veritabanında uygulama kullanıcısı kalmamış; yapılacak bir şey yok.";
    }

    private async Task AutoCloseKapatAsync(SqlConnection conn, string db, CancellationToken ct)
    {
        // SemaKurucu performs the setting and reports any warning; AutoCloseBirKez then decides
        // whether this round should log it.
        string? uyari = AutoCloseBirKez(autoCloseUyarilanlar, db, await semaKurucu.AutoCloseKapatAsync(conn, db, ct));
        if (uyari is not null)
        {
            logger.LogWarning("Kurulum bakımı: {Uyari}", uyari);
        }
    }

    /// <summary>
    /// AUTO_CLOSE uyarısını veritabanı başına bir kez döndürür; uyarı kalkınca veritabanı yeniden uyarılabilir olur.
    /// </summary>
    internal static string? AutoCloseBirKez(ISet<string> uyarilanlar, string db, AutoCloseSonucu sonuc)
    {
        // With no warning the database is forgotten, so a later warning for it is logged again.
        if (sonuc.Uyari is null)
        {
            uyarilanlar.Remove(db);
            return null;
        }

        // ISet.Add returns false for a name already present, which suppresses repeats. Example: a
        // warning in round 1 is logged, the same warning in round 2 is silent, round 3 is clear
        // and removes the name, and a warning in round 4 is logged again.
        return uyarilanlar.Add(db) ? sonuc.Uyari : null;
    }

    /// <summary>
    /// Returns true only when the Mikro database can be entered. Otherwise it logs the reason and
    /// the caller skips all synonym and audit work for that database.
    /// </summary>
    private async Task<bool> MikroErisimiVarAsync(SqlConnection conn, string mikro, string db, string anahtar, CancellationToken ct)
    {
        var e = await SemaKurucu.HedefErisimiAsync(conn, mikro, ct);
        if (e.Girilebilir)
        {
            return true;
        }

        logger.LogError("{Uyari}", ErisimYokUyarisi(db, mikro, anahtar, e));
        return false;
    }

    internal static string ErisimYokUyarisi(string db, string hedef, string anahtar, HedefErisimi e)
    {
        // Builds a message sorted into four cases: database missing, a state that will not recover
        // by itself, a temporary state, or no user for the application login.
        string kim = e.Login.Length == 0 ? "uygulama kimliği" : $"uygulama kimliği ({e.Login})";

        // The database counts as missing when access is null or its state is empty.
        bool yok = e.Erisim is null || e.Durum.Length == 0;
        // The state is upper-cased invariantly, so "suspect" and "SUSPECT" both count as needing
        // an administrator.
        var kaliciTipHata = !yok && e.Durum.ToUpperInvariant() is "SUSPECT" or "RECOVERY_PENDING" or "EMERGENCY";

        // Temporary means the database exists and is not stuck, but is either not ONLINE or not
        // multi-user. For example, RESTORING counts as temporary.
        bool gecici = !yok && !kaliciTipHata && (!string.Equals(e.Durum, "ONLINE", StringComparison.OrdinalIgnoreCase) || !VeritabaniKimligi.CokKullaniciMi(e.KullaniciErisimi));
        // The first true condition picks the reason text. Missing is checked before the state, the
        // state before the user mode, and only an ONLINE multi-user database reaches the
        // HAS_DBACCESS = 0 text.
        string veriYokBikez = yok ? "veritabanı bu sunucuda yok" : !string.Equals(e.Durum, "ONLINE", StringComparison.OrdinalIgnoreCase) ? $"veritabanı {e.Durum} durumda" : !VeritabaniKimligi.CokKullaniciMi(e.KullaniciErisimi) ? $"veritabanı {(e.KullaniciErisimi.Length == 0 ? "tek/kısıtlı kullanıcı" : e.KullaniciErisimi)} kipinde" : $"{kim} orada kullanıcı değil (HAS_DBACCESS = 0)";

        var son = $"Kurulum bakımı ({db}): yapılandırmadaki Mikro hedefi {hedef} ({anahtar}) ERİŞİLEMİYOR — {veriYokBikez}. HİÇBİR synonym " +
                  $"düşürülmedi ya da açılmadı ve Mikro şema denetimi yapılmadı. ";

        if (kaliciTipHata)
        {
            return son + $"{hedef} kendiliğinden düzelmeyecek bir durumda: veritabanı yöneticisine bildirin. " +
                       $"Bu sürede o veritabanını gösteren tablolar çalışmaz. {anahtar} değerini yakın zamanda değiştirdiyseniz doğru olduğunu da denetleyin.";
        }

        if (gecici)
        {
            return son + $"Erişim ŞU AN denetlenemiyor (geri yükleme, sürüm yükseltme ya da bakım kipi olabilir): {hedef} çevrimiçi ve çok kullanıcılı olunca bir sonraki tur (servisi yeniden başlatma ya da 24 saat) yeniden denetler. " +
                       $"{anahtar} değerini yakın zamanda değiştirdiyseniz doğru olduğunu denetleyin. Bu sürede o veritabanını gösteren tablolar da çalışmaz.";
        }

        if (yok)
        {
            return son + $"Uygulama bu tablolarda synonym'lerin şu an gösterdiği veritabanını okuyup yazmaya devam ediyor. " +
                   $"Yapılacak: {anahtar} değerini bu sunucudaki doğru Mikro veritabanı adıyla düzeltip servisi yeniden başlatın.";
        }

        // Final case: the database is online and multi-user but the login has no access there. The
        // longer text explains why the round still counts as successful and what an administrator
        // must grant.
        return $"Kurulum bakımı ({db}): yapılandırmadaki Mikro hedefi {hedef} ({anahtar}) ERİŞİLEMİYOR — {veriYokBikez}. HİÇBİR synonym " +
               $"düşürülmedi ya da açılmadı ve Mikro şema denetimi yapılmadı; uygulama bu tablolarda synonym'lerin şu an gösterdiği veritabanını okuyup yazmaya devam ediyor. " +
               $"Uygulamanın kendi şema betikleri yine uygulanır, tur bu yüzden düşmüş " +
               $"sayılmaz. Neden: bakım turu {kim} ile koşar ve {hedef} içindeki nesneleri göremeden hiçbir synonym'e karar " +
               $"veremez. " +
               $"Yapılacak: yapılandırma yanlışsa {anahtar} değerini düzeltip servisi yeniden başlatın. Gerçekten {hedef} " +
               $"kullanılacaksa veritabanı yöneticisi uygulama kimliğine orada kullanıcı ve Mikro okuma/yazma yetkilerini vermeli, " +
               $"sonra servisi yeniden başlatın; synonym'ler ancak sihirbazın hedef kaydı da bu hedefi söylüyorsa çevrilir " +
               $"(aksi hâlde bir sonraki turda ne yapılacağı ayrıca yazılır).";
    }

    /// <summary>
    /// Builds one error for synonyms that point away from the configured target: how many point
    /// where, why nothing was retargeted, and what to do about it.
    /// </summary>
    internal static string PolitikaUyarisi(
        string db, string yapilandirilan, string anahtar, string kayitAdi, BakimHedefKarari karar, string? kayit,
        IReadOnlyList<(string Hedef, int Adet)> yanlis, bool eksiklerAcilmadi)
    {
        // Totals and lists per target. An empty target name gets a placeholder, so
        // [("OldDb",3),("",1)] gives 4 and "OldDb (3), (veritabanı adı yok) (1)".
        var toplam = yanlis.Sum(y => y.Adet);
        var dagilim = string.Join(", ", yanlis.Select(y => $"{(y.Hedef.Length == 0 ? "(veritabanı adı yok)" : y.Hedef)} ({y.Adet})"));

        string __davranan = $"Yapılandırma yanlışsa {anahtar} değerini düzeltip servisi yeniden başlatın. Gerçekten {yapilandirilan} kullanılacaksa " +
                         $"veritabanı yöneticisi SSMS'te şu tek satırı koşsun, sonra servisi yeniden başlatın (açılıştaki bakım turu synonym'leri {yapilandirilan} veritabanına çevirir): {VeritabaniKimligi.HedefKaydiKomutu(db, kayitAdi, yapilandirilan)}";

        string kayitDegil = $"sihirbazın hedef kaydı ({kayitAdi}) {kayit} diyor, yapılandırma {yapilandirilan}; yapılandırma elle değiştirilmiş " +
                            $"olabilir. Yapılacak: {__davranan}";

        // KayitYok, and any decision not listed here, falls to the default text. That text asks
        // the reader to verify which target is correct and quotes the command that writes the
        // target record.
        var neden = karar switch
        {
            BakimHedefKarari.SihirbazAcik =>
                $"kurulum sihirbazı açık — yeniden hedeflemeyi sihirbazın 2. adımı yapar, bakım turu sihirbaz açıkken synonym'lere dokunmaz. " +
                $"Yapılacak: sihirbazın 2. adımında gösterilen talimatı izleyin (yarım kalan adımı ekranda seçtiğiniz firma ile tekrarlayın), sonra kurulumu tamamlayın.",
            BakimHedefKarari.KayitUyusmuyor => kayitDegil,
            _ =>
                $"bu veritabanında sihirbazın hedef kaydı ({kayitAdi}) yok ya da okunamadı (kayıttan önceki bir sürümle kurulmuş). " +
                $"Yapılacak: hangisinin doğru olduğunu doğrulayın. {__davranan}",
        };

        return $"Kurulum bakımı ({db}): {toplam} synonym yapılandırmadaki hedefi göstermiyor — {dagilim}; yapılandırma ({anahtar}) {yapilandirilan} diyor. " +
               $"HİÇBİR synonym düşürülmedi, uygulama bu tablolarda hâlâ eski veritabanını okuyor/yazıyor" +
               (eksiklerAcilmadi ? $"; eksik synonym'ler de AÇILMADI (hedef doğrulanmadığı için yeni tablolar {yapilandirilan} veritabanına bağlanmasın). " : ". ") +
               $"Neden: {neden}";
    }

    /// <summary>
    /// Only companies with a Mikro database are read. When no title can be read, the configured
    /// display name stays and a warning is logged; the loop continues.
    /// </summary>
    private async Task FirmaUnvanlariniTazeleAsync(SqlConnection conn, IReadOnlyList<CalismaFirmasi> firmalar, CancellationToken ct)
    {
        foreach (var f in firmalar)
        {
            if (string.IsNullOrWhiteSpace(f.MikroVeritabani))
            {
                continue;
            }

            var unvan = await FirmaUnvani.MikrodanOkuAsync(conn, f.MikroVeritabani, ct);
            if (unvan is null)
            {
                logger.LogWarning(
                    "Kurulum bakımı: {Firma} ({Mikro}) — Mikro ünvanı okunamadı; görünen ad yapılandırmadaki kalır",
                    f.Kod, f.MikroVeritabani);
                continue;
            }

            FirmaUnvani.Yaz(f.Kod, unvan);
        }
    }

    /// <summary>
    /// Applies the shared scope to the shared database first, then the company scope plus synonyms
    /// to each company database, all on one connection switched with ChangeDatabase. Script
    /// definitions and the version stamp are loaded once and reused.
    /// </summary>
    private async Task CokFirmaliTurAsync(
        SqlConnection conn, string ortakDb,
        IReadOnlyList<CalismaFirmasi> firmalar, bool sihirbazAcik, IReadOnlyCollection<string> kullanilanlar, CancellationToken ct)
    {
        var hepsi = SemaBetikleri.Yukle();
        var damga = LisansNabizService.SurumDamgasi();
        var acikModuller = kurulumService.AcikModuller();
        int toplamUygulanan = 0, toplamAtlanan = 0;
        var dusen = new List<string>();

        // 1) Ortak iş veritabanı — TabloKapsami.Ortak şeması.
        conn.ChangeDatabase(ortakDb);
        await AutoCloseKapatAsync(conn, ortakDb, ct);
        var ortak = await semaKurucu.UygulaAsync(conn, yapilandirmaKapsamiDamgasi: damga, ct,
            degistirmeci: SemaKapsami.Suz(hepsi, TabloKapsami.Ortak), betikBaslangic: bakimDurumu.BetigeBasladi,
            acikModuller);
        toplamUygulanan += ortak.Uygulanan.Count;
        toplamAtlanan += ortak.Atlanan;
        foreach (var uyari in ortak.Uyarilar)
        {
            logger.LogWarning("Kurulum bakımı uyarısı ({App}): {Uyari}", ortakDb, uyari);
        }

        // 2) Her firma kendi iş veritabanında.
        foreach (var firma in firmalar)
        {
            var firmaDb = CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortakDb);
            try
            {
                conn.ChangeDatabase(firmaDb);
                await AutoCloseKapatAsync(conn, firmaDb, ct);

                if (!string.IsNullOrWhiteSpace(firma.MikroVeritabani)
                    && await MikroErisimiVarAsync(conn, firma.MikroVeritabani!, firmaDb, "Kurulum:CalismaFirmalari", ct))
                {
                    // Decision and synonym work use the company's own Mikro database, with
                    // Kurulum:CalismaFirmalari named as the key to correct in messages.
                    var yetki = await HedefKarariAsync(conn, "CaltavexMikroHedef", firma.MikroVeritabani, sihirbazAcik, ct);
                    var sonuc = await semaKurucu.SynonymKurAsync(conn, firma.MikroVeritabani!, ct, yenidenHedefle: yetki.Karar == BakimHedefKarari.YenidenHedefle);
                    await SynonymSonucunuBildirAsync(conn, sonuc, yetki, "CaltavexMikroHedef", firma.MikroVeritabani!, firmaDb, "Kurulum:CalismaFirmalari", kullanilanlar, ct);

                    var raporM = await MikroSemaDenetimi.DenetleAsync(conn, firma.MikroVeritabani!, acikModuller, logger, ct);
                    // Open gates that depend on broken Mikro schema parts are logged as errors for
                    // this company.
                    foreach (var uyari in MikroSemaKatalogu.AcikKirikKapilar(raporM, yapilandirma))
                    {
                        logger.LogError("Kurulum bakımı: {Firma} — {Uyari}", firma.Kod, uyari);
                    }

                    await MikroYetkiDenetimi.BakimdaDenetleAsync(conn, acikModuller, firma.Kod, logger, ct);
                }

                // Ortak synonym'ler her firma veritabanında gerekli.
                var ortakYetki = await HedefKarariAsync(conn, "CaltavexOrtakHedef", ortakDb, sihirbazAcik, ct);
                var ortakSonuc = await semaKurucu.OrtakSynonymKurAsync(conn, ortakDb, ct, yenidenHedefle: ortakYetki.Karar == BakimHedefKarari.YenidenHedefle);
                await SynonymSonucunuBildirAsync(conn, ortakSonuc, ortakYetki, "CaltavexOrtakHedef", ortakDb, firmaDb, "Kurulum:UygulamaVeritabani", kullanilanlar, ct);

                var firma2 = await semaKurucu.UygulaAsync(conn, yapilandirmaKapsamiDamgasi: damga, ct,
                    degistirmeci: SemaKapsami.Suz(hepsi, TabloKapsami.Firma), betikBaslangic: bakimDurumu.BetigeBasladi,
                    acikModuller);
                toplamUygulanan += firma2.Uygulanan.Count;
                toplamAtlanan += firma2.Atlanan;
                foreach (var uyari in firma2.Uyarilar)
                {
                    logger.LogWarning("Kurulum bakımı uyarısı ({Firma}, {App}): {Uyari}", firma.Kod, firmaDb, uyari);
                }
            }

            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                dusen.Add($"{firma.Kod} ({firmaDb}): {ex.Message}");
                logger.LogError(ex, "Kurulum bakımı: {Firma} firması güncellenemedi ({Db})", firma.Kod, firmaDb);
            }
        }

        // The connection is put back on the shared database after the company loop.
        conn.ChangeDatabase(ortakDb);

        // Any failed company marks the round as dropped, joining every failure with " | ". Scripts
        // already applied to other companies stay applied, but their totals are not reported.
        if (dusen.Count > 0)
        {
            bakimDurumu.TurDustu(string.Join(" | ", dusen));
            return;
        }

        if (toplamUygulanan > 0)
        {
            logger.LogWarning("Kurulum bakımı (çok firmalı): {Sayi} betik uygulandı — ortak + {Firma} firma",
                toplamUygulanan, firmalar.Count);
        }

        bakimDurumu.TurBitti(toplamUygulanan, toplamAtlanan);
    }
}
