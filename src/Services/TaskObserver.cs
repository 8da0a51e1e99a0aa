namespace MimeLix.Windows.Services;

/// <summary>Runs a task without awaiting it, and logs its failure instead of losing it.</summary>
public static class TaskObserver
{
    public static void Forget(Task task, string operationName)
    {
        task.ContinueWith(
            static (completed, state) => PerformanceLog.Write(
                $"Task failed op={state} error={completed.Exception?.GetBaseException()}"),
            operationName,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
