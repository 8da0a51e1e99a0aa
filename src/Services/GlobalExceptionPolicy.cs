/*
 * Maps an exception to a decision to continue or terminate, with a category and reason for
 * logging. Reflection wrappers are removed first, and an aggregate is judged by its flattened
 * members. Only cancellation continues; every other type terminates, whether it is listed or not.
 */
using System.Runtime.InteropServices;
using System.Windows.Markup;
using System.Reflection;

namespace MimeLix.Windows.Services;

public sealed record GlobalExceptionDecision(
    GlobalExceptionDisposition Disposition,
    string Category,
    string Reason);

public static class GlobalExceptionPolicy
{
    /// <summary>
    /// Legacy compatibility wrapper. New code must use Evaluate so the
    /// incident category and reason are not discarded at the boundary.
    /// </summary>
    public static GlobalExceptionDisposition Classify(Exception exception)
    {
        return Evaluate(exception).Disposition;
    }

    public static GlobalExceptionDecision Evaluate(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Strips nested TargetInvocationException layers, so an exception thrown from a method
        // invoked through reflection is judged by its own type.
        exception = Unwrap(exception);

        if (exception is AggregateException aggregate)
        {
            // Flatten lifts the members of nested aggregates into one list, so each leaf is judged
            // on its own by the recursive Evaluate.
            var flattened = aggregate.Flatten().InnerExceptions;

            // An aggregate containing unknown failures remains terminal.
            // An aggregate that merely reports cancellation cannot promote
            // itself to a fatal process termination.
            if (flattened.Count > 0 &&
                flattened.All(item => Evaluate(item).Disposition == GlobalExceptionDisposition.Continue))
            {
                return new(
                    GlobalExceptionDisposition.Continue,
                    "Cancellation",
                    "all-aggregate-operations-cancelled");
            }

            // An empty aggregate also ends here because the Count > 0 check fails. For example,
            // one cancellation plus one IOException terminates, because the IOException falls
            // through to Unknown.
            return new(
                GlobalExceptionDisposition.Terminate,
                "AggregateFailure",
                "aggregate-contains-unrecoverable-exception");
        }

        // This also matches TaskCanceledException, which derives from OperationCanceledException.
        if (exception is OperationCanceledException)
        {
            return new(
                GlobalExceptionDisposition.Continue,
                "Cancellation",
                "known-operation-cancellation");
        }

        // ExternalException is the base of COMException and SEHException, so either of those lands
        // in this branch.
        if (exception is AccessViolationException or
            ExternalException or
            DllNotFoundException or
            EntryPointNotFoundException or
            BadImageFormatException)
        {
            return new(
                GlobalExceptionDisposition.Terminate,
                "NativeOrRenderer",
                "native-or-interop-state-may-be-corrupted");
        }

        if (exception is OutOfMemoryException or StackOverflowException)
        {
            return new(
                GlobalExceptionDisposition.Terminate,
                "ResourceExhaustion",
                "process-resources-are-not-reliable");
        }

        if (exception is XamlParseException or TypeInitializationException)
        {
            return new(
                GlobalExceptionDisposition.Terminate,
                "ApplicationInitialization",
                "application-graph-may-be-partially-initialized");
        }

        // Anything not matched above terminates, such as ArgumentException or
        // InvalidOperationException.
        return new(
            GlobalExceptionDisposition.Terminate,
            "Unknown",
            "unknown-unhandled-exception");
    }

    private static Exception Unwrap(Exception exception)
    {
        // A TargetInvocationException with no inner exception is returned unchanged and then
        // terminates as Unknown.
        while (exception is TargetInvocationException && exception.InnerException is not null)
        {
            exception = exception.InnerException;
        }

        return exception;
    }
}

public enum GlobalExceptionDisposition
{
    Continue,
    Terminate,
}
