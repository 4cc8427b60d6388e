/*
 * Reads the Irsaliye section into a series, a depot list, two flags and PDF values, with built-in
 * defaults. Coz fills the year placeholder of the series template for the given year and the year
 * before. Invalid written values are left empty and their names recorded in Gecersizler instead of
 * throwing. YazmaEksigi then reports the first setting that blocks a write. Eksik uses Gecersizler
 * to word it as invalid or as not set, so the options should come from Oku or Coz.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

/// e-İrsaliye ayarları: seri, depolar, e-İrsaliye kaydı ve PDF şablon değerleri.
public sealed class IrsaliyeOptions
{
    public const string SectionName = "Irsaliye";
    public const string LorrelinSeri = "TIR{YY}";
    public const string LorrelinPdfSubeSatiri = "SUBENO: ANAMERKEZ";
    public const string LorrelinPdfXsltGuid = "E3D79378-7F42-46F3-A06A-83852620EB02";
    public const int SeriAzamiUzunluk = 20;

    public static readonly IReadOnlyList<int> LorrelinDepolar = [1];

    /// <summary>
    /// These initialisers use the current year at construction; Coz sets every property explicitly.
    /// </summary>
    public string? Seri { get; init; } = IsYeriApi.Common.SeriYili.Coz(LorrelinSeri, IsYeriApi.Common.TrZaman.Simdi().Year);
    public string? OncekiYilSerisi { get; init; } = IsYeriApi.Common.SeriYili.Coz(LorrelinSeri, IsYeriApi.Common.TrZaman.Simdi().Year - 1);
    public IReadOnlyList<int> Depolar { get; init; } = LorrelinDepolar;
    public bool? EIrsaliyeKaydi { get; init; } = true;
    public bool? TasiyiciAliciCari { get; init; } = true;
    internal IReadOnlySet<string> Gecersizler { get; init; } = new HashSet<string>();
    public string PdfSubeSatiri { get; init; } = LorrelinPdfSubeSatiri;
    public string PdfXsltGuid { get; init; } = LorrelinPdfXsltGuid;

    public static IrsaliyeOptions Oku(IConfiguration yapilandirma, int? yil = null) =>
        Coz(IsYeriApi.Common.AyarBolumu.Ac(yapilandirma, SectionName), yil);

    /// Geçersiz yazılmış ayarlar boş bırakılır ve Gecersizler'e eklenir.
    public static IrsaliyeOptions Coz(IsYeriApi.Common.AyarBolumu bolum, int? yil = null)
    {
        var gecersizler = new HashSet<string>(StringComparer.Ordinal);
        var yilDegeri = yil ?? IsYeriApi.Common.TrZaman.Simdi().Year;
        var sablon = bolum.Metin("Seri", LorrelinSeri);
        var seri = sablon is null ? null : IsYeriApi.Common.SeriYili.Coz(sablon, yilDegeri);
        // A previous-year series exists only for a template with a year part; a fixed series has
        // none.
        var oncekiSeri = IsYeriApi.Common.SeriYili.YilliMi(sablon) ? IsYeriApi.Common.SeriYili.Coz(sablon, yilDegeri - 1) : null;
        // A resolved series over 20 characters, or one still holding a brace, is invalid; both the
        // current and previous series are then dropped.
        if ((seri is not null && seri.Length > SeriAzamiUzunluk) || seri?.IndexOfAny(['{', '}']) >= 0)
        {
            seri = null;
            oncekiSeri = null;
            gecersizler.Add("Seri");
        }

        IReadOnlyList<int> depolar = bolum.SayiListesi("Depolar", LorrelinDepolar);
        // One zero or negative number empties the whole list.
        if (depolar.Any(d => d <= 0))
            depolar = [];
        // An empty list counts as invalid only when the key was written with content; otherwise it
        // reads as not set.
        if (depolar.Count == 0 && bolum.DoluYazilmis("Depolar"))
            gecersizler.Add("Depolar");

        // A null flag is recorded as invalid only when something was written for the key.
        var eIrsaliyeKaydi = bolum.Bayrak("EIrsaliyeKaydi", true);
        if (eIrsaliyeKaydi is null && bolum.DoluYazilmis("EIrsaliyeKaydi"))
            gecersizler.Add("EIrsaliyeKaydi");

        var tasiyiciAliciCari = bolum.Bayrak("TasiyiciAliciCari", true);
        if (tasiyiciAliciCari is null && bolum.DoluYazilmis("TasiyiciAliciCari"))
            gecersizler.Add("TasiyiciAliciCari");

        return new IrsaliyeOptions
        {
            Seri = seri,
            OncekiYilSerisi = oncekiSeri,
            Depolar = depolar,
            EIrsaliyeKaydi = eIrsaliyeKaydi,
            TasiyiciAliciCari = tasiyiciAliciCari,
            Gecersizler = gecersizler,
            PdfSubeSatiri = bolum.Metin("PdfSubeSatiri", LorrelinPdfSubeSatiri) ?? "",
            PdfXsltGuid = bolum.Metin("PdfXsltGuid", LorrelinPdfXsltGuid) ?? "",
        };
    }

    /// Yazma için eksik ya da geçersiz ilk ayar: (anahtar, mesaj); her şey yerindeyse null.
    public (string, string)? YazmaEksigi(bool kesim)
    {
        // A series is needed for any write; the other checks run only when kesim is true.
        if (Seri is null)
            return Eksik("Seri", "İrsaliye serisi", $"en fazla {SeriAzamiUzunluk} karakter olabilir; yıl için yalnız {{YY}} yazılabilir.");
        if (!kesim)
            return null;
        if (Depolar.Count == 0)
            return Eksik("Depolar", "İrsaliye deposu", "pozitif tam sayı depo numaraları olmalı, ör. [ 1, 2 ].");
        if (EIrsaliyeKaydi is null)
            return Eksik("EIrsaliyeKaydi", "e-İrsaliye kaydı", "true ya da false olmalı.");
        // The carrier setting matters only while e-İrsaliye recording is on.
        if (EIrsaliyeKaydi == true && TasiyiciAliciCari is null)
            return Eksik("TasiyiciAliciCari", "e-İrsaliye taşıyıcı ayarı", "true ya da false olmalı.");
        return null;
    }

    /// <summary>
    /// Example: depots [1, 3] give "Depo yalnız 1 veya 3 olabilir."; the default [1] gets the fixed
    /// text.
    /// </summary>
    public string DepoHatasi() =>
        Depolar.SequenceEqual(LorrelinDepolar)
            ? "Depo yalnız 1 (Merkez) olabilir."
            : $"Depo yalnız {string.Join(" veya ", Depolar)} olabilir.";

    private (string, string) Eksik(string ad, string etiket, string gecerliBicim)
    {
        // Example: for "Depolar" listed in Gecersizler the text starts "İrsaliye deposu geçersiz
        // (Irsaliye:Depolar)"; otherwise it says "ayarlanmamış".
        var anahtar = "Irsaliye:" + ad;
        return (anahtar, Gecersizler.Contains(ad)
            ? $"{etiket} geçersiz ({anahtar}): {gecerliBicim}"
            : $"{etiket} ayarlanmamış ({anahtar}).");
    }
}
