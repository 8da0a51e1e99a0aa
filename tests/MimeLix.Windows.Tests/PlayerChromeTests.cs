/*
 * Checks EvaluateIdle's decision table: controls stay visible while playback is stopped, the
 * timeout restarts while the pointer is over them during playback, and they hide otherwise.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class PlayerChromeTests
{
    [Theory]
    [InlineData(false, false, PlayerChromeIdleAction.KeepVisible)]
    [InlineData(true, true, PlayerChromeIdleAction.RestartTimeout)]
    [InlineData(true, false, PlayerChromeIdleAction.Hide)]
    public void IdleControlsHideOnlyWhilePlayingAndNotPointedAt(bool isPlaying, bool pointerOver, PlayerChromeIdleAction expected)
    {
        Assert.Equal(expected, PlayerChromeCoordinator.EvaluateIdle(isPlaying, pointerOver));
    }
}
