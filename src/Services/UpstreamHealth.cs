namespace MimeLix.Windows.Services;

/// <summary>
/// Circuit-breaker state for the upstream follower: tracks consecutive
/// genuine-SERVER-failure strikes off the worker's hot path so a persistently unhealthy
/// upstream triggers the session-wide failover to the next configured URL — the same
/// convergence the "Next URL" button reaches. Only repeated whole-request server
/// failures feed the strike count.
/// </summary>
public sealed class UpstreamHealth
{
    /// <summary>
    /// Minimum spacing between two accepted failover signals. Bounds how often a
    /// persistently failing upstream can rotate origins; a reset (on a source change)
    /// re-arms the signal immediately.
    /// </summary>
    public static readonly TimeSpan SwitchCooldown = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Consecutive aggregated server-failure observations before the active host is
    /// blamed — enough to ride out a short burst of transient failures.
    /// </summary>
    public const int FailuresToSwitch = 3;

    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private int _consecutiveFailures;
    /// <summary>
    /// MinValue lets the first threshold crossing pass the cooldown check, since now minus MinValue
    /// is far beyond 60 s.
    /// </summary>
    private DateTimeOffset _lastSignalAt = DateTimeOffset.MinValue;

    public UpstreamHealth(Func<DateTimeOffset>? clock = null) =>
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>True while a strike streak is running.</summary>
    public bool IsFailing
    {
        get { lock (_gate) { return _consecutiveFailures > 0; } }
    }

    /// <summary>Any healthy observation resets the streak — transient
    /// flaps that never persisted three consecutive observations do not trip a switch.</summary>
    public void RecordSuccess()
    {
        // Only the streak is cleared. The last signal time stays, so a success does not re-arm the
        // cooldown.
        lock (_gate) { _consecutiveFailures = 0; }
    }

    /// <summary>
    /// Records one aggregated server-failure observation. Returns true once the streak
    /// has reached the threshold and the cooldown since the previous accepted signal
    /// has elapsed — the CALLER then signals the failover. Inside the cooldown window
    /// the signal is suppressed while the streak keeps running.
    /// </summary>
    public bool RecordFailure()
    {
        // The lock ensures concurrent failures are each counted and at most one caller gets true
        // per cooldown window.
        lock (_gate)
        {
            // The streak is not cleared on signalling, so past the threshold each failure after
            // the window signals again. Failures at 0, 10 and 20 s signal at 20 s; one at 50 s is
            // suppressed (30 s apart); one at 80 s signals, since exactly 60 s is enough.
            _consecutiveFailures++;
            if (_consecutiveFailures < FailuresToSwitch)
            {
                return false;
            }

            var now = _clock();
            if (now - _lastSignalAt < SwitchCooldown)
            {
                return false; // streak continues; the next observation past the window signals
            }

            _lastSignalAt = now;
            return true;
        }
    }

    /// <summary>Called when the active source URL CHANGES: a new host starts with a clean record
    /// AND a fresh cooldown window, so the NEXT genuine failover can fire immediately.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _consecutiveFailures = 0;
            // Clearing the signal time lets the new host signal on its third strike with no wait.
            _lastSignalAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Counts HTTP 5xx and transport failures (timeout / connection refused / DNS) as host health;
    /// 3xx/4xx (polite refusal, auth) and LOCAL cancellation never do.
    /// </summary>
    public static bool IsServerFailure(Exception ex, CancellationToken callerToken) => ex switch
    {
        OperationCanceledException => !callerToken.IsCancellationRequested, // HttpClient Timeout / dead socket mid-read — caller still running
        HttpRequestException http => http.StatusCode is null // transport failure (refused/DNS/TCP timeout) — never headers
            || (int)http.StatusCode >= 500,                // true only for server HTTP statuses
        IOException => true, // read/connect limbo, excluding a caller-driven cancel above
        _ => false,
    };
}
