/*
 * Validates and normalizes messaging requests, then passes them to IMesajRepository for
 * conversations, messages, members, read markers and announcements. Most per-conversation
 * operations first call ErisimDogrulaAsync, which throws UnauthorizedAccessException when the
 * caller is not a member. Adding or removing other members instead requires the caller's
 * conversation role to be "admin". Recipient lists go through MesajAlabilenlerAsync, which keeps
 * only ids whose active role MesajlasmaErisimi.MesajAlabilir accepts. After a message is stored,
 * PushBildirimGonderAsync is started without being awaited; it notifies each device of each
 * eligible member other than the sender and swallows its own errors, so the saved message stays
 * unaffected.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Messaging;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// İş Yerim içi mesajlaşma servis implementasyonu.
///
/// Yetki: konuşma üzerindeki read/write işlemlerinden önce `KullaniciKonusmadaMiAsync` ile üyelik
/// doğrulanır — değilse UnauthorizedAccessException.
///
/// Push: yeni mesaj gönderiminde alıcıların aktif cihazlarına best-effort bildirim atılır
/// (hata olursa mesaj yine de kaydedilmiş kalır).
/// </summary>
public sealed class MesajService : IMesajService
{
    private readonly IMesajRepository _mesajRepo;
    private readonly IDeviceTokenRepository _deviceTokenRepo;
    private readonly INotificationService _notificationService;
    private readonly ILogger<MesajService> _logger;

    /// <summary>
    /// Upper bound used by Kirp for message and announcement content; longer text is cut to this
    /// many characters, not rejected.
    /// </summary>
    private const int MaxIcerikLen = 4000;
    /// <summary>
    /// Push preview length for text messages; longer content is cut here and an ellipsis is
    /// appended.
    /// </summary>
    private const int OnizlemeMaxLen = 80;

    /// <summary>
    /// Müşteri hesapları (ve mesajlaşma ekranına erişimi olmayan roller)
    /// konuşmalara/gruplara/duyurulara EKLENEMEZ.
    /// </summary>
    internal const string MesajAlamayanAliciMesaji =
        "Seçilen kişi mesajları okuyamaz (müşteri hesabı, pasif hesap ya da " +
        "mesajlaşmaya erişimi olmayan bir rol); konuşma açılmadı.";
    /// <summary>
    /// Thrown by UyeEkleAsync only when every requested id is filtered out; a partly eligible list
    /// is added without error.
    /// </summary>
    internal const string MesajAlamayanUyeMesaji =
        "Seçilen kişi mesajları okuyamaz (müşteri hesabı, pasif hesap ya da " +
        "mesajlaşmaya erişimi olmayan bir rol); üye eklenmedi.";

    public MesajService(
        IMesajRepository mesajRepo,
        IDeviceTokenRepository deviceTokenRepo,
        INotificationService notificationService,
        ILogger<MesajService> logger)
    {
        _mesajRepo = mesajRepo;
        _deviceTokenRepo = deviceTokenRepo;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Membership gate: a false answer from the repository becomes UnauthorizedAccessException
    /// before any validation or write in the caller runs.
    /// </summary>
    private async Task ErisimDogrulaAsync(long konusmaId, int kullaniciId, CancellationToken ct)
    {
        var uye = await _mesajRepo.KullaniciKonusmadaMiAsync(konusmaId, kullaniciId, ct);
        if (!uye)
            throw new UnauthorizedAccessException("Bu konuşmaya erişiminiz yok.");
    }

    /// <summary>
    /// Null stays null and short text is returned as is. A 4500-character string comes back as its
    /// first 4000 characters, with no ellipsis or marker.
    /// </summary>
    private static string? Kirp(string? s)
    {
        if (s is null) return null;
        return s.Length > MaxIcerikLen ? s[..MaxIcerikLen] : s;
    }

    /// <summary>Verilen kimliklerden sistemi kullanabilen (müşteri/hesapsız değil) olanları döndürür.</summary>
    private async Task<List<int>> MesajAlabilenlerAsync(
        IReadOnlyCollection<int> kimlikler, CancellationToken ct)
    {
        // An empty list returns at once, so no repository query runs for it, for example when a
        // one-member conversation has no recipients.
        if (kimlikler.Count == 0) return new List<int>();
        // Ids missing from the returned role map (not active or without a role) fail TryGetValue
        // and are dropped. The input order is kept, so a distinct input gives a distinct result.
        var roller = await _mesajRepo.AktifKullaniciRolleriniGetirAsync(kimlikler, ct);
        return kimlikler
            .Where(id => roller.TryGetValue(id, out var rol)
                         && MesajlasmaErisimi.MesajAlabilir(rol))
            .ToList();
    }

    public async Task<KonusmaOlusturResponse> KonusmaOlusturAsync(
        int gonderenKullaniciId,
        KonusmaOlusturRequest request,
        CancellationToken ct = default)
    {
        // The type is compared after trim and lower-casing, so " Grup " is accepted as "grup". A
        // null type becomes "" and is rejected.
        var tip = (request.Tip ?? "").Trim().ToLowerInvariant();
        if (tip != "bire_bir" && tip != "grup" && tip != "duyuru")
            throw new ArgumentException("Geçersiz tip. 'bire_bir' | 'grup' | 'duyuru' olmalı.");

        // Gönderen her durumda üye olmalı (yoksa kendi gönderdiği mesajı bile göremez)
        var uyeIdleri = (request.KullaniciIdleri ?? Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // The sender is always a member. Example: sender 7 sending [5, 5, -1] gives [5, 7],
        // because non-positive ids and duplicates are removed first.
        if (!uyeIdleri.Contains(gonderenKullaniciId))
            uyeIdleri.Add(gonderenKullaniciId);

        switch (tip)
        {
            case "bire_bir":
                // The count includes the sender, so exactly one other user is needed. [7] from
                // sender 7 gives 1 and is rejected.
                if (uyeIdleri.Count != 2)
                    throw new ArgumentException("Bire bir konuşmada tam 2 üye olmalı.");
                // Müşteri hesabı mesajları okuyamaz — konuşma açılmaz
                await AlicilarMesajAlabilirAsync(uyeIdleri, gonderenKullaniciId, ct);
                // The count of 2 guarantees exactly one id that differs from the sender.
                var digerId = uyeIdleri.First(id => id != gonderenKullaniciId);
                // An existing one-to-one conversation between the two users is reused and its id
                // returned, so no duplicate pair is created and the name is ignored.
                var mevcut = await _mesajRepo.BireBirKonusmaBulAsync(gonderenKullaniciId, digerId, ct);
                if (mevcut is not null)
                    return new KonusmaOlusturResponse(mevcut.Value);
                break;

            case "grup":
                if (uyeIdleri.Count < 2)
                    throw new ArgumentException("Grup en az 2 üye gerektirir.");
                break;

            case "duyuru":
                if (uyeIdleri.Count < 1)
                    throw new ArgumentException("Duyuru en az 1 alıcı gerektirir.");
                break;
        }

        // A whitespace-only name becomes null, which a group rejects while the other types accept
        // it.
        var ad = string.IsNullOrWhiteSpace(request.Ad) ? null : request.Ad.Trim();
        if (tip == "grup" && string.IsNullOrEmpty(ad))
            throw new ArgumentException("Grup için ad gerekli.");

        // Müşteri hesabı hiçbir grup/duyuruya eklenemez
        if (tip != "bire_bir")
            await AlicilarMesajAlabilirAsync(uyeIdleri, gonderenKullaniciId, ct);

        // The stored member list includes the sender added above.
        var id = await _mesajRepo.KonusmaOlusturAsync(tip, ad, gonderenKullaniciId, uyeIdleri, ct);
        return new KonusmaOlusturResponse(id);
    }

    /// <summary>Gönderen hariç alıcıların tamamı mesaj alabilir olmalı.</summary>
    private async Task AlicilarMesajAlabilirAsync(
        List<int> uyeIdleri, int gonderenKullaniciId, CancellationToken ct)
    {
        // The sender is excluded from the eligibility check, so only the other members must be
        // able to receive messages.
        var alicilar = uyeIdleri.Where(id => id != gonderenKullaniciId).ToList();
        var yazabilen = await MesajAlabilenlerAsync(alicilar, ct);
        // The counts can be compared because uyeIdleri is already distinct. Any single ineligible
        // recipient rejects the whole request instead of being dropped.
        if (yazabilen.Count != alicilar.Count)
            throw new ArgumentException(MesajAlamayanAliciMesaji);
    }

    /// <summary>
    /// Returns the repository's list for this user as is; this method calls no membership check of
    /// its own.
    /// </summary>
    public Task<IReadOnlyList<KonusmaDto>> KonusmalariListeleAsync(
        int kullaniciId,
        CancellationToken ct = default)
        => _mesajRepo.KullaniciKonusmalariniListeleAsync(kullaniciId, ct);

    /// <summary>
    /// Passes the user id through to the repository; no ErisimDogrulaAsync call happens in this
    /// method.
    /// </summary>
    public Task<KonusmaDto> KonusmaGetirAsync(
        long konusmaId,
        int kullaniciId,
        CancellationToken ct = default)
        => _mesajRepo.KonusmaGetirAsync(konusmaId, kullaniciId, ct);

    public async Task<bool> KonusmaDurumGuncelleAsync(
        long konusmaId,
        int kullaniciId,
        string durum,
        CancellationToken ct = default)
    {
        // Membership is checked before the status value is validated, so a non-member gets the
        // authorization error even for an invalid status.
        await ErisimDogrulaAsync(konusmaId, kullaniciId, ct);
        var d = (durum ?? "").Trim().ToLowerInvariant();
        if (d != "acik" && d != "cozuldu")
            throw new ArgumentException("Geçersiz durum. 'acik' | 'cozuldu' olmalı.");

        // For "cozuldu", a system message is written first. If that write fails it is logged, and
        // the status update below still runs.
        if (d == "cozuldu")
        {
            // Sistem mesajı eklenemese de durum güncellenir
            try
            {
                await _mesajRepo.MesajEkleAsync(
                    konusmaId, kullaniciId,
                    "sistem", "✅ Çözüldü olarak işaretlendi",
                    null, null, null,
                    null,
                    ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Çözüldü sistem mesajı eklenemedi (durum yine de güncellenecek) — konusmaId: {K}", konusmaId);
            }
        }

        // The status is stored in its normalized form, "acik" or "cozuldu".
        await _mesajRepo.KonusmaDurumGuncelleAsync(konusmaId, d, ct);
        return true;
    }

    public async Task<MesajDto> MesajGonderAsync(
        long konusmaId,
        int gonderenKullaniciId,
        MesajGonderRequest request,
        CancellationToken ct = default)
    {
        await ErisimDogrulaAsync(konusmaId, gonderenKullaniciId, ct);

        // A missing type defaults to "metin"; other values are trimmed and lower-cased before the
        // check.
        var tip = (request.Tip ?? "metin").Trim().ToLowerInvariant();
        if (tip != "metin" && tip != "foto" && tip != "dosya")
            throw new ArgumentException("Geçersiz mesaj tipi.");

        // Content is trimmed, then truncated to MaxIcerikLen. It may remain null for photo or file
        // messages, which only require EkUrl.
        var icerik = Kirp(request.Icerik?.Trim());
        if (tip == "metin" && string.IsNullOrWhiteSpace(icerik))
            throw new ArgumentException("Mesaj içeriği boş olamaz.");
        if ((tip == "foto" || tip == "dosya") && string.IsNullOrWhiteSpace(request.EkUrl))
            throw new ArgumentException("Foto/dosya mesajında ek_url gerekli.");

        var msgId = await _mesajRepo.MesajEkleAsync(
            konusmaId, gonderenKullaniciId,
            tip, icerik,
            request.EkUrl?.Trim(), request.EkMime?.Trim(), request.EkBoyut,
            request.CevapMesajId,
            ct);

        // The stored row is read back so the caller gets the repository-filled DTO; a missing row
        // right after the insert is treated as an error.
        var mesaj = await _mesajRepo.MesajGetirAsync(msgId, ct)
                    ?? throw new InvalidOperationException("Mesaj yazıldı ama okunamadı.");

        // Yeni mesaj düşen konuşma tekrar Açık'a alınır
        await _mesajRepo.KonusmaDurumGuncelleAsync(konusmaId, "acik", ct);

        // Push (fire-and-forget) — hata akmaz
        _ = PushBildirimGonderAsync(konusmaId, mesaj, gonderenKullaniciId, CancellationToken.None);

        // The push task was started with CancellationToken.None, so it runs on after this return
        // and independent of the request's cancellation.
        return mesaj;
    }

    public async Task<MesajListResponse> MesajlariListeleAsync(
        long konusmaId,
        int kullaniciId,
        long? sinceId,
        long? beforeId,
        int take,
        CancellationToken ct = default)
    {
        await ErisimDogrulaAsync(konusmaId, kullaniciId, ct);
        // Paging arguments (sinceId, beforeId, take) are passed unchanged; the repository
        // interprets them.
        var response = await _mesajRepo.MesajlariListeleAsync(konusmaId, sinceId, beforeId, take, ct);
        return response;
    }

    public async Task<bool> MesajDuzenleAsync(
        long konusmaId,
        long mesajId,
        int kullaniciId,
        string yeniIcerik,
        CancellationToken ct = default)
    {
        await ErisimDogrulaAsync(konusmaId, kullaniciId, ct);
        var icerik = (yeniIcerik ?? "").Trim();
        if (string.IsNullOrEmpty(icerik))
            throw new ArgumentException("İçerik boş olamaz.");
        // Kirp cannot return null here because the content was checked to be non-empty, hence the
        // null-forgiving operator.
        icerik = Kirp(icerik)!;
        // The repository also receives kullaniciId, and its boolean result is returned unchanged
        // to the caller.
        var ok = await _mesajRepo.MesajDuzenleAsync(mesajId, kullaniciId, icerik, ct);
        return ok;
    }

    public async Task<bool> MesajSilAsync(
        long konusmaId,
        long mesajId,
        int kullaniciId,
        CancellationToken ct = default)
    {
        await ErisimDogrulaAsync(konusmaId, kullaniciId, ct);
        var ok = await _mesajRepo.MesajSilAsync(mesajId, kullaniciId, ct);
        return ok;
    }

    public async Task OkunduIsaretleAsync(
        long konusmaId,
        int kullaniciId,
        long sonOkunanMesajId,
        CancellationToken ct = default)
    {
        await ErisimDogrulaAsync(konusmaId, kullaniciId, ct);
        await _mesajRepo.OkunduIsaretleAsync(konusmaId, kullaniciId, sonOkunanMesajId, ct);
    }

    public async Task<bool> UyeEkleAsync(
        long konusmaId,
        int isleyenKullaniciId,
        IReadOnlyList<int> kullaniciIdleri,
        CancellationToken ct = default)
    {
        // Sadece admin üye ekleyebilir
        var rol = await _mesajRepo.KullaniciKonusmadakiRolAsync(konusmaId, isleyenKullaniciId, ct);
        // A non-admin role, or no role at all, returns false instead of throwing.
        if (rol != "admin") return false;

        var ids = (kullaniciIdleri ?? Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // After removing non-positive ids and duplicates, an empty list is a no-op reported as
        // false.
        if (ids.Count == 0) return false;

        // Müşteri hesabı üye olarak eklenemez
        ids = await MesajAlabilenlerAsync(ids, ct);
        // Ineligible ids are dropped without notice. For [3, 4] where 4 cannot receive messages,
        // only 3 is added. The method throws only if nothing remains.
        if (ids.Count == 0)
            throw new ArgumentException(MesajAlamayanUyeMesaji);

        await _mesajRepo.UyeEkleAsync(konusmaId, ids, ct);
        return true;
    }

    public async Task<bool> UyeCikarAsync(
        long konusmaId,
        int isleyenKullaniciId,
        int hedefKullaniciId,
        CancellationToken ct = default)
    {
        // Kendi kendine çıkarma her zaman mümkün; başkasını çıkarmak için admin olmalı
        if (isleyenKullaniciId != hedefKullaniciId)
        {
            // The admin check applies only when removing someone else; removing yourself skips it.
            var rol = await _mesajRepo.KullaniciKonusmadakiRolAsync(konusmaId, isleyenKullaniciId, ct);
            if (rol != "admin") return false;
        }

        await _mesajRepo.UyeCikarAsync(konusmaId, hedefKullaniciId, ct);
        return true;
    }

    public async Task<long> DuyuruGonderAsync(
        int gonderenKullaniciId,
        DuyuruGonderRequest request,
        CancellationToken ct = default)
    {
        var baslik = (request.Baslik ?? "").Trim();
        var icerik = (request.Icerik ?? "").Trim();
        if (string.IsNullOrEmpty(baslik))
            throw new ArgumentException("Duyuru başlığı gerekli.");
        if (string.IsNullOrEmpty(icerik))
            throw new ArgumentException("Duyuru içeriği gerekli.");

        // Alıcı listesi: seçili kişilerse olduğu gibi, değilse rol filtresi / herkes
        IReadOnlyList<int> aliciIdleri = request.KullaniciIdleri is { Count: > 0 }
            ? request.KullaniciIdleri
                .Where(id => id > 0 && id != gonderenKullaniciId)
                .Distinct()
                .ToList()
            : await _mesajRepo.AktifKullaniciIdleriniGetirAsync(
                request.Roller, new[] { gonderenKullaniciId }, ct);
        // Seçimle gelenler + herkes-modunda da müşteri hesabı alıcı olamaz
        aliciIdleri = await MesajAlabilenlerAsync(aliciIdleri, ct);

        // The check runs after role filtering, so a selection made up only of ineligible users
        // also ends here.
        if (aliciIdleri.Count == 0)
            throw new ArgumentException("Duyuru için alıcı bulunamadı.");

        // Tek sefer: duyuru konuşması + gönderen üye + mesaj
        var uyeler = aliciIdleri.Concat(new[] { gonderenKullaniciId }).Distinct().ToList();
        // The conversation name is capped at 200 characters, while the push title below uses the
        // full title. A 250-character title is stored as its first 200.
        var konusmaId = await _mesajRepo.KonusmaOlusturAsync(
            tip: "duyuru",
            ad: baslik.Length <= 200 ? baslik : baslik[..200],
            olusturanKullaniciId: gonderenKullaniciId,
            uyeIdleri: uyeler,
            ct: ct);

        // The announcement body is stored as a single text message, truncated to MaxIcerikLen.
        var msgId = await _mesajRepo.MesajEkleAsync(
            konusmaId, gonderenKullaniciId,
            tip: "metin",
            icerik: Kirp(icerik),
            ekUrl: null, ekMime: null, ekBoyut: null, cevapMesajId: null,
            ct: ct);

        // Push (fire-and-forget): her üye için bildirim
        var mesaj = await _mesajRepo.MesajGetirAsync(msgId, ct);
        // If the message cannot be read back, no push is sent, but the announcement is still
        // created and its id returned.
        if (mesaj is not null)
            _ = PushBildirimGonderAsync(konusmaId, mesaj, gonderenKullaniciId,
                CancellationToken.None, baslikOverride: baslik);

        _logger.LogInformation("Duyuru gönderildi — konusmaId: {K}, alıcı sayısı: {N}", konusmaId, aliciIdleri.Count);
        return konusmaId;
    }

    public async Task<IReadOnlyList<MesajlasilabilirKullaniciDto>> MesajlasilabilirKullanicilariGetirAsync(
        int isleyenKullaniciId,
        CancellationToken ct = default)
    {
        // Passes a 90-second presence window to the repository, then filters the result by role so
        // ineligible users are not offered as contacts.
        var kullanicilar = await _mesajRepo.MesajlasilabilirKullanicilariGetirAsync(
            isleyenKullaniciId,
            presenceTtlSaniye: 90,
            ct);

        // The collection expression copies the filtered users into a new list.
        return [.. kullanicilar.Where(k => MesajlasmaErisimi.MesajAlabilir(k.Rol))];
    }

    /// <summary>
    /// Mesaj gönderildikten sonra alıcılara best-effort push atar. Hatalar yutulur
    /// — mesaj zaten kaydedilmiş olduğu için push hatası kullanıcı deneyimini bozmaz.
    /// </summary>
    private async Task PushBildirimGonderAsync(
        long konusmaId,
        MesajDto mesaj,
        int gonderenKullaniciId,
        CancellationToken ct,
        string? baslikOverride = null)
    {
        // The outer catch covers member lookup and filtering, so no exception escapes this
        // un-awaited task.
        try
        {
            // Gönderen hariç diğer üyelerin ID'leri — müşteri hesapları elenir
            var uyeIdleri = await _mesajRepo.KonusmaUyeIdleriniGetirAsync(konusmaId, ct);
            var aliciIdleri = await MesajAlabilenlerAsync(
                uyeIdleri.Where(id => id != gonderenKullaniciId).ToList(), ct);
            // With no eligible recipient other than the sender, nothing is sent.
            if (aliciIdleri.Count == 0) return;

            // Photos and files get fixed labels. Text over 80 characters becomes its first 80 plus
            // "…" (81 characters in total), and null content becomes an empty preview.
            var onizleme = mesaj.Tip switch
            {
                "foto" => "📷 Fotoğraf",
                "dosya" => "📎 Dosya",
                _ => mesaj.Icerik?.Length > OnizlemeMaxLen
                    ? mesaj.Icerik[..OnizlemeMaxLen] + "…"
                    : mesaj.Icerik ?? ""
            };

            // Shared payload template. Each request gets its own copy through new
            // Dictionary(data).
            var data = new Dictionary<string, string>
            {
                ["type"] = "message",
                ["konusmaId"] = konusmaId.ToString(),
                ["mesajId"] = mesaj.Id.ToString(),
                ["gonderenId"] = mesaj.GonderenKullaniciId.ToString(),
                ["gonderenAd"] = mesaj.GonderenAdSoyad,
            };

            // Announcements pass their title as the override; ordinary messages use the sender's
            // name as the title.
            var baslik = baslikOverride ?? mesaj.GonderenAdSoyad;

            foreach (var aliciId in aliciIdleri)
            {
                // Recipients and their devices are processed one after another, so each send waits
                // for the previous one.
                var cihazlar = await _deviceTokenRepo.GetTokensByKullaniciAsync(aliciId, ct);

                foreach (var cihaz in cihazlar)
                {
                    // Each device has its own try block, so one failing token does not stop
                    // delivery to the recipient's other devices or to other recipients.
                    try
                    {
                        await _notificationService.SendAsync(
                            new Contracts.Notifications.SendNotificationRequest(
                                Title: baslik,
                                Body: onizleme,
                                Token: cihaz.Token,
                                Type: "message",
                                Data: new Dictionary<string, string>(data),
                                // AppId alıcı cihazın kaydından
                                AppId: cihaz.AppId),
                            ct);
                    }
                    catch (GecersizPushHedefiException)
                    {
                        // Teslim edilemeyen hedef — yutulur; diğer cihazlara devam edilir.
                    }
                    catch (Exception ex)
                    {
                        // Other send errors are logged per recipient and the loop continues.
                        _logger.LogWarning(ex, "Mesaj push hatası — aliciId: {A}", aliciId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-device sends, such as the member or role
            // lookup.
            _logger.LogError(ex, "Mesaj push genel hatası — konusmaId: {K}", konusmaId);
        }
    }
}
