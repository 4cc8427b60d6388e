using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Contracts.Notifications;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

public class IrsaliyeFiyatlamaService : IIrsaliyeFiyatlamaService
{
    private readonly IIrsaliyeFiyatlamaRepository _repo;
    private readonly IGeriBildirimRepository _geriBildirimRepo;
    private readonly IDeviceTokenRepository _deviceTokenRepo;
    private readonly INotificationService _notificationService;
    private readonly IGelenBelgeService _gelenBelgeService;
    private readonly ILogger<IrsaliyeFiyatlamaService> _logger;
    // V3-B: servis ÖNCESİ fiyat yazıyorsa (uygulama v3.047 öncesi)
    // belge.FisNo'yu sessizce indirir — temizleyici (V1) düzeltir.
    // İzleme: opsiyonel (testler geçirmez).
    private readonly IFaturaFisYenileyici? _fisYenileyici;

    public IrsaliyeFiyatlamaService(IIrsaliyeFiyatlamaRepository repo, IGeriBildirimRepository geriBildirimRepo, IDeviceTokenRepository deviceTokenRepo, INotificationService notificationService, IGelenBelgeService gelenBelgeService, ILogger<IrsaliyeFiyatlamaService> logger, IFaturaFisYenileyici? fisYenileyici = null)
    {
        _repo = repo;
        _geriBildirimRepo = geriBildirimRepo;
        _deviceTokenRepo = deviceTokenRepo;
        _notificationService = notificationService;
        _gelenBelgeService = gelenBelgeService;
        _logger = logger;
        _fisYenileyici = fisYenileyici;
    }

    public Task<IReadOnlyList<FiyatlamaListeDto>> GetListeAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic, string durum)
        => _repo.GetListeAsync(tamErisim, temsilciKodu, baslangic, durum);

    public Task<int> GetBekleyenSayisiAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic)
        => _repo.GetBekleyenSayisiAsync(tamErisim, temsilciKodu, baslangic);

    public Task<IReadOnlyList<OncekiFiyatDto>> GetOncekiFiyatlarAsync(string cariKod, string stokKod, DateTime baslangic, bool tamErisim, string? temsilciKodu, string? aktifSeri, int? aktifSira, DateTime? aktifTarih, string? srmrkKodu = null)
        => _repo.GetOncekiFiyatlarAsync(cariKod, stokKod, baslangic, tamErisim, temsilciKodu, aktifSeri, aktifSira, aktifTarih, srmrkKodu);

    public async Task<FiyatlamaDetayDto?> GetDetayAsync(string seri, int sira, string? cariKod, DateTime tarih, bool tamErisim, string? temsilciKodlari)
    {
        // The draft totals are started before the repository call and awaited only when needed, so
        // both reads overlap; when no paper is returned the task is left unawaited.
        var taslaklar = TaslakToplamlariAsync();
        var detay = await _repo.GetDetayAsync(seri, sira, cariKod, tarih, tamErisim, temsilciKodlari);
        if (detay?.Kagit != null)
        {
            var kagit = detay.Kagit;
            var kagitNet = await taslaklar;
            detay = detay with { Kagit = BeyazKagitBakiyesi.TaslakDus(
                kagit, detay.Baslik?.CariKodu, detay.Baslik?.SrmrkKodu, kagitNet) };
        }
        return detay;
    }

    // F8-A (v3.041): program (taslak) hareketleri yazma bayrağından bağımsız
    // okunur — firma-borç/alacak'taki nihai bakiye gerçeği.
    private Task<IReadOnlyDictionary<string, decimal>> TaslakToplamlariAsync()
        => ProgramBakiyesi.TaslakHaritasiAsync(_gelenBelgeService, _logger);

    // V3-C: iade kağıtlarında program taslaklarından biten (toplam >= cari
    // net) referanslı belgeler düşülür — detay (F8-C) ve günlük rapor
    // (v3.051) aynı gerçeği gösterir.
    private static async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> TaslakDusAsync(
        IReadOnlyList<GunlukFiyatDegisimBelgeDto> belgeler, Task<IReadOnlyDictionary<string, decimal>> taslaklar)
    {
        // An empty list returns without awaiting the draft totals.
        if (belgeler.Count == 0) return belgeler;
        var harita = await taslaklar;
        // Each document is reduced by its draft net; a return paper whose total the drafts fully
        // cover (net ≤ 0) drops out of the list.
        return [.. belgeler
            .Where(b => b.Kagit is not { Iade: true }
                || ProgramBakiyesi.TaslakDus(b.ToplamTutar, b.CariKod, b.SrmrkKodu, harita) is var net && (net > 0 || net == b.ToplamTutar))
            .Select(b => BeyazKagitBakiyesi.TaslakDus(b, harita))];
    }

    public async Task<FiyatlamaIslemYanit> OnaylaAsync(FiyatlaRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
    {
        var sonuc = await _repo.OnaylaAsync(req, mikroKulNo, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

        // V3-B: başarılı onayda, fazlalık kağıtlarının fiyat yazması servis
        // tarafından YAZILDIYSA (v3.047 öncesi eski-kod istemci) belge.FisNo
        // da indirildi → temizleyici düzeltir. Yeni istemci zaten FisNo=0
        // demiş: depo 0 → hiç iş yok. Sessiz; tespit logu var.
        if (sonuc.Basarili && _fisYenileyici is not null)
            await _fisYenileyici.DeneAsync(req.Seri, req.Sira, req.CariKod, req.Tarih,
                mikroKulNo ?? 0, "fiyatlama");

        // T421-B5: bütün beyaz kâğıtlar bitsin → yönetici bildirimi (kışkırtma).
        await BitirmeBildirimiDeneAsync(kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

        return sonuc;
    }
    public Task<FiyatlamaIslemYanit> OnayIptalAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
        => _repo.OnayIptalAsync(req, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

    public Task<FiyatlamaIslemYanit> MasrafOnaylaAsync(FiyatlaRequest req, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
        => _repo.MasrafOnaylaAsync(req, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

    public Task<IadeReferansYanit> IadeReferansYazAsync(IadeReferansRequest req, short? mikroKulNo, int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
        => _repo.IadeReferansYazAsync(req, mikroKulNo, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

    public Task<IadeFaturaAdaylariYanit> IadeFaturaAdaylariAsync(string seri, int sira, string cariKod, DateTime tarih, string? ara,
        bool tamErisim, string? temsilciKodlari)
        => _repo.IadeFaturaAdaylariAsync(seri, sira, cariKod, tarih, ara, tamErisim, temsilciKodlari);

    public Task<TeklifBaglaYanit> TeklifBaglaAsync(TeklifBaglaRequest req, short? mikroKulNo,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
        => _repo.TeklifBaglaAsync(req, mikroKulNo, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari);

    public Task<TeklifAdaylariYanit> TeklifAdaylariAsync(string seri, int sira, string cariKod, DateTime tarih,
        string? sthGuid, bool tamErisim, string? temsilciKodlari)
        => _repo.TeklifAdaylariAsync(seri, sira, cariKod, tarih, sthGuid, tamErisim, temsilciKodlari);

    public Task<IReadOnlyList<IrsaliyeFiyatLogDto>> GetAuditAsync(string seri, int? sira, int? limit)
        => _repo.GetAuditAsync(seri, sira, limit);

    public async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetGunlukFiyatDegisimAsync(DateTime tarih, bool tamErisim, string? temsilciKodlari, IReadOnlyList<string>? plasiyerler = null)
    {
        var taslaklar = TaslakToplamlariAsync();
        var listesi = await _repo.GetGunlukFiyatDegisimAsync(tarih, tamErisim, temsilciKodlari, plasiyerler);

        // F8-B: iadede program taslaktan toplamanan kağıdın aynı anda cari
        // hesaba da düşülmesini önle — günlük onaylı toplamdan (hangi van fark
        // gösteriyorsa) taslak net toplamı çıkar; tam biten kağıt (net ≤ 0) listeden düşer.
        return await TaslakDusAsync(listesi, taslaklar);
    }

    public Task<IReadOnlyList<GunlukPlasiyerDto>> GetGunlukPlasiyerlerAsync(DateTime tarih, bool tamErisim, string? temsilciKodlari)
        => _repo.GetGunlukPlasiyerlerAsync(tarih, tamErisim, temsilciKodlari);

    public async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GetOnaylarimAsync(DateTime trGun, int kullaniciId)
    {
        var taslaklar = TaslakToplamlariAsync();
        var liste = await _repo.GetOnaylarimAsync(trGun, kullaniciId);

        // F8-C: günlükle aynı gerçek — program taslaktan toplanan kağıdın
        // "onaylarım"dan düşülmesi (hangi van düşürdüğü görünüyorsa); tam
        // biten kağıt (net ≤ 0) listeden çıkar.
        return await TaslakDusAsync(liste, taslaklar);
    }

    public Task<int> GetOnaylarimSayisiAsync(DateTime trGun, int kullaniciId)
        => _repo.GetOnaylarimSayisiAsync(trGun, kullaniciId);

    public async Task<GunlukFiyatDegisimBelgeDto?> GetKagitFiyatDegisimAsync(string seri, int sira, string cariKod, DateTime tarih, bool tamErisim,
        string? temsilciKodlari, int? revizyonNo)
    {
        var taslaklar = TaslakToplamlariAsync();
        var belge = await _repo.GetKagitFiyatDegisimAsync(seri, sira, cariKod, tarih, tamErisim, temsilciKodlari, revizyonNo);

        // F8-C: iade kağıtlarında program taslaktan toplanan ürünler günlük
        // belgede aynı anda cari hesaba da düşülmesini önle.
        return belge is null ? null : BeyazKagitBakiyesi.TaslakDus(belge, await taslaklar);
    }

    // T418-B: revizyon zaman çizelgesi (detayın 🕘 Geçmiş sekmesi).
    public Task<IReadOnlyList<FiyatlamaRevizyonDto>> GetRevizyonlarAsync(string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari)
        => _repo.GetRevizyonlarAsync(seri, sira, cariKod, tarih, tamErisim, temsilciKodlari);

    /// <summary>
    /// "Beyaz kağıtlar bitti ✅" bildirimi (T421-B5) — kullanıcı `Tümü`
    /// bandındayken bayra kontrolü. Onay işi dışı bakış isteklerinde çağrılmaz.
    /// Tamamen best-effort: hiçbir hata onayı bozmaz. Detay/tasarım:
    /// PLAN-konusma-notlari-bildirim-sistemi.md.
    /// </summary>
    private async Task BitirmeBildirimiDeneAsync(int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodlari)
    {
        // Everything below is best effort: any exception is logged and swallowed so a notification
        // failure never changes the approval result already returned by the repository.
        try
        {
            // Tam erişimli (Patron/UretimPersoneli) kendi eliyle onaylar —
            // onlar için türetilecek bandımız yok (PLAN: ikili bayrak design).
            if (tamErisim) return;

            // Bu onay an itibariyle hâlâ açık (=Tümü) belge var mı — son üç ay
            // penceresi (PLAN kural 1).
            var bekleyen = await _repo.GetBekleyenSayisiAsync(tamErisim, temsilciKodlari, DateTime.Today.AddMonths(-3));
            // Any note still pending in the last three months (counted from local today) stops the
            // message; only zero pending continues.
            if (bekleyen > 0) return;

            // The day key is UTC plus three hours, so the once-per-day mark and the approval count
            // roll over at midnight in a UTC+3 zone rather than at server-local midnight; the
            // pending check above uses DateTime.Today instead.
            var gun = DateTime.UtcNow.AddHours(3).Date;

            // Yarış (PLAN kural 5): UPDLOCK'lı okuma çağıran bağlantısında kalır,
            // send dışarıda → eşzamanlı iki son-belge onayı yalnız birinde true.
            var ilkHak = await _repo.BitirmeBildirimiIsaretleAsync(kullaniciId, gun);
            if (!ilkHak) return;

            // "Bugün" = takvim günü (00:00 sınırı) onay sayısı — Onaylarım
            // sekmesiyle aynı TSQL strateji SP'si (tek nokta).
            var adet = await _repo.GetOnaylarimSayisiAsync(gun, kullaniciId);
            // A blank or whitespace name falls back to the user id, e.g. "Kullanıcı #42".
            var ad = string.IsNullOrWhiteSpace(kullaniciAdi) ? $"Kullanıcı #{kullaniciId}" : kullaniciAdi.Trim();
            // With zero approvals today the count clause is left out rather than printing "0".
            var govde = adet > 0
                ? $"{ad} bekleyen beyaz kağıtlarını bitirdi — bugün {adet} fatura onayladı."
                : $"{ad} bekleyen beyaz kağıtlarını bitirdi.";

            // The recipients are the developer ids, not the approving user; an empty list sends
            // nothing but is still logged with a count of 0.
            var aliciIdleri = await _geriBildirimRepo.GelistiriciIdleriniGetirAsync(CancellationToken.None);
            await PushAsync(aliciIdleri, "Beyaz kağıtlar bitti ✅", govde);
            _logger.LogInformation("Beyaz kağıt bitirme bildirimi — kullaniciId: {K}, gun: {G}, onaylanan: {A}, alici: {N}",
                kullaniciId, gun, adet, aliciIdleri.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Beyaz kağıt bitirme bildirimi gönderilemedi — kullaniciId: {K}", kullaniciId);
        }
    }

    /// <summary>T421-B5: kağıt push'u — ting sesi, navigasyon Irsaliyeler_Fiyatlama (kagit_bitti).</summary>
    private async Task PushAsync(IReadOnlyList<int> aliciIdleri, string baslik, string govde)
    {
        // Each recipient may have several device tokens; every token gets its own send.
        foreach (var aliciId in aliciIdleri)
        {
            var tokenlar = await _deviceTokenRepo.GetTokensByKullaniciAsync(aliciId, CancellationToken.None);
            foreach (var hedef in tokenlar)
            {
                // Failures are caught per token, so one bad token never stops delivery to the
                // rest.
                try
                {
                    await _notificationService.SendAsync(new SendNotificationRequest(
                        baslik, govde,
                        Token: hedef.Token,
                        AppId: hedef.AppId,
                        Type: "kagit_bitti"), CancellationToken.None);
                }
                catch (GecersizPushHedefiException)
                {
                    // Çağırana (bakış SP'si / OnaylaAsync) zincirleme hata verme.
                }
                catch (Exception pushEx)
                {
                    // Other send errors are logged with the recipient and the loop moves on.
                    _logger.LogWarning(pushEx, "Kağıt bitirme push hatası — aliciId: {A}", aliciId);
                }
            }
        }
    }
}
