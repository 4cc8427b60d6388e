using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class FirmaKasesiTests
{
    [Fact]
    public void Firma_kasesi_once_firmanin_sonra_kurulumun_dosyasindan_cozulur()
    {
        var klasor = Directory.CreateTempSubdirectory("kase").FullName;
        // A null firm code gives the file name used for the whole installation.
        File.WriteAllBytes(Path.Combine(klasor, FirmaKasesi.DosyaAdi(KaseTuru.Imzali, null, "png")), [1]);
        File.WriteAllBytes(Path.Combine(klasor, FirmaKasesi.DosyaAdi(KaseTuru.Imzali, "DALREZA", "svg")), [1, 2]);

        // The firm code is trimmed and lowercased (" Dalreza " to "dalreza"), and the firm's own
        // file wins over the installation file.
        Assert.Equal(("svg", "dalreza"), FirmaKasesi.Coz(klasor, KaseTuru.Imzali, " Dalreza ") is { } f ? (f.Uzanti, f.FirmaKodu) : default);
        // An unknown firm falls back to the installation file.
        Assert.Equal("png", FirmaKasesi.Coz(klasor, KaseTuru.Imzali, "baska")?.Uzanti);
        // Yola girecek geçersiz kod kurulum geneli dosyaya düşer.
        Assert.Null(FirmaKasesi.FirmaKoduNormalle("../x"));
        // A code that would step out of the folder is dropped and treated like no firm code.
        Assert.Equal("png", FirmaKasesi.Coz(klasor, KaseTuru.Imzali, "../x")?.Uzanti);
        // There is no fallback from one stamp type to another.
        Assert.Null(FirmaKasesi.Coz(klasor, KaseTuru.Imza));
    }

    [Fact]
    public void Kase_dosyasi_bos_buyuk_ya_da_taninmayan_bicimse_reddedilir()
    {
        // Checks run in order: empty, over AzamiBayt, unsupported extension, content not matching
        // the stated type.
        Assert.False(FirmaKasesi.Dogrula([], "png", out var hata));
        Assert.Equal("Dosya boş.", hata);
        Assert.False(FirmaKasesi.Dogrula(new byte[FirmaKasesi.AzamiBayt + 1], "png", out _));
        Assert.False(FirmaKasesi.Dogrula([1, 2, 3], "gif", out hata));
        Assert.Contains("Desteklenmeyen", hata);
        // The content is inspected, so three arbitrary bytes fail even with a supported extension.
        Assert.False(FirmaKasesi.Dogrula([1, 2, 3], "png", out _));
    }
}
