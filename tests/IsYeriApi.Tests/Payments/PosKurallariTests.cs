using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Payments;

public sealed class PosKurallariTests
{
    private static BinAralikSonucRow Aralik(int banka = 1, int kategori = 1, string kategoriAd = "CREDIT", bool aktif = true)
        => new("Ziraat", "ZIRAAT", "VISA", kategoriAd, "Bankkart", "ziraat.png", aktif, banka, kategori);

    [Fact]
    public void Bin_karari_banka_ve_kategori_belirsizliginde_taksit_kapali()
    {
        // An eight-digit query with the flag set is recognised even with several banks and
        // categories. The logo name gets the logo_banka/ prefix.
        var tam = PosService.BinKarariVer("45436012", true, Aralik(banka: 3, kategori: 2), null);
        Assert.True(tam.Taninan);
        Assert.True(tam.TaksitYapilabilir);
        Assert.Equal("logo_banka/ziraat.png", tam.LogoUrl);

        // A six-digit query whose range row reports more than one bank is not recognised and gets
        // no installments.
        var cokBanka = PosService.BinKarariVer("454360", false, Aralik(banka: 2), "VISA");
        Assert.False(cokBanka.Taninan);
        Assert.False(cokBanka.TaksitYapilabilir);

        Assert.False(PosService.BinKarariVer("454360", false, Aralik(kategori: 2), null).TaksitYapilabilir);
        // Debit cards and inactive ranges never allow installments.
        Assert.False(PosService.BinKarariVer("45436012", true, Aralik(kategoriAd: "DEBIT"), null).TaksitYapilabilir);
        Assert.False(PosService.BinKarariVer("45436012", true, Aralik(aktif: false), null).TaksitYapilabilir);
    }

    [Fact]
    public void Mutabakat_tutari_kurus_ya_da_lira_olarak_eslesir()
    {
        Assert.True(Pos3dMutabakatService.TutarEsitMi(125.50m, 125.50m));
        // The reported amount may be in kuruş, so 12550 matches 125.50.
        Assert.True(Pos3dMutabakatService.TutarEsitMi(12550m, 125.50m));
        // A two-kuruş difference is not a match.
        Assert.False(Pos3dMutabakatService.TutarEsitMi(125.52m, 125.50m));
    }

    [Fact]
    public void Portal_taksit_tavani_banka_ozel_yalniz_acquirer_ayniysa()
    {
        // The default cap is 6, with 9 for ZIRAAT. The dictionary compares case-insensitively.
        var kume = new PortalTaksitTavanKumesi(6,
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["ZIRAAT"] = 9 });
        // The bank-specific cap applies only when the acquirer is the same bank.
        Assert.Equal(9, kume.Coz("ziraat", acquirerOzel: true));
        Assert.Equal(6, kume.Coz("ziraat", acquirerOzel: false));
        // With no default and no entry, PortalTaksitTavani.Varsayilan is used.
        Assert.Equal(PortalTaksitTavani.Varsayilan, new PortalTaksitTavanKumesi(null, new Dictionary<string, int>()).Coz("X", true));
        // Kirp returns the smaller value but never more than 9, even when both arguments are 12.
        Assert.Equal(3, PortalTaksitTavani.Kirp(9, 3));
        Assert.Equal(9, PortalTaksitTavani.Kirp(12, 12));
    }

    [Fact]
    public void Portal_makbuz_turu_cinsiye_cozulur()
    {
        // A missing kind falls back to 19. Text is trimmed and matched regardless of case.
        Assert.True(PortalMakbuzTuru.Coz(null, out var kart));
        Assert.Equal(19, kart);
        Assert.True(PortalMakbuzTuru.Coz(" Cek ", out var cek));
        Assert.Equal(1, cek);
        Assert.False(PortalMakbuzTuru.Coz("havale", out _));
    }

    [Fact]
    public void Bkm_kaydi_sekiz_haneye_tamamlanir_gecersizi_atlanir()
    {
        // Four-digit prefixes are padded to eight digits, zeros for the minimum and nines for the
        // maximum. A reversed range and a non-numeric EFT code are dropped.
        var satirlar = BkmBinService.Normalize(new List<BkmBinService.BkmBinKayit>
        {
            new("7922", "7922", "AC", "46", " Ziraat ", "Bankkart", 16),
            new("5417", "5416", "B", "12", "X", null, 16),
            new("4543", "4543", "A", "yok", "Y", null, 16),
        });
        var s = Assert.Single(satirlar);
        Assert.Equal((79220000, 79229999), (s.BinMin, s.BinMax));
        Assert.Equal("VISA", s.KartSemasi);
        Assert.Equal(46, s.BankaEftKod);
        // A prefix too short to pad yields null.
        Assert.Null(BkmBinService.Sekiz("123", '0'));
    }
}

public sealed class MakbuzSaticiKoduTests
{
    [Fact]
    public void Once_carinin_temsilcisi_sonra_kesenin_tek_kodu()
    {
        // The customer's own representative wins and is trimmed. A customer issuer gets an empty
        // code.
        Assert.Equal("T1", MakbuzSaticiKodu.Coz(" T1 ", new MakbuzKeseni("plasiyer", "P1", null)));
        Assert.Equal("", MakbuzSaticiKodu.Coz(null, new MakbuzKeseni("Musteri", "P1", null)));
        // Duplicate codes are merged regardless of case, so a single code remains.
        Assert.Equal("P1", MakbuzSaticiKodu.Coz("", new MakbuzKeseni("plasiyer", "P1, p1", "K1")));
        // With several distinct codes, the issuer's fallback code is used, or empty when there is
        // none.
        Assert.Equal("K1", MakbuzSaticiKodu.Coz("", new MakbuzKeseni("mudur", "P1,P2", "K1")));
        Assert.Equal("", MakbuzSaticiKodu.Coz("", new MakbuzKeseni("mudur", "P1,P2", null)));
        // Codes are cut to 25 characters.
        Assert.Equal(25, MakbuzSaticiKodu.Coz(new string('x', 30), null).Length);
    }
}
