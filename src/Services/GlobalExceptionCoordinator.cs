/*
 * Sends each unhandled exception through GlobalExceptionPolicy.Evaluate. A recoverable exception
 * is only recorded. The first terminating exception is recorded, then emergency state is
 * persisted, then terminate runs, in that order, and later terminating exceptions return without
 * repeating those steps. Every callback runs through TryRun, so a callback that throws neither
 * stops the ones after it nor escapes Handle.
 */
namespace MimeLix.Windows.Services;

public sealed record GlobalExceptionIncident(
    string Origin,
    Exception Exception,
    bool RuntimeIsTerminating);

public sealed class GlobalExceptionCoordinator
{
    private readonly Action<GlobalExceptionIncident, GlobalExceptionDecision> _record;
    private readonly Action _persistEmergencyState;
    private readonly Action<GlobalExceptionIncident, GlobalExceptionDecision> _terminate;
    /// <summary>
    /// This stays 0 until the first terminating incident and is then set to 1 atomically, so only
    /// one thread runs the fatal sequence.
    /// </summary>
    private int _fatalStarted;

    public GlobalExceptionCoordinator(
        Action<GlobalExceptionIncident, GlobalExceptionDecision> record,
        Action persistEmergencyState,
        Action<GlobalExceptionIncident, GlobalExceptionDecision> terminate)
    {
        _record = record;
        _persistEmergencyState = persistEmergencyState;
        _terminate = terminate;
    }

    public GlobalExceptionHandlingOutcome Handle(GlobalExceptionIncident incident)
    {
        ArgumentNullException.ThrowIfNull(incident);
        var decision = GlobalExceptionPolicy.Evaluate(incident.Exception);

        // Telemetry is best-effort. A secondary failure while observing an exception
        // must neither suppress a recoverable failure nor hide the original fatal one.
        if (decision.Disposition == GlobalExceptionDisposition.Continue)
        {
            TryRun(() => _record(incident, decision));
            return GlobalExceptionHandlingOutcome.Continued;
        }

        // Exchange returns the previous value, so among threads racing here exactly one sees 0 and
        // goes on, and each of the others returns at once.
        if (Interlocked.Exchange(ref _fatalStarted, 1) != 0)
        {
            return GlobalExceptionHandlingOutcome.FatalAlreadyInProgress;
        }

        TryRun(() => _record(incident, decision));
        TryRun(_persistEmergencyState);
        TryRun(() => _terminate(incident, decision));
        return GlobalExceptionHandlingOutcome.FatalStarted;
    }

    private static void TryRun(Action action)
    {
        try { action(); }
        catch { /* terminal path must remain deterministic */ }
    }
}

public enum GlobalExceptionHandlingOutcome
{
    Continued,
    FatalAlreadyInProgress,
    FatalStarted,
}
