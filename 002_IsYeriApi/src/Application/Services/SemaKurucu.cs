using System.Data;
using System.Diagnostics;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Uygulama şemasını ve SQL kimliğini kuran iş: veritabanı, Mikro synonym'leri, gömülü şema betikleri,
/// uygulama login'i ve yetkileri, hedef kayıtları ve önceki denemelerden kalan kullanıcılar. SQL
/// metinlerinin hepsi <see cref="VeritabaniKimligi"/>'nden gelir; burası onları bağlantıda koşar ve
/// sonuçlarını okur.
/// </summary>
public sealed class SemaKurucu(ILogger<SemaKurucu> logger)
{
    /// <summary>
    /// Every command in this class uses this timeout, in seconds, so long DDL such as CREATE
    /// DATABASE or large view scripts gets 120 s instead of the client default.
    /// </summary>
    private const int KomutSuresi = 120;
    /// <summary>
    /// The script key is the catalog table name under Tablolar/, the same key the version table
    /// stores.
    /// </summary>
    private const string SurumBetigi = "Tablolar/" + SemaKatalogu.SurumTablosu + ".sql";

    // ---------------------------------------------------------------- yoklamalar

    /// <summary>Bağlı kimlik veritabanı ve login açabiliyor mu (sysadmin ya da iki sunucu izni).</summary>
    public static async Task<bool> YetkiYeterliMiAsync(SqlConnection conn, CancellationToken ct)
        => await SayiAsync(conn,
            "SELECT CASE WHEN ISNULL(IS_SRVROLEMEMBER('sysadmin'), 0) = 1\n" +
            "              OR (ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'CREATE ANY DATABASE'), 0) = 1\n" +
            "                  AND ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'ALTER ANY LOGIN'), 0) = 1)\n" +
            "            THEN 1 ELSE 0 END", ct) == 1;

    public static async Task<bool> VeritabaniVarMiAsync(SqlConnection conn, string veritabani, CancellationToken ct)
        => await SayiAsync(conn, "SELECT CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END", ct, ("@db", veritabani)) == 1;

    /// <summary>Bağlı veritabanında uygulama şeması (sürüm ya da kullanıcı tablosu) var mı.</summary>
    public static async Task<bool> SemaVarMiAsync(SqlConnection conn, CancellationToken ct)
        => await SayiAsync(conn,
            "SELECT CASE WHEN OBJECT_ID(N'dbo." + SemaKatalogu.SurumTablosu + "', N'U') IS NOT NULL\n" +
            "              OR OBJECT_ID(N'dbo." + VeritabaniKimligi.OrtakKilitTablosu + "', N'U') IS NOT NULL THEN 1 ELSE 0 END", ct) == 1;

    public static async Task<bool> YalnizWindowsKimligiMiAsync(SqlConnection conn, CancellationToken ct)
        => await SayiAsync(conn, "SELECT ISNULL(CONVERT(int, SERVERPROPERTY('IsIntegratedSecurityOnly')), 0)", ct) == 1;

    /// <summary>Bağlı (Mikro) veritabanının collation'ı.</summary>
    public static async Task<string> CollationAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(DB_NAME(), 'Collation'))", conn) { CommandTimeout = KomutSuresi };
        // A NULL collation comes back as DBNull, which 'as string' turns into null, and that
        // throws here.
        return (await cmd.ExecuteScalarAsync(ct)) as string
            ?? throw new InvalidOperationException("Veritabanının collation'ı okunamadı: " + conn.Database);
    }

    public static async Task<bool> LoginVarMiAsync(SqlConnection conn, string loginAdi, CancellationToken ct)
        => await SayiAsync(conn, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @login", ct, ("@login", loginAdi)) > 0;

    /// <summary>DBA yolunda uygulama veritabanındaki STOKLAR/CARI_HESAPLAR synonym'leri seçili firmayı mı gösteriyor.</summary>
    public static async Task<string?> DbaHedefDenetleAsync(SqlConnection conn, string secili, CancellationToken ct)
    {
        var satirlar = new List<(string ad, string hedefVeritabani, bool ayni)>();
        await using var cmd = new SqlCommand(VeritabaniKimligi.DbaSynonymHedefSorgusu, conn) { CommandTimeout = KomutSuresi };
        cmd.Parameters.AddWithValue("@secili", secili);
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                satirlar.Add((r.GetString(0), r.GetString(1), r.GetInt32(2) == 1));
        }
        return VeritabaniKimligi.DbaHedefHatasi(satirlar, secili);
    }

    /// <summary>Kapsamdaki synonym'lerden hâlâ başka bir veritabanını gösterenler, eski veritabanına göre.</summary>
    public static async Task<IReadOnlyList<(string ad, int sayi)>> KalanYanlisHedeflerAsync(SqlConnection conn, string hedef, bool ortak, CancellationToken ct)
    {
        var liste = new List<(string ad, int sayi)>();
        await using var cmd = new SqlCommand(VeritabaniKimligi.KalanYanlisHedefSorgusu(hedef, ortak), conn) { CommandTimeout = KomutSuresi };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add((r.GetString(0), r.GetInt32(1)));
        return liste;
    }

    /// <summary>Bağlı veritabanının hedef kaydı (extended property) ve verilen hedefle uyuşup uyuşmadığı.</summary>
    public static async Task<(string? Kayit, bool Uyusuyor)> HedefKaydiOkuAsync(SqlConnection conn, string kayitAdi, string? hedef, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(VeritabaniKimligi.HedefKaydiOkuSorgusu, conn) { CommandTimeout = KomutSuresi };
        cmd.Parameters.AddWithValue("@ad", kayitAdi);
        // A null target is sent as SQL NULL so the query can tell "no target given" apart.
        cmd.Parameters.AddWithValue("@hedef", (object?)hedef ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // No row means no record. In that case the record is null and it does not match.
        if (!await r.ReadAsync(ct))
            return (null, false);
        return (r.IsDBNull(0) ? null : r.GetString(0), r.GetInt32(1) == 1);
    }

    public static async Task<HedefErisimi> HedefErisimiAsync(SqlConnection conn, string veritabani, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(VeritabaniKimligi.HedefErisimSorgusu, conn) { CommandTimeout = KomutSuresi };
        cmd.Parameters.AddWithValue("@db", veritabani);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        return new HedefErisimi(
            r.IsDBNull(0) ? null : r.GetInt32(0),
            r.IsDBNull(1) ? "" : r.GetString(1),
            r.IsDBNull(2) ? "" : r.GetString(2),
            r.IsDBNull(3) ? "" : r.GetString(3),
            !r.IsDBNull(4) && r.GetInt32(4) == 1);
    }

    /// <summary>Yeniden hedeflemeden sonra eski hedef veritabanında uygulama kullanıcısının ne durumda kaldığı.</summary>
    public static async Task<EskiHedefDurumu> EskiHedefDurumuAsync(SqlConnection conn, string eski, IReadOnlyCollection<string> kullanilanlar, string loginAdi, CancellationToken ct)
    {
        var adlar = kullanilanlar.ToArray();
        // The query is generated for exactly adlar.Length parameters, named @k0 to @kN-1, matching
        // the loop below.
        await using var cmd = new SqlCommand(VeritabaniKimligi.EskiHedefDurumuSorgusu(adlar.Length), conn) { CommandTimeout = KomutSuresi };
        cmd.Parameters.AddWithValue("@eski", eski);
        cmd.Parameters.AddWithValue("@login", loginAdi);
        for (var i = 0; i < adlar.Length; i++)
            cmd.Parameters.AddWithValue("@k" + i, adlar[i]);
        bool var_, kullanilan, erisim, gorur, urun, sysadmin;
        string login, durum, kullaniciErisimi;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            await r.ReadAsync(ct);
            var_ = r.GetInt32(0) == 1;
            kullanilan = r.GetInt32(1) == 1;
            erisim = r.GetInt32(2) == 1;
            login = r.IsDBNull(3) ? "" : r.GetString(3);
            gorur = r.GetInt32(4) == 1;
            urun = r.GetInt32(5) == 1;
            sysadmin = r.GetInt32(6) == 1;
            durum = r.IsDBNull(7) ? "" : r.GetString(7);
            kullaniciErisimi = r.IsDBNull(8) ? "" : r.GetString(8);
        }

        string? kullanici = null;
        // The own-user lookup runs only when the old database exists, is accessible and is no
        // longer in use. Otherwise kullanici stays null.
        if (var_ && erisim && !kullanilan)
        {
            await using var k = new SqlCommand(VeritabaniKimligi.KendiKullaniciSorgusu(eski), conn) { CommandTimeout = KomutSuresi };
            kullanici = (await k.ExecuteScalarAsync(ct)) as string;
        }
        return new EskiHedefDurumu(var_, kullanilan, erisim, gorur, login, kullanici, urun, sysadmin, durum, kullaniciErisimi);
    }

    // ---------------------------------------------------------------- merkez ve veritabanı

    /// <summary>Mikro merkezi veritabanının adı: KULLANICILAR_VIEW'in bağımlılığından ya da tanımından; bulunamazsa null.</summary>
    public async Task<string?> MerkeziVeritabaniBulAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            var bagimliliklar = new List<(string veritabani, string? nesne)>();
            await using (var cmd = new SqlCommand(VeritabaniKimligi.MerkeziVeritabaniBagimlilikSorgusu, conn) { CommandTimeout = KomutSuresi })
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                    bagimliliklar.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
            }
            await using var tanim = new SqlCommand(VeritabaniKimligi.MerkeziVeritabaniTanimSorgusu, conn) { CommandTimeout = KomutSuresi };
            return VeritabaniKimligi.MerkeziVeritabaniCoz(bagimliliklar, (await tanim.ExecuteScalarAsync(ct)) as string, conn.Database);
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Mikro merkezi veritabanı bulunamadı ({Db})", conn.Database);
            return null;
        }
    }

    /// <summary>Veritabanını (yoksa) Mikro ile aynı collation'da açar; AUTO_CLOSE kapatılamazsa uyarı döner.</summary>
    public async Task<string?> VeritabaniOlusturAsync(SqlConnection conn, string veritabani, string collation, CancellationToken ct)
    {
        foreach (var batch in VeritabaniKimligi.VeritabaniOlusturBatchleri(veritabani, collation))
            await CalistirAsync(conn, batch, ct);
        logger.LogInformation("Kurulum: {Db} veritabanı hazır (collation {Collation})", veritabani, collation);
        // A failure to turn off AUTO_CLOSE is returned as a warning, never thrown, so installation
        // continues.
        return (await AutoCloseKapatAsync(conn, veritabani, ct)).Uyari;
    }

    /// <summary>AUTO_CLOSE açıksa kapatır; Mikro firma veritabanına dokunmaz.</summary>
    public async Task<AutoCloseSonucu> AutoCloseKapatAsync(SqlConnection conn, string veritabani, CancellationToken ct)
    {
        int acik, yetki, mikro;
        string kimlik;
        await using (var cmd = new SqlCommand(VeritabaniKimligi.AutoCloseDurumSorgusu, conn) { CommandTimeout = KomutSuresi })
        {
            cmd.Parameters.AddWithValue("@ad", veritabani);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            acik = r.IsDBNull(0) ? 0 : r.GetInt32(0);
            yetki = r.GetInt32(1);
            mikro = r.GetInt32(2);
            kimlik = r.GetString(3);
        }
        // AUTO_CLOSE is left alone when it is already off or the database is a Mikro firma
        // database.
        if (acik != 1 || mikro == 1)
            return AutoCloseSonucu.Dokunulmadi;
        // Without ALTER permission no command is tried. The warning names the connected identity.
        if (yetki != 1)
            return new AutoCloseSonucu(false, VeritabaniKimligi.AutoCloseUyarisi(veritabani, kimlik + " kimliğinin ALTER yetkisi yok"));
        try
        {
            await CalistirAsync(conn, VeritabaniKimligi.AutoCloseKomutu(veritabani), ct);
            return new AutoCloseSonucu(true, null);
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            return new AutoCloseSonucu(false, VeritabaniKimligi.AutoCloseUyarisi(veritabani, ex.Message));
        }
    }

    // ---------------------------------------------------------------- synonym'ler

    /// <summary>Bağlı uygulama veritabanında Mikro nesnelerine synonym'leri açar; izin verilmişse başka Mikro'yu gösterenleri çevirir.</summary>
    public Task<SynonymKurulumSonucu> SynonymKurAsync(SqlConnection conn, string mikroVeritabani, CancellationToken ct, bool yenidenHedefle)
        => SynonymlerAsync(conn, mikroVeritabani, false, yenidenHedefle,
            async () =>
            {
                var adlar = new List<string>();
                await using var cmd = new SqlCommand(VeritabaniKimligi.MikroNesneSorgusu(mikroVeritabani), conn) { CommandTimeout = KomutSuresi };
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    adlar.Add(r.GetString(0));
                return VeritabaniKimligi.SynonymBatchleri(mikroVeritabani, adlar);
            },
            VeritabaniKimligi.SynonymYenidenHedeflemeBatchi(mikroVeritabani, conn.Database), ct);

    /// <summary>Firma veritabanında ortak veritabanındaki tablolara synonym'leri açar.</summary>
    public Task<SynonymKurulumSonucu> OrtakSynonymKurAsync(SqlConnection conn, string ortakVeritabani, CancellationToken ct, bool yenidenHedefle)
        => SynonymlerAsync(conn, ortakVeritabani, true, yenidenHedefle,
            () => Task.FromResult(VeritabaniKimligi.OrtakSynonymBatchleri(ortakVeritabani)),
            VeritabaniKimligi.OrtakSynonymYenidenHedeflemeBatchi(ortakVeritabani), ct);

    private async Task<SynonymKurulumSonucu> SynonymlerAsync(SqlConnection conn, string hedef, bool ortak, bool yenidenHedefle,
        Func<Task<IReadOnlyList<string>>> batchler, string yenidenHedeflemeBatchi, CancellationToken ct)
    {
        var yenidenHedeflenen = 0;
        var eskiler = new List<string>();
        var yalnizDusenler = new List<string>();
        var hatalar = new List<string>();
        string? kilitNotu = null;

        // This check runs before any CREATE SYNONYM. It runs again after retargeting, so the
        // decision below uses what is still wrong, not what was wrong at the start.
        var yanlis = await KalanYanlisHedeflerAsync(conn, hedef, ortak, ct);
        // Retargeting runs only when wrong targets exist and the caller allows it. Otherwise the
        // wrong ones are only reported.
        if (yanlis.Count > 0 && yenidenHedefle)
        {
            await using (var cmd = new SqlCommand(yenidenHedeflemeBatchi, conn) { CommandTimeout = KomutSuresi })
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    var ad = r.GetString(0);
                    var eski = r.GetString(1);
                    var hata = r.IsDBNull(3) ? null : r.GetString(3);
                    // Each result row carries a status string. When more than one row reports a
                    // lock, only the last lock note is kept. Any status not listed here becomes an
                    // error tagged with the synonym name.
                    switch (r.GetString(2))
                    {
                        case VeritabaniKimligi.YenidenHedeflemeDurumu.YenidenHedeflendi: yenidenHedeflenen++; eskiler.Add(eski); break;
                        case VeritabaniKimligi.YenidenHedeflemeDurumu.Dusuruldu: yalnizDusenler.Add(ad); eskiler.Add(eski); break;
                        case VeritabaniKimligi.YenidenHedeflemeDurumu.Kilit: kilitNotu = hata; break;
                        default: hatalar.Add(ad + ": " + hata); break;
                    }
                }
            }
            yanlis = await KalanYanlisHedeflerAsync(conn, hedef, ortak, ct);
        }

        var sonuc = new SynonymKurulumSonucu(0, yenidenHedeflenen, VeritabaniKimligi.EskiHedefler(eskiler))
        {
            YalnizDusenler = yalnizDusenler,
            KilitNotu = kilitNotu,
        };
        // Başka hedefi gösteren synonym kaldıysa eksikler açılmaz: yeni tablolar doğrulanmamış hedefe bağlanmasın.
        if (yanlis.Count > 0)
            return sonuc with { Hatalar = hatalar, YanlisHedefliler = yanlis, EksiklerAcilmadi = true, Kismi = yenidenHedefle };

        // The count of synonyms opened is the net change in sys.synonyms, e.g. 40 before and 52
        // after gives 12. A failed batch adds a line to dusenler instead of stopping the loop.
        var oncesi = await SayiAsync(conn, "SELECT COUNT(*) FROM sys.synonyms", ct);
        var dusenler = new List<string>();
        // The batch list is built only here, after the wrong-target gate. The Mikro object query
        // in SynonymKurAsync never runs when creation is blocked.
        foreach (var batch in await batchler())
        {
            try { await CalistirAsync(conn, batch, ct); }
            catch (SqlException ex) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning(ex, "Synonym batch'i düştü ({Db} → {Hedef})", conn.Database, hedef);
                dusenler.Add($"SQL {ex.Number}: {ex.Message}");
            }
        }
        var acilan = await SayiAsync(conn, "SELECT COUNT(*) FROM sys.synonyms", ct) - oncesi;
        // Retargeting errors and failed creation batches are reported together in Hatalar.
        // DusenBatchler keeps only the creation failures.
        return sonuc with { Acilan = acilan, Hatalar = [.. hatalar, .. dusenler], DusenBatchler = dusenler };
    }

    // ---------------------------------------------------------------- şema betikleri

    /// <summary>
    /// Gömülü betikleri bağlı veritabanında uygular. İçeriği (SHA-256) değişmeyen betik atlanır; uygulanan
    /// her betik sürüm tablosuna damgasıyla yazılır. Düşen görünüm uyarıdır, diğer her betik kurulumu durdurur.
    /// </summary>
    public async Task<SemaKurulumSonucu> UygulaAsync(SqlConnection conn, string yapilandirmaKapsamiDamgasi, CancellationToken ct,
        IReadOnlyList<SemaBetigi>? degistirmeci, Action<string>? betikBaslangic, IReadOnlySet<string> acikModuller)
    {
        var sure = Stopwatch.StartNew();
        // The version-table script always runs first and is never skipped or recorded. The SELECT
        // below needs the table to exist, including on a brand-new database.
        var tumu = SemaBetikleri.Yukle();
        var surumBetigi = tumu.First(b => b.Anahtar == SurumBetigi);
        foreach (var batch in SemaBetikleri.GoAyir(surumBetigi.Icerik))
            await CalistirAsync(conn, batch, ct);

        var kayitli = new Dictionary<string, string>(StringComparer.Ordinal);
        await using (var cmd = new SqlCommand("SELECT betik, sha256 FROM dbo." + SemaKatalogu.SurumTablosu, conn) { CommandTimeout = KomutSuresi })
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                kayitli[r.GetString(0)] = r.GetString(1);
        }

        var uygulanan = new List<string>();
        var uyarilar = new List<string>();
        var atlanan = 0;
        // A non-null degistirmeci replaces the embedded list entirely. Either list is filtered by
        // the open modules before it runs.
        foreach (var betik in SemaKapsami.ModulSuz(degistirmeci ?? tumu, acikModuller))
        {
            // A script is skipped only when its key is already recorded with the same SHA-256. A
            // new key or any change to its content makes it run again.
            if (kayitli.TryGetValue(betik.Anahtar, out var sha) && sha == betik.Sha256)
            {
                atlanan++;
                continue;
            }
            // Called before a script's batches run. Scripts skipped by hash never reach this call.
            betikBaslangic?.Invoke(betik.Anahtar);
            try
            {
                foreach (var batch in SemaBetikleri.GoAyir(betik.Icerik))
                    await CalistirAsync(conn, batch, ct);
            }
            catch (SqlException ex) when (SemaKapsami.GorunumHatasiUyariyaDoner(betik, ex.Number, ct.IsCancellationRequested))
            {
                uyarilar.Add($"{betik.Anahtar} kurulamadı (SQL {ex.Number}): {ex.Message}");
                continue;
            }
            catch (SqlException ex) when (!ct.IsCancellationRequested)
            {
                throw new InvalidOperationException($"{betik.Anahtar} betiği düştü (SQL {ex.Number}): {ex.Message}", ex);
            }

            // The script is recorded only after all its batches succeed. A rerun updates the hash
            // and stamp of the existing row instead of adding a second one.
            await using var kaydet = new SqlCommand(
                "MERGE dbo." + SemaKatalogu.SurumTablosu + " AS h USING (SELECT @betik AS betik) AS k ON h.betik = k.betik\n" +
                "WHEN MATCHED THEN UPDATE SET sha256 = @sha, damga = @damga, uygulama_t = SYSUTCDATETIME()\n" +
                "WHEN NOT MATCHED THEN INSERT (betik, sha256, damga) VALUES (@betik, @sha, @damga);", conn) { CommandTimeout = KomutSuresi };
            kaydet.Parameters.AddWithValue("@betik", betik.Anahtar);
            kaydet.Parameters.AddWithValue("@sha", betik.Sha256);
            kaydet.Parameters.AddWithValue("@damga", yapilandirmaKapsamiDamgasi);
            await kaydet.ExecuteNonQueryAsync(ct);
            uygulanan.Add(betik.Anahtar);
        }
        return new SemaKurulumSonucu(uygulanan, atlanan, uyarilar, sure.Elapsed);
    }

    // ---------------------------------------------------------------- kimlik ve yetkiler

    /// <summary>Tek firmalı kurulum: login, uygulama veritabanında db_owner, Mikro'da okuma ve açık modüllerin yazma yetkileri.</summary>
    public async Task<IReadOnlyList<string>> KimlikKurAsync(SqlConnection conn, string loginAdi, string sifre, string uygulamaVeritabani,
        string mikroVeritabani, IReadOnlySet<string> acikModuller, List<int> acilanlar, CancellationToken ct)
    {
        // The login is created before any database user, because the users are created for this
        // login.
        foreach (var batch in VeritabaniKimligi.LoginBatchleri(loginAdi, sifre, uygulamaVeritabani))
            await CalistirAsync(conn, batch, ct);
        await UygulamaKullanicisiAsync(conn, loginAdi, uygulamaVeritabani, acilanlar, ct);
        return await MikroKullanicisiAsync(conn, loginAdi, mikroVeritabani, acikModuller, acilanlar, ct);
    }

    /// <summary>Çok firmalı kurulum: login ortak veritabanında açılır, her firmanın uygulama ve Mikro veritabanına kullanıcı verilir.</summary>
    public async Task<IReadOnlyList<string>> CokFirmaliKimlikKurAsync(SqlConnection conn, string loginAdi, string sifre, string ortakVeritabani,
        IReadOnlyList<CalismaFirmasi> firmalar, IReadOnlySet<string> acikModuller, List<int> acilanlar, CancellationToken ct)
    {
        foreach (var batch in VeritabaniKimligi.LoginBatchleri(loginAdi, sifre, ortakVeritabani))
            await CalistirAsync(conn, batch, ct);
        await UygulamaKullanicisiAsync(conn, loginAdi, ortakVeritabani, acilanlar, ct);
        var uyarilar = new List<string>();
        foreach (var firma in firmalar)
        {
            await UygulamaKullanicisiAsync(conn, loginAdi, CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortakVeritabani), acilanlar, ct);
            // A firm with no Mikro database gets only its application-database user. Warnings are
            // prefixed with the firm code.
            if (!string.IsNullOrWhiteSpace(firma.MikroVeritabani))
                uyarilar.AddRange((await MikroKullanicisiAsync(conn, loginAdi, firma.MikroVeritabani, acikModuller, acilanlar, ct)).Select(u => firma.Kod + ": " + u));
        }
        return uyarilar;
    }

    /// <summary>Mikro merkezi veritabanında kullanıcı ve KULLANICILAR/VERGI_DAIRELERI okuma yetkisi. SQL hatası çağırana gider.</summary>
    public async Task<IReadOnlyList<string>> MerkeziYetkiKurAsync(SqlConnection conn, string loginAdi, string merkeziVeritabani, List<int> acilanlar, CancellationToken ct)
    {
        // A missing central database returns a warning instead of throwing. SQL errors from the
        // grants below still propagate.
        if (!await VeritabaniVarMiAsync(conn, merkeziVeritabani, ct))
            return [$"Mikro merkezi veritabanı ({merkeziVeritabani}) bu sunucuda yok; KULLANICILAR okuma yetkisi verilmedi. Uygulamada girişten sonraki istekler düşebilir."];
        foreach (var batch in VeritabaniKimligi.MerkeziVeritabaniYetkiBatchleri(loginAdi))
            await VeritabanindaCalistirAsync(conn, merkeziVeritabani, batch, ct);
        await AcilanaEkleAsync(conn, merkeziVeritabani, acilanlar, ct);
        return [];
    }

    private async Task UygulamaKullanicisiAsync(SqlConnection conn, string loginAdi, string veritabani, List<int> acilanlar, CancellationToken ct)
    {
        foreach (var batch in VeritabaniKimligi.UygulamaVeritabaniKullaniciBatchleri(loginAdi))
            await VeritabanindaCalistirAsync(conn, veritabani, batch, ct);
        await AcilanaEkleAsync(conn, veritabani, acilanlar, ct);
    }

    /// <summary>Mikro'da okuma kullanıcısı; yazma yetkilerinden verilemeyen her biri uyarı olur.</summary>
    private async Task<IReadOnlyList<string>> MikroKullanicisiAsync(SqlConnection conn, string loginAdi, string mikroVeritabani,
        IReadOnlySet<string> acikModuller, List<int> acilanlar, CancellationToken ct)
    {
        foreach (var batch in VeritabaniKimligi.MikroVeritabaniKullaniciBatchleri(loginAdi))
            await VeritabanindaCalistirAsync(conn, mikroVeritabani, batch, ct);
        await AcilanaEkleAsync(conn, mikroVeritabani, acilanlar, ct);
        var uyarilar = new List<string>();
        // Each grant runs on its own, so one refused grant becomes a warning and the rest are
        // still tried.
        foreach (var grant in VeritabaniKimligi.MikroYetkiBatchleri(loginAdi, acikModuller))
        {
            try { await VeritabanindaCalistirAsync(conn, mikroVeritabani, grant, ct); }
            catch (SqlException ex) when (!ct.IsCancellationRequested)
            {
                uyarilar.Add($"Mikro yetkisi verilemedi ({mikroVeritabani}): {grant} — SQL {ex.Number}: {ex.Message}");
            }
        }
        return uyarilar;
    }

    private static async Task AcilanaEkleAsync(SqlConnection conn, string veritabani, List<int> acilanlar, CancellationToken ct)
    {
        // ISNULL turns a missing database into 0. Without it ExecuteScalar would return DBNull,
        // which Convert.ToInt32 rejects. The list is shared across calls, and each id is added
        // once.
        var id = await SayiAsync(conn, "SELECT ISNULL(DB_ID(@db), 0)", ct, ("@db", veritabani));
        if (id > 0 && !acilanlar.Contains(id))
            acilanlar.Add(id);
    }

    // ---------------------------------------------------------------- hedef kaydı

    /// <summary>
    /// Hedef kayıtlarını veritabanının extended property'si olarak yazar. Yazılamazsa uyuşmayan eski kayıt
    /// silinir (uyarı); o da silinemezse adım durdurulur.
    /// </summary>
    public async Task<HedefKaydiSonucu> HedefKaydiYazAsync(SqlConnection conn, string veritabani, IReadOnlyList<(string ad, string deger)> kayitlar, CancellationToken ct)
    {
        var uyarilar = new List<string>();
        foreach (var (ad, deger) in kayitlar)
        {
            try
            {
                await VeritabanindaCalistirAsync(conn, veritabani, VeritabaniKimligi.HedefKaydiYazBatchi(ad, deger), ct);
            }
            catch (SqlException yazma) when (!ct.IsCancellationRequested)
            {
                // When a record cannot be written, the old record of that name is removed so that
                // a stale value no longer matches.
                try
                {
                    await VeritabanindaCalistirAsync(conn, veritabani, VeritabaniKimligi.HedefKaydiSilBatchi(ad), ct);
                    uyarilar.Add(VeritabaniKimligi.HedefKaydiSilindiMesaji(veritabani, yazma.Message, [ad]));
                }
                catch (SqlException silme) when (!ct.IsCancellationRequested)
                {
                    // If the removal also fails, the method returns at once with an error, and the
                    // remaining records are not attempted.
                    return new HedefKaydiSonucu(uyarilar, VeritabaniKimligi.HedefKaydiKaldiMesaji(veritabani, kayitlar, yazma.Message, silme.Message));
                }
            }
        }
        return new HedefKaydiSonucu(uyarilar, null);
    }

    // ---------------------------------------------------------------- kalıntı kullanıcılar

    /// <summary>
    /// Bu kurulumun kullanmadığı firma veritabanlarında önceki denemelerden kalan uygulama kullanıcısını
    /// kaldırır; kaldırılamayan ya da denetlenemeyen her biri uyarı satırı olur.
    /// </summary>
    public async Task<IReadOnlyList<string>> KalintiKullanicilariKaldirAsync(SqlConnection conn, string loginAdi,
        IReadOnlyList<string> mikrolar, IReadOnlyList<string> merkezler, List<int> acilanlar, string? oncekiMerkez,
        IReadOnlyCollection<string> oncekiMikrolar, CancellationToken ct)
    {
        var uyarilar = new List<string>();
        // A database used both as a Mikro and as a central database is listed once (ordinal
        // comparison).
        var kullanilanlar = mikrolar.Concat(merkezler).Distinct(StringComparer.Ordinal).ToArray();
        try
        {
            var tarama = await TaraAsync(conn, kullanilanlar, ct);
            // The previous central database is found by name, ignoring case. It stays null when
            // the scan did not return it.
            var oncekiMerkezId = oncekiMerkez is null ? null : tarama.FirstOrDefault(t => t.Ad.Equals(oncekiMerkez, StringComparison.OrdinalIgnoreCase))?.Id;
            var plan = VeritabaniKimligi.KalintiAdaylari(tarama, acilanlar, oncekiMerkezId);
            var denetlenemeyen = new List<(VeritabaniKimligi.TaramaSatiri satir, string neden)>(plan.DenetlenemeyenSatirlari);
            // The previous central database is checked along with the planned candidates.
            var denetlenecek = plan.OncekiMerkez is null ? plan.Denetlenecek : [.. plan.Denetlenecek, plan.OncekiMerkez];
            foreach (var db in denetlenecek)
            {
                int sayi;
                bool gorunur;
                await using (var cmd = new SqlCommand(VeritabaniKimligi.KullaniciVarMiSorgusu(db.Ad), conn) { CommandTimeout = KomutSuresi })
                {
                    cmd.Parameters.AddWithValue("@login", loginAdi);
                    cmd.Parameters.AddWithValue("@db", db.Ad);
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    await r.ReadAsync(ct);
                    sayi = r.GetInt32(0);
                    gorunur = r.GetInt32(1) == 1;
                }
                // Only a visible user that exists reaches the removal below. Missing users are
                // skipped, and invisible ones are reported as unverifiable.
                switch (VeritabaniKimligi.KullaniciYoklamasiYorumla(sayi, gorunur))
                {
                    case VeritabaniKimligi.KullaniciYoklamasi.Gorulemiyor:
                        denetlenemeyen.Add((db, "kullanıcılar görülemiyor"));
                        continue;
                    case VeritabaniKimligi.KullaniciYoklamasi.Yok:
                        continue;
                }
                // A read-only database cannot drop the user, so it becomes a warning line instead.
                if (db.SaltOkunur)
                {
                    uyarilar.Add(VeritabaniKimligi.KalintiSaltOkunurMesaji(db.Ad, loginAdi));
                    continue;
                }
                try
                {
                    await VeritabanindaCalistirAsync(conn, db.Ad, VeritabaniKimligi.KullaniciKaldirBatchi(loginAdi, db.Id), ct);
                    uyarilar.Add(VeritabaniKimligi.KalintiKaldirildiMesaji(db.Ad, loginAdi, mikrolar));
                }
                catch (SqlException ex) when (!ct.IsCancellationRequested)
                {
                    uyarilar.Add(VeritabaniKimligi.KalintiKaldirilamadiMesaji(db.Ad, loginAdi, ex.Message));
                }
            }

            // Names from previous runs, compared ignoring case, are passed on to
            // DenetlenemeyenAyir.
            var onceki = oncekiMikrolar.Append(oncekiMerkez ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var (kalinti, _) = VeritabaniKimligi.DenetlenemeyenAyir(denetlenemeyen,
                denetlenemeyen.Where(d => onceki.Contains(d.satir.Ad)).Select(d => d.satir.Id).ToHashSet());
            if (kalinti.Count > 0)
                uyarilar.Add(VeritabaniKimligi.KalintiDenetlenemediMesaji(kalinti, loginAdi));
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            uyarilar.Add(VeritabaniKimligi.KalintiTaramasiYapilamadiMesaji(loginAdi, ex.Message));
        }
        return uyarilar;
    }

    /// <summary>DBA yolu: bağlı kimlik ürünün kimliğiyse başka firma veritabanlarında kalan kullanıcısını raporlar (kaldırmaz).</summary>
    public async Task<IReadOnlyList<string>> DbaKalintiSatirlariAsync(SqlConnection conn, string loginAdi, IReadOnlyList<string> korunanlar,
        IReadOnlyCollection<string> oncekiMikrolar, string? oncekiMerkez, CancellationToken ct)
    {
        var satirlar = new List<string>();
        try
        {
            VeritabaniKimligi.DbaKapiKarari karar;
            await using (var cmd = new SqlCommand(VeritabaniKimligi.DbaKimlikYoklamaSorgusu, conn) { CommandTimeout = KomutSuresi })
            {
                cmd.Parameters.AddWithValue("@login", loginAdi);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                await r.ReadAsync(ct);
                karar = VeritabaniKimligi.DbaKalintiKapisi(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(3) == 1, r.GetInt32(4) == 1,
                    r.IsDBNull(2) ? "" : r.GetString(2), loginAdi,
                    VeritabaniKimligi.OncekiAdaylar(oncekiMerkez is null ? oncekiMikrolar : oncekiMikrolar.Append(oncekiMerkez), korunanlar));
            }
            // The gate may add its own line even when it stops the scan.
            if (karar.Satir is not null)
                satirlar.Add(karar.Satir);
            if (!karar.Denetle)
                return satirlar;

            // An empty opened-id list is passed on this path, which only reports and never
            // removes.
            var plan = VeritabaniKimligi.KalintiAdaylari(await TaraAsync(conn, korunanlar, ct), []);
            foreach (var db in plan.Denetlenecek)
            {
                await using var cmd = new SqlCommand(VeritabaniKimligi.KendiKullaniciSorgusu(db.Ad), conn) { CommandTimeout = KomutSuresi };
                // NULL comes back as DBNull, which is not a string, so a database without the user
                // adds no line.
                if ((await cmd.ExecuteScalarAsync(ct)) is string kullanici)
                    satirlar.Add(VeritabaniKimligi.DbaKalintiMesaji(db.Ad, kullanici, loginAdi));
            }
            var denetlenemeyen = VeritabaniKimligi.DbaDenetlenemeyenler(plan);
            if (denetlenemeyen.Count > 0)
                satirlar.Add(VeritabaniKimligi.KalintiDenetlenemediMesaji([.. denetlenemeyen.Select(d => (d.satir.Ad, d.neden))], loginAdi));
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            satirlar.Add(VeritabaniKimligi.KalintiTaramasiYapilamadiMesaji(loginAdi, ex.Message));
        }
        return satirlar;
    }

    private static async Task<IReadOnlyList<VeritabaniKimligi.TaramaSatiri>> TaraAsync(SqlConnection conn, IReadOnlyList<string> kullanilanlar, CancellationToken ct)
    {
        var liste = new List<VeritabaniKimligi.TaramaSatiri>();
        // The parameter count given to the query must match the @k parameters added below.
        await using var cmd = new SqlCommand(VeritabaniKimligi.KalintiTaramaSorgusu(kullanilanlar.Count), conn) { CommandTimeout = KomutSuresi };
        for (var i = 0; i < kullanilanlar.Count; i++)
            cmd.Parameters.AddWithValue("@k" + i, kullanilanlar[i]);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Column 3 is read as bit and column 4 as int compared with 1. Column 5 maps NULL to
            // "".
            liste.Add(new VeritabaniKimligi.TaramaSatiri(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetBoolean(3),
                r.GetInt32(4) == 1, r.IsDBNull(5) ? "" : r.GetString(5)));
        }
        return liste;
    }

    // ---------------------------------------------------------------- yardımcılar

    private static async Task CalistirAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = KomutSuresi };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Batch'i bağlantının veritabanını değiştirmeden verilen veritabanında koşar.</summary>
    private static async Task VeritabanindaCalistirAsync(SqlConnection conn, string veritabani, string sql, CancellationToken ct)
    {
        // The database name is bracket-quoted with any ']' doubled, so a name like a]b becomes
        // [a]]b]. Calling that database's sys.sp_executesql runs the batch in its context, while
        // conn.Database stays where it was for the next command.
        await using var cmd = new SqlCommand("EXEC [" + veritabani.Replace("]", "]]") + "].sys.sp_executesql @sql", conn) { CommandTimeout = KomutSuresi };
        // The batch goes in as nvarchar(max) (size -1), so long GRANT or CREATE USER batches are
        // not truncated.
        cmd.Parameters.Add("@sql", SqlDbType.NVarChar, -1).Value = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<int> SayiAsync(SqlConnection conn, string sql, CancellationToken ct, params (string ad, object deger)[] parametreler)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = KomutSuresi };
        foreach (var (ad, deger) in parametreler)
            cmd.Parameters.AddWithValue(ad, deger);
        // Convert.ToInt32 accepts any numeric scalar type the query returns, such as int from
        // COUNT(*).
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }
}
