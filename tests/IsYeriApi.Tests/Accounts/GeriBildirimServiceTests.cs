using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.GeriBildirim;
using IsYeriApi.Tests.Payments;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

public class GeriBildirimServiceTests
{
    /// <summary>
    /// sahip and durum are what the fake repository returns for owner and status. Only write calls
    /// are collected.
    /// </summary>
    private static (GeriBildirimService Servis, Sahte<IGeriBildirimRepository> Repo, List<object?[]> Yazilanlar) Kur(int? sahip = 7, string? durum = "acik")
    {
        var yazilanlar = new List<object?[]>();
        var (repo, kontrol) = Sahte<IGeriBildirimRepository>.Kur((ad, a) =>
        {
            // Only these three calls count as writes, so an empty list proves nothing was
            // persisted.
            if (ad is "OlusturAsync" or "MesajEkleAsync" or "DurumGuncelleAsync") yazilanlar.Add(a);
            return ad switch
            {
                "OlusturAsync" => 5L,
                "SahibiGetirAsync" => sahip,
                "DurumGetirAsync" => durum,
                "GelistiriciIdleriniGetirAsync" => (IReadOnlyList<int>)[],
                _ => null,
            };
        });
        var (cihaz, _) = Sahte<IDeviceTokenRepository>.Kur((_, _) => (IReadOnlyList<CihazPushHedefi>)[]);
        var (push, _) = Sahte<INotificationService>.Kur((_, _) => null);
        return (new GeriBildirimService(repo, cihaz, push, NullLogger<GeriBildirimService>.Instance), kontrol, yazilanlar);
    }

    [Fact]
    public async Task Olusturma_kategori_ve_metni_denetler_basligi_ilk_satirdan_turetir()
    {
        var (servis, _, yazilanlar) = Kur();
        // "istek" is not an accepted category, and blank text is rejected. Both throw before any
        // write.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.OlusturAsync(7, new GeriBildirimOlusturIstek("istek", "x")));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.OlusturAsync(7, new GeriBildirimOlusturIstek("hata", "  ")));
        Assert.Empty(yazilanlar);

        // The first line is 70 chars, so the title becomes 60 'a' plus "…". The text is 70 + 1 +
        // 12 + 2000 = 2083 chars and is stored capped at 2000.
        var uzun = new string('a', 70) + "\nikinci satır" + new string('b', 2000);
        Assert.Equal(5L, await servis.OlusturAsync(7, new GeriBildirimOlusturIstek(" Hata ", uzun)));
        var a = yazilanlar.Single();
        // The category is trimmed and lowercased: " Hata " becomes "hata".
        Assert.Equal("hata", a[1]);
        Assert.Equal(new string('a', 60) + "…", a[2]);
        Assert.Equal(2000, ((string)a[3]!).Length);
    }

    [Fact]
    public async Task Mesaj_erisim_cozulmus_konu_ve_durum_akisi()
    {
        // The owner is 8 but the caller is 7, so the call returns false and writes nothing.
        var (baskasi, _, yazilmadi) = Kur(sahip: 8);
        Assert.False(await baskasi.MesajEkleAsync(1, 7, gelistirici: false, "merhaba"));
        Assert.Empty(yazilmadi);

        var (cozulmus, _, _) = Kur(durum: "cozuldu");
        // A resolved topic ("cozuldu") rejects new messages with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cozulmus.MesajEkleAsync(1, 7, false, "merhaba"));

        var (servis, _, yazilanlar) = Kur();
        Assert.True(await servis.MesajEkleAsync(1, 7, gelistirici: false, " merhaba "));
        Assert.True(await servis.MesajEkleAsync(1, 99, gelistirici: true, "yanıt"));
        // Five-argument writes are messages, with the text at index 3. The others are status
        // updates, with the status at index 1. A user message sets "acik" and a developer reply
        // sets "cevaplandi".
        Assert.Equal(["merhaba", "acik", "yanıt", "cevaplandi"],
            yazilanlar.Select(a => a.Length == 5 ? a[3] : a[1]).Cast<string>().ToArray());
    }

    [Fact]
    public async Task Cozme_tekrarlaninca_durum_yeniden_yazilmaz()
    {
        var (servis, repo, _) = Kur(durum: "cozuldu");
        // A topic that is already resolved returns true without rewriting its status. An unknown
        // topic (null status) returns false.
        Assert.True(await servis.CozAsync(1, 99));
        Assert.DoesNotContain("DurumGuncelleAsync", repo.Cagrilar);
        var (yok, _, _) = Kur(durum: null);
        Assert.False(await yok.CozAsync(1, 99));
    }
}
