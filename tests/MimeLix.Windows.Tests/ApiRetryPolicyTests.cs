/*
 * Drives ApiRetryPolicy with injected functions, so no test waits on a real clock. The constructor
 * takes an attempt count, a base delay, a function that returns 0 here, and a delay callback that
 * only records the wait it is asked for. ExecuteAsync calls the send function, then passes the
 * response to a reader whose result it returns.
 */
using System.Net;
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class ApiRetryPolicyTests
{
    [Fact]
    public async Task RetriesTransientStatusesWithBackoffThenGivesTheLastAnswer()
    {
        var delays = new List<TimeSpan>();
        // With 3 attempts and a 1 s base, the recorded waits double: 1 s after the first 502 and 2
        // s after the second. There is no wait after the third 502, whose status is returned.
        var policy = new ApiRetryPolicy(3, TimeSpan.FromSeconds(1), () => 0, (delay, _) => { delays.Add(delay); return Task.CompletedTask; });
        var sends = 0;

        var status = await policy.ExecuteAsync(
            _ => { sends++; return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway)); },
            (response, _) => Task.FromResult(response.StatusCode),
            CancellationToken.None);

        Assert.Equal(HttpStatusCode.BadGateway, status);
        Assert.Equal(3, sends);
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], delays);
    }

    [Fact]
    public async Task ClientErrorsAndCallerCancellationAreNotRetried()
    {
        var policy = new ApiRetryPolicy(3, TimeSpan.Zero, () => 0, (_, _) => Task.CompletedTask);
        var sends = 0;

        var status = await policy.ExecuteAsync(
            _ => { sends++; return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)); },
            (response, _) => Task.FromResult(response.StatusCode),
            CancellationToken.None);
        // A 404 is returned after a single send, with no retry.
        Assert.Equal((HttpStatusCode.NotFound, 1), (status, sends));

        using var cancelled = new CancellationTokenSource();
        // The send cancels the caller's own token and then throws. The policy must surface that as
        // cancellation and not treat it as a retryable failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => policy.ExecuteAsync(
            token => { cancelled.Cancel(); throw new TaskCanceledException(); },
            (response, _) => Task.FromResult(response.StatusCode),
            cancelled.Token));
    }
}
