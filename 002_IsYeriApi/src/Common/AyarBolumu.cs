using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Common;

/// <summary>
/// A configuration section with optional technical default values.
/// </summary>
public sealed class AyarBolumu
{
    private readonly IConfiguration _bolum;

    private AyarBolumu(IConfiguration bolum, string yol, bool varsayilanGecerli)
    {
        _bolum = bolum;
        Yol = yol;
        VarsayilanGecerli = varsayilanGecerli;
    }

    public string Yol { get; }

    /// <summary>
    /// Whether technical default values are used for keys that are not defined.
    /// False in a product installation and when the section (or a parent section) is written empty.
    /// </summary>
    public bool VarsayilanGecerli { get; }

    public static AyarBolumu Ac(
        IConfiguration kok,
        string bolumAdi)
    {
        return Ac(kok, bolumAdi, AyarOkuma.UrunKurulumuMu(kok));
    }

    public static AyarBolumu Ac(
        IConfiguration kok,
        string bolumAdi,
        bool urunKurulumu)
    {
        var section = kok.GetSection(bolumAdi);
        // A section key that exists but has no child keys counts as written empty, which turns
        // technical defaults off for it and for everything under it.
        var bosYazilmis = AyarOkuma.VarMi(kok, bolumAdi)
                          && !section.GetChildren().Any();

        return new AyarBolumu(
            section,
            bolumAdi,
            varsayilanGecerli: !urunKurulumu && !bosYazilmis);
    }

    /// <summary>
    /// Returns the sub-section corresponding to the key under this section.
    /// </summary>
    public AyarBolumu Alt(string anahtar)
    {
        var alt = _bolum.GetSection(anahtar);
        var bosYazilmis = VarMi(anahtar)
                          && !alt.GetChildren().Any();

        return new AyarBolumu(
            alt,
            $"{Yol}:{anahtar}",
            varsayilanGecerli: VarsayilanGecerli && !bosYazilmis);
    }

    /// <summary>
    /// Whether the key is defined under this section.
    /// </summary>
    public bool VarMi(string anahtar)
    {
        return AyarOkuma.VarMi(_bolum, anahtar);
    }

    /// <summary>
    /// Whether the key is defined with a non-empty value or with child keys.
    /// </summary>
    public bool DoluYazilmis(string anahtar)
    {
        if (!VarMi(anahtar))
        {
            return false;
        }

        var bolum = _bolum.GetSection(anahtar);
        return !string.IsNullOrWhiteSpace(bolum.Value)
               || bolum.GetChildren().Any();
    }

    /// <summary>
    /// Full path of the setting (for error messages)
    /// </summary>
    public string AnahtarYolu(string anahtar) => $"{Yol}:{anahtar}";

    private bool VarsayilanKullanilir(string anahtar)
    {
        // Any definition of the key, even an empty one, blocks the default, so an empty value is
        // not replaced by the default.
        return VarsayilanGecerli && !VarMi(anahtar);
    }

    /// <summary>
    /// Value of the text key. Null in case of an empty or missing (non defaultable) definition.
    /// </summary>
    public string? Metin(string anahtar, string? teknoVarsayilani)
    {
        if (!VarMi(anahtar))
        {
            return VarsayilanGecerli ? teknoVarsayilani : null;
        }

        // A value made only of whitespace is treated like no value and gives null, while
        // BosKapaliMetin returns an empty string for it.
        var deger = _bolum[anahtar]?.Trim();
        return string.IsNullOrEmpty(deger) ? null : deger;
    }

    /// <summary>
    /// Value of the text key. An empty string if the key is defined with no value.
    /// </summary>
    public string? BosKapaliMetin(string anahtar, string? teknoVarsayilani)
    {
        if (!VarMi(anahtar))
        {
            return VarsayilanGecerli ? teknoVarsayilani : null;
        }

        return _bolum[anahtar]?.Trim() ?? "";
    }

    /// <summary>
    /// Value of the flag key. Null in case the key does not exist (in a non defaultable) or is incorrect.
    /// </summary>
    public bool? Bayrak(string anahtar, bool teknoVarsayilani)
    {
        if (VarsayilanKullanilir(anahtar))
        {
            return teknoVarsayilani;
        }

        // A defined key that does not parse, such as "yes" or an empty value, gives null rather
        // than the default.
        return bool.TryParse(_bolum[anahtar]?.Trim(), out var deger)
            ? deger
            : null;
    }

    /// <summary>
    /// Value of the decimal key in invariant culture. Null in case the key does not exist (in a non defaultable) or is incorrect.
    /// </summary>
    public decimal? Ondalik(string anahtar, decimal teknoVarsayilani)
    {
        if (VarsayilanKullanilir(anahtar))
        {
            return teknoVarsayilani;
        }

        // Only a sign, a decimal point and outer whitespace are allowed, so "-12.50" gives -12.50
        // but "1,5", "1,000" and "1e3" give null.
        return decimal.TryParse(_bolum[anahtar]?.Trim(), OndalikBicimi, CultureInfo.InvariantCulture, out var deger)
            ? deger
            : null;
    }

    /// <summary>
    /// This combination has no thousands separator and no exponent.
    /// </summary>
    private const NumberStyles OndalikBicimi = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                               | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

    /// <summary>
    /// Value of the numerical list key, without duplicates, in the order of the index.
    /// Items may also be given as a comma/semicolon separated text.
    /// In case of non-numeric items, an empty list.
    /// </summary>
    public IReadOnlyList<int>? SayiListesi(string anahtar, IReadOnlyList<int> teknoVarsayilani)
    {
        if (VarsayilanKullanilir(anahtar))
        {
            return teknoVarsayilani;
        }

        var sayilar = new List<int>();
        foreach (var oge in HamOgeler(anahtar))
        {
            // One bad item discards the whole list and returns an empty list, never a partial one.
            if (!int.TryParse(oge?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sayi))
            {
                return [];
            }

            // The first occurrence keeps its place, so "3;1;3" gives [3, 1].
            if (!sayilar.Contains(sayi))
            {
                sayilar.Add(sayi);
            }
        }

        return sayilar;
    }

    /// <summary>
    /// Text list of the key with the <paramref name="teknoVarsayilani">default value</paramref> available.
    /// </summary>
    public string[] MetinListesi(string anahtar, IReadOnlyList<string> teknoVarsayilani)
    {
        // The default array is copied, so callers cannot change the shared default list.
        return !VarsayilanKullanilir(anahtar)
            ? MetinListesi(anahtar)
            : [.. teknoVarsayilani];
    }

    /// <summary>
    /// Non-empty items of the text list key. The items are sorted in the correct order of the index.
    /// Never null, and empty in case of a missing / empty value.
    /// </summary>
    public string[] MetinListesi(string anahtar)
    {
        return [.. HamOgeler(anahtar).Select(h => h?.Trim()).Where(h => !string.IsNullOrEmpty(h)).Select(h => h!)];
    }

    /// <summary>
    /// Numbered objects of the list key (as index, in the correct order of the index).
    /// Null in case of an undefined key.
    /// </summary>
    public IReadOnlyList<IConfigurationSection>? NesneOgeleri(string anahtar)
    {
        if (!VarMi(anahtar))
        {
            return null;
        }

        // Keys are sorted by their numeric value, so "2" comes before "10"; keys that are not
        // numbers go last.
        return _bolum.GetSection(anahtar).GetChildren()
            .OrderBy(c => int.TryParse(c.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var indis)
                ? indis
                : int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Raw values of the items. Empty in case of no definition.
    /// Supports both indexed child items and a comma/semicolon separated value.
    /// </summary>
    private IEnumerable<string?> HamOgeler(string anahtar)
    {
        if (!VarMi(anahtar))
        {
            return [];
        }

        var bolum = _bolum.GetSection(anahtar);
        var ogeler = bolum.GetChildren()
            .OrderBy(c => int.TryParse(c.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var indis)
                ? indis
                : int.MaxValue)
            .ToList();

        // Indexed child items take precedence, and a plain value is split only when there are
        // none, so "a, b;;c" gives a, b, c.
        return ogeler.Count > 0
            ? ogeler.Select(c => c.Value)
            : (bolum.Value ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
