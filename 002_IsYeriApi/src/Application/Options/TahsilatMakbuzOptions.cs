/*
 * Decides which series a collection receipt uses and which account code and name each payment type
 * maps to. Oku builds the settings from configuration with per-key fallbacks. SeriSec asks
 * GizliSeriNedeni about cash receipts: a non-null reason sends the receipt to GizliSeri, otherwise
 * Seri is used. Settings the decision needs but lacks surface as MakbuzAyarEksikException carrying
 * the configuration key.
 */
using System.Globalization;
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public class TahsilatMakbuzOptions
{
    public const string SectionName = "TahsilatMakbuz";

    public const string SeriAnahtari = "TahsilatMakbuz:Seri";

    public const string GizliSeriAnahtari = "TahsilatMakbuz:GizliSeri";

    public const string NakitTevsikSiniriAnahtari = "TahsilatMakbuz:NakitTevsikSiniri";

    public const string GrCariKodOnEkiAnahtari = "TahsilatMakbuz:GrCariKodOnEki";

    public const int SeriAzamiUzunluk = 20;

    public const int HesapKodAzamiUzunluk = 25;

    public string Seri { get; set; } = LorrelinSeri;

    public string GizliSeri { get; set; } = LorrelinGizliSeri;

    public decimal? NakitTevsikSiniri { get; set; } = LorrelinNakitTevsikSiniri;

    public string? GrCariKodOnEki { get; set; } = LorrelinGrCariKodOnEki;

    public HesapAyar Nakit { get; set; } = new() { Kod = "100.01.0001", Ad = "MERKEZ KASA" };

    public HesapAyar Cek { get; set; } = new() { Kod = "101.01.0001", Ad = "ALINAN ÇEKLER" };

    public HesapAyar Senet { get; set; } = new() { Kod = "121.01.0001", Ad = "ALACAK SENETLERİ" };

    public static TahsilatMakbuzOptions Oku(IConfiguration kok)
    {
        AyarBolumu bolum = AyarBolumu.Ac(kok, SectionName);
        // This instance only supplies the default Nakit, Cek and Senet accounts; a separate object
        // is returned.
        TahsilatMakbuzOptions model = new();

        // Each account reads Kod and Ad from its own subsection, falling back field by field to
        // the default account. A null Ad becomes an empty string.
        HesapAyar Hesap(AyarBolumu h, HesapAyar lorrelin) => new()
        {
            Kod = h.Metin(nameof(HesapAyar.Kod), lorrelin.Kod),
            Ad = h.Metin(nameof(HesapAyar.Ad), lorrelin.Ad) ?? ""
        };

        return new TahsilatMakbuzOptions
        {
            Seri = bolum.Metin(nameof(Seri), LorrelinSeri),
            GizliSeri = bolum.Metin(nameof(GizliSeri), LorrelinGizliSeri),
            NakitTevsikSiniri = bolum.Ondalik(nameof(NakitTevsikSiniri), LorrelinNakitTevsikSiniri),
            GrCariKodOnEki = bolum.BosKapaliMetin(nameof(GrCariKodOnEki), LorrelinGrCariKodOnEki),
            Nakit = Hesap(bolum.Alt(nameof(Nakit)), model.Nakit),
            Cek = Hesap(bolum.Alt(nameof(Cek)), model.Cek),
            Senet = Hesap(bolum.Alt(nameof(Senet)), model.Senet)
        };
    }

    public SeriKarari SeriSec(bool nakitMakbuz, decimal toplam, string? cariKod, string? srmrkKodu)
    {
        // Non-cash receipts never use GizliSeri and never reach the configuration checks in
        // GizliSeriNedeni.
        string? gizliSebep = nakitMakbuz ? GizliSeriNedeni(toplam, cariKod, srmrkKodu) : null;
        if (gizliSebep is null)
        {
            return new SeriKarari(SeriGerekli(Seri, SeriAnahtari, "Makbuz serisi"), false);
        }

        // This check runs before SeriGerekli so the error can name the reason the receipt needed
        // GizliSeri.
        if (string.IsNullOrWhiteSpace(GizliSeri))
        {
            throw new MakbuzAyarEksikException(
                GizliSeriAnahtari,
                $"{gizliSebep} bu nakit makbuz gizli (yevmiyeye işlenmeyen) seriye yazılmalı; " +
                $"ancak gizli makbuz serisi ayarlanmamış ({GizliSeriAnahtari}).");
        }

        return new SeriKarari(SeriGerekli(GizliSeri, GizliSeriAnahtari, "Gizli makbuz serisi"), true);
    }

    /// <summary>
    /// The tests run in a fixed order and the first hit wins. A filled srmrkKodu needs no
    /// configuration. Next, a null GrCariKodOnEki throws, while an empty one only disables the
    /// prefix rule. Then comes the prefix match, and finally the amount rule.
    /// </summary>
    public string? GizliSeriNedeni(decimal toplam, string? cariKod, string? srmrkKodu)
    {
        if (!string.IsNullOrWhiteSpace(srmrkKodu))
        {
            return "İstekte sorumluluk merkezi dolu (GR carisi) olduğu için";
        }

        if (GrCariKodOnEki is null)
        {
            throw new MakbuzAyarEksikException(
                GrCariKodOnEkiAnahtari,
                $"GR cari kod öneki ayarlanmamış ({GrCariKodOnEkiAnahtari}): nakit makbuzun " +
                $"serisi belirlenemiyor. Önek kuralı kullanılmıyorsa boş yazın (\"\").");
        }

        if (GrOnekiEslesir(cariKod))
        {
            return $"Cari kodu GR önekiyle ({GrCariKodOnEki.Trim()}, {GrCariKodOnEkiAnahtari}) başladığı için";
        }

        decimal sinir;
        if (NakitTevsikSiniri is { } s)
        {
            sinir = s;
        }
        else
        {
            throw new MakbuzAyarEksikException(
                NakitTevsikSiniriAnahtari,
                $"Nakit tevsik sınırı ayarlanmamış ({NakitTevsikSiniriAnahtari}): nakit makbuzun " +
                $"serisi belirlenemiyor. Tutar kuralı kullanılmıyorsa 0 yazın.");
        }

        // A limit of zero or below disables the amount rule, and the test is strict: with 30000, a
        // total of 30000 stays on Seri while 30000.01 returns a reason.
        if (sinir > 0m && toplam > sinir)
        {
            return $"Tutar ({toplam.ToString("N2", Tr)} TL) nakit tevsik sınırını " +
                   $"({sinir.ToString("N2", Tr)} TL, {NakitTevsikSiniriAnahtari}) aştığı için";
        }

        return null;
    }

    /// <summary>
    /// Uses the same two tests as GizliSeriNedeni but never throws, since a null prefix simply
    /// fails to match.
    /// </summary>
    public bool GrCarisiMi(string? cariKod, string? srmrkKodu)
        => !string.IsNullOrWhiteSpace(srmrkKodu) || GrOnekiEslesir(cariKod);

    private bool GrOnekiEslesir(string? cariKod)
    {
        string? onek = GrCariKodOnEki?.Trim();
        // The prefix is fully trimmed and the code only left-trimmed, then compared ordinally and
        // case-sensitively. Prefix 120.20.0001 matches " 120.20.0001-5", and a blank prefix
        // matches nothing.
        return !string.IsNullOrWhiteSpace(onek)
            && (cariKod ?? string.Empty).TrimStart().StartsWith(onek, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejects blank values and values longer than SeriAzamiUzunluk after trimming; otherwise
    /// returns the trimmed text.
    /// </summary>
    private static string SeriGerekli(string? deger, string anahtar, string ad)
    {
        if (string.IsNullOrWhiteSpace(deger))
        {
            throw new MakbuzAyarEksikException(anahtar, $"{ad} ayarlanmamış ({anahtar}).");
        }

        string temiz = deger.Trim();
        if (temiz.Length > SeriAzamiUzunluk)
        {
            throw new MakbuzAyarEksikException(
                anahtar,
                $"{ad} geçersiz ({anahtar}): en fazla {SeriAzamiUzunluk} karakter olabilir.");
        }

        return temiz;
    }

    /// <summary>
    /// Types 1 and 2 pick Cek and Senet, and any other value, zero or negative included, falls to
    /// Nakit. HesapAnahtari and HesapEtiketi use the same mapping and must stay aligned with it.
    /// </summary>
    public HesapAyar HesapFor(int tip) => tip switch
    {
        1 => Cek,
        2 => Senet,
        _ => Nakit
    };

    public static string HesapAnahtari(int tip) => tip switch
    {
        1 => "TahsilatMakbuz:Cek:Kod",
        2 => "TahsilatMakbuz:Senet:Kod",
        _ => "TahsilatMakbuz:Nakit:Kod"
    };

    public static string HesapEtiketi(int tip) => tip switch
    {
        1 => "Çek portföy hesabı",
        2 => "Senet portföy hesabı",
        _ => "Nakit tahsilat (kasa) hesabı"
    };

    public const string LorrelinSeri = "TM";

    public const string LorrelinGizliSeri = "X";

    public const string LorrelinGrCariKodOnEki = "120.20.0001";

    public const decimal LorrelinNakitTevsikSiniri = 30000m;

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public sealed record SeriKarari(string Seri, bool Gizli);

    public class HesapAyar
    {
        public string Kod { get; set; } = "";

        public string Ad { get; set; } = "";
    }
}
