namespace IsYeriApi.Common;

/// <summary>
/// Kasa tablolarının UTC damgalarını (SYSUTCDATETIME) Türkiye saatine çevirip metin yapar.
/// </summary>
public static class KasaSaat
{
    public static string FormatYerel(DateTime utc)
    {
        var u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        DateTime yerel;
        try
        {
            yerel = TimeZoneInfo.ConvertTimeFromUtc(u, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
        }
        catch (TimeZoneNotFoundException)
        {
            yerel = u.AddHours(3);
        }
        return yerel.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
