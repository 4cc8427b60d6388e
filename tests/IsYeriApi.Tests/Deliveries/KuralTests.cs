using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Infrastructure.Repositories;
using Xunit;

namespace IsYeriApi.Tests.Deliveries;

public class AliasSecimiTests
{
    /// <summary>
    /// Steps in order: non-taxpayer, then an existing alias that matches a candidate ignoring the
    /// "urn:mail:" prefix and case, then no candidates, a single candidate, and a preference for
    /// the irsaliyepk box. Several such boxes fall back to the first one.
    /// </summary>
    [Theory]
    [InlineData(false, "", new[] { "a@x" }, AliasKararKodu.MukellefDegil, null)]
    [InlineData(true, "urn:mail:A@x", new[] { "a@x", "b@x" }, AliasKararKodu.Dokunma, null)]
    [InlineData(true, "", new string[0], AliasKararKodu.AdayYok, null)]
    [InlineData(true, "", new[] { "a@x" }, AliasKararKodu.TekAday, "a@x")]
    [InlineData(true, "", new[] { "a@x", "irsaliyepk@x" }, AliasKararKodu.IrsaliyeKutusu, "irsaliyepk@x")]
    [InlineData(true, "", new[] { "irsaliyepk@a", "irsaliyepk@b" }, AliasKararKodu.OtomatikIlk, "irsaliyepk@a")]
    public void Irsaliye_etiketi_adim_sirasiyla_secilir(bool mukellef, string mevcut, string[] adaylar, AliasKararKodu kod, string? yaz)
    {
        var karar = AliasSecimi.Sec(AliasTipi.EIrsaliye, mukellef, mevcut, adaylar);
        Assert.Equal(kod, karar.Kod);
        Assert.Equal(yaz, karar.Yaz);
    }

    [Fact]
    public void Efatura_karsi_tip_etiketini_tercih_eder_ve_bayat_degisimi_isaretler()
    {
        // E-invoice picks the candidate matching the counterpart type's alias. Replacing the
        // existing "eski@x" is flagged as a stale change.
        var karar = AliasSecimi.Sec(AliasTipi.EFatura, true, "eski@x", ["a@x", "b@x"], karsiTipAlias: "urn:mail:B@x");
        Assert.Equal(AliasKararKodu.KarsiTip, karar.Kod);
        Assert.Equal("b@x", karar.Yaz);
        Assert.True(karar.BayatDegisim);
    }
}

public class FiyatlamaBildirimKuraliTests
{
    private static readonly DateTime Ogle = new(2026, 3, 10, 12, 0, 0);

    [Fact]
    public void Sessiz_saatte_bildirim_ve_damga_yok()
    {
        // 22:00 falls in quiet hours, so neither a notification nor a new stamp is produced.
        var karar = FiyatlamaBildirimKurali.Ver(5, null, Ogle.AddHours(10), 1);
        Assert.Equal(FiyatlamaBildirimTuru.Yok, karar.Tur);
        Assert.Null(karar.YazilacakDamga);
    }

    [Fact]
    public void Ilk_gorus_sessiz_baslangic_artis_ve_gunluk_hatirlatma()
    {
        // First sighting with no stamp starts quietly with a Baslangic notification.
        Assert.Equal(FiyatlamaBildirimTuru.Baslangic, FiyatlamaBildirimKurali.Ver(3, null, Ogle, 1).Tur);

        // Stamp count 3 against current count 5 gives an increase of 2.
        var artis = FiyatlamaBildirimKurali.Ver(5, new FiyatlamaBildirimDamgasi(1, 3, null), Ogle, 1);
        Assert.Equal(FiyatlamaBildirimTuru.Artis, artis.Tur);
        Assert.StartsWith("2 yeni fatura", artis.Govde);

        var bugun = DateOnly.FromDateTime(Ogle);
        // Same count and already reminded today gives nothing; the last reminder being yesterday
        // gives the daily reminder.
        Assert.Equal(FiyatlamaBildirimTuru.Yok, FiyatlamaBildirimKurali.Ver(5, new FiyatlamaBildirimDamgasi(1, 5, bugun), Ogle, 1).Tur);
        Assert.Equal(FiyatlamaBildirimTuru.Hatirlatma, FiyatlamaBildirimKurali.Ver(5, new FiyatlamaBildirimDamgasi(1, 5, bugun.AddDays(-1)), Ogle, 1).Tur);
    }
}

public class IrsaliyeDuzenlemeTests
{
    [Fact]
    public void Duzenleme_satirlari_eski_satirlarin_tarihiyle_yazar()
    {
        // The rewritten lines take their date from the earliest existing line, not from now.
        Assert.Contains("DECLARE @gun datetime = (SELECT MIN(s.sth_tarih)", IrsaliyeRepository.DuzenleSilSql);

        var simdi = new DateTime(2026, 3, 12, 10, 30, 0);
        var gun = new DateTime(2026, 3, 10);
        var req = new IrsaliyeOlusturRequest { CariKod = "120.01", Satirlar = [new IrsaliyeOlusturSatir { StokKodu = "ST-1", Miktar = 2 }] };
        // The old document day goes into @gun, while @now carries the current time.
        using var cmd = IrsaliyeRepository.SatirKomutu(0, "IRS", 5, simdi, gun, req, 1, "P1", req.Satirlar, 3);
        Assert.Equal(gun, cmd.Parameters["@gun"].Value);
        Assert.Equal(simdi, cmd.Parameters["@now"].Value);
    }
}
