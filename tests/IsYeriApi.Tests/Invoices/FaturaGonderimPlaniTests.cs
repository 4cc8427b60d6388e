using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class FaturaGonderimPlaniTests
{
    /// <summary>Gönderilebilir bir belge: serideki 42. belge, önceki gönderilmiş ve numarası bağlı.</summary>
    internal static FaturaGonderimDurumu Durum() => new(
        Bulundu: true, Seri: "TEK26", Sira: 42, Tarih: new DateTime(2026, 3, 10), Efr: false, Iptal: false,
        OncekiSira: 41, OncekiTarih: new DateTime(2026, 3, 9), OncekiEfr: true, SubeNo: null, GibNo: null,
        OncekiGibNo: "TEK2026000000041", EFaturaKaydiVar: true, SonGibSira: 41, CariKod: "120.01.0001",
        AliciAdresiVar: true, AliciPostaKoduVar: true, EFaturaBelgesi: true, AliciAliasVar: true, EBelgeTuru: null);

    /// <summary>
    /// Each entry changes exactly one field of the passing baseline, so every blocker is tested on
    /// its own; the keys are the strings used in the InlineData below.
    /// </summary>
    private static readonly Dictionary<string, Func<FaturaGonderimDurumu, FaturaGonderimDurumu>> Degisiklikler = new()
    {
        ["bulunamadi"] = d => d with { Bulundu = false },
        ["seriDisi"] = d => d with { Seri = "ABC26" },
        ["iptal"] = d => d with { Iptal = true },
        ["gonderilmis"] = d => d with { Efr = true },
        ["kayitYok"] = d => d with { EFaturaKaydiVar = false },
        ["adresYok"] = d => d with { AliciAdresiVar = false },
        ["aliasYok"] = d => d with { AliciAliasVar = false },
        ["fisYok"] = d => d with { Fis = new FaturaFisOzeti(0, 0m, 0m, 1000m, 200m) },
        ["oncekiGitmedi"] = d => d with { OncekiEfr = false },
        ["oncekiNumarasiz"] = d => d with { OncekiGibNo = null },
        ["gibKaymis"] = d => d with { SonGibSira = 39 },
        ["tarihGeri"] = d => d with { OncekiTarih = new DateTime(2026, 3, 11) },
    };

    [Fact]
    public void Sorunsuz_belge_gonderilebilir()
    {
        var karar = FaturaGonderimPlani.Karar(Durum());
        Assert.True(karar.Gonderilebilir);
        Assert.Equal(FaturaGonderimEngeli.Yok, karar.Engel);
    }

    /// <summary>
    /// A missing address and a missing alias both map to CariAdresiEksik.
    /// </summary>
    [Theory]
    [InlineData("bulunamadi", FaturaGonderimEngeli.BelgeYok)]
    [InlineData("seriDisi", FaturaGonderimEngeli.SeriKapsamDisi)]
    [InlineData("iptal", FaturaGonderimEngeli.Iptal)]
    [InlineData("gonderilmis", FaturaGonderimEngeli.ZatenGonderildi)]
    [InlineData("kayitYok", FaturaGonderimEngeli.EFaturaKaydiYok)]
    [InlineData("adresYok", FaturaGonderimEngeli.CariAdresiEksik)]
    [InlineData("aliasYok", FaturaGonderimEngeli.CariAdresiEksik)]
    [InlineData("fisYok", FaturaGonderimEngeli.MuhasebeFisiUyumsuz)]
    [InlineData("oncekiGitmedi", FaturaGonderimEngeli.OncekiGonderilmedi)]
    [InlineData("oncekiNumarasiz", FaturaGonderimEngeli.GibNoBekleniyor)]
    [InlineData("gibKaymis", FaturaGonderimEngeli.GibNoTutmuyor)]
    [InlineData("tarihGeri", FaturaGonderimEngeli.TarihGeriGidiyor)]
    public void Engel_gerekcesiyle_doner(string degisiklik, FaturaGonderimEngeli beklenen)
    {
        var karar = FaturaGonderimPlani.Karar(Degisiklikler[degisiklik](Durum()));
        Assert.False(karar.Gonderilebilir);
        Assert.Equal(beklenen, karar.Engel);
        Assert.False(string.IsNullOrWhiteSpace(karar.Gerekce));
    }

    [Fact]
    public void Gib_kaymasi_onayla_gecer_ve_gerekce_kaymayi_anlatir()
    {
        // The counter at 39 means GİB would assign 40 next, while the chain expects 42.
        var d = Durum() with { SonGibSira = 39 };
        var karar = FaturaGonderimPlani.Karar(d);
        Assert.StartsWith(FaturaGonderimPlani.GibNoTutmuyorOnek, karar.Gerekce);
        // The reason must name the number GİB would actually give, here TEK2026000000040.
        Assert.Contains("TEK2026000000040", karar.Gerekce);
        // The same state goes through only when the number shift is explicitly approved.
        Assert.True(FaturaGonderimPlani.Karar(d, numaraOnaylandi: true).Gonderilebilir);
    }

    [Fact]
    public void Baska_yilin_serisi_dogru_seriyi_soyler()
    {
        // The expected series comes from the document year, so a 2026 date expects TEK26.
        var karar = FaturaGonderimPlani.Karar(Durum() with { Seri = "TEK25" });
        Assert.Equal(FaturaGonderimEngeli.SeriKapsamDisi, karar.Engel);
        Assert.Contains("TEK26 serisinde", karar.Gerekce);
    }

    [Fact]
    public void Sube_serisi_uymayan_belge_durur()
    {
        // Branch 1 may use TEK or TEA, and branch 2 only TKN.
        var esleme = new FaturaSubeSeriEslemesi([new FaturaSubeSerisi(1, "Merkez", "TEK{YY}", "TEA{YY}"), new FaturaSubeSerisi(2, "Depo", "TKN{YY}", null)]);
        var seriler = new FaturaSeriKapsami(["TEK{YY}", "TEA{YY}", "TKN{YY}"], subeSeri: esleme);
        // A TEK26 document on branch 2 is out of its branch's series, even though TEK{YY} is in
        // the overall list.
        var karar = FaturaGonderimPlani.Karar(Durum() with { SubeNo = 2, EBelgeTuru = 1 }, seriler: seriler);
        Assert.Equal(FaturaGonderimEngeli.SubeSeriUyumsuz, karar.Engel);
        Assert.Contains("TKN26", karar.Gerekce);
        Assert.True(FaturaGonderimPlani.Karar(Durum() with { SubeNo = 1, EBelgeTuru = 1 }, seriler: seriler).Gonderilebilir);
    }

    [Fact]
    public void Kuyruk_karari_gecici_engelde_bekler_kalicida_durur()
    {
        // The queue splits plan blockers: a temporary one (previous not sent) becomes Bekle, and a
        // permanent one (wrong series) becomes Engelli.
        Assert.Equal(FaturaKuyrukAdimi.Gonder, FaturaKuyrukPlani.Karar(Durum()).Adim);
        Assert.Equal(FaturaKuyrukAdimi.ZatenGonderildi, FaturaKuyrukPlani.Karar(Durum() with { Efr = true }).Adim);
        Assert.Equal(FaturaKuyrukAdimi.IptalEdilmis, FaturaKuyrukPlani.Karar(Durum() with { Iptal = true }).Adim);
        Assert.Equal(FaturaKuyrukAdimi.Bekle, FaturaKuyrukPlani.Karar(Durum() with { OncekiEfr = false }).Adim);
        Assert.Equal(FaturaKuyrukAdimi.Engelli, FaturaKuyrukPlani.Karar(Durum() with { Seri = "ABC26" }).Adim);
        // GİB sayacı bilinmiyor: plan geçirir, kuyruk önceki belgenin numarasını bekler.
        var karar = FaturaKuyrukPlani.Karar(Durum() with { SonGibSira = null, OncekiGibNo = null });
        // With no GİB counter the plan has nothing to compare and lets the document through, but
        // the queue still waits until the previous document has a number.
        Assert.Equal(FaturaKuyrukAdimi.Bekle, karar.Adim);
        // The reason names the previous document as series-order, 41.
        Assert.Contains("TEK26-41", karar.Gerekce);
    }

    [Fact]
    public void Numara_onayi_yalniz_kaymada_verilir_ve_sayac_ilerleyince_duser()
    {
        var onaylar = new FaturaGibNoOnaylari();
        // Approval is refused when the numbers already line up, and nothing is stored.
        Assert.False(onaylar.Onayla(Durum(), "ali"));
        Assert.False(onaylar.Gecerli(Durum()));

        var kaymis = Durum() with { SonGibSira = 39 };
        Assert.True(onaylar.Onayla(kaymis, "ali"));
        // The approval is found whatever the series letter case.
        Assert.True(onaylar.Gecerli(kaymis with { Seri = "tek26" }));
        Assert.Equal("ali", onaylar.Onaylayan("TEK26", 42));
        // Once the counter moves (39 to 40) the stored approval no longer applies and a new one is
        // needed.
        Assert.False(onaylar.Gecerli(kaymis with { SonGibSira = 40 }));
    }

    [Fact]
    public void Otomatik_tekrar_yalniz_ilk_hatada_ve_gecikmeden_sonra()
    {
        // Times are UTC, and the row is a failed first attempt with no GİB number.
        var simdi = new DateTime(2026, 3, 10, 10, 0, 0, DateTimeKind.Utc);
        var satir = new FaturaKuyrukSatiri(1, "TEK26", 42, "HATA", null, 1, null, null, null, null, null, "x",
            "ali", simdi.AddMinutes(-10), null, simdi.AddMinutes(-6));
        // Six minutes since the last try is enough and four is not, so the retry delay lies
        // between the two.
        Assert.True(FaturaOtomatikTekrar.ZamaniGeldi(satir, simdi));
        Assert.False(FaturaOtomatikTekrar.ZamaniGeldi(satir with { SonDenemeT = simdi.AddMinutes(-4) }, simdi));
        Assert.False(FaturaOtomatikTekrar.ZamaniGeldi(satir with { DenemeSayisi = 2 }, simdi));
        // A row that already has a GİB number is never retried.
        Assert.False(FaturaOtomatikTekrar.ZamaniGeldi(satir with { GibNo = "TEK2026000000042" }, simdi));
    }

    private static IConfiguration Ayar(params (string, string)[] degerler) =>
        new ConfigurationBuilder().AddInMemoryCollection(degerler.Select(d => new KeyValuePair<string, string?>(d.Item1, d.Item2))).Build();

    [Fact]
    public void Gonderim_ayari_gecersiz_seride_ya_da_bozuk_sube_eslemesinde_kapanir()
    {
        // No configuration leaves sending open with no closing reason.
        Assert.Null(FaturaGonderimOptions.Oku(null).KapaliNedeni);

        // One invalid template closes sending for every series and leaves no templates, not only
        // the bad one.
        var gecersiz = FaturaGonderimOptions.Oku(Ayar(("FaturaGonderim:Seriler:0", "TEK{YY}"), ("FaturaGonderim:Seriler:1", "AB{YY}")));
        Assert.Empty(gecersiz.Sablonlar);
        Assert.Contains("AB{YY}", gecersiz.KapaliNedeni);

        // The same branch listed twice closes sending.
        var ciftSube = FaturaGonderimOptions.Oku(Ayar(("FaturaGonderim:Seriler:0", "XYZ{YY}"),
            ("FaturaGonderim:SubeSeri:0:Sube", "1"), ("FaturaGonderim:SubeSeri:0:EFatura", "XYZ{YY}"),
            ("FaturaGonderim:SubeSeri:1:Sube", "1"), ("FaturaGonderim:SubeSeri:1:EArsiv", "XYA{YY}")));
        Assert.Contains("iki kez", ciftSube.KapaliNedeni);

        var acik = FaturaGonderimOptions.Oku(Ayar(("FaturaGonderim:Seriler:0", "XYZ{YY}")));
        Assert.Null(acik.KapaliNedeni);
        // {YY} becomes the last two digits of the year: 2026 gives XYZ26.
        Assert.Equal(["XYZ26"], acik.YilinSerileri(2026));
        // Configured series replace the default scope, so the baseline TEK26 is out of scope.
        Assert.Equal(FaturaGonderimEngeli.SeriKapsamDisi, FaturaGonderimPlani.Karar(Durum(), seriler: acik).Engel);
    }
}
