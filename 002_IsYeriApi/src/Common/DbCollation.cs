/*
 * Shared tr-TR culture and comparers. Comparer ignores case under Turkish rules for dotted and
 * dotless I, and TurkishCiAi also ignores non-spacing marks.
 */
namespace IsYeriApi.Common;

public static class DbCollation
{
    public static readonly StringComparer Comparer = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);

    public static readonly System.Globalization.CultureInfo TurkceKultur = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static readonly StringComparer TurkishCiAi = StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
        System.Globalization.CompareOptions.IgnoreCase
        | System.Globalization.CompareOptions.IgnoreNonSpace);
}
