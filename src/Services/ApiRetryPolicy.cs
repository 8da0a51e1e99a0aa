/*
 * Retries an HTTP call with exponential backoff and jitter. ExecuteAsync loops over attempts. Each
 * attempt sends the request. A transient status (408, 425, 429 or 5xx) is retried after a delay
 * from CalculateDelay, which weighs the Retry-After header against CalculateBackoff. Any other
 * response goes to the consumer. Transient exceptions thrown by either the send or the consumer
 * are retried after plain backoff. On the last attempt the response is always handed to the
 * consumer, and any exception escapes.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace MimeLix.Windows.Services;

public sealed class ApiRetryPolicy
{
    /// <summary>
    /// Jitter only lengthens a delay, never shortens it: the multiplier runs from 1 to 1.25.
    /// </summary>
    private const double MaximumJitterRatio = 0.25;
    private static readonly TimeSpan DefaultMaximumDelay = TimeSpan.FromSeconds(30);

    private readonly int _maxAttempts;
    private readonly TimeSpan _baseDelay;
    private readonly TimeSpan _maximumDelay;
    /// <summary>
    /// Expected to return a value in 0..1; CalculateBackoff clamps anything outside that range.
    /// </summary>
    private readonly Func<double> _jitterFactor;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;

    /// <summary>
    /// Allows 1 to 10 attempts in total, counting the first one. A zero base delay is accepted, but
    /// the cap must be positive.
    /// </summary>
    public ApiRetryPolicy(
        int maxAttempts = 3,
        TimeSpan? baseDelay = null,
        Func<double>? jitterFactor = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        TimeSpan? maximumDelay = null)
    {
        if (maxAttempts is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));

        _baseDelay = baseDelay ?? TimeSpan.FromSeconds(1);
        _maximumDelay = maximumDelay ?? DefaultMaximumDelay;
        if (_baseDelay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(baseDelay));
        if (_maximumDelay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maximumDelay));

        _maxAttempts = maxAttempts;
        _jitterFactor = jitterFactor ?? Random.Shared.NextDouble;
        _delayAsync = delayAsync ?? Task.Delay;
    }

    /// <summary>
    /// Shared instance with 3 attempts, a 1 second base delay and a 30 second cap.
    /// </summary>
    public static ApiRetryPolicy Default { get; } = new();

    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
        Func<HttpResponseMessage, CancellationToken, Task<TResult>> consumeAsync,
        CancellationToken cancellationToken,
        string operationName = "request")
    {
        ArgumentNullException.ThrowIfNull(sendAsync);
        ArgumentNullException.ThrowIfNull(consumeAsync);

        // The loop has no exit condition: each pass returns, continues after a delay, waits in the
        // catch, or throws.
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The response is disposed when the attempt's scope ends, so consumeAsync must
                // finish reading it before its task completes.
                using var response = await sendAsync(cancellationToken).ConfigureAwait(false);
                if (attempt < _maxAttempts && IsTransient(response.StatusCode))
                {
                    var retryDelay = CalculateDelay(attempt, response);
                    // A null delay means the server asked to wait longer than the cap, so the
                    // response is handed to consumeAsync instead of being retried.
                    if (retryDelay is { } delay)
                    {
                        // The response is released before the wait rather than at the end of the
                        // scope.
                        response.Dispose();
                        LogRetry(operationName, attempt, $"http-{(int)response.StatusCode}", delay);
                        await _delayAsync(delay, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }

                return await consumeAsync(response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (
                attempt < _maxAttempts &&
                IsTransientException(error, cancellationToken))
            {
                // The catch also covers consumeAsync, so a body that fails to parse
                // (JsonException, InvalidDataException) causes a fresh send. Retry-After is not
                // consulted on this path.
                var delay = CalculateBackoff(attempt);
                LogRetry(operationName, attempt, error.GetType().Name, delay);
                await _delayAsync(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Example with a 1 s base, after attempt 2: backoff is 2 to 2.5 s. A Retry-After of 5 s gives
    /// 5 s, one of 1 s gives the backoff, and one of 45 s (over the 30 s cap) gives null.
    /// </summary>
    private TimeSpan? CalculateDelay(int failedAttempt, HttpResponseMessage response)
    {
        var backoff = CalculateBackoff(failedAttempt);
        var retryAfter = ReadRetryAfter(response);
        if (retryAfter is null)
            return backoff;
        if (retryAfter > _maximumDelay)
            return null;
        return retryAfter > backoff ? retryAfter : backoff;
    }

    private TimeSpan CalculateBackoff(int failedAttempt)
    {
        // failedAttempt 1 gives base×1, 2 gives base×2, 3 gives base×4. With a 1 s base and jitter
        // 0.5, attempt 3 yields 4000 × 1.125 = 4500 ms. The result is then capped at
        // _maximumDelay.
        var exponential = _baseDelay.TotalMilliseconds *
            Math.Pow(2, Math.Max(0, failedAttempt - 1));
        var jitterMultiplier = 1 +
            (Math.Clamp(_jitterFactor(), 0, 1) * MaximumJitterRatio);
        return TimeSpan.FromMilliseconds(
            Math.Min(_maximumDelay.TotalMilliseconds, exponential * jitterMultiplier));
    }

    /// <summary>
    /// Handles both Retry-After forms: delta seconds, or an HTTP date measured against the current
    /// UTC clock. A negative delta or a past date becomes zero, and a missing header returns null.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        if (retryAfter?.Date is not { } date)
            return null;

        var delay = date - DateTimeOffset.UtcNow;
        return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
    }

    private static bool IsTransient(HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        // 408, 429, 425 and every 5xx code count as transient.
        return statusCode is System.Net.HttpStatusCode.RequestTimeout or
                System.Net.HttpStatusCode.TooManyRequests ||
            code == 425 ||
            (code >= 500 && code <= 599);
    }

    private static bool IsTransientException(
        Exception exception,
        CancellationToken cancellationToken)
    {
        // An HttpRequestException with no status code is always retried; one with a code follows
        // IsTransient. A cancellation counts as transient only when the caller's token is not
        // cancelled, as with an HttpClient timeout.
        return exception switch
        {
            HttpRequestException httpRequestException =>
                httpRequestException.StatusCode is not { } statusCode ||
                IsTransient(statusCode),
            HttpIOException => true,
            System.Text.Json.JsonException => true,
            InvalidDataException => true,
            OperationCanceledException => !cancellationToken.IsCancellationRequested,
            _ => false
        };
    }

    private void LogRetry(
        string operationName,
        int failedAttempt,
        string reason,
        TimeSpan delay)
    {
        // After the first failure of three attempts this logs nextAttempt=2/3, with the delay
        // rounded to whole milliseconds.
        PerformanceLog.Write(
            $"API retry operation={operationName} " +
            $"nextAttempt={failedAttempt + 1}/{_maxAttempts} " +
            $"reason={reason} delayMs={delay.TotalMilliseconds:0}");
    }
}
