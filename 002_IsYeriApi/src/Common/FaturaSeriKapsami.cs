using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>
/// Bir firmanin kullanabilecegi e-Fatura seri sablonlari. Her sablon uc karakterli bir onek ve
/// ardindan "{YY}" ya da iki haneli yildan olusur.
/// </summary>
public sealed class FaturaSeriKapsami
{
    /// <summary>Uc harf/rakam onek, ardindan {YY} ya da iki haneli yil.</summary>
    private static readonly Regex SablonDeseni =
        new(@"^[A-Za-z0-9]{3}(\{YY\}|[0-9]{2})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public FaturaSeriKapsami(
        IReadOnlyList<string> sablonlar,
        string? kapaliNedeni = null,
        FaturaSubeSeriEslemesi? subeSeri = null)
    {
        // Templates are trimmed here so later resolving and comparing never see surrounding
        // spaces.
        Sablonlar = [.. sablonlar.Select(s => s.Trim())];
        KapaliNedeni = kapaliNedeni;
        // A missing branch mapping becomes the shared empty instance, so SubeSeri is never null.
        SubeSeri = subeSeri ?? FaturaSubeSeriEslemesi.Yok;
    }

    /// <summary>Tekno firmasinin seri sablonlari ve sube eslemesi.</summary>
    public static readonly FaturaSeriKapsami Tekno = new(
        ["TEK{YY}", "TKN{YY}", "TNH{YY}", "TMH{YY}", "TEA{YY}", "TKA{YY}"],
        subeSeri: FaturaSubeSeriEslemesi.Tekno);

    /// <summary>Firmanin seri sablonlari (bosluklari kirpilmis).</summary>
    public IReadOnlyList<string> Sablonlar { get; }

    /// <summary>Subelere gore e-Fatura/e-Arsiv seri eslemesi; verilmezse bos.</summary>
    public FaturaSubeSeriEslemesi SubeSeri { get; }

    /// <summary>Null degilse seri acma kapali; deger nedenini tasir.</summary>
    public string? KapaliNedeni { get; }

    /// <summary>
    /// Whitespace-only or empty input is rejected before the pattern runs; the pattern ignores
    /// case.
    /// </summary>
    public static bool GecerliMi(string sablon) =>
        !string.IsNullOrWhiteSpace(sablon) && SablonDeseni.IsMatch(sablon.Trim());

    /// <summary>Verilen yılin serileri ({YY} yıla donusmus, tekil, sira ile).</summary>
    public IReadOnlyList<string> YilinSerileri(int yil) => [.. Sablonlar
        .Select(s => SeriYili.Coz(s, yil))
        .Where(s => SeriYili.Ayir(s)?.Yil == yil)
        .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Bir onceki yilin ve bu yilin serileri, tekil.</summary>
    public IReadOnlyList<string> BaglamaSerileri(int buYil) =>
        [.. YilinSerileri(buYil - 1).Concat(YilinSerileri(buYil))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Serinin yili belge yilindan farkliysa ayni onekli belge yili serisini doner;
    /// seri cozulemiyorsa ya da yili zaten dogruysa null.</summary>
    public string? DogruYilSerisi(string seri, int belgeYili)
    {
        // A series whose year cannot be parsed yields null, as does one already in the document
        // year.
        var ayir = SeriYili.Ayir(seri);
        if (ayir is null || ayir.Value.Yil == belgeYili) return null;
        // Match is by prefix, case-insensitive, among the document year's series; null if no
        // template shares the prefix.
        return YilinSerileri(belgeYili).FirstOrDefault(s =>
            SeriYili.Ayir(s) is { } d && string.Equals(ayir.Value.Baz, d.Baz, StringComparison.OrdinalIgnoreCase));
    }

}
