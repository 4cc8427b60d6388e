using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class EIrsaliyePlaniTests
{
    private static readonly DateTime Simdi = new(2026, 3, 10, 10, 0, 0);

    /// <summary>
    /// The default is two days old, so it is past a 24-hour maturity window.
    /// </summary>
    private static EIrsaliyeAday Aday(int sira, int gunOnce = 2) => new(sira, Simdi.AddDays(-gunOnce), $"u{sira}", "120.01", AliciUnvan2: "ALICI");

    [Fact]
    public void Yalniz_barajdan_itibaren_olgun_zincir_tavana_kadar_gider()
    {
        var bekleyenler = new[] { Aday(4), Aday(7), Aday(5), Aday(6, gunOnce: 0), Aday(8) };
        // Barrier 5 excludes sequence 4; sequence 6 is only a few hours old.
        var karar = EIrsaliyeGonderimPlani.Sec(bekleyenler, barajSira: 5, olgunlasmaSaat: 24, partiTavani: 10, Simdi);

        // 6 olgunlaşmadı: zincir 5'te durur, arkasındaki olgun 7 ve 8 bekler.
        Assert.Equal([5], karar.Gonderilecekler.Select(a => a.Sira));
        Assert.Equal(2, karar.BeklemedeKalanOlgun);
        Assert.Null(karar.Engel);

        // The batch cap of 2 stops the chain at 6 and sets TavanaTakildi.
        var tavan = EIrsaliyeGonderimPlani.Sec([Aday(5), Aday(6), Aday(7)], 5, 24, partiTavani: 2, Simdi);
        Assert.True(tavan.TavanaTakildi);
        Assert.Equal([5, 6], tavan.Gonderilecekler.Select(a => a.Sira));
    }

    [Fact]
    public void Sira_kapisi_bosluk_bildirir_hizasi_bozuk_seride_durur()
    {
        // The last GIB sequence is 4 and the next candidate is 6, so 5 is reported as the gap to
        // fill.
        var bosluk = EIrsaliyeGonderimPlani.Sec([Aday(6)], 5, 24, 10, Simdi, sonGibSira: 4, seriNumaralari: [new IrsaliyeNo(6, Simdi.AddDays(-2), false)]);
        Assert.Equal(5, bosluk.DoldurulacakBosluk);
        Assert.Empty(bosluk.Gonderilecekler);

        // Series number 5 recorded with GIB sequence 7 is out of alignment and blocks sending.
        var kayik = EIrsaliyeGonderimPlani.Sec([Aday(5)], 5, 24, 10, Simdi, sonGibSira: 4, seriNumaralari: [new IrsaliyeNo(5, Simdi.AddDays(-2), false, GibSira: 7)]);
        Assert.StartsWith("HİZA BOZUK", kayik.Engel);
    }

    [Fact]
    public void Sematron_ya_da_tarih_engeli_butun_partiyi_durdurur()
    {
        // One blocked candidate stops the whole batch, including the clean sequence 5.
        var engelli = Aday(6) with { TasimaBilgisiYok = true };
        var karar = EIrsaliyeGonderimPlani.Sec([Aday(5), engelli], 5, 24, 10, Simdi);
        Assert.Empty(karar.Gonderilecekler);
        Assert.Contains("Evrak 6", karar.Engel);

        // A shipment date before the document date is a blocking error.
        var tarih = Aday(5) with { IrsaliyeTarihi = Simdi, SevkTarihi = Simdi.AddDays(-1) };
        Assert.Contains("sevk tarihi", EIrsaliyeGonderimPlani.SematronEngeli(tarih));
    }

    [Fact]
    public void Baraj_yil_donunde_yeni_seriye_yalniz_eski_seri_bitince_devreder()
    {
        Assert.Equal("IRS26", EIrsaliyeBarajDevri.YeniSeri("IRS25", 2026));
        Assert.Null(EIrsaliyeBarajDevri.YeniSeri("IRS26", 2026));
        // Devreder only when nothing pending remains at or above the old barrier and no old record
        // is unlinked. Sequence 3 is below 5.
        Assert.True(EIrsaliyeBarajDevri.Devredilir([Aday(3)], eskiBaraj: 5, eskiBaglanmamis: 0, yeniBekleyen: 2));
        Assert.False(EIrsaliyeBarajDevri.Devredilir([Aday(5)], 5, 0, 2));
        Assert.False(EIrsaliyeBarajDevri.Devredilir([], 5, eskiBaglanmamis: 1, 2));
    }
}
