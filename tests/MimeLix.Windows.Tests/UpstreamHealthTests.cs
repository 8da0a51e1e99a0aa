/*
 * Tests UpstreamHealth's failure counter under a hand-moved clock, and how exceptions are sorted
 * into server failures and other errors.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class UpstreamHealthTests
{
    [Fact]
    public void SignalsOnThirdFailureThenWaitsForCooldown()
    {
        var now = DateTimeOffset.UnixEpoch;
        var health = new UpstreamHealth(() => now);

        Assert.False(health.RecordFailure());
        Assert.False(health.RecordFailure());
        // The third failure in a row raises the signal.
        Assert.True(health.RecordFailure());

        now += TimeSpan.FromSeconds(30);
        // Thirty seconds later another failure stays silent, but sixty seconds after the signal
        // one raises it again, so the cooldown is more than 30 s and at most 60 s.
        Assert.False(health.RecordFailure());
        now += TimeSpan.FromSeconds(30);
        Assert.True(health.RecordFailure());

        // A success clears the failing state and resets the count, so the next failure counts as
        // the first again.
        health.RecordSuccess();
        Assert.False(health.IsFailing);
        Assert.False(health.RecordFailure());
    }

    [Fact]
    public void OnlyServerSideFailuresCount()
    {
        using var live = new CancellationTokenSource();
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        // Refused connections, 5xx replies and timeouts not caused by the caller's token count as
        // server failures, while 401 and cancellation through the caller's token do not.
        Assert.True(UpstreamHealth.IsServerFailure(new HttpRequestException("refused"), live.Token));
        Assert.True(UpstreamHealth.IsServerFailure(new HttpRequestException("x", null, System.Net.HttpStatusCode.BadGateway), live.Token));
        Assert.False(UpstreamHealth.IsServerFailure(new HttpRequestException("x", null, System.Net.HttpStatusCode.Unauthorized), live.Token));
        Assert.True(UpstreamHealth.IsServerFailure(new TaskCanceledException(), live.Token));
        Assert.False(UpstreamHealth.IsServerFailure(new TaskCanceledException(), cancelled.Token));
    }
}
