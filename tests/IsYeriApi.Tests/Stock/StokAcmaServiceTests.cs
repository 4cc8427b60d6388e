using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Stok;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>Stok açma: seçeneklerin katalogdan türetilmesi ve isteğin yalnız sunulan seçeneklerle kabulü.</summary>
public class StokAcmaServiceTests
{
    /// <summary>
    /// Only the codes used in the tests are filled in; the rest are empty.
    /// </summary>
    private static readonly StokMuhasebeGrubu Grup = new()
    {
        Kod = "G20", Ad = "Ticari mal", MuhKod = "153", IadeMuhKod = "", YurtIciSatMuhKod = "600", SatIadeMuhKod = "",
        SatIskMuhKod = "", DalrezaIskMuhKod = "", SatMalMuhKod = "621", YurtDisiSatMuhKod = "", IlaveMasMuhKod = "",
        YatirimTesMuhKod = "", DepSatMuhKod = "", DepSatMalMuhKod = "", BagOrtSatMuhKod = "", BagOrtSatIadeMuhKod = "",
        BagOrtSatIskMuhKod = "", SatFiyFarkMuhKod = "", YurtDisiSatMalMuhKod = "", BagOrtSatMalMuhKod = "",
        SifirBedSatMalMuhKod = "", IhracKayitliSatMuhKod = "", IhracKayitliSatMalMuhKod = "",
    };

    private sealed class SahteRepo : IStokAcmaRepository
    {
        public StokAcmaGirdisi? Acilan;
        public Task<IReadOnlyDictionary<string, StokMuhasebeGrubu>> MuhasebeGruplariAsync(IReadOnlyCollection<string> kodlar, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyDictionary<string, StokMuhasebeGrubu>>(kodlar.Contains("G20") ? new Dictionary<string, StokMuhasebeGrubu> { ["G20"] = Grup } : []);
        // 1000 aktif kart: birim eşiği max(5, 10) = 10; KDV eşiği 10 kart.
        public Task<StokKatalogProfili> KatalogProfiliAsync(CancellationToken ct = default) => Task.FromResult(new StokKatalogProfili
        {
            AktifKartSayisi = 1000,
            Birimler = [new("ADET", 900), new("KG", 10), new("LT", 9)],
            VergiGruplari = [new(8, "G20", 300), new(8, "G99", 5), new(2, "G10", 9)],
        });
        public Task<string?> MevcutStokAdiAsync(string kod, CancellationToken ct = default) => Task.FromResult<string?>(kod == "A1" ? "Var olan" : null);
        public Task<string?> IstekKimligiIleStokKoduAsync(Guid istekKimligi, CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task<string> StokAcAsync(StokAcmaGirdisi girdi, CancellationToken ct = default)
        {
            Acilan = girdi;
            return Task.FromResult(girdi.Kod);
        }
    }

    private static StokAcmaService Servis(SahteRepo repo) =>
        new(repo, Microsoft.Extensions.Options.Options.Create(new StokOptions()), NullLogger<StokAcmaService>.Instance);

    private static StokAcmaIstek Istek(string kod = "  YENI   01 ", string birim = "adet", int kdv = 20, string? istek = null) =>
        new() { Kod = kod, Isim = " Yeni  ürün ", Birim = birim, KdvOrani = kdv, IstekKimligi = istek ?? Guid.NewGuid().ToString() };

    [Fact]
    public async Task Secenekler_katalogdan_esik_ustu_kullanimla_turetilir()
    {
        var s = await Servis(new SahteRepo()).SecenekleriCozAsync();
        // ADET (900) and KG (10) reach the threshold of 10. LT (9) falls just below it, so it is
        // not offered.
        Assert.Equal(["ADET", "KG"], s.Birimler);
        // Only the vergi group 8 entry for G20, on 300 cards, passes the 10-card threshold. G99
        // (5) and G10 (9) stay below it.
        Assert.Equal((20, (byte)8, "G20"), Assert.Single(s.Kdv));
    }

    [Fact]
    public async Task Istek_sadelestirilip_acilir_sunulmayan_secenek_reddedilir()
    {
        var repo = new SahteRepo();
        var sonuc = await Servis(repo).StokAcAsync(Istek(), 7, "ali", null);
        // The code is trimmed and inner whitespace runs collapse to one space. The unit is matched
        // case-insensitively and returned uppercased.
        Assert.Equal("YENI 01", sonuc.StokKod);
        Assert.Equal("ADET", sonuc.Birim);
        Assert.Single(sonuc.Uyarilar);
        Assert.Equal("Yeni ürün", repo.Acilan!.Isim);
        Assert.Equal((byte)8, repo.Acilan.VergiPntr);
        Assert.Equal((short)0, repo.Acilan.MikroKullaniciNo);

        var servis = Servis(repo);
        // Each is rejected: an empty GUID, a blank code, a 26-character code, LT (not offered) and
        // VAT 10 (not offered).
        foreach (var hatali in new[]
        {
            Istek(istek: Guid.Empty.ToString()),
            Istek(kod: "   "),
            Istek(kod: new string('K', 26)),
            Istek(birim: "LT"),
            Istek(kdv: 10),
        })
            await Assert.ThrowsAsync<GecersizStokAcmaIstegiException>(() => servis.StokAcAsync(hatali, 7, "ali", null));

        // The code is trimmed before lookup. A blank code returns null instead of a result.
        var musait = await servis.KodMusaitMiAsync(" A1 ");
        Assert.False(musait!.Musait);
        Assert.Equal("Var olan", musait.MevcutStokAdi);
        Assert.Null(await servis.KodMusaitMiAsync("  "));
    }
}
