using System.Globalization;
using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Timing;

/// <summary>How long a script takes to read, and reading and writing times as clock text.</summary>
public static partial class ReadingTime
{
    /// <summary>Seconds to read the words at a pace in words per minute, plus extra seconds (pauses).</summary>
    public static double Seconds(int words, double wpm, double extraSeconds) =>
        (wpm > 0 ? words * 60.0 / wpm : 0) + extraSeconds;

    /// <summary>"m:ss", or "h:mm:ss" from an hour on; whole seconds, nothing below zero.</summary>
    public static string Clock(double seconds)
    {
        var total = double.IsFinite(seconds) ? (long)Math.Round(Math.Max(0, seconds)) : 0;
        return total >= 3600
            ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
            : $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// Reads "3:00", "1:02:03", "90" (seconds), "2m30s", "1h5m" or "45s" as seconds.
    /// Null for empty, garbled or zero times.
    /// </summary>
    public static double? ParseClock(string text)
    {
        text = text.Trim().ToLowerInvariant();
        double? seconds = null;
        if (ClockForm().IsMatch(text))
        {
            var parts = text.Split(':').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToList();
            if (parts.Skip(1).Any(p => p >= 60)) return null;
            seconds = parts.Aggregate(0.0, (sum, p) => sum * 60 + p);
        }
        else if (UnitForm().Match(text) is { Success: true } u && text.Length > 0)
        {
            double Part(int group, double scale) =>
                u.Groups[group].Success ? double.Parse(u.Groups[group].Value, CultureInfo.InvariantCulture) * scale : 0;
            seconds = Part(1, 3600) + Part(2, 60) + Part(3, 1);
        }
        return seconds > 0 ? seconds : null;
    }

    [GeneratedRegex(@"^\d+(:\d\d){1,2}$")]
    private static partial Regex ClockForm();

    [GeneratedRegex(@"^(?:(\d+(?:\.\d+)?)\s*h(?:ours?)?\s*)?(?:(\d+(?:\.\d+)?)\s*m(?:in(?:utes?)?)?\s*)?(?:(\d+(?:\.\d+)?)\s*(?:s(?:ec(?:onds?)?)?)?)?$")]
    private static partial Regex UnitForm();
}
