/*
 * Checks which table and column permissions the application's SQL login lacks in its configured
 * databases, and on request grants them through a sysadmin login. DenetleAsync opens one
 * connection with the application string and, with several firms, moves it to each firm's
 * application database in turn, giving one report per firm. OnarAsync runs that check and turns
 * the missing items into GRANT statements with GrantIfadeleri. It then opens a separate connection
 * built by YetkiliDize, verifies sysadmin membership, and runs each statement in its database
 * after allow-list and DDL-trigger checks, then measures again. YerelSunucuMu decides whether the
 * password must travel over a mandatory encrypted channel.
 */
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Uygulama girişinin Mikro tablolarındaki eksik yetkilerini denetler. Eksikleri yetkili (sysadmin) bir
/// SQL girişiyle GRANT vererek tamamlar.
///
/// Güvenlik kuralları:
///  - GRANT yalnız yapılandırmadaki Mikro veritabanlarına verilir. Sistem veritabanlarına ve uygulamanın
///    kendi veritabanlarına dokunulmaz.
///  - Etkin veritabanı düzeyinde DDL tetikleyicisi olan veritabanında GRANT koşulmaz.
///  - Yetki türü ve tablo/kolon adları doğrulanmadan ifadeye girmez.
/// </summary>
public static class MikroYetkiOnarimi
{
    // Güvenli: tablo/kolon adı yalnız harf, rakam, alt çizgi. GRANT ifadesine başka hiçbir parça girmez.
    private static readonly System.Text.RegularExpressions.Regex TanimlayiciDeseni = new(
        @"^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Only these four privilege names can reach a GRANT. GrantIfadeleri upper-cases the privilege
    /// and throws on anything else.
    /// </summary>
    private static readonly HashSet<string> IzinliYetkiler = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE" };

    // Sistem veritabanları — GRANT hedefi asla bunlar olmaz.
    private static readonly HashSet<string> SistemVeritabanlari = new(StringComparer.OrdinalIgnoreCase)
        { "master", "model", "msdb", "tempdb", "distribution", "SSISDB", "ReportServer", "ReportServerTempDB" };

    /// <summary>Salt okunur denetim. Çok firmalı kurulumda her firmanın uygulama veritabanı ayrı denetlenir.</summary>
    public static async Task<IReadOnlyList<FirmaYetkiDurumu>> DenetleAsync(
        string uygulamaDizesi, IReadOnlyList<CalismaFirmasi> firmalar,
        IReadOnlySet<string> acikModuller, CancellationToken ct)
    {
        await using var conn = new SqlConnection(uygulamaDizesi);
        await conn.OpenAsync(ct);

        // With zero or one firm the connection stays on the database named in the string, and a
        // single report with no firm code is returned.
        if (firmalar.Count <= 1)
        {
            return [new FirmaYetkiDurumu(null, await MikroYetkiDenetimi.DenetleAsync(conn, acikModuller, ct))];
        }

        // The string's database is the shared name from which each firm's application database
        // name is derived.
        var ortakVeritabani = new SqlConnectionStringBuilder(uygulamaDizesi).InitialCatalog ?? "";
        var sonuc = new List<FirmaYetkiDurumu>(firmalar.Count);
        foreach (var firma in firmalar)
        {
            var uygulamaVeritabani = CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortakVeritabani);
            try
            {
                // One connection is reused and moved between databases. A failed switch is
                // recorded as a not-run report for that firm, so the remaining firms are still
                // checked.
                await conn.ChangeDatabaseAsync(uygulamaVeritabani, ct);
            }
            catch (SqlException e)
            {
                sonuc.Add(new FirmaYetkiDurumu(firma.Kod, MikroYetkiRaporu.Kosamadi(e.Message)));
                continue;
            }
            sonuc.Add(new FirmaYetkiDurumu(firma.Kod, await MikroYetkiDenetimi.DenetleAsync(conn, acikModuller, ct)));
        }
        return sonuc;
    }

    /// <summary>
    /// Eksik yetkileri yetkili girişle verip yeniden denetler. Eksik yoksa hiçbir GRANT koşulmaz.
    /// </summary>
    public static async Task<YetkiOnarimSonucu> OnarAsync(
        string uygulamaDizesi, IReadOnlyList<CalismaFirmasi> firmalar,
        IReadOnlySet<string> acikModuller, string kullanici, string sifre, CancellationToken ct)
    {
        var once = await DenetleAsync(uygulamaDizesi, firmalar, acikModuller, ct);
        // Missing items from all firms are flattened into one list. Each item carries its own
        // database name, which later groups the statements.
        var eksikler = once.SelectMany(f => f.Rapor.Eksikler).ToList();
        if (eksikler.Count == 0)
        {
            // When nothing is missing, the before-report is returned as the after-report too and
            // no privileged connection is opened.
            return new YetkiOnarimSonucu(once, [], once);
        }

        var izinli = IzinliMikroVeritabanlari(uygulamaDizesi, firmalar);
        var grantHedefi = UygulamaSqlGirisi.GrantHedefi(uygulamaDizesi);
        // A target not starting with a bracket means no SQL login name could be read from the
        // string, so there is no principal to grant to.
        if (!grantHedefi.StartsWith('['))
        {
            throw new InvalidOperationException(
                "Uygulamanın SQL girişi bağlantı dizesinden okunamadı (Windows kimliği?); GRANT hedefi belirlenemedi.");
        }
        // Statements are built before connecting, so an invalid privilege, table or column name
        // throws before the credentials are ever sent.
        var ifadeler = GrantIfadeleri(eksikler, grantHedefi);

        await using var yetkili = new SqlConnection(YetkiliDize(uygulamaDizesi, kullanici, sifre));
        try
        {
            await yetkili.OpenAsync(ct);
        }
        catch (SqlException e) when (e.Number == 18456)
        {
            // This error number is the case reported as a wrong user name or password. It passes
            // true, unlike the other two failures below, which pass false.
            throw new YetkiliGirisReddedildiException("SQL girişi reddedildi: kullanıcı adı ya da şifre yanlış.", true);
        }
        catch (SqlException e)
        {
            // For a server on another machine, the message adds that the password is sent only
            // over a verified encrypted channel, which matches the options set in YetkiliDize.
            var yerel = YerelSunucuMu(new SqlConnectionStringBuilder(uygulamaDizesi).DataSource);
            throw new YetkiliGirisReddedildiException(
                "SQL sunucusuna bu girişle bağlanılamadı: " + e.Message
                + (yerel ? "" : " SQL Server ayrı makinede: güvenilir sertifika olmadan sysadmin şifresi gönderilmez; eksikleri DBA betikle versin."),
                false);
        }

        await using (var denetim = new SqlCommand("SELECT IS_SRVROLEMEMBER(N'sysadmin')", yetkili) { CommandTimeout = 10 })
        {
            // IS_SRVROLEMEMBER yields 1 only for members. Any other value, including NULL, stops
            // the run before any GRANT.
            if (await denetim.ExecuteScalarAsync(ct) is not 1)
            {
                throw new YetkiliGirisReddedildiException(
                    "Bu SQL girişi sysadmin değil; GRANT verilmedi. sa ya da sysadmin rolündeki bir girişle deneyin.", false);
            }
        }

        // Oturum ayarları: kilit beklemesi en çok 2 sn sürer; kilitlenmede kurban bu oturum olur,
        // böylece Mikro'nun kendi işleri bekletilmez.
        await using (var denetim = new SqlCommand(
            "SET LOCK_TIMEOUT 2000; SET DEADLOCK_PRIORITY LOW;", yetkili) { CommandTimeout = 10 })
        {
            await denetim.ExecuteNonQueryAsync(ct);
        }

        var grantler = new List<GrantSonucu>(ifadeler.Count);
        // Caches, per database, whether active database-level triggers were found. Null means
        // none; otherwise it holds the skip message reused for every later statement in that
        // database.
        var tetikleyiciKarari = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (veritabani, metin) in ifadeler)
        {
            // Cancellation is checked only between statements, and later statements are marked as
            // not run instead of throwing. The database calls below get CancellationToken.None, so
            // a started GRANT is not interrupted.
            if (ct.IsCancellationRequested)
            {
                grantler.Add(new GrantSonucu(veritabani, metin, "iptal edildi (koşulmadı)"));
                continue;
            }
            if (yetkili.State != System.Data.ConnectionState.Open)
            {
                // Önceki GRANT'te bağlantı koptuysa kalan ifadeler koşulmadan işaretlenir.
                grantler.Add(new GrantSonucu(veritabani, metin, "bağlantı koptu (koşulmadı)"));
                continue;
            }
            // Statements whose database is outside the allow-list are recorded as skipped and
            // never run.
            if (!izinli.Contains(veritabani))
            {
                grantler.Add(new GrantSonucu(veritabani, metin, "yapılandırmadaki bir Mikro veritabanı değil (koşulmadı)"));
                continue;
            }
            try
            {
                // Her GRANT öncesi hedef veritabanına geçilir.
                await yetkili.ChangeDatabaseAsync(veritabani, CancellationToken.None);

                if (!tetikleyiciKarari.TryGetValue(veritabani, out var tetikleyici))
                {
                    // parent_class = 0 selects database-level triggers. The count is taken once
                    // per database, and a non-int result counts as zero.
                    await using var deneme = new SqlCommand(
                        "SELECT COUNT(*) FROM sys.triggers WHERE parent_class = 0 AND is_disabled = 0", yetkili)
                    { CommandTimeout = 10 };
                    var tetikleyiciSayisi = await deneme.ExecuteScalarAsync(CancellationToken.None) is int sayi ? sayi : 0;
                    tetikleyici = tetikleyiciSayisi > 0
                        ? $"veritabanında {tetikleyiciSayisi} DDL tetikleyicisi var; güvenlik için koşulmadı (DBA elle versin)"
                        : null;
                    tetikleyiciKarari[veritabani] = tetikleyici;
                }
                if (tetikleyici != null)
                {
                    grantler.Add(new GrantSonucu(veritabani, metin, tetikleyici));
                    continue;
                }

                await using var komut = new SqlCommand(metin, yetkili) { CommandTimeout = 10 };
                await komut.ExecuteNonQueryAsync(CancellationToken.None);
                grantler.Add(new GrantSonucu(veritabani, metin, null));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failure in one statement is recorded with its message and the loop continues.
                // If the failure dropped the connection, the state check above marks all remaining
                // statements.
                grantler.Add(new GrantSonucu(veritabani, metin, e.Message));
            }
        }

        IReadOnlyList<FirmaYetkiDurumu> sonra;
        try
        {
            // The re-check ignores the caller's token, so a result is produced even after
            // cancellation. If it fails, a single not-run report without a firm code is returned
            // instead.
            sonra = await DenetleAsync(uygulamaDizesi, firmalar, acikModuller, CancellationToken.None);
        }
        catch (Exception e)
        {
            sonra = [new FirmaYetkiDurumu(null, MikroYetkiRaporu.Kosamadi("yeniden ölçülemedi: " + e.Message))];
        }
        return new YetkiOnarimSonucu(once, grantler, sonra);
    }

    /// <summary>
    /// GRANT verilmesine izin verilen Mikro veritabanları: firmaların Mikro veritabanları (tanımsızsa ortak
    /// veritabanı). Boş adlar, uygulama veritabanları, sistem veritabanları ve yazılımın kendi önekli
    /// veritabanları listeden çıkarılır.
    /// </summary>
    internal static IReadOnlySet<string> IzinliMikroVeritabanlari(string uygulamaDizesi, IReadOnlyList<CalismaFirmasi> firmalar)
    {
        // Example: shared catalog X, firm A with an empty MikroVeritabani, and firm B with M. A
        // adds X to mikro; B adds M to mikro and X plus B's application database to uygulama. The
        // final removal therefore drops X, leaving only M.
        var ortak = (new SqlConnectionStringBuilder(uygulamaDizesi).InitialCatalog ?? "").Trim();
        var cokFirmali = firmalar.Count > 1;
        var mikro = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uygulama = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var firma in firmalar)
        {
            if (string.IsNullOrWhiteSpace(firma.MikroVeritabani))
            {
                mikro.Add(ortak);
                continue;
            }
            mikro.Add(firma.MikroVeritabani.Trim());
            uygulama.Add(ortak);
            // The application database is the explicit name when one is set. Otherwise it is the
            // derived per-firm name in multi-firm setups, or the shared name with a single firm.
            uygulama.Add(!string.IsNullOrWhiteSpace(firma.UygulamaVeritabani)
                ? firma.UygulamaVeritabani.Trim()
                : cokFirmali ? CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortak) : ortak);
        }
        // Removal runs after the loop, so an exclusion from any firm wins over an inclusion from
        // another. Blank names, system databases and names with the fixed prefix are also removed.
        mikro.RemoveWhere(d =>
            string.IsNullOrWhiteSpace(d) || uygulama.Contains(d)
            || SistemVeritabanlari.Contains(d)
            || d.StartsWith("Caltavex_", StringComparison.OrdinalIgnoreCase));
        return mikro;
    }

    /// <summary>
    /// Eksiklerden veritabanı başına "GRANT yetki [(kolonlar)] ON [dbo].[TABLO] TO [giriş];" ifadeleri.
    /// Aynı tablo ve yetkinin kolonları tek ifadede toplanır; yetki türü ve tablo/kolon adları doğrulanır.
    /// </summary>
    internal static IReadOnlyList<(string Veritabani, string Ifade)> GrantIfadeleri(
        IEnumerable<EksikYetki> eksikler, string grantHedefi)
    {
        var ifadeler = new List<(string Veritabani, string Ifade)>();
        // Items with an empty database name are dropped. Databases are ordered case-insensitively,
        // and within each one, groups by upper-cased table, privilege and whole-table flag are
        // ordered too, so the statement order is deterministic.
        foreach (var vtGrubu in eksikler.Where(e => e.Veritabani.Length > 0)
            .GroupBy(e => e.Veritabani, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var grup in vtGrubu
                .GroupBy(e => (
                    Tablo: e.Soru.Tablo.ToUpperInvariant(),
                    Yetki: e.Soru.Yetki.ToUpperInvariant(),
                    TumTablo: e.Soru.Kolon == null))
                .OrderBy(g => g.Key.Tablo, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Yetki, StringComparer.Ordinal)
                .ThenBy(g => g.Key.TumTablo))
            {
                // The table name is written as the first item in the group spells it. Checking it
                // and every column against the identifier pattern keeps brackets, quotes and
                // spaces out of the statement text.
                var tablo = grup.First().Soru.Tablo;
                if (!IzinliYetkiler.Contains(grup.Key.Yetki))
                {
                    throw new InvalidOperationException("Beklenmeyen yetki türü: " + grup.Key.Yetki);
                }
                if (!TanimlayiciDeseni.IsMatch(tablo))
                {
                    throw new InvalidOperationException("Beklenmeyen tablo adı: " + tablo);
                }
                // Whole-table items get no column list, and column names are deduplicated
                // case-insensitively. Example: SELECT on STOK for columns A, a and B becomes
                // "GRANT SELECT ([A], [B]) ON [dbo].[STOK] TO " followed by the target. A
                // whole-table item for the same table and privilege yields a separate statement.
                var kolonlar = grup.Key.TumTablo
                    ? new List<string>()
                    : grup.Select(e => e.Soru.Kolon!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var kolon in kolonlar)
                {
                    if (!TanimlayiciDeseni.IsMatch(kolon))
                    {
                        throw new InvalidOperationException("Beklenmeyen kolon adı: " + kolon);
                    }
                }
                var kolonBolumu = kolonlar.Count == 0
                    ? ""
                    : " (" + string.Join(", ", kolonlar.Select(k => $"[{k}]")) + ")";
                ifadeler.Add((vtGrubu.Key, $"GRANT {grup.Key.Yetki}{kolonBolumu} ON [dbo].[{tablo}] TO {grantHedefi};"));
            }
        }
        return ifadeler;
    }

    /// <summary>
    /// Yetkili bağlantı dizesi: girilen SQL girişiyle master'a, havuzsuz ve kısa zaman aşımıyla bağlanır.
    /// </summary>
    internal static string YetkiliDize(string uygulamaDizesi, string kullanici, string sifre)
    {
        // Starts from the application string so the server and its other options carry over. It
        // then switches to master and SQL authentication with the given credentials, turns off
        // pooling so this session is not shared, and sets a 10-second connect timeout.
        var dize = new SqlConnectionStringBuilder(uygulamaDizesi)
        {
            InitialCatalog = "master",
            IntegratedSecurity = false,
            UserID = kullanici,
            Password = sifre,
            Pooling = false,
            PersistSecurityInfo = false,
            ApplicationName = "CaltavexYetkiOnarimi",
            ConnectTimeout = 10,
        };
        // Ayrı makinedeki sunucuya şifre yalnız şifreli kanaldan ve sertifika sıkı doğrulanarak gider.
        if (!YerelSunucuMu(dize.DataSource))
        {
            // Local servers keep whatever encryption settings the application string had. Only
            // remote ones are forced to mandatory encryption with certificate validation.
            dize.TrustServerCertificate = false;
            dize.Encrypt = SqlConnectionEncryptOption.Mandatory;
        }
        return dize.ConnectionString;
    }

    /// <summary>
    /// Veri kaynağı bu bilgisayardaki bir SQL Server'ı mı gösteriyor: protokol öneki (tcp/np/lpc),
    /// "\\" öneki, örnek adı ve port ayıklanıp kalan makine adı yerel adlarla karşılaştırılır.
    /// </summary>
    internal static bool YerelSunucuMu(string veriKaynagi)
    {
        var hedef = (veriKaynagi ?? "").Trim();
        // Example: "tcp:HOST\SQLEXPRESS,1433" loses "tcp:", then everything from the first
        // backslash or comma, leaving "HOST" to compare with the machine name. A colon at index 0,
        // as in "::1", is left in place.
        var noktaIndeksi = hedef.IndexOf(':');
        if (noktaIndeksi > 0)
        {
            var onEk = hedef[..noktaIndeksi];
            if (onEk.Equals("tcp", StringComparison.OrdinalIgnoreCase)
                || onEk.Equals("np", StringComparison.OrdinalIgnoreCase)
                || onEk.Equals("lpc", StringComparison.OrdinalIgnoreCase))
            {
                hedef = hedef[(noktaIndeksi + 1)..];
            }
        }
        if (hedef.StartsWith(@"\\", StringComparison.Ordinal))
        {
            hedef = hedef[2..];
        }
        var ayrac = hedef.IndexOfAny(['\\', ',']);
        // Brackets are trimmed so "[::1]", whose prefix before the colon is not a protocol name,
        // still reduces to "::1".
        var makine = (ayrac >= 0 ? hedef[..ayrac] : hedef).Trim().Trim('[', ']');
        // These comparisons are exact. The case-insensitive checks below cover localhost,
        // "(local)" in any casing, and this machine's name.
        if (makine == "." || makine == "(local)" || makine == "127.0.0.1" || makine == "::1")
        {
            return true;
        }
        return makine.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || makine.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || makine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }
}
