/*
 * Manages user feedback threads through the repository: creation, listing, detail reading with
 * read marking, messages, resolution and unread counts. Developers may access every thread and
 * other users only their own. Detail and message calls check this before reading status or
 * content. Status becomes "acik" on a user message and "cevaplandi" on a developer reply. It
 * becomes "cozuldu" only through CozAsync, after which messages are refused. After each write,
 * push notifications to the other side start without being awaited, so delivery never delays the
 * caller's result.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.DeviceTokens;
using IsYeriApi.Contracts.GeriBildirim;
using IsYeriApi.Contracts.Notifications;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <inheritdoc />
public sealed class GeriBildirimService : IGeriBildirimService
{
    private IGeriBildirimRepository repo;
    private IDeviceTokenRepository deviceTokenRepo;
    private INotificationService notificationService;
    private ILogger<GeriBildirimService> logger;

    /// <summary>
    /// Over-long message bodies are cut to 2000 characters rather than rejected; push previews are
    /// cut to 90.
    /// </summary>
    private const int MaxIcerik = 2000;
    private const int OnizlemeLen = 90;

    public GeriBildirimService(IGeriBildirimRepository repo, IDeviceTokenRepository deviceTokenRepo, INotificationService notificationService, ILogger<GeriBildirimService> logger)
    {
        this.repo = repo;
        this.deviceTokenRepo = deviceTokenRepo;
        this.notificationService = notificationService;
        this.logger = logger;
    }

    public async Task<long> OlusturAsync(int kullaniciId, GeriBildirimOlusturIstek istek, CancellationToken ct = default)
    {
        // The category is trimmed and lowercased, so " Hata " is accepted as "hata"; null or any
        // other value throws ArgumentException.
        var kategori = (istek.Kategori ?? "").Trim().ToLowerInvariant();
        if (kategori is not ("oneri" or "sikayet" or "hata"))
            throw new ArgumentException("Geçersiz kategori. 'oneri' | 'sikayet' | 'hata' olmalı.");

        var icerik = (istek.Icerik ?? "").Trim();
        if (string.IsNullOrEmpty(icerik))
            throw new ArgumentException("Geri bildirim metni boş olamaz.");
        if (icerik.Length > MaxIcerik)
            icerik = icerik[..MaxIcerik];

        // Without a title, the first line of the content is used, capped at 60 characters plus an
        // ellipsis; any title is then capped at 150.
        var baslik = string.IsNullOrWhiteSpace(istek.Baslik)
            ? BaslikTuret(icerik)
            : istek.Baslik.Trim();
        if (baslik.Length > 150)
            baslik = baslik[..150];

        var cihazMeta = string.IsNullOrWhiteSpace(istek.CihazMeta) ? null : istek.CihazMeta.Trim();

        var id = await repo.OlusturAsync(kullaniciId, kategori, baslik, icerik, cihazMeta, ct);

        // Geliştiricilere başlık/önizleme/id ile push.
        var geliştiriciler = await repo.GelistiriciIdleriniGetirAsync(ct);
        // The push task is discarded so the new id returns at once; PushAsync catches its own
        // exceptions, so nothing surfaces from the discarded task.
        _ = PushAsync(
            geliştiriciler,
            $"Yeni geri bildirim · {KategoriEtiket(kategori)}",
            Onizle(icerik),
            id);

        return id;
    }

    public Task<IReadOnlyList<GeriBildirimOzetDto>> KullaniciListesiAsync(int kullaniciId, CancellationToken ct = default)
        => repo.KullaniciListesiAsync(kullaniciId, ct);

    public Task<IReadOnlyList<GeriBildirimOzetDto>> YonetimListesiAsync(CancellationToken ct = default)
        => repo.YonetimListesiAsync(ct);

    public async Task<GeriBildirimDetayDto?> DetayGetirAsync(long id, int kullaniciId, bool gelistirici, CancellationToken ct = default)
    {
        // A missing thread and one owned by someone else both return null. The thread is marked
        // read for the side given by gelistirici only after its detail was found.
        if (!await ErisimVarMiAsync(id, kullaniciId, gelistirici, ct)) return null;
        var detay = await repo.DetayGetirAsync(id, gelistirici, ct);
        if (detay is null) return null;
        await repo.OkunduIsaretleAsync(id, gelistirici, ct);
        return detay;
    }

    public async Task<bool> MesajEkleAsync(long id, int kullaniciId, bool gelistirici, string? icerik, CancellationToken ct = default)
    {
        if (!await ErisimVarMiAsync(id, kullaniciId, gelistirici, ct)) return false;

        // Erişim kontrolünden SONRA durum getir: erişimsiz/olmayan id'de
        // cozuldu/acik ayrımı sızdırılmaz.
        var durum = await repo.DurumGetirAsync(id, ct);
        if (durum is null) return false;

        // A resolved thread throws instead of returning false, so callers can tell this case apart
        // from missing access or a missing id.
        if (durum == "cozuldu")
            throw new InvalidOperationException("Bu geri bildirim çözüldü; yeni mesaj eklenemez. Yeni bir konu açın.");

        var metin = (icerik ?? "").Trim();
        if (string.IsNullOrEmpty(metin))
            throw new ArgumentException("Mesaj boş olamaz.");
        if (metin.Length > MaxIcerik)
            metin = metin[..MaxIcerik];

        await repo.MesajEkleAsync(id, kullaniciId, gelistirici, metin, ct);

        // Durum akışı: kullanıcı mesajı → acik; geliştirici cevabı →
        // cevaplandi. Çözüldü yalnız CozAsync ile.
        await repo.DurumGuncelleAsync(id, gelistirici ? "cevaplandi" : "acik", null, ct);

        // Karşı tarafa push (başlık/ön izleme/id; tam içerik yok).
        if (gelistirici)
        {
            var sahip = await repo.SahibiGetirAsync(id, ct);
            if (sahip is not null)
                _ = PushAsync(new[] { sahip.Value }, "Destek yanıtladı", Onizle(metin), id);
        }
        else
        {
            var geliştiriciler = await repo.GelistiriciIdleriniGetirAsync(ct);
            _ = PushAsync(geliştiriciler, "Geri bildirim · yeni mesaj", Onizle(metin), id);
        }

        return true;
    }

    public async Task<bool> CozAsync(long id, int gelistiriciId, CancellationToken ct = default)
    {
        // No ownership check is made here. A missing id returns false, and an already resolved
        // thread returns true without another update or notification.
        var durum = await repo.DurumGetirAsync(id, ct);
        if (durum is null) return false;
        if (durum == "cozuldu") return true; // idempotent

        await repo.DurumGuncelleAsync(id, "cozuldu", gelistiriciId, ct);

        var sahip = await repo.SahibiGetirAsync(id, ct);
        if (sahip is not null)
            _ = PushAsync(new[] { sahip.Value }, "Geri bildiriminiz çözüldü ✅", "Destek talebiniz çözüldü olarak işaretlendi.", id);

        return true;
    }

    public Task<int> OkunmamisAsync(int kullaniciId, bool gelistirici, CancellationToken ct = default)
        => gelistirici
            ? repo.GelistiriciOkunmamisToplamAsync(ct)
            : repo.KullaniciOkunmamisToplamAsync(kullaniciId, ct);

    /// <summary>
    /// Geliştirici tüm geri bildirimlere erişir; kullanıcı yalnız kendi
    /// geri bildirimlerine erişir.
    /// </summary>
    private async Task<bool> ErisimVarMiAsync(long id, int kullaniciId, bool gelistirici, CancellationToken ct)
    {
        if (gelistirici) return true;
        var sahip = await repo.SahibiGetirAsync(id, ct);
        return sahip == kullaniciId;
    }

    /// <summary>
    /// Alıcıların tüm cihazlarına "geri_bildirim" türünde push gönderir;
    /// hatalar loglanır, yayılmaz.
    /// </summary>
    private async Task PushAsync(IReadOnlyList<int> aliciIdleri, string baslik, string govde, long bildirimId)
    {
        try
        {
            if (aliciIdleri.Count == 0) return;

            var data = new Dictionary<string, string>
            {
                ["type"] = "geri_bildirim",
                ["bildirimId"] = bildirimId.ToString(),
            };
            // Tokens are fetched per recipient without a cancellation token. Each token's send is
            // isolated, so one failure does not stop the rest, and GecersizPushHedefiException is
            // dropped without logging.
            foreach (var aliciId in aliciIdleri)
            {
                var hedefler = await deviceTokenRepo.GetTokensByKullaniciAsync(aliciId);
                foreach (var hedef in hedefler)
                {
                    try
                    {
                        // Each token gets its own copy of the shared data, so the route key added
                        // for one app id does not carry over to sends for other tokens.
                        var veri = new Dictionary<string, string>(data);
                        // Bu uygulamanın cihazlarına detay rotası da eklenir.
                        if (StringComparer.OrdinalIgnoreCase.Equals(hedef.AppId, "valbelia"))
                            veri["hedef"] = $"geri-bildirim-detay/{bildirimId}";
                        await notificationService.SendAsync(new SendNotificationRequest(
                            Title: baslik,
                            Body: govde,
                            Token: hedef.Token,
                            Type: "geri_bildirim",
                            Data: veri,
                            AppId: hedef.AppId));
                    }
                    catch (GecersizPushHedefiException) { /* geçersiz hedef atlanır */ }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Geri bildirim push hatası — aliciId: {A}", aliciId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Geri bildirim push genel hatası — bildirimId: {Id}", bildirimId);
        }
    }

    // ─── Metin yardımcıları ───────────────────────────────────────────────────

    private static string KategoriEtiket(string kategori) => kategori switch
    {
        "oneri" => "Öneri",
        "sikayet" => "Şikayet",
        "hata" => "Hata",
        _ => "Geri bildirim",
    };

    private static string BaslikTuret(string icerik)
    {
        // Only the text before the first newline counts; a 100-character first line becomes its
        // first 60 characters plus "…".
        var ilkSatir = icerik.Split('\n')[0].Trim();
        return ilkSatir.Length <= 60 ? ilkSatir : ilkSatir[..60] + "…";
    }

    /// <summary>
    /// Content of 90 characters or fewer is used unchanged; longer content is cut to 90 characters
    /// plus "…".
    /// </summary>
    private static string Onizle(string icerik) =>
        icerik.Length <= OnizlemeLen ? icerik : icerik[..OnizlemeLen] + "…";
}
