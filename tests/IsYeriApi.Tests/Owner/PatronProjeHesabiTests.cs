using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Owner;

public class PatronProjeHesabiTests
{
    private static readonly PatronTarihAraligi.Aralik Aralik = new(new DateTime(2026, 1, 1), new DateTime(2026, 3, 31));
    private static readonly DateTime T = new(2026, 2, 1);
    private static readonly PatronProjeTanimiHam[] Tanimlar = [new("P1", "Blok A", 0, false, "MLY")];

    /// <summary>
    /// Type 63 sets the fifth argument to 0, and every other type sets it to 1.
    /// </summary>
    private static PatronProjeFaturaHam Fatura(string proje, int evrakTip, decimal tutar, bool iade = false, int cinsi = 6, string cari = "320.01")
        => new("F1", proje, evrakTip, iade, evrakTip == 63 ? 0 : 1, cinsi, tutar, T, 0, cari);

    [Fact]
    public void Ticari_proje_satis_gelir_alis_gider_iade_eksi_demirbas_haric()
    {
        // Cinsi 14 is in the excluded set, so that 900 row counts neither as expense nor toward
        // coverage.
        var dto = PatronProjeHesabi.KurTicari("F1", Tanimlar,
            [Fatura("P1", 63, 1000m), Fatura("P1", 63, 100m, iade: true), Fatura("P1", 0, 400m),
             Fatura("P1", 0, 900m, cinsi: 14), Fatura("", 0, 50m)],
            [], [], Aralik, 0, new HashSet<int> { 14 }, null);

        var p1 = Assert.Single(dto.Projeler, p => p.Kod == "P1");
        // Gelir is 1000 − 100 for the return, giving 900. Gider is only the 400, and Net is 900 −
        // 400 = 500.
        Assert.Equal((900m, 400m, 500m), (p1.Gelir, p1.Gider, p1.Net));
        Assert.Equal("Blok A", p1.Ad);
        // Projesiz fatura "(yok)" kovasında, sona sıralı; doluluk hariç tutulmayan faturalardan.
        Assert.True(dto.Projeler[^1].Kirilimsiz);
        // Four invoices remain after the exclusion, and three of them carry a project.
        Assert.Equal((3, 4), (dto.Doluluk[0].Dolu, dto.Doluluk[0].Toplam));
        Assert.Null(dto.GrupIciElenen);
    }

    [Fact]
    public void Ticari_proje_sirketler_arasi_faturayi_elenene_yazar()
    {
        // Accounts starting with "120.GR" count as intercompany for the two listed firms.
        var kural = PatronGrupIciKurali.Coz(new PatronKonsolideOptions { SirketlerArasiCariOnekleri = ["120.GR"] },
            [new CalismaFirmasi("F1", "Bir", "", ""), new CalismaFirmasi("F2", "İki", "", "")],
            PatronTicariSecenekleri.Coz(null));
        var dto = PatronProjeHesabi.KurTicari("F1", Tanimlar,
            [Fatura("P1", 63, 1000m), Fatura("P1", 63, 300m, cari: "120.GR.01")],
            [new PatronProjeCariHam("F1", "P1", 0, 70m, T, "120.GR.01")], [], Aralik, 0, new HashSet<int>(), kural);

        var p1 = Assert.Single(dto.Projeler);
        // The 300 intercompany sale goes to GrupIciGelir, not Gelir. The 70 group account balance
        // is removed, leaving CariBakiye at 0.
        Assert.Equal((1000m, 300m, 0m), (p1.Gelir, p1.GrupIciGelir, p1.CariBakiye));
        Assert.Equal(300m, dto.GrupIciElenen!.Fark);
        Assert.Equal(70m, dto.GrupIciElenen.Kalemler.Single(k => k.Anahtar == "cari_bakiye").Tutar);
    }

    [Fact]
    public void Muhasebe_proje_gelir_alacaktan_gider_borctan_satir_siniri_digerde_toplar()
    {
        PatronProjeFisiHam Fis(string proje, string hesap, decimal meblag) => new("F1", proje, hesap, 0, meblag, T);
        // "60" is income from the credit side, so −1000 reads as 1000. "63" and "77" are expense
        // from the debit side. With a row limit of 1, P2 goes into DigerKod, and its 102 account
        // fits neither list.
        var dto = PatronProjeHesabi.Kur("F1", Tanimlar,
            [Fis("P1", "600.01", -1000m), Fis("P1", "770.01", 300m), Fis("P2", "632.01", 50m), Fis("P2", "102.01", 999m)],
            [], [], Aralik, ["60"], ["63", "77"], 1, null);

        Assert.Equal(["P1", PatronProjeHesabi.DigerKod], dto.Projeler.Select(p => p.Kod));
        Assert.Equal((1000m, 300m), (dto.Projeler[0].Gelir, dto.Projeler[0].Gider));
        Assert.Equal(50m, dto.Projeler[1].Gider);
        Assert.Equal("muhasebe", dto.Kaynak);
    }
}
