/*
 * Reads the "Cari" configuration section into a customer-code prefix and a GR prefix, and answers
 * prefix questions about cari codes. Oku keeps GrOnek only when it equals LorrelinGrOnek; any
 * other non-empty value moves into GecersizGrOnek and GrOnek is blanked, which turns the GR rule
 * off. With the rule off, GrMi is false and GrAraligiAyrilmisMi can flag codes in the GR range.
 * The message methods word their text differently for a blank GrOnek and for a rejected one.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public sealed record CariKodOnEkleri(string MusteriKodOnEki, string GrOnek)
{
    public const string MusteriKodOnEkiAnahtari = "Cari:MusteriKodOnEki";
    public const string GrOnekAnahtari = "Cari:GrOnek";

    public const string LorrelinMusteriKodOnEki = "120";
    public const string LorrelinGrOnek = "120.20.0001";
    public const string DesteklenenGrOnek = "120.20.0001";

    /// <summary>
    /// Stands in for a null root in Oku, so AyarBolumu.Ac always receives a configuration.
    /// </summary>
    private static readonly IConfiguration BosYapilandirma = new ConfigurationBuilder().Build();

    /// <summary>
    /// Holds the rejected GrOnek text from Oku; null means the setting was blank or valid, and the
    /// message methods branch on that.
    /// </summary>
    public string GecersizGrOnek { get; init; }

    public bool GrKuraliAcik => string.Equals(GrOnek, LorrelinGrOnek, StringComparison.Ordinal);

    /// Portal yalnız 120.20.0001 önekiyle okur: Cari:GrOnek başka bir değerse GR kuralı kapatılır, önek boşaltılır.
    public string GecersizGrOnekMesaji() =>
        $"{GrOnekAnahtari} = \"{GecersizGrOnek}\" desteklenmiyor: Portal'ın okuma tarafı GR carisini " +
        $"yalnız {DesteklenenGrOnek} önekiyle tanıyor. Şimdilik yalnız boş ya da \"{DesteklenenGrOnek}\" yazılabilir.";

    /// <summary>
    /// With the rule on, "120.20.0001.5" gives true; a null code gives false.
    /// </summary>
    public bool GrMi(string? cariKod) => GrKuraliAcik && cariKod is not null && cariKod.StartsWith(GrOnek, StringComparison.Ordinal);

    /// <summary>
    /// An empty MusteriKodOnEki accepts every code.
    /// </summary>
    public bool MusteriKoduMu(string cariKod) =>
        MusteriKodOnEki.Length == 0 || cariKod.StartsWith(MusteriKodOnEki, StringComparison.Ordinal);

    /// <summary>
    /// Applies only while the GR rule is off: a code counts if the shared GR helper accepts it or,
    /// after trimming, it starts with the rejected prefix.
    /// </summary>
    public bool GrAraligiAyrilmisMi(string? cariKod) =>
        !GrKuraliAcik && cariKod is not null && (IsYeriApi.Common.MusteriGrCiftleri.GrKoduMu(cariKod) || (GecersizGrOnek is { Length: > 0 } &&
            cariKod.Trim().StartsWith(GecersizGrOnek, StringComparison.Ordinal)));

    public string GrKuraliKapaliMesaji() => GecersizGrOnek is null
        ? $"Bu kurulumda GR (sorumluluk merkezli kova carisi) kuralı kapalı (Cari:GrOnek boş); sorumluluk merkezi bağlanamaz."
        : $"{GecersizGrOnekMesaji()} GR kuralı kapalı sayıldı; sorumluluk merkezi bağlanamaz.";

    /// <summary>
    /// The reserved-range text is used when the setting was blank or the helper accepts the code; a
    /// code matched only by the rejected prefix gets the invalid-prefix text.
    /// </summary>
    public string GrAraligiAyrilmisMesaji(string? cariKod) => GecersizGrOnek is null || IsYeriApi.Common.MusteriGrCiftleri.GrKoduMu(cariKod)
        ? $"{LorrelinGrOnek} ile başlayan cari kodları GR (sorumluluk merkezli kova) carilerine ayrılmıştır ve bu kurulumda GR kuralı kapalı (Cari:GrOnek {(GecersizGrOnek is null ? "boş" : "geçersiz")}). Portal bu carileri merkezsiz hesapta göstermez; hesap açılırsa müşteri boş ekran görür. Bu bir GR kova carisiyse Cari:GrOnek = \"{LorrelinGrOnek}\" yazılıp hesap sorumluluk merkezi seçilerek açılmalıdır."
        : $"{GecersizGrOnekMesaji()} Bu önekli cariye Portal hesabı açılamaz: merkezsiz hesap kovadaki bütün müşterilerin hareketlerini görürdü.";

    public static CariKodOnEkleri Oku(IConfiguration? kok)
    {
        var bolum = IsYeriApi.Common.AyarBolumu.Ac(kok ?? BosYapilandirma, "Cari");
        var gr = bolum.BosKapaliMetin("GrOnek", LorrelinGrOnek) ?? "";
        string? gecersizGr = null;
        // Example: "120.30" sets gecersizGr to "120.30" and gr to "", so GrKuraliAcik becomes
        // false.
        if (gr.Length > 0 && !string.Equals(gr, LorrelinGrOnek, StringComparison.Ordinal))
        {
            gecersizGr = gr;
            gr = "";
        }

        return new CariKodOnEkleri(bolum.BosKapaliMetin("MusteriKodOnEki", LorrelinMusteriKodOnEki) ?? "", gr) { GecersizGrOnek = gecersizGr };
    }
}
