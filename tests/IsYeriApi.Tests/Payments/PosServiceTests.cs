using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>İptal/iade kuralları ve durum türetimi; banka çağrısından önceki dallar.</summary>
public sealed class PosServiceTests
{
    private static readonly OdemeDetayDto Basarili = new()
    {
        OrderId = "TS1", Durum = "BASARILI", Tutar = 100m, Taksit = 1, BankaPosAyarId = 1,
    };

    private static (PosService Servis, Sahte<IPosRepository> Repo) Kur(Func<string, object?[], object?> cevap)
    {
        var (repo, kontrol) = Sahte<IPosRepository>.Kur(cevap);
        var servis = new PosService(repo, Sahte<INestPayClient>.Kur((_, _) => null).Nesne,
            Sahte<IQnbVposClient>.Kur((_, _) => null).Nesne, Sahte<IAkbankPosClient>.Kur((_, _) => null).Nesne,
            Sahte<IKuveytTurkClient>.Kur((_, _) => null).Nesne, null!,
            Sahte<IPortalKartOdemeBildirimi>.Kur((_, _) => null).Nesne, NullLogger<PosService>.Instance);
        return (servis, kontrol);
    }

    [Fact]
    public async Task Iade_ayni_gun_basarisiz_ya_da_kalani_asan_tutarla_yapilmaz()
    {
        // The lambda reads this variable on each call, so reassigning it below changes the
        // repository reply.
        OdemeDetayDto odeme = Basarili;
        var (servis, repo) = Kur((ad, _) => ad switch
        {
            nameof(IPosRepository.GetOdemeAsync) => odeme,
            nameof(IPosRepository.ToplamBasariliIadeAsync) => 60m,
            _ => null,
        });

        await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIadeAsync("TS1", 0m, 1, "ip"));
        var kalan = await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIadeAsync("TS1", 40.01m, 1, "ip"));
        Assert.Contains("kalan tutarı aşıyor", kalan.Message);

        // A same-day payment must be cancelled, not refunded. The message points to cancellation.
        odeme = Basarili with { AyniGunMu = true };
        var ayniGun = await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIadeAsync("TS1", 10m, 1, "ip"));
        Assert.Contains("iptal", ayniGun.Message);

        odeme = Basarili with { Durum = "IADE" };
        await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIadeAsync("TS1", 10m, 1, "ip"));
        // None of these rejections reach the bank settings lookup.
        Assert.DoesNotContain(nameof(IPosRepository.GetBankaAyarAsync), repo.Cagrilar);
    }

    [Fact]
    public async Task Iptal_yalniz_ayni_gun_basarili_tahsilatta()
    {
        var (servis, _) = Kur((ad, _) => ad == nameof(IPosRepository.GetOdemeAsync) ? Basarili : null);
        // Basarili is not same-day, so cancellation is refused and the message points to refund.
        var hata = await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIptalAsync("TS1", 1, "ip"));
        Assert.Contains("iade", hata.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => servis.OdemeIptalAsync("YOK", 1, "ip"));
    }

    [Fact]
    public async Task Durum_3d_bekleyeni_ve_zaman_asimini_turetir()
    {
        // A prepared payment still waiting on 3D is reported as BEKLIYOR_3D. A card ending of
        // "----" is returned as null.
        var satir = new OdemeDurumComposedRow("TS1", "HAZIRLANDI", "BEKLIYOR", 10m, 1, "----", null, null, null, null, null, DateTime.UtcNow);
        var (servis, _) = Kur((ad, _) => ad == nameof(IPosRepository.GetOdemeDurumComposedAsync) ? satir : null);
        var bekleyen = await servis.GetOdemeDurumAsync("TS1");
        Assert.Equal("BEKLIYOR_3D", bekleyen!.Durum);
        Assert.Null(bekleyen.KartSon4);

        // After a 3D timeout, the bank's message becomes the status message.
        satir = satir with { Durum3D = "TIMEOUT", BankaResponseMsg = "banka mesajı" };
        var zamanAsimi = await servis.GetOdemeDurumAsync("TS1");
        Assert.Equal("TIMEOUT", zamanAsimi!.Durum);
        Assert.Equal("banka mesajı", zamanAsimi.Mesaj);
    }

    [Fact]
    public async Task Baslatma_gecersiz_istegi_bankaya_gitmeden_reddeder()
    {
        var (servis, repo) = Kur((_, _) => null);
        var istek = new OdemeBaslatIstekDto { BankaPosAyarId = 1, CariKod = "120.01", Tutar = 10m, Taksit = 1 };
        // 13 installments and amounts over 1,000,000 are rejected first. A valid request then
        // fails because the bank POS setting is missing, and nothing is inserted.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.Odeme3dBaslatAsync(istek with { Taksit = 13 }, 1, "ip", "http://x", false, false));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.Odeme3dBaslatAsync(istek with { Tutar = 1_000_001m }, 1, "ip", "http://x", false, false));
        var bankasiz = await Assert.ThrowsAsync<ArgumentException>(() => servis.Odeme3dBaslatAsync(istek, 1, "ip", "http://x", false, false));
        Assert.Contains("Banka POS ayarı bulunamadı", bankasiz.Message);
        Assert.DoesNotContain(nameof(IPosRepository.Insert3dHazirlikAsync), repo.Cagrilar);
    }

    [Fact]
    public async Task Bilinmeyen_ya_da_numarasiz_3d_donusu_satira_dokunmaz()
    {
        var (servis, repo) = Kur((_, _) => null);
        // A callback with no order number, or with an unknown one, returns null and updates no
        // row.
        Assert.Null(await servis.Process3dCallbackAsync(new Dictionary<string, string>(), "http://x"));
        Assert.Null(await servis.Process3dCallbackAsync(new Dictionary<string, string> { ["oid"] = "TS9" }, "http://x"));
        Assert.DoesNotContain(nameof(IPosRepository.Update3dCallbackAsync), repo.Cagrilar);
        Assert.DoesNotContain(nameof(IPosRepository.GetBankaAyarAsync), repo.Cagrilar);
    }

    [Fact]
    public async Task Bin_katalog_satirinda_sema_yoksa_kart_numarasinin_semasi_doner()
    {
        // The catalog row has no card scheme, so the scheme must come from the card number itself.
        var satir = new BinAralikSonucRow("Ziraat", "ZIRAAT", null, "CREDIT", "Bankkart", null, true, 1, 1);
        var (servis, _) = Kur((ad, _) => ad == nameof(IPosRepository.BinAralikBulAsync) ? (true, satir) : null);
        var sonuc = await servis.BinSorgulaAsync("45436012");
        Assert.True(sonuc.Taninan);
        Assert.Equal("VISA", sonuc.KartTipi);
    }
}
