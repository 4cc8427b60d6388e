namespace IsYeriApi.Infrastructure.Messaging;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using IsYeriApi.Application.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Bildirim (FCM) kanal ipucu sağlayıcısı. Lisans doğrulamasından gelen <c>firebaseKanal</c>
/// ipucu, <c>Firebase:*</c> ayarlarıyla birlikte etkin kanala çözümlenir.
/// <para>
/// İpucu iki yerde tutulur: süreç içi önbellek ve diske yazılan kayıt
/// (<c>data/fcm-kanal-ipucu.json</c>). Yeniden başlatmada ilk okumada diskten yüklenir.
/// Tek geçerli ipucu <c>"role"</c>; diğer her değer "ipucu yok" sayılır ve kaydı siler.
/// </para>
/// </summary>
public sealed class FcmKanalSaglayici
{
    internal const string DosyaAdi = "fcm-kanal-ipucu.json";

    /// <summary>
    /// Writes keys in camelCase ({"kanal":…,"yazildiUtc":…}) and reads them back whatever their
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyar = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly FirebaseOptions _ayar;
    private readonly string _dosyaYolu;
    private readonly ILogger _logger;
    private readonly object _kilit = new();

    // Süreç önbelleği. volatile: ilk yükleme kilit içinde, sonraki okumalar kilitsiz.
    private volatile bool _yuklendi;
    /// <summary>
    /// Written only inside the lock with Volatile.Write. Once _yuklendi is true, it is read without
    /// the lock through Volatile.Read.
    /// </summary>
    private string? _ipucu;

    public FcmKanalSaglayici(
        IOptions<FirebaseOptions> firebaseOptions,
        IHostEnvironment env,
        ILogger<FcmKanalSaglayici> logger)
        : this(
            firebaseOptions.Value,
            Path.Combine(env.ContentRootPath, "data", DosyaAdi),
            logger)
    {
    }

    // Ortam (DI) bağımlılığı olmadan: dosya yolu doğrudan verilir.
    internal FcmKanalSaglayici(
        FirebaseOptions ayar,
        string dosyaYolu,
        ILogger logger)
    {
        _ayar = ayar;
        _dosyaYolu = dosyaYolu;
        _logger = logger;
    }

    /// <summary><c>Firebase:*</c> ayarları.</summary>
    public FirebaseOptions Ayar => _ayar;

    /// <summary>Etkin kanal (ayar ve lisans ipucu çözümlemesi).</summary>
    public string EtkinKanal => _ayar.EtkinKanal(LisansIpucu);

    /// <summary>Etkin kanal <c>"role"</c> mı.</summary>
    public bool RoleMu => string.Equals(EtkinKanal, "role", StringComparison.Ordinal);

    /// <summary>
    /// Lisans yanıtındaki kanal ipucu (<c>"role"</c> ya da <c>null</c>). Önbellekten okur;
    /// önbellek henüz yüklenmediyse önce diskten yüklenir.
    /// </summary>
    public string? LisansIpucu
    {
        get
        {
            // Double-checked: YukleKilitli checks the flag again under the lock, so concurrent
            // first readers load the file only once.
            if (!_yuklendi)
            {
                lock (_kilit) YukleKilitli();
            }

            return Volatile.Read(in _ipucu);
        }
    }

    /// <summary>
    /// Lisans doğrulamasından sonra önbelleği ve diski yeniler. Değer değişmediyse bir şey
    /// yapmaz; geçersiz ya da boş ipucu diskteki kaydı siler. Değişiklik uyarı olarak loglanır.
    /// </summary>
    public void LisansIpucunuYaz(string? kanal)
    {
        var yeni = Normalize(kanal);
        lock (_kilit)
        {
            // Load before comparing. Otherwise an unloaded null would be compared, and a later
            // first read of LisansIpucu would overwrite the value written here with the one on
            // disk.
            YukleKilitli();
            var eski = _ipucu;
            // An unchanged hint causes no disk write and no warning, so repeated licence checks
            // stay quiet.
            if (string.Equals(eski, yeni, StringComparison.Ordinal)) return;

            // Memory is updated before disk. If persisting fails, this process still uses the new
            // value.
            Volatile.Write(ref _ipucu, yeni);
            Kalicilastir(yeni);
            _logger.LogWarning(
                "Bildirim (FCM) kanal ipucu lisans panelinden değişti: {Eski} -> {Yeni}. Etkin kanal: {Etkin} ({Kaynak}).",
                eski ?? "yok",
                yeni ?? "yok",
                _ayar.EtkinKanal(yeni),
                _ayar.AyardakiKanal == null ? "panel" : "appsettings'te Firebase:Kanal açıkça yazılı, panel EZEMEZ");
        }
    }

    /// <summary>Geçerli kanalı döner (null veya bilinmeyen biçim → <c>null</c> = ipucu yok/bozuk).</summary>
    internal static string? Normalize(string? kanal)
    {
        // Trims and ignores case, so " Role " or "ROLE" becomes "role". Null, empty and any other
        // text become null.
        if (!string.Equals(kanal?.Trim(), "role", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return "role";
    }

    // Kilit içinde çağrılır; süreç başına tek okuma yapılır (hata olsa da yeniden denenmez).
    private void YukleKilitli()
    {
        if (_yuklendi) return;

        try
        {
            if (!File.Exists(_dosyaYolu))
            {
                return; // ipucu yok
            }

            var kayit = JsonSerializer.Deserialize<Kayit>(File.ReadAllText(_dosyaYolu), JsonAyar);
            Volatile.Write(ref _ipucu, Normalize(kayit?.Kanal));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(
                "Bildirim (FCM) kanal ipucu okunamadı ({Dosya}): {Hata}. İpucu yok sayıldı; sonraki lisans doğrulaması yeniden yazar.",
                _dosyaYolu,
                ex.Message);
        }
        finally
        {
            // Set even when the file is missing or unreadable, so a bad file is not reread on
            // every access. Only LisansIpucunuYaz can change the hint after that.
            _yuklendi = true;
        }
    }

    // Kilit içinde çağrılır. null yazmak = ipucu kaydını sil; diskte yoksa dokunmaz.
    // Yeni değer önce geçici dosyaya yazılır, sonra Move(overwrite) ile yerine konur.
    private void Kalicilastir(string? yeni)
    {
        try
        {
            if (yeni == null)
            {
                if (File.Exists(_dosyaYolu))
                {
                    File.Delete(_dosyaYolu);
                }

                return;
            }

            // The data directory may not exist before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_dosyaYolu)!);
            // Writing a temp file and then moving it means the real file never holds half-written
            // JSON. The fixed temp name depends on every caller holding _kilit.
            var gecici = _dosyaYolu + ".yeni";
            // YazildiUtc is stored, but only Kanal is read back on load.
            File.WriteAllText(gecici, JsonSerializer.Serialize(new Kayit(yeni, DateTime.UtcNow), JsonAyar));
            File.Move(gecici, _dosyaYolu, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "Bildirim (FCM) kanal ipucu diske yazılamadı ({Dosya}): {Hata}. Bu süreç yeni değeri kullanıyor; yeniden başlatmada diskteki eski değer geçerli olur (sonraki başarılı lisans doğrulamasına kadar).",
                _dosyaYolu,
                ex.Message);
        }
    }

    private sealed record Kayit(string? Kanal, DateTime? YazildiUtc);
}
