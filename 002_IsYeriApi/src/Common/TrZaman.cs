/*
 * Converts between UTC and Turkey time, and falls back to a fixed UTC+3 offset when the time zone
 * id is not found.
 */
namespace IsYeriApi.Common;

public static class TrZaman
{
    public static DateTime Simdi()
    {
        try
        {
            var tr = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tr);
        }
        catch (TimeZoneNotFoundException)
        {
            return DateTime.UtcNow.AddHours(3);
        }
    }

    public static DateTime GunBasiUtc(DateTime trGunu)
    {
        // The kind must be Unspecified, because ConvertTimeToUtc rejects a Local or Utc kind that
        // does not match the source zone.
        var gun = DateTime.SpecifyKind(trGunu.Date, DateTimeKind.Unspecified);

        try
        {
            var tr = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeToUtc(gun, tr);
        }
        catch (TimeZoneNotFoundException)
        {
            return DateTime.SpecifyKind(gun.AddHours(-3), DateTimeKind.Utc);
        }
    }
}
