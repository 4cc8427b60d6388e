using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.CekSenet;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>Çek görseli deposu ve portföy listesine görsel sayısının işlenmesi.</summary>
public sealed class CekGorselTests : IDisposable
{
    /// <summary>
    /// The store accepts this content and reports it as image/png. The three-byte array below is
    /// rejected.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2];
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _kok = Directory.CreateTempSubdirectory("cekgorsel").FullName;

    /// <summary>
    /// Recursive, because a test may leave image files behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_kok, recursive: true);

    [Fact]
    public async Task Gorsel_turu_ve_adedi_denetlenir_silinen_klasor_kalkar()
    {
        var depo = new CekGorselDeposu(_kok);
        // CekAnahtari accepts GUID text and rejects values that contain path segments.
        Assert.True(CekGorselDeposu.CekAnahtari("6F9619FF-8B86-D011-B42D-00CF4FC964FF", out var anahtar));
        Assert.False(CekGorselDeposu.CekAnahtari("../x", out _));

        Assert.Equal("Desteklenmeyen dosya tipi. (jpg/png/webp)", (await depo.EkleAsync(anahtar, new byte[] { 1, 2, 3 })).hata);
        var (dto, _) = await depo.EkleAsync(anahtar, Png);
        Assert.Equal("image/png", dto!.Mime);
        // Starts at 1 because one image is already stored, so the loop fills the check up to
        // CekBasinaMaxAdet. The next add must fail.
        for (var i = 1; i < CekGorselDeposu.CekBasinaMaxAdet; i++) await depo.EkleAsync(anahtar, Png);
        Assert.NotNull((await depo.EkleAsync(anahtar, Png)).hata);

        // An image id with relative path parts is refused, not resolved.
        Assert.False(depo.Sil(anahtar, "../../x.png"));
        foreach (var g in depo.Liste(anahtar)) Assert.True(depo.Sil(anahtar, g.Id));
        // Deleting the last image also removes the check's folder.
        Assert.False(Directory.Exists(Path.Combine(_kok, anahtar)));
    }

    [Fact]
    public async Task Portfoy_satirina_gorsel_sayisi_yazilir()
    {
        var depo = new CekGorselDeposu(_kok);
        CekGorselDeposu.CekAnahtari("6F9619FF-8B86-D011-B42D-00CF4FC964FF", out var anahtar);
        await depo.EkleAsync(anahtar, Png);
        await depo.EkleAsync(anahtar, Png);

        // The second row has no Guid, so it cannot be matched to a folder and must report 0
        // images.
        var repo = Sahte<ICekSenetRepository>.Kur((_, _) => (IReadOnlyList<CekSenetDto>)
        [
            new CekSenetDto { Guid = "6F9619FF-8B86-D011-B42D-00CF4FC964FF" },
            new CekSenetDto { Guid = null },
        ]).Nesne;
        var liste = await new CekSenetService(repo, depo).GetPortfoyAsync();
        Assert.Equal(new[] { 2, 0 }, liste.Select(c => c.GorselSayisi));
    }
}
