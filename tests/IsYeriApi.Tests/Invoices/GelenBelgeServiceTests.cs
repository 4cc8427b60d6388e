using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Tests.Stock;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class GelenBelgeServiceTests
{
    /// <summary>
    /// Minimal UBL with only the fields the summary reads: number, issue date and payable amount.
    /// </summary>
    private static string Ubl(string no, decimal tutar, string doviz = "TRY") => $"""
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                 xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
                 xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2">
          <cbc:ID>{no}</cbc:ID><cbc:IssueDate>2026-03-09</cbc:IssueDate>
          <cac:LegalMonetaryTotal><cbc:PayableAmount currencyID="{doviz}">{tutar:0.00}</cbc:PayableAmount></cac:LegalMonetaryTotal>
        </Invoice>
        """;

    /// <summary>
    /// Registers the list entry and its UBL under a new UUID, and returns the UUID so a test can
    /// mark or delay it.
    /// </summary>
    private static string Ekle(SahteMikro mikro, string vkn, string tip, string no, decimal tutar, string doviz = "TRY")
    {
        var uuid = Guid.NewGuid().ToString();
        mikro.GelenFaturalar.Add(new(uuid, "z", tip, no, "TICARIFATURA", vkn, "TEDARİKÇİ", "", ""));
        mikro.Xmller[uuid] = Ubl(no, tutar, doviz);
        return uuid;
    }

    private static GelenBelgeService Servis(SahteMikro mikro, SahteGelenBelgeRepo repo, MikroApiOptions? ayar = null) =>
        new(mikro, repo, new MemoryCache(new MemoryCacheOptions()), NullLogger<GelenBelgeService>.Instance,
            new SabitAyar<MikroApiOptions>(ayar ?? new MikroApiOptions()));

    [Fact]
    public async Task Taslaklar_islenmis_ve_defterdekiler_dusulerek_cari_bakiyesine_yansir()
    {
        var mikro = new SahteMikro();
        var repo = new SahteGelenBelgeRepo();
        repo.Cariler.Add(new("1111111111", "120.01", "BİR", "P1"));
        repo.Cariler.Add(new("2222222222", "120.02", "İKİ", "P2"));
        var islenmis = Ekle(mikro, "1111111111", "SATIS", "AAA2026000000001", 100m);
        Ekle(mikro, "1111111111", "SATIS", "AAA2026000000002", 200m);   // defterde belge no ile işlenmiş
        Ekle(mikro, "1111111111", "SATIS", "AAA2026000000003", 300m);   // taslak
        Ekle(mikro, "1111111111", "IADE", "AAA2026000000004", 50m);     // taslak iade: ters yönde
        Ekle(mikro, "2222222222", "SATIS", "BBB2026000000001", 70m);    // başka temsilcinin taslağı
        Ekle(mikro, "3333333333", "SATIS", "CCC2026000000001", 40m);    // carisi yok: atlanır
        Ekle(mikro, "1111111111", "SATIS", "AAA2026000000005", 10m, "EUR"); // dövizli: atlanır
        // This UUID is reported as already processed in the ERP.
        repo.Beklemeyenler.Add(islenmis);
        // The booked purchase carries the document number of 002, so 002 counts as processed.
        repo.Defter.Add(new("1111111111", "320.01", "A", 1, new DateTime(2026, 3, 9), 200m, "AAA2026000000002"));
        var servis = Servis(mikro, repo);

        // The sales rep filter ignores case ("p1" matches P1); the list still shows all five of
        // that supplier's documents.
        var liste = await servis.ListeleAsync(MikroGelenBelgeTuru.Fatura, "p1", yenile: true);
        Assert.True(liste.Basarili);
        Assert.Equal(5, liste.Yanit!.Belgeler.Count);
        Assert.All(liste.Yanit.Belgeler, b => Assert.Equal("120.01", b.CariKod));

        // For 120.01 only 003 and 004 remain: 300 - 50 = 250 from two documents, since a return
        // counts the other way.
        var toplam = await servis.CariTaslakToplamlariAsync(null);
        Assert.Equal([("120.01", 250m, 2), ("120.02", 70m, 1)], toplam.Toplamlar.Select(t => (t.CariKod, t.Tutar, t.Adet)));
        // Skipped are the one with no matching account and the EUR one.
        Assert.Equal(2, toplam.AtlananSayisi);

        var plasiyerin = await servis.TaslakBakiyeEtkileriAsync("P2");
        // The effect date is the UBL issue date.
        Assert.Equal([("120.02", new DateOnly(2026, 3, 9), 70m)], plasiyerin.Etkiler.Select(e => (e.CariKod, e.Tarih, e.Tutar)));

        var carinin = await servis.CariTaslakFaturalarAsync("120.01");
        // Per account, the EUR draft is listed even though it stays out of the totals; 001 and 002
        // are not.
        Assert.Equal(["AAA2026000000003", "AAA2026000000004", "AAA2026000000005"], carinin.Yanit!.Belgeler.Select(b => b.BelgeNo).OrderBy(n => n));
    }

    [Fact]
    public async Task Mikro_yapilandirilmamissa_liste_kapali_etki_yok()
    {
        var mikro = new SahteMikro { Kullanilabilir = false };
        var servis = Servis(mikro, new SahteGelenBelgeRepo());
        // Without a usable Mikro client the result is Yapilandirilmamis, not an error.
        Assert.Equal(MikroBelgeDurum.Yapilandirilmamis, (await servis.CariTaslakFaturalarAsync("120.01")).Durum);
        // Cache warm-up does nothing and reports 0.
        Assert.Equal(0, await servis.OnbellegiIsitAsync());
    }

    [Fact]
    public async Task Liste_ozetlemeyi_butce_dolunca_birakir_kalani_sayar()
    {
        var mikro = new SahteMikro();
        Ekle(mikro, "1111111111", "SATIS", "AAA2026000000001", 100m);
        // The second UBL is delayed one minute against a one-second summary budget.
        mikro.Gecikmeler[Ekle(mikro, "1111111111", "SATIS", "AAA2026000000002", 200m)] = TimeSpan.FromMinutes(1);
        var servis = Servis(mikro, new SahteGelenBelgeRepo(), new MikroApiOptions { OzetButcesiSaniye = 1 });

        var sure = System.Diagnostics.Stopwatch.StartNew();
        var liste = await servis.ListeleAsync(MikroGelenBelgeTuru.Fatura, null, yenile: true);
        // The budget must stop the wait instead of waiting out the delay.
        Assert.True(sure.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Equal(1, liste.Yanit!.OzetlenemeyenSayisi);
        // The unsummarised document is still listed, with a null amount, and is counted.
        Assert.Equal([100m, null], liste.Yanit.Belgeler.OrderBy(b => b.BelgeNo).Select(b => b.Tutar));
    }
}
