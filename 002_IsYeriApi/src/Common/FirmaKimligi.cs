using System.Text.RegularExpressions;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Firma;

namespace IsYeriApi.Common;

/// <summary>
/// Firma kimliği (kod, ad, logolar, renk, açık modüller, ekranlar, çalışma firmaları):
/// marka/satıcı ayarları, lisans ve kurulum alan adından en iyi çabayla çıkarılır.
/// Hiçbir kaynak yoksa kod boş, logo null, ad "Firma" olur.
/// </summary>
public static partial class FirmaKimligi
{
    /// <summary>Verilen kaynaklardan firma kimliğini oluşturur.</summary>
    public static FirmaKimligiDto Olustur(
        MarkaOptions marka,
        SaticiOptions satici,
        string? lisansKodu,
        string? kurulumAlanAdi,
        ModulOptions moduller,
        IReadOnlyList<string>? lisansModulleri,
        IReadOnlyList<string>? yerelEkranlar = null,
        IReadOnlyList<string>? lisansEkranlari = null,
        string? logoDosyaAdresi = null,
        IReadOnlyList<CalismaFirmasiDto>? calismaFirmalari = null,
        string? koyuLogoDosyaAdresi = null,
        string patronAcilisKapsami = "calisma")
    {
        // FirmaKodu: marka kodu → lisans kodu → kurulum alan adının ilk bölümü; hiçbiri yoksa "".
        var firmaKodu = IlkDolu(marka?.FirmaKodu, lisansKodu, AlanAdininIlkParcasi(kurulumAlanAdi)) ?? "";

        // Ad: marka adı → satıcı ünvanı → "Firma".
        var ad = IlkDolu(marka?.Ad, satici?.Unvan) ?? "Firma";

        // LogoUrl: logo dosya adresi → marka LogoUrl → satıcı LogoUrl; hiçbiri yoksa null.
        var logoUrl = IlkDolu(logoDosyaAdresi, marka?.LogoUrl, satici?.LogoUrl);

        // Computed once because both Moduller and the AcmaDeltasi part of Ekranlar depend on the
        // same list.
        var acikModuller = AcikModuller(moduller, lisansModulleri);

        return new FirmaKimligiDto
        {
            FirmaKodu = firmaKodu,
            Ad = ad,
            LogoUrl = logoUrl,

            // Koyu logo dosya adresi; yoksa null.
            LogoKoyuUrl = IlkDolu(koyuLogoDosyaAdresi),

            MarkaRengi = RenkNormalize(marka?.Renk),
            Moduller = acikModuller,

            // Yerel ve lisans ekranları, ardından açma deltası.
            Ekranlar = EkranDeltasi(yerelEkranlar, lisansEkranlari)
                       .Concat(AcmaDeltasi(acikModuller)).ToArray(),

            CalismaFirmalari = calismaFirmalari ?? Array.Empty<CalismaFirmasiDto>(),

            PatronAcilisKapsami = patronAcilisKapsami,
        };
    }

    /// <summary>
    /// Açık modüller (küçük harfle, <see cref="Bayraklar"/> sırasıyla): ayarlarda açık olan,
    /// lisans kapısından ve varsa bağımlı olduğu modülün kapısından da geçen modüller.
    /// <paramref name="lisansModulleri"/> null ise kapı yoktur.
    /// </summary>
    public static IReadOnlyList<string> AcikModuller(
        ModulOptions moduller, IReadOnlyList<string>? lisansModulleri)
    {
        // A null licence list means no gate at all, while an empty list is a gate that the licence
        // grants nothing through.
        var kapiVar = lisansModulleri is not null;
        var lisans = lisansModulleri ?? Array.Empty<string>();

        var acik = new List<string>(Bayraklar.Length);
        foreach (var (ad, coz, gerek) in Bayraklar)
        {
            // A module must be enabled in settings and pass the licence gate under its own name
            // before its dependency is checked.
            if (!coz(moduller) || !ModulKapisi.Gecsin(kapiVar, true, lisans, ad))
            {
                continue;
            }

            // Dependent modules also need their parent to pass the gate, e.g. CariAcma licensed
            // without Cari stays closed.
            if (gerek is null || ModulKapisi.Gecsin(kapiVar, true, lisans, gerek))
            {
                // Names are lower-cased here, which AcmaDeltasi relies on when it looks up "cari"
                // and "cariacma".
                acik.Add(ad.ToLowerInvariant());
            }
        }

        return acik;
    }

    /// <summary>
    /// Yerel ve lisans ekran listelerindeki virgülle ayrılmış öğeler; kırpılır,
    /// boş olanlar atılır, sıra korunur.
    /// </summary>
    public static IReadOnlyList<string> EkranDeltasi(
        IReadOnlyList<string>? yerel, IReadOnlyList<string>? lisans)
    {
        var ozet = new List<string>();
        // Local entries come before licence entries; duplicates are kept, not merged.
        foreach (var set in new[] { yerel, lisans })
        {
            if (set is null)
            {
                continue;
            }

            // Null items become empty strings and each item may hold several comma-separated
            // entries, e.g. " a, ,b" yields "a" and "b".
            foreach (var parca in set.SelectMany(x => (x ?? "").Split(',')))
            {
                var ek = parca.Trim();
                if (ek.Length > 0)
                {
                    ozet.Add(ek);
                }
            }
        }

        return ozet;
    }

    /// <summary>
    /// Cari/stok açık ama ilgili açma modülü kapalıysa o modülün "yeni" özelliğini
    /// kapatan öğeler.
    /// </summary>
    public static IReadOnlyList<string> AcmaDeltasi(IReadOnlyList<string> acikModuller)
    {
        var acma = new List<string>(2);
        // Entries start with '-' and are appended after the other screen entries.
        if (acikModuller.Contains("cari") && !acikModuller.Contains("cariacma"))
        {
            acma.Add("-ozellik.cari.yeni");
        }

        if (acikModuller.Contains("stok") && !acikModuller.Contains("stokacma"))
        {
            acma.Add("-ozellik.stok.yeni");
        }

        return acma;
    }

    /// <summary>"RRGGBB" (± '#' öneki) → "#RRGGBB"; hex değilse null.</summary>
    public static string? RenkNormalize(string? renk)
    {
        // Any number of leading '#' characters is removed, e.g. "##a1b2c3" becomes "#A1B2C3".
        var r = renk?.Trim().TrimStart('#');
        if (string.IsNullOrEmpty(r) || !HexRenk().IsMatch(r))
        {
            return null;
        }

        return "#" + r.ToUpperInvariant();
    }

    /// <summary>Alan adının ilk noktadan önceki parçası ("demo.…" → "demo"); boşsa null, nokta yoksa/başta ise tamamı.</summary>
    public static string? AlanAdininIlkParcasi(string? alanAdi)
    {
        var a = alanAdi?.Trim();
        if (string.IsNullOrEmpty(a))
        {
            return null;
        }

        var nokta = a.IndexOf('.');
        // A leading dot gives index 0, so the whole value is returned, e.g. ".local" stays
        // ".local".
        return nokta <= 0 ? a : a[..nokta];
    }

    /// <summary>Verilen adaylardan ilk boş-olmayan (trim'li) değer; hepsi boşsa null.</summary>
    private static string? IlkDolu(params string?[] adaylar)
    {
        foreach (var a in adaylar)
        {
            var v = a?.Trim();
            if (!string.IsNullOrEmpty(v))
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>
    /// Exactly six hex digits; three-digit shorthand such as "fff" is rejected.
    /// </summary>
    [GeneratedRegex("^[0-9A-Fa-f]{6}$")]
    private static partial Regex HexRenk();

    /// <summary>
    /// Modül bayrakları: modül adı, ayardan açık olup olmadığı ve (varsa) bağımlı olduğu modül.
    /// </summary>
    private static readonly (string Ad, Func<ModulOptions, bool> Coz, string? Gerek)[] Bayraklar =
    {
        ("Cari", m => m.Cari, null),
        ("CariAcma", m => m.Cari && m.CariAcma, "Cari"),
        ("Stok", m => m.Stok, null),
        ("StokAcma", m => m.Stok && m.StokAcma, "Stok"),
        ("Fatura", m => m.Fatura, null),
        ("Teklif", m => m.Teklif, null),
        ("Siparis", m => m.Siparis, null),
        ("Irsaliye", m => m.Irsaliye, null),
        ("Fiyatlama", m => m.Fiyatlama, null),
        ("Makbuz", m => m.Makbuz, null),
        ("Pos", m => m.Pos, null),
        ("CekSenet", m => m.CekSenet, null),
        ("Kasa", m => m.Kasa, null),
        ("Raporlar", m => m.Raporlar, null),
        ("Katalog", m => m.Katalog, null),
        ("Mesajlasma", m => m.Mesajlasma, null),
        ("Plasiyer", m => m.Plasiyer, null),
        ("Patron", m => m.Patron, null),
        ("Portal", m => m.Portal, null),
        ("Gelistirici", m => m.Gelistirici, null),
    };
}
