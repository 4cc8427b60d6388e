using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Tests.Invoices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class KilitCozucuTests
{
    /// <summary>
    /// Returns the same decision whatever kur is, so only the service's follow-up work is tested.
    /// </summary>
    private sealed class SahteCozucu(KilitCozumu sonuc) : IKilitCozucuRepository
    {
        public Task<KilitCozumu> CozAsync(bool kur, CancellationToken ct = default) => Task.FromResult(sonuc);
    }

    [Fact]
    public async Task Oldurulen_kilitten_sonra_gibe_gitmis_belge_mutabakatla_gonderildi_yazilir()
    {
        var kuyruk = new SahteKuyruk();
        // A queued row that has a UUID but is left in HATA status.
        kuyruk.UuidliSatirlar.Add(new FaturaUuidKaydi(7, "TEK26", 42, "uuid-42", "HATA", null));
        var mikro = new SahteMikro();
        var servisler = new ServiceCollection()
            .AddSingleton<IKilitCozucuRepository>(new SahteCozucu(new KilitCozumu(KilitCozumu.KararOlduruldu, HedefSpid: 54)))
            .AddSingleton<IFaturaKuyrukRepository>(kuyruk)
            .AddSingleton<IFaturaGonderimRepository>(new SahteGonderimRepo(FaturaGonderimPlaniTests.Durum()) { GibNo = "TEK2026000000042" })
            .AddSingleton<IMikroApiClient>(mikro)
            .BuildServiceProvider();

        await new KilitCozucuService(servisler, NullLogger<KilitCozucuService>.Instance, new KritikIsSayaci()).KosAsync(CancellationToken.None);

        // After the killed lock, row 7 must be written GONDERILDI with the GIB number from the
        // sending repository. Exactly one send must also be recorded on Mikro for the same
        // document.
        Assert.Equal([(7L, "GONDERILDI", (string?)"TEK2026000000042")], kuyruk.Yazilanlar);
        Assert.Equal([("TEK26", 42, 2)], mikro.Gonderilenler);
    }

    [Fact]
    public void Betik_ayristirilir_ve_kopyalanir()
    {
        // Reads the script from the build output, so the test also fails when the file is not
        // copied there. Each parse error is reported with its line and message.
        var yol = Path.Combine(AppContext.BaseDirectory, "sql", "kilit_cozucu.sql");
        new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StringReader(File.ReadAllText(yol)), out var hatalar);
        Assert.True(hatalar.Count == 0, string.Join("; ", hatalar.Select(h => h.Line + ": " + h.Message)));
    }
}
