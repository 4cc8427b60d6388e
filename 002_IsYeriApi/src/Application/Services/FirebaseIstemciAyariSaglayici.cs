using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Notifications;
using IsYeriApi.Infrastructure.Messaging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mobil uygulamaların Firebase'i başlatması için gereken (GENEL, gizli olmayan) istemci yapılandırmasını
/// FCM rölesinden lisans kimliğiyle çeker ve önbellekler.
/// <para>
/// <c>ok</c> → teknik alanlar dolu. <c>tanimsiz</c> → panelde Firebase henüz girilmemiş (5 dk önbellek).
/// <c>kimlik_hatali</c> → panel bu lisans/API anahtarı çiftini tanımıyor (5 dk önbellek).
/// <c>gecici</c> → röleye ulaşılamadı ya da beklenmeyen yanıt geldi (1 dk önbellek).
/// <c>yerel_kanal</c> → röle kullanılmıyor (önbelleklenmez). <c>lisans_yok</c> → lisans kimliği tanımlı değil.
/// <c>paket_tanimsiz</c> → istenen paket yanıtta yok ya da alanları eksik.
/// </para>
/// Yanıt lisans/API anahtarına göre değiştiği için giden kimlik bilgisinin parmak izi de
/// önbelleğe yazılır — eski yanıt yeni kimlikle servis edilmez.
/// </summary>
public sealed class FirebaseIstemciAyariSaglayici : IDisposable
{
    /// <summary>Başarılı yanıtın önbellek süresi.</summary>
    internal static readonly TimeSpan BasariSuresi = TimeSpan.FromMinutes(60);

    /// <summary>Panelde Firebase henüz girilmemiş (<c>fcm_tanimsiz</c>) sonucunun önbellek süresi.</summary>
    internal static readonly TimeSpan TanimsizSuresi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Panel bu lisans/API anahtarı çiftini tanımıyor (<c>kimlik_hatali</c>) sonucunun önbellek süresi.
    /// </summary>
    internal static readonly TimeSpan KimlikHataliSuresi = TimeSpan.FromMinutes(5);

    /// <summary>
    /// <c>gecici</c> sonuçlarına özel, kısa önbellek: röleye ulaşılamadığında bas bas denenmesin.
    /// </summary>
    internal static readonly TimeSpan GeciciSuresi = TimeSpan.FromMinutes(1);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<LisansOptions> _lisansOptions;
    private readonly IOptions<FirebaseOptions> _firebaseOptions;
    private readonly FcmKanalSaglayici _fcmKanal;
    private readonly TimeProvider _zaman;
    private readonly ILogger<FirebaseIstemciAyariSaglayici> _logger;

    // eşzamanlı istekler röleyi aynı anda çağırmasın
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private Kayit? _kayit;
    private int _kimlikHatasiYazildi;

    public FirebaseIstemciAyariSaglayici(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LisansOptions> lisansOptions,
        IOptions<FirebaseOptions> firebaseOptions,
        FcmKanalSaglayici fcmKanal,
        TimeProvider zaman,
        ILogger<FirebaseIstemciAyariSaglayici> logger)
    {
        _httpClientFactory = httpClientFactory;
        _lisansOptions = lisansOptions;
        _firebaseOptions = firebaseOptions;
        _fcmKanal = fcmKanal;
        _zaman = zaman;
        _logger = logger;
    }

    /// <summary>
    /// İstenen paketin Firebase istemci yapılandırmasını döner. Paket yanıtta yoksa ya da alanları
    /// eksikse <c>paket_tanimsiz</c>; röleden alınamadıysa önbellekteki sebep döner.
    /// </summary>
    public async Task<FirebaseIstemciAyariYaniti> GetirAsync(string paket, CancellationToken ct)
    {
        if (!_fcmKanal.RoleMu)
            return new FirebaseIstemciAyariYaniti(false, "yerel_kanal", null, null, null, null);

        var lisans = _lisansOptions.CurrentValue;
        if (!FcmRoleIstemcisi.KimlikVar(lisans))
            return new FirebaseIstemciAyariYaniti(false, "lisans_yok", null, null, null, null);

        // The fingerprint joins relay address, trimmed license code and trimmed API key, so
        // changing any of them makes the cached entry stale at once instead of serving the old
        // identity's answer.
        var parmakIzi = $"{FcmRoleIstemcisi.RoleAdresi(lisans, string.Empty)}|{lisans.Kod.Trim()}|{lisans.ApiAnahtari.Trim()}";
        var kayit = Gecerli(parmakIzi);
        if (kayit is null)
        {
            await _kilit.WaitAsync(ct);
            try
            {
                // Re-checked after taking the lock: a caller that waited may find the entry
                // already refreshed by the one ahead of it, so only one relay call runs per
                // expiry.
                kayit = Gecerli(parmakIzi) ?? await CekAsync(lisans, parmakIzi, ct);
                // Every outcome is cached, failures included, each with its own expiry; readers
                // outside the lock see it through the volatile read in Gecerli.
                Volatile.Write(ref _kayit, kayit);
            }
            finally
            {
                _kilit.Release();
            }
        }

        return PaketeGore(kayit, paket);
    }

    private Kayit? Gecerli(string parmakIzi)
    {
        // Read without the lock; a stale or mismatched entry just returns null and sends the
        // caller into the locked path.
        var kayit = Volatile.Read(ref _kayit);
        return kayit is not null && string.Equals(kayit.KimlikParmakIzi, parmakIzi, StringComparison.Ordinal)
            && _zaman.GetUtcNow() < kayit.Bitis
            ? kayit
            : null;
    }

    private static FirebaseIstemciAyariYaniti PaketeGore(Kayit kayit, string paket)
    {
        // A cached failure reason is returned as is; an entry with neither reason nor data is
        // reported as gecici.
        if (kayit.Sebep is not null || kayit.Veri is null)
            return new FirebaseIstemciAyariYaniti(false, kayit.Sebep ?? "gecici", null, null, null, null);

        var uygulama = kayit.Veri.Uygulamalar?
            .FirstOrDefault(u => string.Equals(u.Key, paket, StringComparison.Ordinal)).Value;

        // Project and sender ids are shared across packages, but a package still counts as
        // undefined when either is blank, since the app cannot start Firebase without all four
        // values.
        if (uygulama is null || string.IsNullOrWhiteSpace(uygulama.ApplicationId)
            || string.IsNullOrWhiteSpace(uygulama.ApiKey)
            || string.IsNullOrWhiteSpace(kayit.Veri.ProjectId)
            || string.IsNullOrWhiteSpace(kayit.Veri.GcmSenderId))
            return new FirebaseIstemciAyariYaniti(false, "paket_tanimsiz", null, null, null, null);

        return new FirebaseIstemciAyariYaniti(
            true, null,
            kayit.Veri.ProjectId, kayit.Veri.GcmSenderId,
            uygulama.ApplicationId, uygulama.ApiKey);
    }

    private async Task<Kayit> CekAsync(LisansOptions lisans, string parmakIzi, CancellationToken ct)
    {
        var simdi = _zaman.GetUtcNow();
        using var zamanAsimi = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked source: the caller's token still cancels, and the relay timeout adds its own
        // limit on top.
        zamanAsimi.CancelAfter(FcmRoleIstemcisi.ZamanAsimi(_firebaseOptions.Value));
        try
        {
            var istemci = _httpClientFactory.CreateClient("caltavex-fcm-role");
            using var yanit = await istemci.PostAsJsonAsync(
                FcmRoleIstemcisi.RoleAdresi(lisans, "fcm/istemci"),
                new { lisansKodu = lisans.Kod.Trim(), apiAnahtari = lisans.ApiAnahtari.Trim() },
                LisansIstemcisi.JsonAyarlari, zamanAsimi.Token);

            // The body is read before the status check because error replies carry a JSON code
            // that separates the two 404 cases.
            var govde = await yanit.Content.ReadAsStringAsync(zamanAsimi.Token);

            if (yanit.StatusCode == HttpStatusCode.OK)
            {
                var veri = JsonSerializer.Deserialize<FcmRoleIstemciYaniti>(govde, LisansIstemcisi.JsonAyarlari);
                if (veri is null) return Gecici("yanıt gövdesi boş", parmakIzi, simdi);
                return new Kayit(parmakIzi, null, veri, simdi + BasariSuresi);
            }

            FcmRoleHataYaniti? hata = null;
            try { hata = JsonSerializer.Deserialize<FcmRoleHataYaniti>(govde, LisansIstemcisi.JsonAyarlari); }
            catch (JsonException) { /* gövde okunamadıysa yalnız durum koduyla devam edilir */ }

            // 404 taninmadi: anahtar çifti panelde yok — YANLIŞ KONFİGÜRASYON (operatöre net)
            if (yanit.StatusCode == HttpStatusCode.NotFound && string.Equals(hata?.Hata, "taninmadi", StringComparison.Ordinal))
            {
                // Logged once per process lifetime, not once per five-minute refresh, so a wrong
                // key pair does not flood the log.
                if (Interlocked.Exchange(ref _kimlikHatasiYazildi, 1) == 0)
                    _logger.LogError(
                        "Firebase istemci yapılandırması alınamadı — Lisans:Kod/ApiAnahtari Worker'da tanınmadı (404 taninmadi). Cihazlara 'kimlik_hatali' dönülüyor; appsettings.Kurulum.json'daki Lisans değerlerini panelle karşılaştırın.");
                return new Kayit(parmakIzi, "kimlik_hatali", null, simdi + KimlikHataliSuresi);
            }

            // 404 fcm_tanimsiz: bu panel için henüz Firebase bilgisi girilmemiş — GEÇİCİ,
            // 5 dk önbellek (girilince bir sonraki vuruşta yansır)
            if (yanit.StatusCode == HttpStatusCode.NotFound && string.Equals(hata?.Hata, "fcm_tanimsiz", StringComparison.Ordinal))
                return new Kayit(parmakIzi, "tanimsiz", null, simdi + TanimsizSuresi);

            return Gecici($"HTTP {(int)yanit.StatusCode} {FcmRoleIstemcisi.Temizle(hata?.Hata)}", parmakIzi, simdi);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure (network, bad JSON on 200) becomes gecici, so callers never see an
            // exception from the relay path.
            return Gecici(ex.GetType().Name + ": " + ex.Message, parmakIzi, simdi);
        }
    }

    public void Dispose() => _kilit.Dispose();

    private Kayit Gecici(string detay, string parmakIzi, DateTimeOffset simdi)
    {
        _logger.LogWarning(
            "Firebase istemci yapılandırması alınamadı (FCM rölesi): {Detay}. Cihazlara 'gecici' dönülüyor, {Dakika} dk sonra yeniden denenecek.",
            FcmRoleIstemcisi.Temizle(detay), (int)GeciciSuresi.TotalMinutes);
        return new Kayit(parmakIzi, "gecici", null, simdi + GeciciSuresi);
    }

    private sealed record Kayit(string KimlikParmakIzi, string? Sebep, FcmRoleIstemciYaniti? Veri, DateTimeOffset Bitis);
}
