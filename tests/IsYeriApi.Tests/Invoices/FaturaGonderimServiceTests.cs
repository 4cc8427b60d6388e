/*
 * Covers invoice sending through FaturaGonderimService with a fake Mikro client and a fake UUID
 * queue: a successful send that records the UUID, binds the GIB number and locks the document; a
 * rejection that is not uncertain; plan and earlier-UUID blocks; and confirming a GIB number
 * drift. The last test drives FaturaBaglamaService across two company contexts to show that each
 * company keeps its own retry ceiling for a stuck document.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class FaturaGonderimServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with a fresh fake client and
    /// queue.
    /// </summary>
    private readonly SahteMikro _mikro = new();
    private readonly SahteKuyruk _kuyruk = new();

    /// <summary>
    /// numaraOnaylari is passed only by the drift test, which needs the confirmation store.
    /// </summary>
    private FaturaGonderimService Servis(SahteGonderimRepo repo, FaturaGibNoOnaylari? onaylar = null) =>
        new(repo, _mikro, NullLogger<FaturaGonderimService>.Instance, _kuyruk, numaraOnaylari: onaylar);

    [Fact]
    public async Task Gonderim_dogrulanir_numara_baglanir_belge_kilitlenir()
    {
        // Step 1 is accepted with UUID "uuid-1" and later steps are accepted without one, so the
        // UUID must come from the first step.
        _mikro.Gonder = adim => MikroFaturaGonderSonuc.Kabul(adim == 1 ? "uuid-1" : null);
        var repo = new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum()) { Efr = true, GibNo = "TEK2026000000042" };

        var sonuc = await Servis(repo).GonderAsync("TEK26", 42, "ali");

        Assert.True(sonuc.Gonderildi && sonuc.Baglandi && !sonuc.Belirsiz);
        Assert.Equal("TEK2026000000042", sonuc.GibNo);
        Assert.Equal("uuid-1", _kuyruk.Uuidler[("TEK26", 42)]);
        Assert.Equal(1, repo.Kilitlenen);
        // Two send calls, steps 1 and 2, for the same document.
        Assert.Equal([("TEK26", 42, 1), ("TEK26", 42, 2)], _mikro.Gonderilenler);
    }

    [Fact]
    public async Task Red_edilen_gonderim_basarisiz_ama_belirsiz_degil()
    {
        _mikro.Gonder = _ => MikroFaturaGonderSonuc.Red("Gönderilemedi.", "Alıcı etiketi yok");
        var sonuc = await Servis(new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum())).GonderAsync("TEK26", 42, "ali");

        // An outright rejection is reported as not sent and not uncertain, and the receiver's
        // reason is carried into Mesaj.
        Assert.False(sonuc.Gonderildi || sonuc.Belirsiz);
        Assert.Contains("Alıcı etiketi yok", sonuc.Mesaj);
    }

    [Fact]
    public async Task Plan_ya_da_onceki_uuid_kaniti_gonderimi_durdurur()
    {
        // An earlier document that was not sent (OncekiEfr false) blocks with OncekiGonderilmedi.
        var engelli = new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum() with { OncekiEfr = false });
        var ex = await Assert.ThrowsAsync<FaturaGonderilemezException>(() => Servis(engelli).GonderAsync("TEK26", 42, "ali"));
        Assert.Equal(FaturaGonderimEngeli.OncekiGonderilmedi, ex.Karar.Engel);

        // A UUID already in the queue is treated as proof of a prior send; neither block reaches
        // Mikro.
        _kuyruk.Uuidler[("TEK26", 42)] = "eski-uuid";
        ex = await Assert.ThrowsAsync<FaturaGonderilemezException>(
            () => Servis(new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum())).GonderAsync("TEK26", 42, "ali"));
        Assert.Equal(FaturaGonderimEngeli.ZatenGonderildi, ex.Karar.Engel);
        Assert.Empty(_mikro.Gonderilenler);
    }

    [Fact]
    public async Task Numara_kaymasi_onaylaninca_durum_gonderilebilir_olur()
    {
        // The last GIB sequence 39 makes the expected next number end in 40, which does not match
        // document 42 until it is confirmed.
        var repo = new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum() with { SonGibSira = 39 });
        var servis = Servis(repo, new FaturaGibNoOnaylari());

        var once = await servis.DurumAsync("TEK26", 42);
        Assert.True(once.GibNoTutmuyor);
        Assert.Equal(nameof(FaturaGonderimEngeli.GibNoTutmuyor), once.Engel);

        var onay = await servis.NumaraOnaylaAsync("TEK26", 42, "ali");
        Assert.True(onay.Onaylandi);
        Assert.Contains("TEK2026000000040", onay.Mesaj);
        Assert.True(onay.Durum!.Gonderilebilir);
    }

    [Fact]
    public async Task Baglama_turu_takili_belgeyi_her_firmada_kendi_tavaninda_birakir()
    {
        // The fake returns one unbound document per company, choosing its series from the company
        // context at the time of the call.
        var (repo, _) = Payments.Sahte<IFaturaGonderimRepository>.Kur((ad, _) => ad == nameof(IFaturaGonderimRepository.BaglanmamislarAsync)
            ? new List<FaturaBaglamaBekleyen> { new(CalismaFirmasiBaglami.Kod == "A" ? "TEK26" : "TKN26", 7, DateTime.Today, null) }
            : null);
        // Every send fails, so the document stays unbound in every round.
        _mikro.Gonder = _ => MikroFaturaGonderSonuc.Hata("Bağlanamadı.");
        var servis = new FaturaBaglamaService(new ServiceCollection().AddSingleton(repo).AddSingleton<IMikroApiClient>(_mikro).BuildServiceProvider(),
            NullLogger<FaturaBaglamaService>.Instance, new KritikIsSayaci());

        // Eleven rounds per company, alternating A and B; 20 calls in total means the eleventh
        // round of each company makes no call.
        for (var tur = 0; tur <= 10; tur++)
            foreach (var firma in new[] { "A", "B" })
                using (CalismaFirmasiBaglami.Kullan(firma))
                    await servis.KosAsync(default);

        // Öbür firmanın turu sayacı silmez: her firmanın takılı belgesi on çağrıdan sonra bırakılır.
        Assert.Equal(20, _mikro.Gonderilenler.Count);
    }
}
