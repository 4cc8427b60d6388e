using System.Diagnostics;
using System.Text.Json;
using IsYeriApi.Contracts.Gelistirici;
using Microsoft.Extensions.Hosting;

namespace IsYeriApi.Infrastructure.Sistem;

/// <summary>
/// API'nin son çökmelerini diske yapılandırılmış olarak yazan defter (data/api-cokmeleri.json).
/// Kayıtlar diskte tutulur, Master'a nabızla özet gider. Her giriş kilitli.
/// Dosya yozlaşırsa uygulama AÇILIŞINI durdurmaz: bozuk dosya kenara alınır, yeni defter.
/// </summary>
public sealed class ApiCokmeDefteri
{
    public const string DosyaAdi = "api-cokmeleri.json";

    // Bir süreç bir kere başlar - bu an süreç boyunca değişmez.
    public static readonly DateTime BuSurecinBaslangici = Process.GetCurrentProcess().StartTime.ToUniversalTime();

    // Defter en çok bu kadar kayıt tutar; eskiler atılır (aşırı çökmede dosya şişmesin).
    internal const int EnFazlaKayit = 500;

    // Nabızda taşınan, Master ekranında gösterilen en son çökme sayısı.
    internal const int NabizKayitSayisi = 10;

    internal static readonly JsonSerializerOptions JsonAyar = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string yol;
    private readonly object kilit = new();
    private DefterBelgesi? belge;
    private bool yuklendi;
    private string? uyari;

    public ApiCokmeDefteri(IHostEnvironment env)
        : this(Path.Combine(env.ContentRootPath, "data", DosyaAdi))
    {
    }

    internal ApiCokmeDefteri(string yol)
    {
        this.yol = yol;
    }

    /// <summary>
    /// YALNIZ dosya HİÇ yokken bir kez kurulur: izlemenin başlangıcı ŞİMDİ olarak
    /// işaretlenir - bundan önce defter tutulmadı.
    /// Dosya zaten varsa hiçbir şeye dokunmaz: kayıtlı anlamı bozmamak için.
    /// </summary>
    public void IzlemeyiBaslat(DateTime simdiUtc)
    {
        lock (kilit)
        {
            Yukle();
            if (belge is not null)
            {
                return;
            }

            belge = new DefterBelgesi { IzlemeBaslangicUtc = simdiUtc };
            Yaz();
        }
    }

    /// <summary>Tek bir çökme satırı ekler (EnFazlaKayit üzerindeyse eskileri atar).</summary>
    public void Ekle(ApiCokmeKaydi kayit)
    {
        lock (kilit)
        {
            Yukle();
            // Ekle can run before IzlemeyiBaslat has created a file; tracking is then taken to
            // start at the detection time of this first entry.
            belge ??= new DefterBelgesi { IzlemeBaslangicUtc = kayit.TespitUtc };
            belge.Kayitlar.Add(kayit);

            if (belge.Kayitlar.Count > EnFazlaKayit)
            {
                // Ordering by ZamanUtc before TakeLast keeps the newest 500 by event time, not by
                // insertion order. For example, with 501 entries the single oldest entry is
                // dropped, even if it was added last.
                belge.Kayitlar = belge.Kayitlar.OrderBy(k => k.ZamanUtc).TakeLast(EnFazlaKayit).ToList();
            }

            Yaz();
        }
    }

    public IReadOnlyList<ApiCokmeKaydi> Kayitlar()
    {
        lock (kilit)
        {
            Yukle();
            // A copy is returned so callers cannot change the list while it is held under the
            // lock.
            return belge?.Kayitlar.ToList() ?? new List<ApiCokmeKaydi>();
        }
    }

    /// <summary>
    /// Master tarafına gidecek nabız özeti. Defter hiç yoksa null döner.
    /// Okunamazsa bile ÖZET döner (bos + uyari): "çökmeyi denetleyemedim" ile "gerçekten
    /// çökmedi" Master'da farklı görünmeli.
    /// </summary>
    public NabizApiCokmeDto? Ozet(DateTime simdiUtc, DateTime surecBaslangicUtc)
    {
        try
        {
            lock (kilit)
            {
                Yukle();
                // Null means there is no log at all. A warning with no document still yields a
                // summary, so "could not check" differs from "no crashes".
                if (belge is null && uyari is null)
                {
                    return null;
                }

                var kayitlar = belge?.Kayitlar ?? new List<ApiCokmeKaydi>();
                // Only "surec" entries count as crashes; "makine" entries are counted separately
                // as machine restarts, and any other type appears only in the newest-ten list.
                var surecler = kayitlar.Where(k => k.Tur == "surec").ToList();
                var makineler = kayitlar.Where(k => k.Tur == "makine").ToList();
                var _son = surecler.MaxBy(k => k.ZamanUtc);

                return new NabizApiCokmeDto(
                    IzlemeBaslangicUtc: belge?.IzlemeBaslangicUtc,
                    SurecBaslangicUtc: surecBaslangicUtc,
                    SonCokmeUtc: _son?.ZamanUtc,
                    SonCokmeSebep: _son?.Sebep,
                    Son7Gun: surecler.Count(k => k.ZamanUtc >= simdiUtc.AddDays(-7)),
                    Son30Gun: surecler.Count(k => k.ZamanUtc >= simdiUtc.AddDays(-30)),
                    SonMakineKapanmasiUtc: makineler.MaxBy(k => k.ZamanUtc)?.ZamanUtc,
                    MakineKapanmasi30Gun: makineler.Count(k => k.ZamanUtc >= simdiUtc.AddDays(-30)),
                    SonKayitlar: kayitlar
                        .OrderByDescending(k => k.ZamanUtc)
                        .Take(NabizKayitSayisi)
                        .Select(k => new NabizApiCokmeKaydiDto(
                            k.ZamanUtc,
                            k.ZamanTahmini,
                            k.Tur,
                            k.Sebep,
                            k.CikisKodu,
                            k.Modul,
                            k.Surum,
                            k.SurecBaslangicUtc is null || k.SonSinyalUtc is null
                                ? null
                                : (int)Math.Max(0, (k.SonSinyalUtc.Value - k.SurecBaslangicUtc.Value).TotalMinutes),
                            k.Ayrinti))
                        .ToList(),
                    Uyari: uyari);
            }
        }
        catch (Exception ex)
        {
            // Any failure while building the summary still returns a summary with zero counts and
            // the error text, so the heartbeat is never dropped.
            return new NabizApiCokmeDto(null, surecBaslangicUtc, null, null, 0, 0, null, 0, Array.Empty<NabizApiCokmeKaydiDto>(), $"Çökme defteri okunamadı: {ex.Message}");
        }
    }

    private void Yukle()
    {
        if (yuklendi)
        {
            return;
        }

        // The flag is set before the file is read, so a damaged or missing file is handled once
        // per instance; later calls keep the in-memory document and the warning instead of reading
        // the disk again.
        yuklendi = true;
        if (!File.Exists(yol))
        {
            return;
        }

        try
        {
            belge = JsonSerializer.Deserialize<DefterBelgesi>(File.ReadAllText(yol), JsonAyar);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yuklendi = false;
            throw;
        }
        catch (JsonException ex)
        {
            // Bozuk dosyayı SİLME: kenara alınca elle bakılabiliyor, sonra yenisi açılıyor.
            var kenara = Path.Combine(Path.GetDirectoryName(yol)!, Path.GetFileNameWithoutExtension(yol) + ".bozuk-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
            try
            {
                // If the move fails, the damaged file stays in place and is overwritten by the
                // next write. The warning still names the set-aside file.
                File.Move(yol, kenara);
            }
            catch (IOException)
            {
            }

            belge = null;
            uyari = $"Çökme defteri bozuktu ({ex.Message}); {Path.GetFileName(kenara)} olarak kenara alındı, yeni defter açıldı.";
        }
    }

    private void Yaz()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var gecici = yol + ".tmp";
        File.WriteAllText(gecici, JsonSerializer.Serialize(belge, JsonAyar));
        // Writing to a temporary file and then replacing the log means a reader never sees a
        // half-written log file; a failed write leaves the previous file in place.
        File.Move(gecici, yol, true);
    }

    private sealed class DefterBelgesi
    {
        public DateTime IzlemeBaslangicUtc { get; set; }
        public List<ApiCokmeKaydi> Kayitlar { get; set; } = new();
    }
}

/// <summary>
/// Defterdeki tek bir satır: UTC zaman damgalı, Türkçe sebepli.
/// </summary>
public sealed record ApiCokmeKaydi(
    DateTime ZamanUtc,
    bool ZamanTahmini,
    string Tur,
    string Sebep,
    string CikisKodu,
    string Modul,
    string Surum,
    int? Pid,
    DateTime? SurecBaslangicUtc,
    DateTime? SonSinyalUtc,
    DateTime TespitUtc,
    string Ayrinti);
