using System.Net;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Tests.Payments;
using IsYeriApi.Tests.Stock;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class GelenBelgeTests
{
    private const string Ubl = """
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                 xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
                 xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2">
          <cbc:ID>ABC2026000000012</cbc:ID>
          <cbc:IssueDate>2026-03-09</cbc:IssueDate>
          <cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>
          <cac:InvoiceLine/><cac:InvoiceLine/>
          <cac:LegalMonetaryTotal><cbc:PayableAmount currencyID="TRY">1234.50</cbc:PayableAmount></cac:LegalMonetaryTotal>
        </Invoice>
        """;

    [Fact]
    public void Ubl_ozeti_cikarilir_bozuk_xml_null_doner()
    {
        var ozet = GelenBelgeXmlOzetleyici.Ozetle(Ubl)!;
        Assert.Equal(new GelenBelgeXmlOzet("ABC2026000000012", "2026-03-09", 1234.50m, "TRY", 2), ozet);
        // A truncated XML yields null rather than an exception.
        Assert.Null(GelenBelgeXmlOzetleyici.Ozetle("<Invoice"));
    }

    [Fact]
    public void Defterde_islenmis_taslak_belge_no_ya_da_tekil_tarih_tutarla_eslesir()
    {
        var tarih = new DateOnly(2026, 3, 9);
        // u2 matches with an amount gap of 0.04.
        var taslaklar = new List<IslenmisFaturaEslestirici.TaslakFatura>
        {
            new("u1", "1234567890", "ABC2026000000012", tarih, 100m),
            new("u2", "1234567890", null, tarih, 200m),
            new("u3", "1234567890", null, tarih, 300.00m),
            new("u4", "1234567890", null, tarih, 300.03m),
        };
        // The document number match ignores case: the entry's lowercase number matches u1.
        var defter = new List<IslenmisFaturaEslestirici.DefterFaturasi>
        {
            new("1234567890", "320.01", "A", 1, tarih, 100m, "abc2026000000012"),
            new("1234567890", "320.01", "A", 2, tarih, 200.04m, null),
            new("1234567890", "320.01", "A", 3, tarih, 300.02m, null),
        };
        var (islenmis, eslesmeler) = IslenmisFaturaEslestirici.Esle(taslaklar, defter);
        Assert.Equal(["u1", "u2"], islenmis.OrderBy(u => u));
        // Matches report their rule, and the document number rule comes first.
        Assert.Equal(["belge no", "tarih+tutar"], eslesmeler.Select(e => e.Kural));
    }

    /// <summary>
    /// Serves queued pages in order; a request beyond the queue throws, so the test also limits the
    /// call to two pages.
    /// </summary>
    private sealed class SiraliSayfalar(Queue<string> sayfalar) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(sayfalar.Dequeue()) });
    }

    /// <summary>
    /// The first record can be given an empty guid.
    /// </summary>
    private static string Sayfa(int adet, bool guidsizIle = false)
        => "{\"result\":[{\"IsError\":false,\"Data\":{\"list\":[" + string.Join(",", Enumerable.Range(0, adet)
            .Select(i => $"{{\"guid\":\"{(guidsizIle && i == 0 ? "" : $"g{i}")}\"}}")) + "]}}]}";

    [Fact]
    public async Task Gelen_liste_guidsiz_kayitli_dolu_sayfadan_sonra_da_sayfalanir()
    {
        // Page one holds 100 records, one without a guid, and page two holds 1.
        var istemci = new HttpClient(new SiraliSayfalar(new Queue<string>([Sayfa(100, guidsizIle: true), Sayfa(1)])));
        var ayar = new MikroApiOptions { Aktif = true, BaseUrl = "http://127.0.0.1:5091", ApiKey = "k", FirmaKodu = "F1", CalismaYili = "2026", KullaniciKodu = "u", Sifre = "s" };
        var mikro = new MikroApiClient(Sahte<IHttpClientFactory>.Kur((_, _) => istemci).Nesne, new SabitAyar<MikroApiOptions>(ayar),
            new MemoryCache(new MemoryCacheOptions()), NullLogger<MikroApiClient>.Instance);

        var sonuc = await mikro.GelenFaturaListesiAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));

        Assert.True(sonuc.Basarili);
        // 99 + 1 = 100: a page counts as full by its raw count, so dropping the guidless record
        // does not stop paging.
        Assert.Equal(100, sonuc.Belgeler.Count);
    }
}
