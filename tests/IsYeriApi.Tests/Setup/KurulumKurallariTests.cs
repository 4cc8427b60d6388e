using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class KurulumKurallariTests
{
    /// <summary>
    /// A completed setup keeps the wizard closed. A file not yet completed keeps it open even with
    /// a connection. With no file, it opens only when there is no connection string.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false)]
    [InlineData(true, false, true, true)]
    [InlineData(false, false, false, true)]
    [InlineData(false, false, true, false)]
    public void Sihirbaz_acik_mi(bool dosyaVar, bool tamamlandi, bool baglantiVar, bool acik)
        => Assert.Equal(acik, Kurulum.SihirbazAcik(dosyaVar, tamamlandi, baglantiVar));

    [Fact]
    public void Anahtar_bicimi_bozuk_beklenenle_eslesmez()
    {
        var anahtar = Kurulum.AnahtarUret();
        Assert.True(Kurulum.AnahtarEsit(anahtar, anahtar));
        Assert.False(Kurulum.AnahtarEsit(anahtar, anahtar + "x"));
        // A too-short key never matches, even against itself. Neither does one carrying a trailing
        // newline.
        Assert.False(Kurulum.AnahtarEsit("kisa", "kisa"));
        Assert.False(Kurulum.AnahtarEsit(anahtar + "\n", anahtar + "\n"));
    }

    [Fact]
    public void Kod_temizlenir_ve_ayni_ada_dusen_firmalar_reddedilir()
    {
        // The code is trimmed and lowercased. Runs of other characters become one underscore, and
        // trailing ones are dropped. Input with nothing left becomes "app".
        Assert.Equal("abc_tic", VeritabaniKimligi.KodTemizle(" ABC--Tic! "));
        Assert.Equal("app", VeritabaniKimligi.KodTemizle("--"));
        // The code is cleaned before it is appended to the prefix, so "F1" becomes "f1".
        Assert.Equal("Caltavex_x_f1", VeritabaniKimligi.FirmaVeritabaniAdi("Caltavex_x_", "F1"));
        // "A-B" and "a_b" both clean to the same name. That clash, plus one issue each for the
        // empty code and the empty database name, makes three.
        var sorunlar = CalismaFirmalari.Dogrula([("A-B", "db1"), ("a_b", "db2"), ("", "db3"), ("c", "")]);
        Assert.Equal(3, sorunlar.Count);
        Assert.Contains(sorunlar, s => s.Contains("aynı veritabanı adına"));
        Assert.Equal(["En az bir firma seçilmeli."], CalismaFirmalari.Dogrula([]));
    }

    [Fact]
    public void Merkezi_veritabani_once_kullanicilar_bagimliligindan_sonra_tek_adaydan_sonra_tanimdan()
    {
        // A database holding KULLANICILAR wins. Otherwise the single candidate left after removing
        // the firm database wins.
        Assert.Equal("Merkez", VeritabaniKimligi.MerkeziVeritabaniCoz([("Diger", "X"), ("Merkez", "KULLANICILAR")], null));
        Assert.Equal("Tek", VeritabaniKimligi.MerkeziVeritabaniCoz([("Tek", null), ("FirmaDb", null)], null, "FirmaDb"));
        // With no candidates, the name is read from the definition. The commented-out line is
        // ignored and brackets are stripped.
        Assert.Equal("Gercek", VeritabaniKimligi.MerkeziVeritabaniCoz([],
            "-- SELECT * FROM Eski.dbo.KULLANICILAR\nSELECT * FROM [Gercek].dbo.[KULLANICILAR]"));
        Assert.Null(VeritabaniKimligi.MerkeziVeritabaniCoz([], null));
    }

    [Fact]
    public void Dba_betigi_baska_firma_icin_kosulduysa_yakalanir()
    {
        // An empty list means the second section of the DBA script never ran. A table found for
        // another firm is reported with that firm's code.
        Assert.Contains("2. bölümü koşmamış", VeritabaniKimligi.DbaHedefHatasi([], "F1"));
        Assert.Contains("F2", VeritabaniKimligi.DbaHedefHatasi([("STOKLAR", "F2", false), ("CARI_HESAPLAR", "F1", true)], "F1"));
        Assert.Null(VeritabaniKimligi.DbaHedefHatasi([("STOKLAR", "F1", true)], "F1"));
    }

    [Fact]
    public void Yayinlanan_surum_damgadan_yeniyse_guncelleme_var()
    {
        // Only the version before '+' is compared, and an unparsable published version never
        // counts as an update. The display keeps the part between '+' and '/' in parentheses.
        Assert.True(SurumKarsilastirma.GuncellemeVar("1.2.31+abc/1234", "1.2.32"));
        Assert.False(SurumKarsilastirma.GuncellemeVar("1.2.31+abc/1234", "1.2.31"));
        Assert.False(SurumKarsilastirma.GuncellemeVar("1.2.31+abc/1234", "bozuk"));
        Assert.Equal("1.2.31 (abc)", SurumKarsilastirma.Gosterim("1.2.31+abc/1234"));
    }
}

public class LisansKademeTests
{
    /// <summary>
    /// Empty or null input maps to Normal without being flagged. An unknown value also falls back
    /// to Normal, but is flagged.
    /// </summary>
    [Theory]
    [InlineData(" Salt_Okunur ", SistemAskiKademe.SaltOkunur, false)]
    [InlineData("ASKI", SistemAskiKademe.Aski, false)]
    [InlineData("", SistemAskiKademe.Normal, false)]
    [InlineData(null, SistemAskiKademe.Normal, false)]
    [InlineData("kapali", SistemAskiKademe.Normal, true)]
    public void Ham_kademe_cozulur_taninmayan_isaretlenir(string? ham, SistemAskiKademe beklenen, bool taninmadi)
    {
        Assert.Equal(beklenen, LisansKademeEslemesi.Coz(ham, out var t));
        Assert.Equal(taninmadi, t);
    }
}
