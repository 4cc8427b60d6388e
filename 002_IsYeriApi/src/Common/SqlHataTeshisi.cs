namespace IsYeriApi.Common;

/// <summary>
/// Kurulum sihirbazının SQL bağlantı hatası için gösterdiği Türkçe teşhis: özet, denenecek adımlar
/// ve hatanın tanınıp tanınmadığı (tanınmayanda sayfa uzak yardım önerir).
/// </summary>
public sealed record SqlTeshis(string Ozet, IReadOnlyList<string> Adimlar, bool Taninan);

/// <summary>SQL Server hata numarasından teşhis, sürüm numarasından sürüm adı.</summary>
public static class SqlHataTeshisi
{
    /// <summary>Bağlanıldı ama kimlik hiçbir kullanıcı veritabanı göremiyor.</summary>
    public static SqlTeshis BosListe { get; } = new(
        "Bağlanıldı ama bu kimlik sunucuda hiçbir veritabanı göremiyor.",
        [
            "Bu SQL kullanıcısının Mikro firma veritabanına erişimi yok — yetkili bir kullanıcıyla (örn. sa) tekrar deneyin.",
            "Doğru SQL örneğine bağlandığınızdan emin olun — makinede birden fazla örnek kurulu olabilir.",
        ],
        true);

    /// <summary>
    /// Numbers on one arm share a diagnosis. windowsKimligi changes only the login-failure steps,
    /// and ornekAdiVerildi changes only the first server-not-found step. A null or unlisted number
    /// reaches the default arm with Taninan false, so the page offers remote help.
    /// </summary>
    public static SqlTeshis Teshis(int? hataNo, bool windowsKimligi, bool ornekAdiVerildi) => hataNo switch
    {
        2 or 53 or 26 or -1 or 40 => new(
            "SQL sunucusu bulunamadı ya da ağdan erişilemiyor.",
            [
                ornekAdiVerildi
                    ? "Örnek adını denetleyin (örn. MAKINE\\SQLEXPRESS) ve SQL Server Browser hizmetinin çalıştığından emin olun."
                    : "Adlandırılmış bir örnekse adın sonuna örnek adını ekleyin (örn. localhost\\SQLEXPRESS).",
                "SQL Server hizmetinin çalıştığını Hizmetler ekranından denetleyin.",
                "SQL Server Configuration Manager'da TCP/IP protokolünün açık olduğunu denetleyin.",
                "Sunucu başka bir makinedeyse güvenlik duvarında SQL Server portunun açık olduğunu denetleyin.",
            ],
            true),
        18456 => new(
            "SQL oturumu açılamadı: kullanıcı adı ya da şifre kabul edilmedi.",
            windowsKimligi
                ?
                [
                    "Windows kimliğiyle bağlanılmak istendi; bu hizmetin hesabının SQL Server'da oturum izni yok.",
                    "SQL kullanıcı adı ve şifresiyle (örn. sa) tekrar deneyin.",
                ]
                :
                [
                    "Kullanıcı adını ve şifreyi denetleyin (büyük/küçük harf önemlidir).",
                    "SQL Server 'SQL Server and Windows Authentication mode' kipinde olmalı (SSMS → sunucu → Properties → Security).",
                    "Kullanıcı SQL Server'da devre dışı bırakılmış olabilir.",
                ],
            true),
        18452 => new(
            "SQL Server yalnız Windows kimliğini kabul ediyor.",
            [
                "SSMS'te sunucuya sağ tıklayın → Properties → Security → 'SQL Server and Windows Authentication mode' seçin.",
                "SQL Server hizmetini yeniden başlatıp tekrar deneyin.",
            ],
            true),
        18470 => new(
            "SQL kullanıcısı devre dışı.",
            ["SSMS'te Security → Logins altında kullanıcıyı etkinleştirin ya da başka bir kullanıcıyla deneyin."],
            true),
        4060 => new(
            "Bağlanıldı ama veritabanı açılamadı.",
            ["Veritabanı adını denetleyin; bu kullanıcının o veritabanına erişimi olmayabilir."],
            true),
        -2 or 258 or 10060 => new(
            "SQL sunucusu zamanında yanıt vermedi.",
            [
                "Sunucu adını ve ağ bağlantısını denetleyin.",
                "Güvenlik duvarı SQL Server portunu engelliyor olabilir.",
            ],
            true),
        10054 or 10061 or 233 => new(
            "SQL sunucusu bağlantıyı reddetti ya da kesti.",
            [
                "SQL Server hizmetinin çalıştığını denetleyin.",
                "Eski bir SQL Server sürümüyse TLS 1.2 güncellemesi gerekebilir.",
                "SQL Server Configuration Manager'da TCP/IP ve Named Pipes protokollerini denetleyin.",
            ],
            true),
        _ => new(
            "SQL sunucusuna bağlanılamadı.",
            [
                "Sunucu adını, kullanıcı adını ve şifreyi denetleyin.",
                "Aşağıdaki teknik ayrıntıyı destek hattına iletin.",
            ],
            false),
    };

    /// <summary>"15.0.2000.5" gibi bir sürümün ürün adı (SQL Server 2019); tanınmazsa null.</summary>
    public static string? SurumAdi(string? surum)
    {
        // An unparseable version gives null, never an exception.
        if (!AnaSurum(surum, out var ana, out var ara))
            return null;
        // The major number picks the release, and for 10 the minor number splits it:
        // "10.50.1600.1" gives 2008 R2, while "10.0.1600.22" gives 2008. An unlisted major gives
        // null.
        return ana switch
        {
            8 => "SQL Server 2000",
            9 => "SQL Server 2005",
            10 => ara >= 50 ? "SQL Server 2008 R2" : "SQL Server 2008",
            11 => "SQL Server 2012",
            12 => "SQL Server 2014",
            13 => "SQL Server 2016",
            14 => "SQL Server 2017",
            15 => "SQL Server 2019",
            16 => "SQL Server 2022",
            17 => "SQL Server 2025",
            _ => null,
        };
    }

    /// <summary>SQL Server 2014 ve öncesi TLS 1.2 için ayrıca güncelleme ister.</summary>
    public static bool TlsGuncellemesiGerekebilir(string? surum)
        => AnaSurum(surum, out var ana, out _) && ana <= 12;

    /// <summary>
    /// Both out values are zeroed first, so they stay zero on failure.
    /// </summary>
    private static bool AnaSurum(string? surum, out int ana, out int ara)
    {
        ana = ara = 0;
        var parcalar = (surum ?? "").Trim().Split('.');
        // At least major.minor is required: "15" alone fails, while "15.0" succeeds. Both parts
        // must be integers.
        return parcalar.Length >= 2 && int.TryParse(parcalar[0], out ana) && int.TryParse(parcalar[1], out ara);
    }
}
