/*
 * Checks that ParseDurationMilliseconds reads clock text, hour-and-minute text and bare seconds,
 * and returns zero for null.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class PlaybackSessionTests
{
    /// <summary>
    /// 01:32:10 is 3600 + 1920 + 10 = 5530 s, while "1h 32m" is 5520 s, and a bare 5530 is read as
    /// seconds.
    /// </summary>
    [Theory]
    [InlineData("01:32:10", 5_530_000)]
    [InlineData("1h 32m", 5_520_000)]
    [InlineData("5530", 5_530_000)]
    [InlineData(null, 0)]
    public void ParsesTheServerDurationForms(string? text, long expectedMs)
    {
        Assert.Equal(expectedMs, PlaybackSession.ParseDurationMilliseconds(text));
    }
}
