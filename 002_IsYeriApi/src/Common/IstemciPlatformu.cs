/*
 * Classifies a client from its User-Agent into one of four platform codes, or null when nothing
 * matches. The checks run in priority order: the three Windows product tokens first, then Android,
 * then Apple markers, then okhttp, and Mozilla last. A browser string such as "Mozilla/5.0 (Linux;
 * Android ...)" therefore returns android rather than web.
 */
namespace IsYeriApi.Common;

public static class IstemciPlatformu
{
    public const string Ios = "ios";
    public const string Android = "android";
    public const string Windows = "windows";
    public const string Web = "web";
    public const string WindowsUrunJetonu = "TeknoSales-Windows";
    public const string PortalWindowsUrunJetonu = "TeknoPortal-Windows";
    public const string SahaWindowsUrunJetonu = "CaltavexSaha-Windows";

    public static string? Tespit(string? userAgent)
    {
        // A null or whitespace-only header gives null before any Contains call.
        if (string.IsNullOrWhiteSpace(userAgent)) return null;
        if (userAgent.Contains(WindowsUrunJetonu, StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains(PortalWindowsUrunJetonu, StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains(SahaWindowsUrunJetonu, StringComparison.OrdinalIgnoreCase))
            return Windows;
        if (userAgent.Contains("Android", StringComparison.OrdinalIgnoreCase)) return Android;
        if (userAgent.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains("iPad", StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains("iOS", StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains("CFNetwork", StringComparison.OrdinalIgnoreCase)
            || userAgent.Contains("Darwin", StringComparison.OrdinalIgnoreCase))
            return Ios;
        // okhttp is checked only after the Apple markers, so a string carrying both returns ios.
        if (userAgent.Contains("okhttp", StringComparison.OrdinalIgnoreCase)) return Android;
        if (userAgent.Contains("Mozilla", StringComparison.OrdinalIgnoreCase)) return Web;
        return null;
    }
}
