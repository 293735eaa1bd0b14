using System.Globalization;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>Sizes, rates and times as people read them, in the current culture.</summary>
public static class ByteFormatter
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    /// <summary>Whole bytes below a kilobyte; above, units of 1024 as Explorer shows them.</summary>
    public static string Format(long bytes)
    {
        if (Math.Abs(bytes) < 1024)
            return string.Format(CultureInfo.CurrentCulture, Strings.Bytes_Count, bytes);
        double value = bytes / 1024.0;
        var unit = 0;
        // A value that would round up to 1024 of one unit reads as 1 of the next.
        while (Math.Abs(Math.Round(value, value < 100 ? 1 : 0)) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(Math.Abs(value) < 100 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    public static string FormatRate(double bytesPerSecond) => Format((long)bytesPerSecond) + "/s";

    /// <summary>A running clock: 0:42, 12:05, 1:02:03.</summary>
    public static string FormatElapsed(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }

    /// <summary>A rough span, for what is left: under a minute, minutes, or hours and minutes.</summary>
    public static string FormatDuration(double seconds)
    {
        var minutes = (int)Math.Ceiling(Math.Max(0, seconds) / 60);
        if (minutes <= 1)
            return seconds < 60 ? Strings.Duration_UnderAMinute : string.Format(CultureInfo.CurrentCulture, Strings.Duration_Minutes, 1);
        return minutes < 60
            ? string.Format(CultureInfo.CurrentCulture, Strings.Duration_Minutes, minutes)
            : string.Format(CultureInfo.CurrentCulture, Strings.Duration_Hours, minutes / 60, minutes % 60);
    }
}
