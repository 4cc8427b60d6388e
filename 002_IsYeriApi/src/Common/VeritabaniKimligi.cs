/*
 * Builds the SQL Server names, T-SQL queries, DDL batches and operator messages used to set up an
 * application database next to a firm database that holds STOKLAR and CARI_HESAPLAR, and to find
 * and remove leftover users from earlier runs. Every dynamic name goes through Koseli and every
 * literal through Tirnakli, so the other members only join pieces that are already escaped.
 * Synonym creation, retargeting and the wrong-target checks share the same scope and target
 * predicates. That way a retarget and the recheck after it agree on which synonyms count. Helpers
 * such as KalintiAdaylari and DbaKalintiKapisi take scan results and return plans or messages
 * without opening a connection. DbaBetigi joins many of the same batches into one GO-separated
 * script that is run by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>
/// Kurulumun SQL Server'daki kimlikleri ve DBA paketinin ürettiği tüm SQL metinleri.
/// Tanımlayıcılar köşeli parantez içine (<see cref="Koseli"/>), değerler N'...' dizesine
/// (<see cref="Tirnakli"/>) kaçırılarak yazılır.
/// </summary>
public static class VeritabaniKimligi
{
    /// <summary>
    /// LoginAdi puts this in front of the cleaned customer code; the database prefix below differs
    /// from it only in letter case.
    /// </summary>
    private const string LoginOnek = "caltavex_";
    /// <summary>
    /// Prefix for application database names. FirmaVeritabaniAdayiMi compares against it ignoring
    /// case, which keeps these databases out of the firm candidates.
    /// </summary>
    private const string VeritabaniOnek = "Caltavex_";

    public const string AutoCloseDurumSorgusu =
        "SELECT CONVERT(int, DATABASEPROPERTYEX(@ad, 'IsAutoClose')) AS acik,\n" +
        "       ISNULL(HAS_PERMS_BY_NAME(@ad, N'DATABASE', N'ALTER'), 0) AS yetki,\n" +
        "       CASE WHEN OBJECT_ID(QUOTENAME(@ad) + N'.dbo.[STOKLAR]', N'U') IS NULL THEN 0 ELSE 1 END AS mikro,\n" +
        "       ISNULL(SUSER_SNAME(), N'') AS kimlik";

    /// <summary>
    /// A shared application database is recognised by this table. OrtakHedefKilidi requires it
    /// before any shared synonym is dropped.
    /// </summary>
    public const string OrtakKilitTablosu = "APP_KULLANICILAR";
    /// <summary>
    /// Names of the database-level extended properties that record the last target of the firm-side
    /// and shared synonyms. HedefKaydiYazBatchi writes them, HedefKaydiOkuSorgusu compares them,
    /// and HedefKaydiSilindiMesaji tells the two apart.
    /// </summary>
    public const string MikroHedefKaydi = "CaltavexMikroHedef";
    public const string OrtakHedefKaydi = "CaltavexOrtakHedef";

    public const string HedefKaydiOkuSorgusu =
        "SELECT CONVERT(nvarchar(128), ep.value) AS kayit,\n" +
        "       CASE WHEN DB_ID(CONVERT(nvarchar(128), ep.value)) IS NOT NULL\n" +
        "             AND DB_ID(CONVERT(nvarchar(128), ep.value)) = DB_ID(@hedef) THEN 1\n" +
        "            WHEN DB_ID(CONVERT(nvarchar(128), ep.value)) IS NULL AND DB_ID(@hedef) IS NULL\n" +
        "             AND CONVERT(nvarchar(128), ep.value) = @hedef THEN 1\n" +
        "            ELSE 0 END AS uyusuyor\n" +
        "FROM sys.extended_properties ep\n" +
        "WHERE ep.class = 0 AND ep.name = @ad";

    public const string HedefErisimSorgusu =
        "SELECT HAS_DBACCESS(@db) AS erisim,\n" +
        "       CONVERT(nvarchar(60), DATABASEPROPERTYEX(@db, 'Status')) AS durum,\n" +
        "       CONVERT(nvarchar(60), DATABASEPROPERTYEX(@db, 'UserAccess')) AS kullanici_erisimi,\n" +
        "       SUSER_SNAME() AS login,\n" +
        "       ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW ANY DATABASE'), 0) AS gorur";

    /// <summary>
    /// Lists the other databases that dbo.KULLANICILAR_VIEW in the current database refers to.
    /// These rows are the first source MerkeziVeritabaniCoz checks.
    /// </summary>
    public const string MerkeziVeritabaniBagimlilikSorgusu =
        "SELECT DISTINCT d.referenced_database_name, d.referenced_entity_name\n" +
        "FROM sys.sql_expression_dependencies d\n" +
        "WHERE d.referencing_id = OBJECT_ID(N'dbo.KULLANICILAR_VIEW')\n" +
        "  AND d.referenced_database_name IS NOT NULL";

    /// <summary>
    /// Returns the view's text, which is the last source MerkeziVeritabaniCoz scans with
    /// MerkezTanimDeseni.
    /// </summary>
    public const string MerkeziVeritabaniTanimSorgusu =
        "SELECT OBJECT_DEFINITION(OBJECT_ID(N'dbo.KULLANICILAR_VIEW'))";

    public const string FirmaVeritabaniYoklamaSorgusu =
        "SELECT CASE WHEN HAS_DBACCESS(@db) = 1\n" +
        "             AND OBJECT_ID(@stok, N'U') IS NOT NULL\n" +
        "             AND OBJECT_ID(@cari, N'U') IS NOT NULL\n" +
        "            THEN 1 ELSE 0 END";

    /// <summary>
    /// CokKullaniciMi compares against this ignoring case, and TaramaSatiri uses it as the default
    /// access mode.
    /// </summary>
    public const string CokKullanici = "MULTI_USER";
    /// <summary>
    /// DenetlenememeNedeni gives this reason for an online multi-user database the login cannot
    /// enter. DbaDenetlenemeyenler filters on this exact string, so changing the text also changes
    /// that filter.
    /// </summary>
    public const string ErisimYokNedeni = "erişim yok";

    private const string UrunKimligiIfadesi = "CASE WHEN SUSER_SID(@login) = SUSER_SID() THEN 1 ELSE 0 END";
    /// <summary>
    /// Reads as 0 instead of NULL, so callers can treat the column as a plain flag.
    /// </summary>
    private const string SysadminIfadesi = "ISNULL(IS_SRVROLEMEMBER('sysadmin'), 0)";

    /// <summary>
    /// Single-row probe for DbaKalintiKapisi. It returns whether this is the product login, whether
    /// it is sysadmin, whether other databases are visible, and whether the server accepts Windows
    /// authentication only.
    /// </summary>
    public const string DbaKimlikYoklamaSorgusu =
        "SELECT " + UrunKimligiIfadesi + " AS urun,\n" +
        "       " + SysadminIfadesi + " AS sysadmin,\n" +
        "       SUSER_SNAME() AS bagli,\n" +
        "       ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW ANY DATABASE'), 0) AS gorur,\n" +
        "       ISNULL(CONVERT(int, SERVERPROPERTY('IsIntegratedSecurityOnly')), 0) AS yalniz_windows";

    public const string DbaSynonymHedefSorgusu =
        "SELECT s.name AS ad, ISNULL(PARSENAME(s.base_object_name, 3), N'') AS hedef_veritabani,\n" +
        "       CASE WHEN PARSENAME(s.base_object_name, 4) IS NULL\n" +
        "             AND (DB_ID(PARSENAME(s.base_object_name, 3)) = DB_ID(@secili)\n" +
        "                  OR (DB_ID(@secili) IS NULL AND PARSENAME(s.base_object_name, 3) = @secili)) THEN 1 ELSE 0 END AS ayni\n" +
        "FROM sys.synonyms s\n" +
        "WHERE s.schema_id = SCHEMA_ID(N'dbo') AND s.name IN (N'STOKLAR', N'CARI_HESAPLAR')";

    /// <summary>Kodu küçük harfe çevirir, harf/rakam dışını alt çizgiye indirger ve 57 karakterde keser.</summary>
    public static string KodTemizle(string kod)
    {
        // Example: "  ACME Ltd. Şti " is lowercased to "acme ltd. şti". The run " " becomes one
        // underscore, and so does the run ". ş", because non-ASCII letters also count as
        // separators. The result is "acme_ltd_ti", and any underscores at either end are trimmed.
        var temiz = Regex.Replace((kod ?? "").Trim().ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');
        // Null, blank or all-symbol input would otherwise leave an empty code; this fixed fallback
        // keeps the login and database names non-empty.
        if (temiz.Length == 0) temiz = "app";
        // Results longer than 57 characters are cut to their first 57.
        return temiz.Length <= 57 ? temiz : temiz[..57];
    }

    /// <summary>
    /// Private alias, so every name builder uses exactly the same cleaning as the public
    /// KodTemizle.
    /// </summary>
    private static string Temizle(string kod) => KodTemizle(kod);

    /// <summary>
    /// LoginAdi and VeritabaniAdi clean the code the same way, so one customer code always gives a
    /// matching login and database name, each ending in the same cleaned code.
    /// </summary>
    public static string LoginAdi(string musteriKodu) => LoginOnek + Temizle(musteriKodu);

    public static string VeritabaniAdi(string musteriKodu) => VeritabaniOnek + Temizle(musteriKodu);

    /// <summary>
    /// Trailing underscores on the shared name are trimmed first, so the separator is never
    /// doubled. Example: "Caltavex_x_" with "F1" gives "Caltavex_x_f1".
    /// </summary>
    public static string FirmaVeritabaniAdi(string ortakVeritabani, string firmaKodu) =>
        ortakVeritabani.TrimEnd('_') + "_" + Temizle(firmaKodu);

    /// <summary>
    /// 32 karakterlik parola: ilk karakter küçük harf, ikincisi büyük, üçüncüsü rakam, kalanı tüm gövdeden.
    /// </summary>
    public static string SifreUret()
    {
        const string gover = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = new char[32];
        // Each position gets an index from RandomNumberGenerator.GetInt32, which draws uniformly
        // from a cryptographic generator.
        for (int i = 0; i < chars.Length; i++)
            chars[i] = gover[RandomNumberGenerator.GetInt32(gover.Length)];
        // Overwriting the first three positions guarantees at least one lowercase letter, one
        // uppercase letter and one digit. The bounds 24, 24 and 8 are the lengths of those three
        // literals.
        chars[0] = "abcdefghijkmnpqrstuvwxyz"[RandomNumberGenerator.GetInt32(24)];
        chars[1] = "ABCDEFGHJKLMNPQRSTUVWXYZ"[RandomNumberGenerator.GetInt32(24)];
        chars[2] = "23456789"[RandomNumberGenerator.GetInt32(8)];
        return new string(chars);
    }

    /// <summary>
    /// Yeni veritabanını verilen collation ile oluşturur. Collation parametreye bağlanamadığı için
    /// yalnız harf, rakam ve alt çizgiden oluşan adlar kabul edilir.
    /// </summary>
    public static IReadOnlyList<string> VeritabaniOlusturBatchleri(string veritabani, string collation)
    {
        // Null becomes empty and fails the pattern, so an ArgumentException is thrown before any
        // SQL is built. For example, "Turkish_CI_AS" passes, while "Latin1 General" fails because
        // of the space.
        if (!Regex.IsMatch(collation ?? "", @"^[A-Za-z0-9_]+$"))
            throw new ArgumentException("Geçersiz collation adı: '" + collation + "'", nameof(collation));
        // The name is bracket-escaped for the DDL, but DB_ID receives it as an N'' literal because
        // it expects a string.
        var hedef = Koseli(veritabani);
        // CREATE runs only when the database is missing. The recovery batch runs every time, so an
        // existing database is still switched to SIMPLE.
        return
        [
            $"IF DB_ID({Tirnakli(veritabani)}) IS NULL CREATE DATABASE {hedef} COLLATE " + collation + ";",
            $"ALTER DATABASE {hedef} SET RECOVERY SIMPLE;",
        ];
    }

    /// <summary>
    /// AUTO_CLOSE açıksa kapatır; STOKLAR tablosu olan (Mikro firma) bir veritabanına dokunmaz.
    /// </summary>
    public static string AutoCloseKapatBatchi(string veritabani) =>
        $"IF DATABASEPROPERTYEX({Tirnakli(veritabani)}, 'IsAutoClose') = 1 " +
        $"AND OBJECT_ID({Tirnakli(FirmaTablosu(veritabani, "STOKLAR"))}, N'U') IS NULL\n" +
        $"    {AutoCloseKomutu(veritabani)}";

    /// <summary>
    /// The bare command without guards. AutoCloseUyarisi embeds it so it can be run by hand.
    /// </summary>
    public static string AutoCloseKomutu(string veritabani) =>
        $"ALTER DATABASE {Koseli(veritabani)} SET AUTO_CLOSE OFF;";

    /// <summary>
    /// Warning used when turning AUTO_CLOSE off failed; neden is the caller's reason text.
    /// </summary>
    public static string AutoCloseUyarisi(string veritabani, string neden) =>
        $"{veritabani}: AUTO_CLOSE AÇIK ve kapatılamadı — {neden}. SQL Server Express yeni veritabanında " +
        $"AUTO_CLOSE'u açık bırakır; açık kaldıkça her bağlantıda veritabanı yeniden açılır (ilk istek " +
        $"gecikir, plan önbelleği boşalır). Kurulum ve uygulama bundan etkilenmeden çalışır. Veritabanı " +
        $"yöneticisi SSMS'te şunu koşmalı: " + AutoCloseKomutu(veritabani);

    /// <summary>
    /// Bir nesne synonym dışında mı? "APP_" önekli adlar, şema sürümü ve katalogdaki uygulama
    /// tablolarıyla görünümleri synonym'e çevrilmez.
    /// </summary>
    public static bool SynonymHaricMi(string ad)
    {
        // Any name with the APP_ prefix is excluded, ignoring case, before the catalog is checked.
        if (ad.StartsWith("APP_", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(ad, "APP_SEMA_SURUM", StringComparison.OrdinalIgnoreCase)) return true;
        // SemaKatalogu table and view names are matched with the same case-insensitive comparison.
        // A match keeps the object out of synonym generation.
        foreach (var t in SemaKatalogu.Tablolar)
            if (string.Equals(t.Tablo, ad, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var (g, _) in SemaKatalogu.Gorunumler)
            if (string.Equals(g, ad, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Uygulama veritabanında Mikro nesnelerine giden synonym'leri açan batch'ler.</summary>
    public static IReadOnlyList<string> SynonymBatchleri(string mikroVeritabani, IEnumerable<string> nesneAdlari, int batchBoyutu = 200)
    {
        // The firm database name is bracketed once and reused in every generated line.
        var mikro = Koseli(mikroVeritabani);
        // Blank and excluded names are removed. Distinct is ordinal, so "Stok" and "STOK" both
        // produce lines.
        var satirlar = nesneAdlari.Where(a => !string.IsNullOrWhiteSpace(a) && !SynonymHaricMi(a)).Distinct(StringComparer.Ordinal)
            .Select(a => SynonymSatiri(mikro, a)).ToList();
        // Lines are grouped into batches of at most batchBoyutu lines by Parcala.
        return Parcala(satirlar, batchBoyutu);
    }

    /// <summary>
    /// Example: ad "X" with hedefKoseli "[Db]" gives IF OBJECT_ID(N'dbo.[X]') IS NULL CREATE
    /// SYNONYM dbo.[X] FOR [Db].dbo.[X]. An existing synonym is left as it is and only missing ones
    /// are created, so reruns repeat nothing.
    /// </summary>
    private static string SynonymSatiri(string hedefKoseli, string ad) =>
        $"IF OBJECT_ID({Tirnakli("dbo." + Koseli(ad))}) IS NULL CREATE SYNONYM dbo.{Koseli(ad)} FOR {hedefKoseli}.dbo.{Koseli(ad)};";

    private static IReadOnlyList<string> Parcala(List<string> satirlar, int batchBoyutu)
    {
        var batchler = new List<string>();
        // Batch sizes below 1 are treated as 1. Example: 450 lines with size 200 give three
        // newline-joined batches of 200, 200 and 50 lines; no lines give an empty list.
        for (int i = 0; i < satirlar.Count; i += Math.Max(1, batchBoyutu))
            batchler.Add(string.Join("\n", satirlar.Skip(i).Take(Math.Max(1, batchBoyutu))));
        return batchler;
    }

    /// <summary>
    /// Başka bir Mikro veritabanını gösteren synonym'leri tek tek düşürüp bu Mikro'ya yeniden bağlayan batch.
    /// </summary>
    public static string SynonymYenidenHedeflemeBatchi(string mikroVeritabani, string? uygulamaVeritabani = null) =>
        YenidenHedeflemeBatchi(mikroVeritabani, MikroKapsami(), MikroHedefKilidi(mikroVeritabani),
            $"Hedef ({mikroVeritabani}) erişilebilir bir Mikro firma veritabanı değil (erişim yok, çevrimdışı ya da STOKLAR/CARI_HESAPLAR tablosu yok)",
            uygulamaVeritabani);

    /// <summary>
    /// Başka bir ortak veritabanını gösteren ortak synonym'leri bu ortak veritabanına yeniden bağlayan batch.
    /// </summary>
    public static string OrtakSynonymYenidenHedeflemeBatchi(string ortakVeritabani) =>
        YenidenHedeflemeBatchi(ortakVeritabani, OrtakKapsami(), OrtakHedefKilidi(ortakVeritabani),
            $"Hedef ({ortakVeritabani}) erişilebilir bir ortak uygulama veritabanı değil ({OrtakKilitTablosu} tablosu yok)",
            null);

    /// <summary>Mikro yolunun kapsamı: APP_ önekli ve katalogdaki adlar dışındaki synonym'ler.</summary>
    private static string MikroKapsami()
    {
        // The exclusions are written as escaped N'' literals for a NOT IN list.
        var haric = string.Join(", ", HaricAdlar().Select(Tirnakli));
        // COLLATE Latin1_General_CI_AS makes both tests ignore case whatever the database
        // collation. [_] makes the underscore a literal character rather than a LIKE wildcard. For
        // example, app_x and APP_X both fall outside the scope.
        return $"s.name COLLATE Latin1_General_CI_AS NOT LIKE N'APP[_]%' AND s.name COLLATE Latin1_General_CI_AS NOT IN ({haric})";
    }

    /// <summary>Ortak yol yalnız bilinen ortak synonym'leri kapsar.</summary>
    private static string OrtakKapsami() =>
        $"s.name COLLATE Latin1_General_CI_AS IN ({string.Join(", ", OrtakSynonymAdlari().Select(Tirnakli))})";

    /// <summary>
    /// Hedef Mikro veritabanı erişilebilir olmalı ve STOKLAR ile CARI_HESAPLAR tablolarını içermeli.
    /// </summary>
    private static string MikroHedefKilidi(string mikro) =>
        $"HAS_DBACCESS({Tirnakli(mikro)}) = 1 " +
        $"AND OBJECT_ID({Tirnakli(FirmaTablosu(mikro, "STOKLAR"))}, N'U') IS NOT NULL " +
        $"AND OBJECT_ID({Tirnakli(FirmaTablosu(mikro, "CARI_HESAPLAR"))}, N'U') IS NOT NULL";

    /// <summary>
    /// Shared-database version of MikroHedefKilidi. It requires access plus the OrtakKilitTablosu
    /// table, checked in the named database through a three-part name.
    /// </summary>
    private static string OrtakHedefKilidi(string ortak) =>
        $"HAS_DBACCESS({Tirnakli(ortak)}) = 1 " +
        $"AND OBJECT_ID({Tirnakli(FirmaTablosu(ortak, OrtakKilitTablosu))}, N'U') IS NOT NULL";

    /// <summary>
    /// "Başka bir veritabanını gösteriyor" koşulu: dört parçalı ad ya da hedeften farklı bir veritabanı.
    /// </summary>
    private static string BaskaHedefKosulu(string hedefIdIfadesi, string hedefAdIfadesi) =>
        "(PARSENAME(s.base_object_name, 4) IS NOT NULL" +
        $" OR ({hedefIdIfadesi} IS NOT NULL AND ISNULL(DB_ID(PARSENAME(s.base_object_name, 3)), -1) <> {hedefIdIfadesi})" +
        $" OR ({hedefIdIfadesi} IS NULL AND ISNULL(PARSENAME(s.base_object_name, 3), N'') <> {hedefAdIfadesi}))";

    /// <summary>
    /// Builds the retarget batch. If the current database has a real dbo.STOKLAR table, it does
    /// nothing and returns an empty result. Otherwise, when the lock holds, in-scope synonyms that
    /// point elsewhere are first copied into a keyed table variable. A STATIC cursor then walks
    /// that copy, so dropping synonyms does not disturb the loop. Each synonym is dropped, and
    /// recreated if the object exists in the target, inside its own XACT_ABORT transaction via
    /// sp_executesql. A failure is rolled back and recorded as Hata, and the loop continues. If the
    /// lock fails, one Kilit row is written and nothing is dropped.
    /// </summary>
    private static string YenidenHedeflemeBatchi(
        string hedefVeritabani, string kapsam, string hedefKilidi, string kilitMesaji,
        string? uygulamaVeritabani)
    {
        // The bracketed target is later placed inside an N'' literal for @tam, which is why its
        // quotes are doubled there.
        var hedef = Koseli(hedefVeritabani);
        // When an application database name is given, the lock also requires DB_ID() to match it,
        // so a run in any other database only writes the Kilit row. Without a name, the current
        // database is not checked.
        var ayniBatch = string.IsNullOrWhiteSpace(uygulamaVeritabani)
            ? ""
            : "\n       AND DB_ID() = DB_ID(" + Tirnakli(uygulamaVeritabani!) + ")";
        // Adds the wrong-database case to the Kilit message only when that check was added.
        var kosulBek = string.IsNullOrWhiteSpace(uygulamaVeritabani) ? "" : " ya da bu batch " + uygulamaVeritabani + " veritabanında koşmuyor";
        // Builds one OBJECT_ID(@tam, type) test per entry in SynonymNesneTurleri. If none finds
        // the object, the old synonym is dropped without being recreated and its row reads
        // Dusuruldu instead of YenidenHedeflendi.
        var varlikKosulu = string.Join(" OR ", SynonymNesneTurleri.Select(t =>
            "OBJECT_ID(@tam, " + Tirnakli(t) + ") IS NOT NULL"));
        // Her synonym kendi transaction'ında düşürülüp yeniden açılır; sonuç kümesi ne yapıldığını listeler.
        return
$"DECLARE @sonuc TABLE (ad sysname NOT NULL, eski_veritabani nvarchar(128) NULL, durum varchar(20) NOT NULL, hata nvarchar(2048) NULL);\n" +
$"IF OBJECT_ID(N'dbo.STOKLAR', N'U') IS NULL\n" +
$"BEGIN\n" +
$"    IF {hedefKilidi}{ayniBatch}\n" +
$"    BEGIN\n" +
$"        DECLARE @hedefId int = DB_ID({Tirnakli(hedefVeritabani)});\n" +
$"        DECLARE @aday TABLE (ad sysname NOT NULL PRIMARY KEY, hedef nvarchar(1035) NULL);\n" +
$"        INSERT INTO @aday (ad, hedef)\n" +
$"        SELECT s.name, s.base_object_name\n" +
$"        FROM sys.synonyms s\n" +
$"        WHERE s.schema_id = SCHEMA_ID(N'dbo')\n" +
$"          AND {kapsam}\n" +
$"          AND {BaskaHedefKosulu("@hedefId", Tirnakli(hedefVeritabani))};\n\n" +
$"        DECLARE @ad sysname, @eski nvarchar(1035), @tam nvarchar(600), @hedefte bit, @sql nvarchar(max);\n" +
$"        DECLARE yeniden_hedef CURSOR LOCAL STATIC READ_ONLY FOR SELECT ad, hedef FROM @aday;\n" +
$"        OPEN yeniden_hedef;\n" +
$"        FETCH NEXT FROM yeniden_hedef INTO @ad, @eski;\n" +
$"        WHILE @@FETCH_STATUS = 0\n" +
$"        BEGIN\n" +
$"            SET @tam = N'{hedef.Replace("'", "''")}.dbo.' + QUOTENAME(@ad);\n" +
$"            SET @hedefte = CASE WHEN {varlikKosulu} THEN 1 ELSE 0 END;\n" +
$"            SET @sql = N'SET XACT_ABORT ON; BEGIN TRANSACTION;' + NCHAR(10)\n" +
$"                     + N'DROP SYNONYM dbo.' + QUOTENAME(@ad) + N';' + NCHAR(10)\n" +
$"                     + CASE WHEN @hedefte = 1 THEN N'CREATE SYNONYM dbo.' + QUOTENAME(@ad) + N' FOR ' + @tam + N';' + NCHAR(10) ELSE N'' END\n" +
$"                     + N'COMMIT TRANSACTION;';\n" +
$"            BEGIN TRY\n" +
$"                EXEC sys.sp_executesql @sql;\n" +
$"                INSERT INTO @sonuc (ad, eski_veritabani, durum)\n" +
$"                VALUES (@ad, PARSENAME(@eski, 3), CASE WHEN @hedefte = 1 THEN '{YenidenHedeflemeDurumu.YenidenHedeflendi}' ELSE '{YenidenHedeflemeDurumu.Dusuruldu}' END);\n" +
$"            END TRY\n" +
$"            BEGIN CATCH\n" +
$"                IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;\n" +
$"                INSERT INTO @sonuc (ad, eski_veritabani, durum, hata)\n" +
$"                VALUES (@ad, PARSENAME(@eski, 3), '{YenidenHedeflemeDurumu.Hata}', ERROR_MESSAGE());\n" +
$"            END CATCH\n" +
$"            FETCH NEXT FROM yeniden_hedef INTO @ad, @eski;\n" +
$"        END\n" +
$"        CLOSE yeniden_hedef;\n" +
$"        DEALLOCATE yeniden_hedef;\n" +
$"    END\n" +
$"    ELSE\n" +
$"        INSERT INTO @sonuc (ad, durum, hata)\n" +
$"        VALUES (N'', '{YenidenHedeflemeDurumu.Kilit}', {Tirnakli(kilitMesaji + kosulBek + "; hiçbir synonym düşürülmedi.")});\n" +
$"END\n" +
$"SELECT ad, ISNULL(eski_veritabani, N'') AS eski_veritabani, durum, hata FROM @sonuc;";
    }

    /// <summary>Hâlâ başka bir veritabanını gösteren synonym'leri eski veritabanına göre sayar.</summary>
    public static string YanlisHedefliSynonymSorgusu(string mikroVeritabani) =>
        YanlisHedefliSorgu(mikroVeritabani, MikroKapsami());

    /// <summary>
    /// Same count for the shared scope, which covers only the known shared synonym names.
    /// </summary>
    public static string OrtakYanlisHedefliSynonymSorgusu(string ortakVeritabani) =>
        YanlisHedefliSorgu(ortakVeritabani, OrtakKapsami());

    /// <summary>
    /// Picks the firm or the shared count, so a recheck after a retarget uses the same scope the
    /// retarget used.
    /// </summary>
    public static string KalanYanlisHedefSorgusu(string hedef, bool ortak) =>
        ortak ? OrtakYanlisHedefliSynonymSorgusu(hedef) : YanlisHedefliSynonymSorgusu(hedef);

    /// <summary>
    /// Counts the remaining wrong-target synonyms per old database; an empty name stands for
    /// targets without a database part. An empty result means the retarget is complete.
    /// </summary>
    private static string YanlisHedefliSorgu(string hedef, string kapsam) =>
        "SELECT ISNULL(PARSENAME(s.base_object_name, 3), N'') AS eski_veritabani, COUNT(*) AS sayi\n" +
        YanlisHedefliSecim(hedef, kapsam) + "\n" +
        "GROUP BY ISNULL(PARSENAME(s.base_object_name, 3), N'')\n" +
        "ORDER BY 1";

    /// <summary>
    /// Passes the target into BaskaHedefKosulu both as DB_ID(N'...') and as N'...'. A synonym
    /// counts as pointing elsewhere in three cases. First, its base name has a server part. Second,
    /// the target exists and the base name's database part resolves to another id; a missing or
    /// unknown part becomes -1 and always differs. Third, the target does not exist and the
    /// database part text differs. Example: with Firma2 as the target, [Firma1].dbo.[STOKLAR]
    /// counts and [Firma2].dbo.[STOKLAR] does not.
    /// </summary>
    private static string YanlisHedefliSecim(string hedef, string kapsam) =>
        "FROM sys.synonyms s\n" +
        "WHERE s.schema_id = SCHEMA_ID(N'dbo')\n" +
        "  AND " + kapsam + "\n" +
        "  AND " + BaskaHedefKosulu("DB_ID(" + Tirnakli(hedef) + ")", Tirnakli(hedef));

    /// <summary>Aynı denetimin tek satırlık EXISTS hâli.</summary>
    private static string YanlisHedefliVarKosulu(string hedef, string kapsam) =>
        "EXISTS (SELECT 1 " + string.Join(" ", YanlisHedefliSecim(hedef, kapsam).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) + ")";

    /// <summary>
    /// Catalog table names, view names and the schema version table, deduplicated ignoring case.
    /// MikroKapsami keeps these out of retargeting, just as SynonymHaricMi keeps them out of
    /// creation.
    /// </summary>
    private static IEnumerable<string> HaricAdlar() =>
        SemaKatalogu.Tablolar.Select(t => t.Tablo)
            .Concat(SemaKatalogu.Gorunumler.Select(g => g.Ad))
            .Append("APP_SEMA_SURUM")
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Eski hedef veritabanlarının sıralı, tekil listesi; adı boş olanlar görünür bir ada çevrilir.
    /// </summary>
    public static IReadOnlyList<string> EskiHedefler(IEnumerable<string> eskiVeritabanlari)
    {
        var eski = new List<string>();
        // Names are trimmed and blanks replaced by a visible placeholder before deduplication, so
        // null, empty and whitespace merge into one entry. Sorting ignores case and breaks ties
        // ordinally: "b", "a", "A" become "A", "a", "b".
        eski.AddRange(eskiVeritabanlari
            .Select(d => d?.Trim() ?? "")
            .Select(d => d.Length == 0 ? "(veritabanı adı yok)" : d)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ThenBy(_ => _, StringComparer.Ordinal));
        return eski;
    }

    /// <summary>
    /// Notice shown after a retarget actually moved synonyms. The caller passes the moved count and
    /// the old targets from EskiHedefler.
    /// </summary>
    public static string YenidenHedeflemeMesaji(IReadOnlyList<string> eskiHedefler, string yeniHedef, int sayi) =>
        $"Uygulama veritabanındaki {sayi} Mikro bağlantısı (synonym) {string.Join(", ", eskiHedefler)} veritabanını " +
        $"gösteriyordu; {yeniHedef} veritabanına yönlendirildi. Bu adım daha önce başka bir firma veritabanıyla koşulmuştu.";

    /// <summary>
    /// kalan holds the per-database counts from the wrong-target queries. The message shows their
    /// sum and writes empty database names with the same placeholder EskiHedefler uses.
    /// </summary>
    public static string SynonymYarimMesaji(string uygulamaVeritabani, string yeniHedef, IReadOnlyList<(string ad, int sayi)> kalan) =>
        $"{uygulamaVeritabani} veritabanındaki {kalan.Sum(k => k.sayi)} Mikro bağlantısı (synonym) hâlâ " +
        $"{string.Join(", ", kalan.Select(k => $"{(k.ad.Length == 0 ? "(veritabanı adı yok)" : k.ad)} ({k.sayi})"))} veritabanını gösteriyor; " +
        $"{yeniHedef} veritabanına yönlendirme tamamlanamadı (kilit, zaman aşımı ya da tek tek geri alınan synonym'ler — ayrıntı sunucu günlüğünde). Adım DURDURULDU: bağlantı ayarı yazılmadı, eski firmadaki uygulama kullanıcısına dokunulmadı. Birkaç dakika sonra bu adımı AYNI firma ile tekrarlayın; kalan synonym'ler o zaman çevrilir.";

    /// <summary>
    /// Same layout as SynonymYarimMesaji, but for the manual script path; it tells the operator to
    /// rerun the whole script.
    /// </summary>
    public static string DbaSynonymYarimMesaji(string uygulamaVeritabani, string secili, IReadOnlyList<(string ad, int sayi)> kalan) =>
        $"{uygulamaVeritabani} veritabanındaki {kalan.Sum(k => k.sayi)} Mikro bağlantısı (synonym) hâlâ " +
        $"{string.Join(", ", kalan.Select(k => $"{(k.ad.Length == 0 ? "(veritabanı adı yok)" : k.ad)} ({k.sayi})"))} veritabanını gösteriyor: DBA betiği " +
        $"{secili} için yarıda kalmış (iptal edildi ya da bazı synonym'ler geri alındı). Adım DURDURULDU, bağlantı ayarı yazılmadı. Betiği bu firma için yeniden indirip SSMS'te baştan sona koşturun, sonra bu adımı tekrarlayın.";

    /// <summary>
    /// Joins the hatalar entries with " | ". Synonyms that were already created stay, because
    /// SynonymSatiri only creates missing ones.
    /// </summary>
    public static string SynonymEksikMesaji(string uygulamaVeritabani, string hedef, IReadOnlyList<string> hatalar) =>
        $"{uygulamaVeritabani} veritabanında {hedef} için synonym'lerin bir kısmı AÇILAMADI ({string.Join(" | ", hatalar)}). " +
        $"Adım DURDURULDU: bağlantı ayarı yazılmadı. Birkaç dakika sonra bu adımı AYNI firma ile tekrarlayın; " +
        $"açılanlar korunur, eksikler o zaman açılır.";

    /// <summary>
    /// Each entry in sorunlar is appended after a single space, so each one should be a complete
    /// sentence.
    /// </summary>
    public static string KapanisTutarsizMesaji(IReadOnlyList<string> sorunlar) =>
        "Kurulum KAPATILMADI: Mikro bağlantıları (synonym), yapılandırma ve sihirbazın hedef kaydı uyuşmuyor — " +
        string.Join(" ", sorunlar) + " Uygulama bu hâlde iki firmayı karışık okuyup yazabilir. 2. adımı " +
        "seçtiğiniz firma(lar)la yeniden koşun, sonra tamamlayın.";

    /// <summary>Hedef kaydını veritabanının extended property'si olarak yazar (varsa günceller).</summary>
    public static string HedefKaydiYazBatchi(string kayitAdi, string deger)
    {
        // Both name and value go through Tirnakli because the extended-property procedures receive
        // them as literals. class = 0 limits the lookup to database-level properties.
        var ad = Tirnakli(kayitAdi);
        var d = Tirnakli(deger);
        // Updates the property when it exists and adds it otherwise, so the batch can be rerun;
        // adding a name that already exists would raise an error.
        return $"IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE class = 0 AND name = {ad})\n" +
               $"    EXEC sys.sp_updateextendedproperty @name = {ad}, @value = {d};\n" +
               $"ELSE\n" +
               $"    EXEC sys.sp_addextendedproperty @name = {ad}, @value = {d};";
    }

    /// <summary>Hedef kaydını (extended property) varsa kaldırır.</summary>
    public static string HedefKaydiSilBatchi(string kayitAdi)
    {
        var ad = Tirnakli(kayitAdi);
        // Uses the same existence test, so removing a missing record does nothing.
        return $"IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE class = 0 AND name = {ad})\n" +
               $"    EXEC sys.sp_dropextendedproperty @name = {ad};";
    }

    /// <summary>Kayıt yazımının USE ile başlayan tek satırlık hâli.</summary>
    public static string HedefKaydiKomutu(string veritabani, string kayitAdi, string deger) =>
        "USE " + Koseli(veritabani) + "; " + string.Join(" ",
            HedefKaydiYazBatchi(kayitAdi, deger).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static string HedefKaydiSilindiMesaji(string veritabani, string sqlMesaji,
        IReadOnlyCollection<string>? silinenler = null)
    {
        // When silinenler is null or empty, the firm record name is reported by default.
        var liste = silinenler != null && silinenler.Count > 0 ? string.Join(", ", silinenler) : MikroHedefKaydi;
        // The text names shared synonyms only when every deleted record is OrtakHedefKaydi. A
        // mixed list, or the default, reports firm synonyms.
        var kaynak = silinenler != null && silinenler.Count > 0 && silinenler.All(a => a == OrtakHedefKaydi) ? "ortak" : "Mikro";
        return $"{veritabani} veritabanına hedef kaydı yazılamadı: {sqlMesaji} — uyuşmayan önceki kayıt SİLİNDİ ({liste}: kayıt yok). " +
               $"Kurulum çalışır; bakım turu bu veritabanında {kaynak} synonym'lerini kendiliğinden yeniden hedeflemez, yalnız başka " +
               $"veritabanını gösteren synonym yoksa eksikleri açar.";
    }

    /// <summary>
    /// Each record is rendered by HedefKaydiKomutu as a one-line USE plus update-or-add command, so
    /// the whole chain can be pasted and run at once.
    /// </summary>
    public static string HedefKaydiKaldiMesaji(string veritabani, IReadOnlyList<(string ad, string deger)> kayitlar, string yazmaHatasi, string silmeHatasi) =>
        $"{veritabani} veritabanına Mikro hedef kaydı yazılamadı ({yazmaHatasi}) ve önceki kayıt da silinemedi ({silmeHatasi}). " +
        $"Adım DURDURULDU: bağlantı ayarı yazılmadı (eski kayıt bu adımın seçtiği firmayı söylemiyor; Tamamla onu görünce durur). " +
        $"Birkaç dakika sonra bu adımı AYNI firma ile tekrarlayın; sürerse veritabanı yöneticisi SSMS'te şunu koşup adımı tekrarlamalı: " +
        string.Join(" ", kayitlar.Select(k => HedefKaydiKomutu(veritabani, k.ad, k.deger)));

    /// <summary>Mikro veritabanındaki synonym'e çevrilebilecek dbo nesnelerinin adları.</summary>
    public static string MikroNesneSorgusu(string mikroVeritabani)
    {
        var mikro = Koseli(mikroVeritabani);
        // Object types come from SynonymNesneTurleri, so the listed names match what the retarget
        // batch accepts as targets. The query reads the firm database's catalog through three-part
        // names and returns names in order.
        var turler = string.Join(", ", SynonymNesneTurleri.Select(Tirnakli));
        return $"SELECT o.name\n" +
               $"FROM {mikro}.sys.objects o\n" +
               $"JOIN {mikro}.sys.schemas s ON s.schema_id = o.schema_id\n" +
               $"WHERE s.name = N'dbo' AND o.type IN ({turler})\n" +
               $"ORDER BY o.name";
    }

    /// <summary>Firma veritabanında ortak veritabanındaki tablolara giden synonym'leri açan batch'ler.</summary>
    public static IReadOnlyList<string> OrtakSynonymBatchleri(string ortakVeritabani, int batchBoyutu = 200)
    {
        var ortak = Koseli(ortakVeritabani);
        // Shared synonyms point at tables of the same name in the shared database. The per-line
        // guards and batching are the same as in SynonymBatchleri.
        return Parcala(OrtakSynonymAdlari().Select(a => SynonymSatiri(ortak, a)).ToList(), batchBoyutu);
    }

    /// <summary>
    /// Only catalog tables with TabloKapsami.Ortak, minus the schema version table, deduplicated
    /// ignoring case. OrtakKapsami uses the same list.
    /// </summary>
    private static IEnumerable<string> OrtakSynonymAdlari() =>
        SemaKatalogu.Tablolar
            .Where(t => t.Kapsam == TabloKapsami.Ortak)
            .Select(t => t.Tablo)
            .Where(a => !string.Equals(a, "APP_SEMA_SURUM", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank name gives no prefix, so the schema-check queries read the connection's current
    /// database instead.
    /// </summary>
    private static string MikroOneki(string mikroVeritabani) =>
        string.IsNullOrWhiteSpace(mikroVeritabani) ? "" : Koseli(mikroVeritabani.Trim()) + ".";

    public static string SemaDenetimNesneSorgusu(string mikroVeritabani)
    {
        var onek = MikroOneki(mikroVeritabani);
        // Lists dbo user tables and views only (types U and V), in no particular order.
        return $"SELECT o.name\n" +
               $"FROM {onek}sys.objects o\n" +
               $"JOIN {onek}sys.schemas s ON s.schema_id = o.schema_id\n" +
               $"WHERE s.name = N'dbo' AND o.type IN (N'U', N'V')";
    }

    public static string SemaDenetimKolonSorgusu(string mikroVeritabani, int tabloSayisi)
    {
        // An empty IN () list is invalid T-SQL, so a zero or negative count is rejected before the
        // query is built.
        if (tabloSayisi <= 0)
            throw new ArgumentOutOfRangeException(nameof(tabloSayisi));
        var onek = MikroOneki(mikroVeritabani);
        // Creates placeholders @t0 to @t{n-1}, and the caller must bind one table name to each;
        // for example, 3 gives @t0, @t1, @t2.
        var parametreler = string.Join(", ", Enumerable.Range(0, tabloSayisi).Select(i => "@t" + i));
        return $"SELECT o.name, c.name\n" +
               $"FROM {onek}sys.columns c\n" +
               $"JOIN {onek}sys.objects o ON o.object_id = c.object_id\n" +
               $"JOIN {onek}sys.schemas s ON s.schema_id = o.schema_id\n" +
               $"WHERE s.name = N'dbo' AND o.type IN (N'U', N'V') AND o.name IN ({parametreler})";
    }

    /// <summary>Uygulama login'ini oluşturur ya da parolasını ve varsayılan veritabanını günceller.</summary>
    public static IReadOnlyList<string> LoginBatchleri(string loginAdi, string sifre, string varsayilanVeritabani)
    {
        var login = Koseli(loginAdi);
        // The password is written as an N'' literal. DbaBetigi also calls this with a placeholder
        // password for the manual script.
        var parola = Tirnakli(sifre);
        var veritabani = Koseli(varsayilanVeritabani);
        // A single batch. A new login is created with policy and expiration checks off. An
        // existing login gets its password and default database reset, so a rerun changes the
        // password.
        return
        [
            $"IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = {Tirnakli(loginAdi)})\n" +
            $"    CREATE LOGIN {login} WITH PASSWORD = {parola}, DEFAULT_DATABASE = {veritabani}, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;\n" +
            $"ELSE\n" +
            $"    ALTER LOGIN {login} WITH PASSWORD = {parola}, DEFAULT_DATABASE = {veritabani}, CHECK_POLICY = OFF;",
        ];
    }

    /// <summary>
    /// The user is created before the role is added, because sp_addrolemember needs the user to
    /// exist in the database.
    /// </summary>
    public static IReadOnlyList<string> UygulamaVeritabaniKullaniciBatchleri(string loginAdi) =>
    [
        KullaniciBatchi(loginAdi),
        RolUyeligiBatchi(loginAdi, "db_owner"),
    ];

    /// <summary>
    /// In the firm database the login gets read access to all tables plus VIEW DEFINITION. Write
    /// rights are added separately by MikroYetkiBatchleri.
    /// </summary>
    public static IReadOnlyList<string> MikroVeritabaniKullaniciBatchleri(string loginAdi) =>
    [
        KullaniciBatchi(loginAdi),
        RolUyeligiBatchi(loginAdi, "db_datareader"),
        "GRANT VIEW DEFINITION TO " + Koseli(loginAdi) + ";",
    ];

    public static IReadOnlyList<string> MerkeziVeritabaniYetkiBatchleri(string loginAdi)
    {
        var login = Koseli(loginAdi);
        var batchler = new List<string> { KullaniciBatchi(loginAdi) };
        // Each grant is wrapped in an OBJECT_ID test, so a missing object is skipped instead of
        // failing the batch.
        foreach (var nesne in MerkeziVeritabaniNesneleri)
            batchler.Add($"IF OBJECT_ID({Tirnakli("dbo." + nesne)}) IS NOT NULL GRANT SELECT ON dbo.{Koseli(nesne)} TO {login};");
        return batchler;
    }

    /// <summary>
    /// Mikro merkezi veritabanının adını önce KULLANICILAR bağımlılığından, sonra tek bir aday veritabanından,
    /// en son da görünüm tanımındaki üç parçalı addan bulur; bulunamazsa null.
    /// </summary>
    public static string? MerkeziVeritabaniCoz(IEnumerable<(string veritabani, string? nesne)> bagimliliklar, string? gorunumTanimi, string? firmaVeritabani = null)
    {
        // Null input is treated as empty. Only entries whose database name
        // MikroMerkeziVeritabani.GecerliMi accepts are kept, with both parts trimmed.
        var gecerli = (bagimliliklar ?? Array.Empty<(string veritabani, string? nesne)>())
            .Where(s => MikroMerkeziVeritabani.GecerliMi(s.veritabani))
            .Select(s => (veritabani: s.veritabani.Trim(), nesne: s.nesne?.Trim()))
            .ToList();
        // FirstOrDefault on a value tuple returns the default tuple, whose veritabani is null, so
        // having no KULLANICILAR entry falls through to the next source.
        var kullanicilar = gecerli.FirstOrDefault(s => string.Equals(s.nesne, "KULLANICILAR", StringComparison.OrdinalIgnoreCase)).veritabani;
        if (kullanicilar != null) return kullanicilar;

        // Second source: the distinct databases other than the firm database itself. Example:
        // entries (Firma1, X) and (Merkez, Y) with firmaVeritabani Firma1 leave only Merkez, which
        // is returned. Two or more candidates fall through to the view text.
        var adaylar = gecerli.Select(s => s.veritabani)
            .Where(d => !string.Equals(d, firmaVeritabani?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (adaylar.Count == 1) return adaylar[0];

        if (string.IsNullOrWhiteSpace(gorunumTanimi)) return null;
        var temiz = SatirYorumu.Replace(BlokYorumu.Replace(gorunumTanimi, " "), " ");
        // Matches are tried in text order, and the first database part that passes GecerliMi is
        // returned.
        foreach (Match eslesme in MerkezTanimDeseni.Matches(temiz))
        {
            // Removes the brackets or double quotes around the captured database part, so [Merkez]
            // becomes Merkez.
            var ad = KoseliCoz(eslesme.Groups["db"].Value);
            if (MikroMerkeziVeritabani.GecerliMi(ad)) return ad.Trim();
        }
        return null;
    }

    private static string KoseliCoz(string ad)
    {
        // In the bracketed form, doubled closing brackets are also undone: "[a]]b]" gives "a]b". A
        // double-quoted name is only unwrapped.
        if (ad.Length >= 2 && ad[0] == '[' && ad[^1] == ']') return ad[1..^1].Replace("]]", "]");
        if (ad.Length >= 2 && ad[0] == '"' && ad[^1] == '"') return ad[1..^1];
        return ad;
    }

    /// <summary>Uygulamanın kendi veritabanları ve Mikro uydu veritabanları firma adayı sayılmaz.</summary>
    public static bool FirmaVeritabaniAdayiMi(string ad)
    {
        if (string.IsNullOrWhiteSpace(ad)) return false;
        var temiz = ad.Trim();
        // Names that start with VeritabaniOnek belong to this application. Names that end in one
        // of UyduVeritabaniSonekleri are side databases. Both comparisons ignore case.
        if (temiz.StartsWith(VeritabaniOnek, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var sonek in UyduVeritabaniSonekleri)
            if (temiz.EndsWith(sonek, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// Builds [db].dbo.[table], which is used inside OBJECT_ID literals to check tables in another
    /// database.
    /// </summary>
    public static string FirmaTablosu(string veritabani, string tablo) =>
        Koseli(veritabani) + ".dbo." + Koseli(tablo);

    /// <summary>
    /// Keeps rows flagged as firm databases that also pass FirmaVeritabaniAdayiMi. Trimmed names
    /// are deduplicated and sorted ignoring case, so "Firma" and "FIRMA" collapse to whichever came
    /// first.
    /// </summary>
    public static IReadOnlyList<string> FirmaVeritabanlari(IEnumerable<(string ad, bool firma)> adaylar) =>
    [
        .. adaylar
            .Where(a => a.firma && FirmaVeritabaniAdayiMi(a.ad))
            .Select(a => a.ad.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase),
    ];

    /// <summary>
    /// Taramadan, korunan veritabanları dışında kalan uygulama kullanıcısı adaylarını denetlenebilir ve
    /// denetlenemeyen diye ayırır; korunmayan önceki merkez ayrıca döner.
    /// </summary>
    public static KalintiPlani KalintiAdaylari(IEnumerable<TaramaSatiri> tarama, IEnumerable<int> korunan, int? oncekiMerkezId = null)
    {
        // korunan holds the ids of databases this setup uses; they are never candidates.
        var koru = korunan.ToHashSet();
        // When the scan repeats an id, only its first row is kept.
        var satirlar = tarama.DistinctBy(t => t.Id).ToList();
        // The previous central database is tracked separately only when its id is given, not
        // protected, and present in the scan. It does not go through the FirmaVeritabaniAdayiMi
        // filter.
        var oncekiMerkez = oncekiMerkezId is int mid && !koru.Contains(mid)
            ? satirlar.FirstOrDefault(t => t.Id == mid)
            : null;
        // Candidates leave out protected ids and the previous central id, and are sorted by name
        // ignoring case.
        var adaylar = satirlar
            .Where(t => !koru.Contains(t.Id) && t.Id != oncekiMerkezId && FirmaVeritabaniAdayiMi(t.Ad))
            .OrderBy(t => t.Ad, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Candidates that are not online or not accessible are paired with a reason from
        // DenetlenememeNedeni.
        List<(TaramaSatiri satir, string neden)> denetlenemeyen = adaylar
            .Where(t => !DenetlenebilirMi(t))
            .Select(t => (t, DenetlenememeNedeni(t)))
            .ToList();
        // An unreadable previous central database joins the same unreadable list; a readable one
        // is returned as OncekiMerkez instead. Example: korunan is {5}, and the scan has ids 5, 6
        // and 7 plus previous centre 8, which is offline. Then 6 and 7 are candidates, and 8 goes
        // to the unreadable list with OFFLINE as its reason.
        if (oncekiMerkez is not null && !DenetlenebilirMi(oncekiMerkez))
            denetlenemeyen.Add((oncekiMerkez, DenetlenememeNedeni(oncekiMerkez)));
        return new KalintiPlani(
            [.. adaylar.Where(DenetlenebilirMi)],
            denetlenemeyen,
            oncekiMerkez is not null && DenetlenebilirMi(oncekiMerkez) ? oncekiMerkez : null);
    }

    /// <summary>
    /// Only called for rows that failed DenetlenebilirMi, so an online multi-user row there can
    /// only be one without access.
    /// </summary>
    private static string DenetlenememeNedeni(TaramaSatiri t)
    {
        // A database that is not online reports its state text as the reason, for example OFFLINE
        // or RESTORING.
        if (!string.Equals(t.Durum, "ONLINE", StringComparison.OrdinalIgnoreCase)) return t.Durum;
        if (CokKullaniciMi(t.KullaniciErisimi)) return ErisimYokNedeni;
        // Otherwise the access mode, such as SINGLE_USER, is the reason, or a fixed text when the
        // mode came back empty.
        return t.KullaniciErisimi.Length != 0 ? t.KullaniciErisimi : "kullanıcı kipi okunamadı";
    }

    /// <summary>
    /// Trims and ignores case, so " multi_user " counts; null gives false.
    /// </summary>
    public static bool CokKullaniciMi(string? kullaniciErisimi) =>
        string.Equals(kullaniciErisimi?.Trim(), CokKullanici, StringComparison.OrdinalIgnoreCase);

    /// <summary>Yalnız erişim eksikliği dışındaki nedenlerle denetlenemeyenler.</summary>
    public static IReadOnlyList<(TaramaSatiri satir, string neden)> DbaDenetlenemeyenler(KalintiPlani plan) =>
        [.. plan.DenetlenemeyenSatirlari.Where(d => d.neden != ErisimYokNedeni)];

    public static (IReadOnlyList<(string ad, string neden)> kalinti, IReadOnlyList<(string ad, string neden)> diger) DenetlenemeyenAyir(
        IEnumerable<(TaramaSatiri satir, string neden)> denetlenemeyen, IReadOnlySet<int> kalintiAdayi)
    {
        var kalinti = new List<(string ad, string neden)>();
        var diger = new List<(string ad, string neden)>();
        // When an id repeats, its first reason is kept. Each row goes to kalinti when its id is in
        // kalintiAdayi, and to diger otherwise.
        foreach (var (satir, neden) in denetlenemeyen.DistinctBy(d => d.satir.Id))
            (kalintiAdayi.Contains(satir.Id) ? kalinti : diger).Add((satir.Ad, neden));
        return (kalinti, diger);
    }

    public static IReadOnlyList<string> OncekiAdaylar(IEnumerable<string> onceki, IEnumerable<string> kullanilan)
    {
        // Used names are trimmed and matched ordinally, so names that differ only in case count as
        // different.
        var kullanilanlar = kullanilan.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToHashSet(StringComparer.Ordinal);
        // Example: onceki ["A", " B ", "", "a"] with kullanilan ["A"] gives ["B", "a"].
        return
        [
            .. onceki
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .Where(a => !kullanilanlar.Contains(a))
                .Distinct(StringComparer.Ordinal),
        ];
    }

    /// <summary>
    /// A row is readable only when HAS_DBACCESS reported access and the state is ONLINE; the user
    /// access mode is not checked here.
    /// </summary>
    public static bool DenetlenebilirMi(TaramaSatiri t) =>
        t.Erisim && string.Equals(t.Durum, "ONLINE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A positive count means the user exists even when visibility is off. Zero means absent only
    /// when the caller could see the metadata; otherwise the answer is Gorulemiyor.
    /// </summary>
    public static KullaniciYoklamasi KullaniciYoklamasiYorumla(int sayi, bool gorunur) =>
        sayi > 0 ? KullaniciYoklamasi.Var
        : gorunur ? KullaniciYoklamasi.Yok
        : KullaniciYoklamasi.Gorulemiyor;

    public static string KalintiTaramaSorgusu(int kullanilanSayisi)
    {
        // The names to exclude are bound as @k0 to @k{n-1}; a count of zero or less leaves out the
        // filter.
        var haric = kullanilanSayisi <= 0 ? "" : "\n  AND d.database_id NOT IN " + KullanilanKimlikleri(kullanilanSayisi);
        // database_id > 4 skips the system databases, and source_database_id IS NULL skips
        // database snapshots.
        return "SELECT d.database_id, d.name, d.state_desc, CONVERT(bit, d.is_read_only) AS salt_okunur,\n" +
               "       ISNULL(HAS_DBACCESS(d.name), 0) AS erisim, d.user_access_desc\n" +
               "FROM sys.databases d\n" +
               "WHERE d.database_id > 4\n" +
               "  AND d.source_database_id IS NULL" + haric + "\n" +
               "ORDER BY d.name";
    }

    /// <summary>
    /// Names are resolved with DB_ID and unresolved ones are dropped, because a NULL inside NOT IN
    /// makes every comparison unknown and would hide every row.
    /// </summary>
    private static string KullanilanKimlikleri(int sayi) =>
        "(SELECT DB_ID(v.ad) FROM (VALUES " +
        string.Join(", ", Enumerable.Range(0, sayi).Select(i => $"(@k{i})")) +
        ") v(ad) WHERE DB_ID(v.ad) IS NOT NULL)";

    /// <summary>
    /// Finds the database user mapped to the connected login's SID, limited to SQL and Windows
    /// users with principal_id above 4. The database name is bracket-escaped.
    /// </summary>
    public static string KendiKullaniciSorgusu(string veritabani) =>
        "SELECT TOP (1) name FROM " + Koseli(veritabani) +
        ".sys.database_principals WHERE sid = SUSER_SID() AND type IN (N'S', N'U') AND principal_id > 4";

    public static string EskiHedefDurumuSorgusu(int kullanilanSayisi) =>
        "SELECT CASE WHEN DB_ID(@eski) IS NULL THEN 0 ELSE 1 END AS var, " +
        (kullanilanSayisi <= 0 ? "0" : "CASE WHEN DB_ID(@eski) IN " + KullanilanKimlikleri(kullanilanSayisi) + " THEN 1 ELSE 0 END") +
        " AS kullanilan, ISNULL(HAS_DBACCESS(@eski), 0) AS erisim, SUSER_SNAME() AS login, " +
        "ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW ANY DATABASE'), 0) AS gorur, " +
        UrunKimligiIfadesi + " AS urun, " + SysadminIfadesi + " AS sysadmin, " +
        "CONVERT(nvarchar(60), DATABASEPROPERTYEX(@eski, 'Status')) AS durum, " +
        "CONVERT(nvarchar(60), DATABASEPROPERTYEX(@eski, 'UserAccess')) AS kullanici_erisimi";

    public static string KullaniciVarMiSorgusu(string veritabani) =>
        "SELECT (SELECT COUNT(*) FROM " + Koseli(veritabani) +
        ".sys.database_principals WHERE name = @login AND type IN (N'S', N'U')), " +
        "ISNULL(HAS_PERMS_BY_NAME(@db, N'DATABASE', N'VIEW DEFINITION'), 0)";

    /// <summary>
    /// The user is dropped only when the connection is in the database with this id and the user
    /// exists. The single result row is 1 after a drop and 0 otherwise, so a connection in the
    /// wrong database never drops anything.
    /// </summary>
    public static string KullaniciKaldirBatchi(string loginAdi, int veritabaniId) =>
        $"IF DB_ID() = {veritabaniId} AND DATABASE_PRINCIPAL_ID({Tirnakli(loginAdi)}) IS NOT NULL\n" +
        $"BEGIN\n" +
        $"    DROP USER {Koseli(loginAdi)};\n" +
        $"    SELECT 1;\n" +
        $"END\n" +
        $"ELSE\n" +
        $"    SELECT 0;";

    /// <summary>
    /// kullanilanlar lists the databases this setup still uses, joined with commas.
    /// </summary>
    public static string KalintiKaldirildiMesaji(string veritabani, string loginAdi, IEnumerable<string> kullanilanlar) =>
        $"Önceki bir denemeden kalan uygulama kullanıcısı ({loginAdi}) {veritabani} veritabanından kaldırıldı; " +
        $"okuma ve yazma yetkileri de onunla birlikte kalktı. Bu kurulum artık yalnız {string.Join(", ", kullanilanlar)} veritabanını kullanıyor.";

    /// <summary>
    /// Includes DropUserKomutu so the operator can finish the removal by hand.
    /// </summary>
    public static string KalintiKaldirilamadiMesaji(string veritabani, string loginAdi, string sqlMesaji) =>
        $"{veritabani} veritabanında önceki bir denemeden kalan uygulama kullanıcısı ({loginAdi}) kaldırılamadı: {sqlMesaji} " +
        $"Bu kurulum o veritabanını kullanmıyor ama kullanıcının okuma/yazma yetkisi duruyor. Veritabanı yöneticisi SSMS'te " +
        $"şunu koşmalı: {DropUserKomutu(veritabani, loginAdi)}";

    /// <summary>
    /// Users cannot be dropped from a read-only database, so the suggested command puts the drop
    /// between READ_WRITE and an optional READ_ONLY.
    /// </summary>
    public static string KalintiSaltOkunurMesaji(string veritabani, string loginAdi) =>
        veritabani + " veritabanında önceki bir denemeden kalan uygulama kullanıcısı (" + loginAdi +
        ") var ama veritabanı SALT OKUNUR; kaldırılamadı. Bu kurulum o veritabanını kullanmıyor. " +
        "Veritabanı yöneticisi uygun bir zamanda SSMS'te şunu koşmalı: " +
        $"ALTER DATABASE {Koseli(veritabani)} SET READ_WRITE; {DropUserKomutu(veritabani, loginAdi)} " +
        "(gerekiyorsa ardından ALTER DATABASE " + Koseli(veritabani) + " SET READ_ONLY;)";

    /// <summary>
    /// Lists each database with its reason, then adds one conditional drop command per database.
    /// </summary>
    public static string KalintiDenetlenemediMesaji(IReadOnlyList<(string ad, string neden)> veritabanlari, string loginAdi) =>
        "Önceki denemelerden kalan uygulama kullanıcısı (" + loginAdi + ") şu veritabanlarında DENETLENEMEDİ: " +
        string.Join(", ", veritabanlari.Select(v => v.ad + " (" + v.neden + ")")) +
        ". Bu kurulum onları kullanmıyor; kullanıcı orada kalmışsa okuma/yazma yetkisi duruyor. " +
        "Veritabanı yöneticisi, veritabanı erişilebilir olduğunda SSMS'te şunu koşmalı: " +
        KosulluDropKomutlari(veritabanlari.Select(v => v.ad), loginAdi);

    /// <summary>
    /// Each command switches database with USE and drops the user only if it exists, so databases
    /// without the user are left unchanged.
    /// </summary>
    private static string KosulluDropKomutlari(IEnumerable<string> veritabanlari, string loginAdi) =>
        string.Join(" ", veritabanlari.Select(v =>
            $"USE {Koseli(v)}; IF DATABASE_PRINCIPAL_ID({Tirnakli(loginAdi)}) IS NOT NULL DROP USER {Koseli(loginAdi)};"));

    /// <summary>
    /// The login name is passed to sp_dropsrvrolemember as an N'' literal.
    /// </summary>
    public static string SysadminGeriAlKomutu(string loginAdi) =>
        "EXEC sp_dropsrvrolemember " + Tirnakli(loginAdi) + ", N'sysadmin';";

    public static string UrunKimligiSysadminMesaji(string loginAdi) =>
        "Uygulama kimliği (" + loginAdi + ") sunucu yöneticisi (sysadmin) yapılmış: uygulama bu yetkiyle sunucudaki HER " +
        "veritabanını okuyup yazabilir, kurulumun verdiği kısıtlı yetkiler anlamını yitirir. Kurulum için gerekli değildir " +
        "(DBA betiğinin verdiği yetkiler yeterli). Veritabanı yöneticisi bu yetkiyi geri almalı: " + SysadminGeriAlKomutu(loginAdi);

    /// <summary>
    /// Fallback advice when the scan query itself failed; the drop command shows a placeholder
    /// instead of a database name.
    /// </summary>
    public static string KalintiTaramasiYapilamadiMesaji(string loginAdi, string sqlMesaji) =>
        $"Önceki denemelerden kalan uygulama kullanıcısı ({loginAdi}) taraması yapılamadı: {sqlMesaji} " +
        "Bu adım daha önce başka bir firma veritabanıyla koşulduysa o veritabanında kullanıcı kalmış olabilir. " +
        "Veritabanı yöneticisi, bu kurulumun kullanmadığı firma veritabanlarında " + loginAdi +
        " kullanıcısı olup olmadığına bakmalı; varsa: USE [veritabanı]; DROP USER " + Koseli(loginAdi) + ";";

    /// <summary>
    /// kullaniciAdi is the database user name, which may differ from the login name, and it is what
    /// DropUserKomutu drops.
    /// </summary>
    public static string DbaKalintiMesaji(string veritabani, string kullaniciAdi, string loginAdi) =>
        $"Uygulama kimliğinin ({loginAdi}) {veritabani} veritabanında da kullanıcısı ({kullaniciAdi}) var, oysa bu kurulum o " +
        "veritabanını kullanmıyor (DBA betiği daha önce başka bir firma için koşulmuş olabilir). Okuma/yazma yetkisi orada duruyor. " +
        "Veritabanı yöneticisi SSMS'te şunu koşmalı: " + DropUserKomutu(veritabani, kullaniciAdi);

    /// <summary>
    /// DBA yolunda, bağlı kimliğe göre kalan uygulama kullanıcısı denetiminin yapılıp yapılmayacağına ve
    /// gösterilecek satıra karar verir.
    /// </summary>
    public static DbaKapiKarari DbaKalintiKapisi(bool urunKimligi, bool sysadmin, bool veritabanlariniGorur, bool yalnizWindows,
        string bagliKimlik, string loginAdi, IReadOnlyList<string> oncekiAdaylar)
    {
        // Product login with sysadmin: the audit runs, but the sysadmin warning is shown with it.
        if (urunKimligi && sysadmin)
            return new DbaKapiKarari(true, UrunKimligiSysadminMesaji(loginAdi));

        // Suffix that lists the previous databases and a conditional drop command for each; it is
        // empty when there are none.
        var onceki = oncekiAdaylar.Count == 0
            ? ""
            : $" Önceki kurulumun kullandığı {string.Join(", ", oncekiAdaylar)} veritabanında {loginAdi} kullanıcısı kalmış olabilir; " +
              $"veritabanı yöneticisi SSMS'te şunu koşmalı: {KosulluDropKomutlari(oncekiAdaylar, loginAdi)}";

        // Any other identity cannot audit the product user, so Denetle is false; a line is
        // returned only when there is something to report.
        if (!urunKimligi)
        {
            // A non-sysadmin identity with no previous databases has nothing to audit and nothing
            // to show.
            if (!sysadmin && oncekiAdaylar.Count == 0)
                return new DbaKapiKarari(false, null);
            // The advice to reconnect as the product login is added only for sysadmin on a server
            // that is not Windows-only, because a SQL login can only sign in when SQL
            // authentication is enabled.
            return new DbaKapiKarari(false,
                "Girilen kimlik (" + bagliKimlik + ") " +
                (sysadmin ? "sunucu yöneticisi (sysadmin)" : "ürünün uygulama kimliği (" + loginAdi + ") değil") +
                "; bu yüzden başka firma veritabanlarında kalan uygulama kullanıcısı denetimi bu kimlikle YAPILMADI " +
                "(bu kimliğin oralardaki erişimi kalıntı değildir, DOKUNMAYIN)." +
                (sysadmin && !yalnizWindows
                    ? " Uygulama sunucu yöneticisi yetkisiyle bağlanacak; DBA betiğinin açtığı " + loginAdi +
                      " kimliğini girip bu adımı tekrarlamanız önerilir."
                    : "") +
                onceki);
        }

        // A product login without VIEW ANY DATABASE cannot see other databases. The line appears
        // only when previous databases are known.
        if (!veritabanlariniGorur)
            return new DbaKapiKarari(false, oncekiAdaylar.Count == 0
                ? null
                : $"Uygulama kimliği ({loginAdi}) sunucudaki diğer veritabanlarını göremiyor (VIEW ANY DATABASE yok); kalan uygulama " +
                  $"kullanıcısı DENETLENEMEDİ.{onceki}");

        // Product login that is not sysadmin and can see the databases: the audit runs with no
        // extra line.
        return new DbaKapiKarari(true, null);
    }

    /// <summary>
    /// Drops without any condition, unlike KosulluDropKomutlari.
    /// </summary>
    public static string DropUserKomutu(string veritabani, string loginAdi) =>
        $"USE {Koseli(veritabani)}; DROP USER {Koseli(loginAdi)};";

    /// <summary>DBA betiğinin başka bir firma için koşulduğunu gösteren satır; sorun yoksa null.</summary>
    public static string? DbaHedefHatasi(IReadOnlyList<(string ad, string hedefVeritabani, bool ayni)> synonymler, string secili)
    {
        // No rows means neither synonym exists, which is reported as section 2 of the script not
        // having run.
        if (synonymler.Count == 0)
            return "Uygulama veritabanında STOKLAR / CARI_HESAPLAR synonym'leri yok: DBA betiğinin 2. bölümü koşmamış görünüyor. " +
                   "Betiği " + secili + " için yeniden indirip SSMS'te baştan sona koşturun, sonra bu adımı tekrarlayın.";
        // Collects targets with ayni = 0, writes empty database parts as the placeholder, then
        // deduplicates and sorts ignoring case. If every target matches, the result is null.
        var baskalari = synonymler
            .Where(s => !s.ayni)
            .Select(s => s.hedefVeritabani.Length == 0 ? "(veritabanı adı yok)" : s.hedefVeritabani)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (baskalari.Count == 0) return null;
        return $"DBA betiği başka bir firma için koşulmuş: uygulama veritabanındaki Mikro bağlantıları {string.Join(", ", baskalari)} " +
               $"veritabanını gösteriyor, seçili firma ise {secili}. Bu firma için betiği yeniden indirip koşturun, sonra bu adımı tekrarlayın.";
    }

    /// <summary>Açık modüllerin Mikro tablolarındaki yazma yetkileri.</summary>
    public static IReadOnlyList<string> MikroYetkiBatchleri(string loginAdi, IReadOnlySet<string> acikModuller)
    {
        var login = Koseli(loginAdi);
        var batchler = new List<string>();
        foreach (var yetki in SemaKatalogu.MikroYetkileri)
        {
            // Permissions whose module is not open according to SemaKatalogu.ModulAcikMi are
            // skipped.
            if (!SemaKatalogu.ModulAcikMi(yetki.Modul, acikModuller)) continue;
            // A non-empty column list gives a column-level grant such as GRANT UPDATE (A, B). A
            // null or empty list grants on the whole table.
            var kolonlar = yetki.Kolonlar is { Length: > 0 } k ? " (" + string.Join(", ", k) + ")" : "";
            // Table, permission and columns are used exactly as the catalog gives them. The
            // OBJECT_ID test checks the current database, so these batches must run after USE of
            // the firm database.
            batchler.Add($"IF OBJECT_ID(N'dbo.{yetki.Tablo}', N'U') IS NOT NULL GRANT {yetki.Yetki}{kolonlar} ON dbo.{yetki.Tablo} TO {login};");
        }
        return batchler;
    }

    /// <summary>DBA'nın SSMS'te sysadmin ile koşturacağı tam kurulum betiği.</summary>
    public static string DbaBetigi(string loginAdi, string mikroVeritabani, string uygulamaVeritabani,
        IReadOnlySet<string> acikModuller, IReadOnlyList<SemaBetigi> semaBetikleri, string? merkeziVeritabani = null)
    {
        var mikro = Koseli(mikroVeritabani);
        var uygulama = Koseli(uygulamaVeritabani);
        // The same exclusions as HaricAdlar, written here as N'' literals for the script's NOT IN
        // list.
        var haric = string.Join(", ", SemaKatalogu.Tablolar.Select(t => Tirnakli(t.Tablo))
            .Concat(SemaKatalogu.Gorunumler.Select(g => Tirnakli(g.Ad)))
            .Append(Tirnakli("APP_SEMA_SURUM")));
        var turler = string.Join(", ", SynonymNesneTurleri.Select(Tirnakli));
        // The script is split into batches by GO, so each batch runs separately and DECLAREs do
        // not carry over between batches.
        var sb = new StringBuilder();

        sb.AppendLine("-- =====================================================================");
        sb.AppendLine("-- CALTAVEX KURULUM BETIGI (DBA yolu). SSMS'te sysadmin ile calistirin.");
        sb.AppendLine($"-- Mikro veritabani : {mikroVeritabani}   (dokunulmaz; salt okuma + secili kolon yazma)");
        sb.AppendLine($"-- Uygulama veritabani: {uygulamaVeritabani}   (olusturulur; tablolar + synonym'ler)");
        sb.AppendLine($"-- Uygulama kimligi : {loginAdi}   (<<SIFRE>> yerine kendi sifrenizi yazin,");
        sb.AppendLine("--                    ayni sifreyi sihirbazda 'Semayi DBA kurdu' secenegiyle girin)");
        sb.AppendLine("-- Mikro merkezi veritabani: yalniz KULLANICILAR + VERGI_DAIRELERI okuma (6. bolum)");
        sb.AppendLine("-- =====================================================================");
        sb.AppendLine();
        sb.AppendLine("-- 0) Mikro veritabani bu sunucuda yoksa betik HICBIR SEY yapmadan durur (yanlis SQL ornegi).");
        // Section 0: if the firm database is missing, an error is raised and NOEXEC is turned on.
        // Every later batch is then compiled but not run, until the final SET NOEXEC OFF.
        sb.AppendLine($"IF DB_ID({Tirnakli(mikroVeritabani)}) IS NULL");
        sb.AppendLine("BEGIN");
        sb.AppendLine($"    RAISERROR(N'HATA: Mikro veritabani (%s) bu SQL orneginde yok; betik DURDURULDU, hicbir sey yapilmadi. Dogru ornege baglanin.', 16, 1, {Tirnakli(mikroVeritabani)}) WITH NOWAIT;");
        sb.AppendLine("    SET NOEXEC ON;");
        sb.AppendLine("END");
        sb.AppendLine("GO");
        sb.AppendLine();
        sb.AppendLine("-- 1) Uygulama veritabani, Mikro ile AYNI collation'da (JOIN'lerde 468 cikmasin)");
        // The collation is only known at run time, so CREATE DATABASE goes through EXEC with the
        // collation appended to the command string.
        sb.AppendLine($"DECLARE @collation sysname = CONVERT(sysname, DATABASEPROPERTYEX({Tirnakli(mikroVeritabani)}, 'Collation'));");
        sb.AppendLine($"IF DB_ID({Tirnakli(uygulamaVeritabani)}) IS NULL EXEC(N'CREATE DATABASE {uygulama} COLLATE ' + @collation);");
        sb.AppendLine("GO");
        sb.AppendLine($"ALTER DATABASE {uygulama} SET RECOVERY SIMPLE;");
        sb.AppendLine("GO");
        sb.AppendLine("-- SQL Server Express yeni veritabaninda AUTO_CLOSE'u ACIK birakir (her baglantida veritabani yeniden acilir,");
        sb.AppendLine("-- ilk istek gecikir). Yalniz uygulama veritabaninda kapatilir; Mikro veritabanina dokunulmaz.");
        // The AUTO_CLOSE batch also skips any database that has a STOKLAR table.
        sb.AppendLine(AutoCloseKapatBatchi(uygulamaVeritabani));
        sb.AppendLine("GO");
        sb.AppendLine($"USE {uygulama};");
        sb.AppendLine("GO");
        sb.AppendLine("-- Uygulama veritabanina gecilemediyse (CREATE DATABASE dustu) betik burada DURUR.");
        // If USE failed, DB_ID() differs from the target's id, or from -1 when the target is
        // missing, and NOEXEC stops the rest of the script.
        sb.AppendLine($"IF DB_ID() <> ISNULL(DB_ID({Tirnakli(uygulamaVeritabani)}), -1)");
        sb.AppendLine("BEGIN");
        sb.AppendLine($"    RAISERROR(N'HATA: uygulama veritabanina (%s) gecilemedi; betik DURDURULDU. Yukaridaki ilk hatayi giderip betigi yeniden kosturun.', 16, 1, {Tirnakli(uygulamaVeritabani)}) WITH NOWAIT;");
        sb.AppendLine("    SET NOEXEC ON;");
        sb.AppendLine("END");
        sb.AppendLine("GO");
        sb.AppendLine();
        sb.AppendLine("-- 2) Mikro nesnelerine synonym'ler (kod dbo.X der, buradan Mikro'ya gider)");
        sb.AppendLine("--    Once BASKA bir Mikro veritabanini gosteren eski synonym'ler, synonym basina tek transaction'da");
        sb.AppendLine("--    bu Mikro'ya yeniden baglanir (betik daha once baska bir firma icin kosulduysa); gercek tablolara");
        sb.AppendLine("--    dokunulmaz. Yalniz bu Mikro erisilebilir bir firma veritabaniysa VE bu batch uygulama");
        sb.AppendLine("--    veritabaninda kosuyorsa. Sonuc kumesi (ad, eski_veritabani, durum, hata) ne yapildigini listeler.");
        // Passing the application database name limits the retarget to runs inside that database.
        sb.AppendLine(SynonymYenidenHedeflemeBatchi(mikroVeritabani, uygulamaVeritabani));
        sb.AppendLine("GO");
        sb.AppendLine("--    Hedef kaydi (bakim turu synonym'leri yalniz bu kayitla uyusan hedefe yeniden baglar). Baska veritabanini");
        sb.AppendLine("--    gosteren synonym KALDIYSA kayit yazilmaz ve betik DURUR: betigi yeniden kosturun.");
        // The target record is written only when the current database is the application database
        // and no in-scope synonym still points elsewhere. YanlisHedefliVarKosulu is the one-line
        // EXISTS form of the check used by YanlisHedefliSynonymSorgusu.
        sb.AppendLine($"IF DB_ID() = DB_ID({Tirnakli(uygulamaVeritabani)}) AND NOT {YanlisHedefliVarKosulu(mikroVeritabani, MikroKapsami())}");
        sb.AppendLine("BEGIN");
        sb.AppendLine(HedefKaydiYazBatchi(MikroHedefKaydi, mikroVeritabani));
        sb.AppendLine("END");
        sb.AppendLine("ELSE");
        sb.AppendLine("BEGIN");
        sb.AppendLine($"    RAISERROR(N'HATA: synonym''lerin bir kismi hala baska bir veritabanini gosteriyor; %s veritabanina yonlendirme tamamlanamadi (yukaridaki sonuc kumesinde ''hata'' ya da ''kilit'' satirlari). Hedef kaydi YAZILMADI, betik DURDURULDU. Birkac dakika sonra betigi yeniden kosturun.', 16, 1, {Tirnakli(mikroVeritabani)}) WITH NOWAIT;");
        sb.AppendLine("    SET NOEXEC ON;");
        sb.AppendLine("END");
        sb.AppendLine("GO");
        sb.AppendLine("DECLARE @sql nvarchar(max) = N'';");
        // Builds one dynamic batch with a guarded CREATE SYNONYM for each firm object. QUOTENAME
        // brackets each name, and REPLACE doubles its quotes because the name sits inside a nested
        // literal.
        sb.AppendLine("SELECT @sql = @sql + N'IF OBJECT_ID(N''dbo.' + REPLACE(QUOTENAME(o.name), '''', '''''') + N''') IS NULL CREATE SYNONYM dbo.' + QUOTENAME(o.name)");
        // The bracketed firm database name is placed inside an N'' literal, so its quotes are
        // doubled here.
        sb.AppendLine($"       + N' FOR {mikro.Replace("'", "''")}.dbo.' + QUOTENAME(o.name) + N';' + CHAR(10)");
        sb.AppendLine($"FROM {mikro}.sys.objects o JOIN {mikro}.sys.schemas s ON s.schema_id = o.schema_id");
        // Uses the same exclusions as SynonymHaricMi (the APP_ prefix and catalog names) and the
        // object types from SynonymNesneTurleri.
        sb.AppendLine($"WHERE s.name = N'dbo' AND o.type IN ({turler}) AND o.name NOT LIKE 'APP[_]%' AND o.name NOT IN ({haric});");
        sb.AppendLine("EXEC sp_executesql @sql;");
        sb.AppendLine("GO");
        sb.AppendLine();
        sb.AppendLine("-- 3) Uygulama semasi");
        // Only schema scripts that SemaKapsami.ModulIcinKosar allows for the open modules are
        // included, each followed by GO.
        foreach (var betik in semaBetikleri.Where(b => SemaKapsami.ModulIcinKosar(b, acikModuller)))
        {
            sb.AppendLine($"-- ───── {betik.Anahtar} ─────");
            sb.AppendLine(betik.Icerik.TrimEnd());
            sb.AppendLine("GO");
            sb.AppendLine();
        }
        sb.AppendLine("-- 4) Uygulama kimligi: login + kendi veritabaninda db_owner");
        // The placeholder password appears literally in the output, and the operator replaces it
        // before running.
        foreach (var batch in LoginBatchleri(loginAdi, "<<SIFRE>>", uygulamaVeritabani))
        {
            sb.AppendLine(batch);
            sb.AppendLine("GO");
        }
        foreach (var batch in UygulamaVeritabaniKullaniciBatchleri(loginAdi))
        {
            sb.AppendLine(batch);
            sb.AppendLine("GO");
        }
        sb.AppendLine();
        sb.AppendLine("-- 5) Mikro veritabaninda: salt okuma + acik modullerin yazma yetkileri");
        // Section 5 runs in the firm database. All permission grants go into one batch ended by a
        // single GO.
        sb.AppendLine($"USE {mikro};");
        sb.AppendLine("GO");
        foreach (var batch in MikroVeritabaniKullaniciBatchleri(loginAdi))
        {
            sb.AppendLine(batch);
            sb.AppendLine("GO");
        }
        foreach (var batch in MikroYetkiBatchleri(loginAdi, acikModuller))
            sb.AppendLine(batch);
        sb.AppendLine("GO");
        sb.AppendLine();
        // Section 6 adds the central database grants.
        MerkeziVeritabaniBolumu(sb, loginAdi, mikroVeritabani, merkeziVeritabani);
        sb.AppendLine("-- 0. bolum betigi durdurduysa SSMS oturumu eski haline doner (NOEXEC acikken de bu satir islenir).");
        // Written last so that a session stopped by any NOEXEC ON returns to normal, since SET
        // NOEXEC OFF is still processed while NOEXEC is on.
        sb.AppendLine("SET NOEXEC OFF;");
        sb.AppendLine("GO");
        return sb.ToString();
    }

    private static void MerkeziVeritabaniBolumu(StringBuilder sb, string loginAdi, string mikroVeritabani, string? yedekAd)
    {
        // A valid supplied name becomes the fallback; otherwise a fixed default name is used.
        var yedek = MikroMerkeziVeritabani.GecerliMi(yedekAd) ? yedekAd!.Trim() : "MikroDesktop";
        // The grant batches are joined into one text and embedded as a literal, so they can run
        // inside the central database through dynamic SQL.
        var yetkiler = string.Join("\n", MerkeziVeritabaniYetkiBatchleri(loginAdi));
        sb.AppendLine("-- 6) Mikro MERKEZI veritabani: kullanici + YALNIZ KULLANICILAR ve VERGI_DAIRELERI okuma.");
        sb.AppendLine("--    Firma veritabanindaki KULLANICILAR_VIEW merkezdeki KULLANICILAR'i okur; bu yetki");
        sb.AppendLine("--    yoksa uygulamada giristen sonraki HER istek duser. Merkezin adi KULLANICILAR_VIEW'in");
        sb.AppendLine($"--    bagimliligindan bulunur; bulunamazsa '{yedek}' denenir.");
        sb.AppendLine($"USE {Koseli(mikroVeritabani)};");
        sb.AppendLine("GO");
        sb.AppendLine("DECLARE @merkez sysname;");
        // In the firm database, looks up the database from which KULLANICILAR_VIEW reads
        // KULLANICILAR.
        sb.AppendLine("SELECT TOP (1) @merkez = d.referenced_database_name");
        sb.AppendLine("FROM sys.sql_expression_dependencies d");
        sb.AppendLine("WHERE d.referencing_id = OBJECT_ID(N'dbo.KULLANICILAR_VIEW')");
        sb.AppendLine("  AND d.referenced_database_name IS NOT NULL AND d.referenced_entity_name = N'KULLANICILAR';");
        sb.AppendLine($"IF @merkez IS NULL SET @merkez = {Tirnakli(yedek)};");
        // Severity 10 is informational, so when the central database is missing the script
        // continues without these grants.
        sb.AppendLine("IF DB_ID(@merkez) IS NULL");
        sb.AppendLine("    RAISERROR(N'UYARI: Mikro merkezi veritabani (%s) bulunamadi; KULLANICILAR / VERGI_DAIRELERI yetkisi VERILMEDI.', 10, 1, @merkez) WITH NOWAIT;");
        sb.AppendLine("ELSE");
        sb.AppendLine("BEGIN");
        // The USE inside the dynamic batch only applies within that batch; the session stays in
        // the firm database.
        sb.AppendLine("    DECLARE @sql nvarchar(max) = N'USE ' + QUOTENAME(@merkez) + N';' + NCHAR(10)");
        sb.AppendLine("        + " + Tirnakli(yetkiler) + ";");
        sb.AppendLine("    EXEC (@sql);");
        sb.AppendLine("    PRINT N'Mikro merkezi veritabani yetkileri verildi: ' + @merkez;");
        sb.AppendLine("END");
        sb.AppendLine("GO");
    }

    private static string KullaniciBatchi(string loginAdi)
    {
        var login = Koseli(loginAdi);
        // Creates the user for the login, or, when a user with that name already exists, re-maps
        // it to the login so it follows a recreated login's SID.
        return $"IF DATABASE_PRINCIPAL_ID({Tirnakli(loginAdi)}) IS NULL\n" +
               $"    CREATE USER {login} FOR LOGIN {login};\n" +
               $"ELSE\n" +
               $"    ALTER USER {login} WITH LOGIN = {login};";
    }

    /// <summary>
    /// Adds the role only when the user is not already a member. rol is placed inside N'...' as
    /// given; the callers here pass db_owner and db_datareader.
    /// </summary>
    private static string RolUyeligiBatchi(string loginAdi, string rol) =>
        $"IF NOT EXISTS (SELECT 1 FROM sys.database_role_members rm\n" +
        $"               JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id\n" +
        $"               JOIN sys.database_principals u ON u.principal_id = rm.member_principal_id\n" +
        $"               WHERE r.name = N'{rol}' AND u.name = {Tirnakli(loginAdi)})\n" +
        $"    EXEC sp_addrolemember N'{rol}', {Tirnakli(loginAdi)};";

    /// <summary>
    /// Identifier escaping: closing brackets are doubled, so a]b becomes [a]]b].
    /// </summary>
    private static string Koseli(string ad) => "[" + ad.Replace("]", "]]") + "]";

    /// <summary>
    /// Literal escaping: single quotes are doubled inside an N'' Unicode literal, so O'Neil becomes
    /// N'O''Neil'.
    /// </summary>
    private static string Tirnakli(string metin) => "N'" + metin.Replace("'", "''") + "'";

    /// <summary>
    /// SQL Server object types that synonyms may target: user table, view, scalar function, and
    /// inline and multi-statement table-valued functions.
    /// </summary>
    public static readonly string[] SynonymNesneTurleri = ["U", "V", "FN", "IF", "TF"];

    /// <summary>
    /// Objects that MerkeziVeritabaniYetkiBatchleri grants SELECT on in the central database.
    /// </summary>
    public static readonly string[] MerkeziVeritabaniNesneleri = ["KULLANICILAR", "VERGI_DAIRELERI"];

    /// <summary>
    /// Captures the database part of a three-part reference to KULLANICILAR, in bracketed,
    /// double-quoted or plain form, with an optional schema part. For example,
    /// [Merkez].dbo.KULLANICILAR and Merkez..[KULLANICILAR] both capture the first part. The
    /// lookahead rejects KULLANICILAR_VIEW, and a two-part dbo.KULLANICILAR does not match.
    /// </summary>
    private static readonly Regex MerkezTanimDeseni = new(
        @"(?<db>\[(?:[^\]]|\]\])+\]|""[^""]+""|[A-Za-z_@#][A-Za-z0-9_@#$]*)\s*\.\s*(?:(?:\[[^\]]*\]|[A-Za-z_][A-Za-z0-9_]*)\s*)?\.\s*(?:\[KULLANICILAR\]|KULLANICILAR(?![A-Za-z0-9_@#$]))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SatirYorumu = new(@"--[^\r\n]*", RegexOptions.CultureInvariant);

    private static readonly Regex BlokYorumu = new(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Suffixes that mark side databases, which FirmaVeritabaniAdayiMi excludes from firm
    /// candidates.
    /// </summary>
    public static readonly string[] UyduVeritabaniSonekleri = ["_LOGDATA", "_REPORT", "_WORKDATA"];

    /// <summary>
    /// One row of KalintiTaramaSorgusu; KullaniciErisimi defaults to multi-user when not supplied.
    /// </summary>
    public sealed record TaramaSatiri(int Id, string Ad, string Durum, bool SaltOkunur, bool Erisim, string KullaniciErisimi = CokKullanici);

    /// <summary>
    /// Result of KalintiAdaylari: readable candidates, unreadable rows with their reasons, and a
    /// readable previous central database or null.
    /// </summary>
    public sealed record KalintiPlani(
        IReadOnlyList<TaramaSatiri> Denetlenecek,
        IReadOnlyList<(TaramaSatiri satir, string neden)> DenetlenemeyenSatirlari,
        TaramaSatiri? OncekiMerkez)
    {
        /// <summary>
        /// Name-and-reason projection of the unreadable rows, used for messages.
        /// </summary>
        public IReadOnlyList<(string ad, string neden)> Denetlenemeyen =>
            [.. DenetlenemeyenSatirlari.Select(d => (d.satir.Ad, d.neden))];
    }

    /// <summary>
    /// Denetle says whether the leftover-user audit runs. Satir is an optional line to show, and is
    /// null when there is nothing to say.
    /// </summary>
    public sealed record DbaKapiKarari(bool Denetle, string? Satir);

    /// <summary>
    /// Result of KullaniciYoklamasiYorumla.
    /// </summary>
    public enum KullaniciYoklamasi
    {
        Yok,
        Gorulemiyor,
        Var,
    }

    /// <summary>
    /// Status strings written into the durum column of the retarget batch's result set; callers
    /// compare that column with these values.
    /// </summary>
    public static class YenidenHedeflemeDurumu
    {
        public const string YenidenHedeflendi = "yeniden_hedeflendi";
        public const string Dusuruldu = "dusuruldu";
        public const string Hata = "hata";
        public const string Kilit = "kilit";
    }
}
