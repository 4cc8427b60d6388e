using Microsoft.Win32;

namespace IsYeriApi.Common;

/// <summary>
/// Sunucunun çalıştığı Windows ortamında Akıllı uygulama denetiminin durumunun tespiti.
///
/// Okuma hatası veya kayıt defterinde kayıt yoksa sessizce "yok" döner; hiçbir çağrıyı
/// bozmaz.
/// </summary>
public sealed class WindowsOrtami
{
    /// <summary>
    /// These four strings are the only values AkilliUygulamaDenetimi returns; callers compare
    /// against them, so renaming one changes what UyarilmaliMi recognises.
    /// </summary>
    public const string Kapali = "kapali";
    public const string Acik = "acik";
    public const string Degerlendirme = "degerlendirme";
    public const string Yok = "yok";

    /// <summary>
    /// Akıllı uygulama denetiminin ilke anahtarı ve değeri (CI\Policy altında tutulur).
    /// </summary>
    internal const string SacAnahtari = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
    internal const string SacDegeri = "VerifiedAndReputablePolicyState";

    /// <summary>
    /// Injected reader keeps SacCoz testable without a registry; it may return null or throw, and
    /// both end up as Yok.
    /// </summary>
    private readonly Func<object?> _sacHamOku;

    public WindowsOrtami(Func<object?> sacHamOku)
    {
        _sacHamOku = sacHamOku;
    }

    /// <summary>
    /// Hizmet kapsayıcısında kayıtlı bir örnek varsa onu, yoksa kayıt defterini okuyan
    /// varsayılan örneği döndürür.
    /// </summary>
    public static WindowsOrtami Coz(IServiceProvider? hizmetler)
        => hizmetler?.GetService(typeof(WindowsOrtami)) as WindowsOrtami ?? Varsayilan;

    public string AkilliUygulamaDenetimi()
    {
        object? ham;
        // Any exception from the reader, including missing permissions, is swallowed so the check
        // never breaks a request.
        try { ham = _sacHamOku(); }
        catch { return Yok; }
        return SacCoz(ham);
    }

    /// <summary>
    /// Saf çözücü — Win32 okuyucudan ayrı; değer DWORD olarak beklenir, ama REG_SZ olarak
    /// yazılmış değerler de çözülür.
    /// </summary>
    internal static string SacCoz(object? ham) => ham switch
    {
        int sayi => SayidanCoz(sayi),
        long uzun when uzun is >= int.MinValue and <= int.MaxValue => SayidanCoz((int)uzun),
        string yazi when int.TryParse(yazi.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s) => SayidanCoz(s),
        _ => Yok
    };

    /// <summary>
    /// Only 0, 1 and 2 map to a state; every other number, including negatives, becomes Yok.
    /// </summary>
    private static string SayidanCoz(int deger) => deger switch
    {
        0 => Kapali,
        1 => Acik,
        2 => Degerlendirme,
        _ => Yok
    };

    /// <summary>
    /// "Açık" ve "Değerlendirme" durumlarında uyarı gösterilir.
    /// </summary>
    public static bool UyarilmaliMi(string durum) => durum is Acik or Degerlendirme;

    private static object? KayittanOku()
    {
        // On non-Windows hosts there is no registry, so null flows through SacCoz to Yok.
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view is opened explicitly so a 32-bit process does not read the redirected
        // hive.
        using var yerelMakine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var anahtar = yerelMakine.OpenSubKey(SacAnahtari, writable: false);
        return anahtar?.GetValue(SacDegeri);
    }

    /// <summary>
    /// Declared after the other statics; it only captures the method, so initialisation order does
    /// not matter here.
    /// </summary>
    public static readonly WindowsOrtami Varsayilan = new(KayittanOku);
}
