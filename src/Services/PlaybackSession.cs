using System.Globalization;
using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

public static class PlaybackSession
{
    /// <summary>Number and unit pairs such as "1h", "32m", "92 min" or "10s".</summary>
    private static readonly Regex UnitPattern = new(
        @"(\d{1,6})\s*(h|min|m|s)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads the duration text the server sends: "01:32:10" (h:m:s), "92:10" (m:s), "92 min",
    /// "1h 32m" or plain seconds such as "5530". Blank or unreadable text gives 0.
    /// </summary>
    public static long ParseDurationMilliseconds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        var text = value.Trim();
        if (text.Contains(':'))
        {
            var parts = text.Split(':');
            if (parts.Length > 3)
                return 0;
            long seconds = 0;
            foreach (var part in parts)
            {
                if (!long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    return 0;
                seconds = seconds * 60 + number;
            }
            return seconds * 1000;
        }

        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var plainSeconds))
            return plainSeconds * 1000;

        long total = 0;
        foreach (Match match in UnitPattern.Matches(text))
        {
            var number = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            total += match.Groups[2].Value.ToLowerInvariant() switch
            {
                "h" => number * 3600,
                "s" => number,
                _ => number * 60,
            };
        }
        return total * 1000;
    }
}
