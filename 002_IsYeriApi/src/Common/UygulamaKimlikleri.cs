/*
 * Maps a user-entered target to a known app identifier, ignoring surrounding spaces and letter
 * case.
 */
namespace IsYeriApi.Common;

/// <summary>
/// Uygulama bağlantılarında hedef olarak seçilebilen uygulama kimlikleri; "hepsi" tüm uygulamaları seçer.
/// </summary>
public static class UygulamaKimlikleri
{
    public const string TeknoSatis = "teknosatis";
    public const string TeknoPortal = "teknoportal";
    public const string CaltavexSaha = "gumrahsaha";
    public const string CaltavexSahaWeb = "gumrahsaha_web";
    public const string Hepsi = "hepsi";

    /// <summary>
    /// Returns true with a null appId for 'hepsi', true with the matching constant for a known ID,
    /// and false for null or unknown input. The constant is returned rather than the input, so '
    /// TeknoSatis ' gives 'teknosatis'.
    /// </summary>
    public static bool HedefCozumle(string? hedef, out string? appId)
    {
        appId = null;
        switch (hedef?.Trim().ToLowerInvariant())
        {
            case Hepsi:
                return true;
            case TeknoSatis:
                appId = TeknoSatis;
                return true;
            case TeknoPortal:
                appId = TeknoPortal;
                return true;
            case CaltavexSaha:
                appId = CaltavexSaha;
                return true;
            case CaltavexSahaWeb:
                appId = CaltavexSahaWeb;
                return true;
            default:
                return false;
        }
    }
}
