using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Bu makinede kurulu SQL Server örneklerini kayıt defterinden okur: ad,
/// örnek kimliği, sürüm ve servis durumu. 64-bit ve 32-bit kayıt görünümleri
/// birlikte taranır, aynı örnek bir kez listelenir.
/// </summary>
public sealed class SqlOrnekKesfi
{
    internal const string VarsayilanOrnek = "MSSQLSERVER";

    internal const string SqlKoku = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    /// <summary>SQL Server'ın kayıt defterindeki örnek-adı girdisi.</summary>
    internal const string OrnekAdlariAnahtari =
        $@"{SqlKoku}\Instance Names\SQL";

    /// <summary>
    /// sc.exe'nin "böyle bir servis yok" çıkış kodu (1060,
    /// ERROR_SERVICE_DOES_NOT_EXIST).
    /// </summary>
    internal const int ServisYokKodu = 1060;

    /// <summary>
    /// Each sc.exe query is limited to this time, so one service that does not answer cannot hold
    /// up discovery.
    /// </summary>
    private static readonly TimeSpan ScSuresi = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Order matters: the 64-bit view is read first, so when both views list the same instance the
    /// 64-bit entry's version is the one kept.
    /// </summary>
    private static readonly RegistryView[] Gorunumler = [RegistryView.Registry64, RegistryView.Registry32];

    private readonly ISurecCalistirici surec;
    private readonly ILogger<SqlOrnekKesfi> logger;
    private readonly Func<RegistryView, IReadOnlyList<KayitliSqlOrnegi>> gorunumOku;

    public SqlOrnekKesfi(ISurecCalistirici surec, ILogger<SqlOrnekKesfi> logger)
        : this(GorunumOku, surec, logger)
    {
    }

    /// <summary>Test dikişi: gerçek kayıt defteri yerine verilen okuyucu kullanılır.</summary>
    internal SqlOrnekKesfi(
        Func<RegistryView, IReadOnlyList<KayitliSqlOrnegi>> gorunumOku,
        ISurecCalistirici surec,
        ILogger<SqlOrnekKesfi> logger)
    {
        this.gorunumOku = gorunumOku;
        this.surec = surec;
        this.logger = logger;
    }

    /// <summary>
    /// Örneğin varsayılan (<c>MSSQLSERVER</c>) örnek olup olmadığı.
    /// </summary>
    public static bool VarsayilanOrnekMi(string? ad) =>
        string.Equals(ad?.Trim(), VarsayilanOrnek, StringComparison.OrdinalIgnoreCase);

    /// <summary>Örneğin sunucu adı: varsayılan <c>localhost</c>, adlandırılmış
    /// <c>localhost\&lt;Ad&gt;</c>.</summary>
    public static string SunucuAdi(string ad) =>
        VarsayilanOrnekMi(ad) ? "localhost" : $@"localhost\{ad.Trim()}";

    /// <summary>Örneğin Windows servis adı: varsayılan <c>MSSQLSERVER</c>, adlandırılmış
    /// <c>MSSQL$&lt;Ad&gt;</c>.</summary>
    public static string ServisAdi(string ad) =>
        VarsayilanOrnekMi(ad) ? VarsayilanOrnek : "MSSQL$" + ad.Trim();

    /// <summary>
    /// Makinedeki örnekler. Hiçbiri bulunamazsa boş liste döner; çağıran
    /// arayüzün sabit önerilerine geri döner.
    ///
    /// Hiç fırlatmaz: kayıt defteri okunamaz veya sc.exe koşamazsa hata
    /// günlüğe yazılır, o örneğin durumu "bilinmiyor" olur.
    /// </summary>
    public async Task<IReadOnlyList<YerelSqlOrnegi>> KesfetAsync(CancellationToken ct = default)
    {
        // Everything is caught so that setup continues; an empty list tells the caller to use its
        // fixed suggestions.
        try
        {
            var kayitlar = KayitlariTopla();
            // Returns early so no sc.exe process is started when nothing was found.
            if (kayitlar.Count == 0)
            {
                return [];
            }

            // Queries for all instances run concurrently; WhenAll keeps input order, so
            // durumlar[i] belongs to kayitlar[i] in the Select below.
            var durumlar = await Task.WhenAll(
                kayitlar.Select(k => ServisDurumuAsync(ServisAdi(k.Ad), ct)));
            List<YerelSqlOrnegi> ornekler =
            [
                .. kayitlar.Select((k, i) => new YerelSqlOrnegi(k.Ad, k.Kimlik, k.Surum, durumlar[i])),
            ];
            logger.LogInformation(
                "Kurulum: bu makinede {Sayi} SQL örneği bulundu: {Ornekler}",
                ornekler.Count,
                string.Join(", ", ornekler.Select(o => $"{o.Sunucu} ({o.Surum ?? "sürüm ?"}, {o.Durum})")));
            return ornekler;
        }
        catch (Exception hata)
        {
            logger.LogWarning(
                "Kurulum: SQL örnekleri keşfedilemedi, sabit öneriler kullanılacak — {Tur}: {Mesaj}",
                hata.GetType().Name,
                hata.Message);
            return [];
        }
    }

    /// <summary>
    /// İki kayıt görünümünü okur ve birleştirir. Kimliği veya adı daha önce
    /// görülmüş örnek yeniden eklenmez; okunamayan görünüm atlanır.
    /// </summary>
    private List<KayitliSqlOrnegi> KayitlariTopla()
    {
        // Case-insensitive, so "SQLEXPRESS" and "sqlexpress" count as one instance, matching the
        // comparison in VarsayilanOrnekMi.
        var gorulenKimlikler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gorulenAdlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sonuc = new List<KayitliSqlOrnegi>();
        var kayitBasarisiz = new List<string>();
        foreach (var gorunum in Gorunumler)
        {
            IReadOnlyList<KayitliSqlOrnegi> okunan;
            try
            {
                // A failure in one view is recorded and the other view is still read; only a
                // failure in both leaves the result empty.
                okunan = gorunumOku(gorunum);
            }
            catch (Exception hata)
            {
                kayitBasarisiz.Add($"{gorunum}: {hata.GetType().Name}: {hata.Message}");
                continue;
            }

            foreach (var kayit in okunan)
            {
                // Names and IDs are trimmed before comparison so padding in the registry cannot
                // produce a second copy of the same instance.
                var ad = kayit.Ad?.Trim();
                var kimlik = kayit.Kimlik?.Trim();
                if (string.IsNullOrEmpty(ad) || string.IsNullOrEmpty(kimlik))
                {
                    continue;
                }

                var yeniKimlik = gorulenKimlikler.Add(kimlik);
                var yeniAd = gorulenAdlar.Add(ad);
                // Non-short-circuit & so both sets always record the entry; with &&, a repeated ID
                // would skip adding its name, and a later entry reusing that name would get
                // through.
                if (yeniKimlik & yeniAd)
                {
                    sonuc.Add(new KayitliSqlOrnegi(ad, kimlik, kayit.Surum));
                }
            }
        }

        // Read failures are logged once, together, after both views are tried, rather than once
        // per view.
        if (kayitBasarisiz.Count > 0)
        {
            logger.LogWarning(
                "Kurulum: SQL örnekleri kayıt defterinden okunamadı ({Hatalar}) — okunabilenler ve sabit öneriler kullanılacak",
                string.Join("; ", kayitBasarisiz));
        }

        return sonuc;
    }

    /// <summary>
    /// Verilen kökten örnek rehberini okur: her örnek için ad, kimlik ve
    /// <c>Setup</c> anahtarındaki sürüm.
    /// </summary>
    internal static IReadOnlyList<KayitliSqlOrnegi> KayittanOku(RegistryKey taban)
    {
        using (var rehber = taban.OpenSubKey(OrnekAdlariAnahtari, false))
        {
            if (rehber == null)
            {
                // No instance names key means nothing is installed in this view; this is not
                // treated as an error.
                return [];
            }

            var ornekler = new List<KayitliSqlOrnegi>();
            foreach (var ornekAdi in rehber.GetValueNames())
            {
                if (string.IsNullOrWhiteSpace(ornekAdi))
                {
                    continue;
                }

                // Only string values are accepted; any other registry value type gives null and
                // the entry is skipped.
                var kimlik = rehber.GetValue(ornekAdi) as string;
                if (kimlik == null || string.IsNullOrWhiteSpace(kimlik))
                {
                    continue;
                }

                // The ID, not the name, locates the instance's own key; a missing Setup key gives
                // a null version, not a skipped instance.
                using var kurulum = taban.OpenSubKey(
                    $@"{SqlKoku}\{kimlik.Trim()}\Setup",
                    false);
                ornekler.Add(new KayitliSqlOrnegi(ornekAdi.Trim(), kimlik.Trim(), SurumOku(kurulum)));
            }

            return ornekler;
        }
    }

    private async Task<SqlServisDurumu> ServisDurumuAsync(string servisAdi, CancellationToken ct)
    {
        try
        {
            SurecSonucu sorgu = await surec.CalistirAsync(
                TunelKurucu.ScExe,
                ["query", servisAdi],
                ScSuresi,
                ct);
            return ServisDurumuCoz(sorgu);
        }
        catch (Exception hata)
        {
            logger.LogWarning(
                "Kurulum: {Servis} servisinin durumu okunamadı — {Tur}: {Mesaj}",
                servisAdi,
                hata.GetType().Name,
                hata.Message);
            return SqlServisDurumu.Bilinmiyor;
        }
    }

    /// <summary>
    /// Servis sorgusunun ham çıktısını duruma indirger: zaman aşımı →
    /// <c>Bilinmiyor</c>; hizmet yok (kod 1060) → <c>Yok</c>; durum satırı
    /// ayrışmadı → <c>Bilinmiyor</c>; aksi hâlde okunan durum.
    /// </summary>
    internal static SqlServisDurumu ServisDurumuCoz(SurecSonucu sorgu)
    {
        // A query that timed out says nothing about the service, so its exit code and output are
        // not trusted.
        if (sorgu.ZamanAsimi)
        {
            return SqlServisDurumu.Bilinmiyor;
        }

        // Checked before parsing output: for a missing service there is no state line, and this
        // case must be reported as Yok, not Bilinmiyor.
        if (sorgu.Cikis == ServisYokKodu)
        {
            return SqlServisDurumu.Yok;
        }

        return Tunel.ServisDurumKodu(sorgu.Cikti)
            switch
        {
            // The numbers are the Windows service state codes; start pending and continue pending
            // both count as starting, pause pending and paused both as paused.
            1 => SqlServisDurumu.Durdu,
            2 or 5 => SqlServisDurumu.Basliyor,
            3 => SqlServisDurumu.Duruyor,
            4 => SqlServisDurumu.Calisiyor,
            6 or 7 => SqlServisDurumu.Duraklatildi,
            _ => SqlServisDurumu.Bilinmiyor,
        };
    }

    /// <summary>Yerel makinenin verilen kayıt görünümünden örnekleri okur.</summary>
    private static IReadOnlyList<KayitliSqlOrnegi> GorunumOku(RegistryView gorunum)
    {
        using var kok = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, gorunum);
        return KayittanOku(kok);
    }

    /// <summary>Örneğin <c>Setup</c> anahtarından sürümü okur: önce
    /// <c>PatchLevel</c>, yoksa <c>Version</c>.</summary>
    private static string? SurumOku(RegistryKey? kurulum)
    {
        // A missing Setup key leaves the version unknown, shown as "sürüm ?" in the log.
        if (kurulum is null)
        {
            return null;
        }

        // PatchLevel is tried first because it carries the patch level; Version is the fallback
        // when it is empty or missing.
        foreach (var deger in new string[] { "PatchLevel", "Version" })
        {
            if (kurulum.GetValue(deger) is string s && !string.IsNullOrWhiteSpace(s))
            {
                return s.Trim();
            }
        }

        return null;
    }
}
