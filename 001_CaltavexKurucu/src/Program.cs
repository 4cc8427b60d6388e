using System.Globalization;

namespace Caltavex.Kurucu;

/// <summary>
/// Kurucunun konsol tarafı: standart girdiden <see cref="Olay.Kodla"/> satırlarını okur, günlüğe yazar ve konsolda gösterir.
/// İki argümanla (kurulu sürüm, paket sürümü) önce sürüm karşılaştırmasını yazar.
/// </summary>
internal static class Program
{
    internal static int Main(string[] args)
    {
        // The version comparison is printed only when exactly two arguments are given; any other
        // count skips it silently.
        if (args.Length == 2)
        {
            var mevcut = new MevcutKurulum(args[0], args[1]);
            Console.WriteLine($"Kurulu sürüm: {mevcut.KuruluGosterim} ({mevcut.Kiyas})");
        }

        using Gunluk gunluk = Gunluk.Ac("");
        IOlayAlici alici = new GunlukluAlici(KonsolAlici.Ornek, gunluk);
        string asama = "";
        // Stays 1 if input ends without a Bitti event, so a producer that dies early yields a
        // failing exit code.
        int cikis = 1;
        string satir;
        // Reads until standard input closes, because ReadLine returns null only at end of stream.
        while ((satir = Console.ReadLine()) is not null)
        {
            // Lines that do not decode as events are dropped without being logged or shown.
            if (!Olay.Coz(satir, out Olay olay)) continue;
            // During the "onkontrol" stage, plain lines are replaced by their warning text; a null
            // warning suppresses the line entirely, so it is neither logged nor shown.
            if (olay.Tur == OlayTuru.Satir && asama == "onkontrol")
            {
                string uyari = Metin.OnKontrolUyarisi(olay.A);
                if (uyari is null) continue;
                olay = olay with { A = uyari };
            }
            // Every event, including a rewritten one, is logged before its type is acted on.
            alici.Gonder(olay);
            switch (olay.Tur)
            {
                case OlayTuru.Asama:
                    // Remembered so that later Satir events can be filtered by the current stage.
                    asama = olay.A;
                    if (Metin.Asamalar.TryGetValue(asama, out var a) || Metin.KaldirmaAsamalari.TryGetValue(asama, out a))
                        KonsolAlici.Ornek.Gonder(Olay.Satir(a.Durum));
                    break;
                case OlayTuru.Sihirbaz:
                    // Only 1 and 0 have their own messages; every other result reads as
                    // unreachable.
                    int durum = SihirbazYoklayici.Durum(olay.A);
                    alici.Gonder(Olay.Satir(durum switch
                    {
                        1 => "Kurulum sihirbazı açık.",
                        0 => "Kurulum sihirbazı bulunamadı (404).",
                        _ => "Kurulum sihirbazına ulaşılamadı.",
                    }));
                    break;
                case OlayTuru.Bitti:
                    // The Bitti payload is the exit code: "-2" gives -2, "abc" gives 1. Returns at
                    // once, so any remaining input is not read.
                    return int.TryParse(olay.A, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out cikis) ? cikis : 1;
            }
        }
        return cikis;
    }

    /// <summary>İki sürümü ilk üç parçalarıyla karşılaştırır; biri okunamazsa <see cref="SurumKiyasi.Bilinmiyor"/>.</summary>
    internal static SurumKiyasi SurumKarsilastir(string kurulu, string paket)
    {
        Version k = UcluSurum(kurulu), p = UcluSurum(paket);
        if (k is null || p is null) return SurumKiyasi.Bilinmiyor;
        int fark = k.CompareTo(p);
        // An installed version older than the package gives Eski.
        return fark < 0 ? SurumKiyasi.Eski : fark == 0 ? SurumKiyasi.Ayni : SurumKiyasi.Yeni;
    }

    /// <summary>"1.2.3" ya da "1.2.3.4" sürümünü üç parçaya indirir; okunamazsa <c>null</c>.</summary>
    internal static Version UcluSurum(string surum) =>
        Version.TryParse(surum?.Trim(), out Version v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : null;
}
