using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Tests.Payments;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Reflection;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

public class CariAcmaServiceTests
{
    private static (CariAcmaService Servis, List<CariAcmaGirdisi> Acilan) Kur(string? oncekiKod = null)
    {
        var acilan = new List<CariAcmaGirdisi>();
        // Each repository call is answered by method name. A non-null oncekiKod makes the request
        // id already known. CariAcAsync records its input so a test can prove no account was
        // opened.
        var (repo, _) = Sahte<ICariAcmaRepository>.Kur((ad, a) => ad switch
        {
            "IstekKimligiIleCariKoduAsync" => oncekiKod,
            "VknEslesmeleriAsync" => (IReadOnlyList<CariVknEslesmesiDto>)[],
            "PlasiyerAdlariAsync" => (IReadOnlyList<string>)["K02", "R006"],
            "CariAcAsync" => Ac((CariAcmaGirdisi)a[0]!),
            _ => null,
        });
        string Ac(CariAcmaGirdisi g) { acilan.Add(g); return "120.06.0001"; }
        var (kapsam, _) = Sahte<IAuthScopeService>.Kur((_, _) => null);
        return (new CariAcmaService(repo, kapsam, NullLogger<CariAcmaService>.Instance), acilan);
    }

    /// <summary>
    /// Values are loose on purpose (spaces, lower case, one-digit plate, +90 prefix) so the first
    /// test can check what they become.
    /// </summary>
    private static CariAcmaIstek Istek() => new()
    {
        IstekKimligi = Guid.NewGuid().ToString(), VknTckn = "123 456 7890", Unvan = "ÖRNEK YAPI LTD. ŞTİ.",
        PlakaKodu = "6", Il = "ankara", Ilce = "Çankaya", Adres = "Atatürk Bulvarı 1", PostaKodu = "06 100",
        VdaireAdi = "Kavaklıdere", GrupKodu = "pesin", OdemePlanGun = 30, TemsilciKodu = "k02",
        Telefon = "+90 532 123 45 67", EFaturaMukellefi = true,
    };

    [Fact]
    public async Task Gecerli_istek_normalize_edilip_acilir_uyarilar_doner()
    {
        var (servis, acilan) = Kur();
        var sonuc = await servis.CariAcAsync(Istek(), 1, "ali", mikroKullaniciNo: 5, zorunluTemsilciKodu: null);

        Assert.Equal("120.06.0001", sonuc.CariKod);
        var g = acilan.Single();
        Assert.Equal(("06", "ANKARA", "ÇANKAYA"), (g.Plaka, g.Il, g.Ilce));
        Assert.Equal(("5321234567", "06100", "1234567890"), (g.Telefon, g.PostaKodu, g.VknTckn));
        // The payment plan day count turns into a negative plan number: 30 gives -30.
        Assert.Equal(("PEŞİN", -30, "K02"), (g.GrupKodu, g.OdemePlanNo, g.TemsilciKodu));
        Assert.Contains(sonuc.Uyarilar, u => u.Contains("PEŞİN"));
        Assert.Contains(sonuc.Uyarilar, u => u.Contains("e-Fatura etiketi boş"));
    }

    [Fact]
    public async Task Tekrarlanan_istek_yeni_cari_acmaz()
    {
        var (servis, acilan) = Kur(oncekiKod: "120.06.0009");
        var sonuc = await servis.CariAcAsync(Istek(), 1, "ali", 5, null);
        Assert.Equal("120.06.0009", sonuc.CariKod);
        Assert.Empty(acilan);
    }

    [Theory]
    [InlineData("IstekKimligi", "yok")]
    [InlineData("PlakaKodu", "82")]
    [InlineData("Unvan", "ALİ VELİ")]
    [InlineData("Telefon", "532 12")]
    [InlineData("GrupKodu", "kredi")]
    [InlineData("TemsilciKodu", "X99")]
    public async Task Hatali_girdi_acmadan_reddedilir(string alan, string deger)
    {
        var (servis, acilan) = Kur();
        var istek = Istek();
        // Every theory value is a string, so only string properties can be named here.
        typeof(CariAcmaIstek).GetProperty(alan)!.SetValue(istek, deger);
        await Assert.ThrowsAsync<GecersizCariAcmaIstegiException>(() => servis.CariAcAsync(istek, 1, "ali", 5, null));
        Assert.Empty(acilan);
    }

    [Fact]
    public void Yazma_sqli_sirket_turunu_ve_vergi_dairesi_kodunu_yazar_vergi_kimlik_noya_dokunmaz()
    {
        // This reads the private static field by name, so renaming it breaks this test.
        var sql = (string)typeof(CariAcmaRepository).GetField("YazmaSql", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.Contains("cari_sirket_turu = @sirketTuru", sql);
        Assert.Contains("cari_vergidairekodu = @vdaireKodu", sql);
        Assert.DoesNotContain("cari_VergiKimlikNo", sql);
        // The statement is parsed offline, and any syntax error fails the test.
        new TSql160Parser(initialQuotedIdentifiers: true).Parse(new StringReader(sql), out var hatalar);
        Assert.Empty(hatalar);
    }
}
