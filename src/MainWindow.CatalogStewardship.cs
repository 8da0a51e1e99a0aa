namespace MimeLix.Windows;

public partial class MainWindow
{
    private async Task<CatalogTrustReport> GetCatalogTrustReportAsync(MimeLix.Windows.Services.HomeRefreshPlan plan, int activeProfileId, CancellationToken ct = default)
    {
        // Evaluation continues off the UI thread. The count, cached report and status refresh are
        // then marshalled back through the dispatcher before the report is returned.
        var report = await _stewardship.EvaluateAsync(plan, activeProfileId, ct).ConfigureAwait(false);
        await Dispatcher.InvokeAsync(() => { _stewardshipEvaluationCount++; _catalogTrustReport = report; RefreshOperationalStatus(); }, System.Windows.Threading.DispatcherPriority.Background);
        return report;
    }
    private CatalogTrustReport? GetLastCatalogTrustReport()
    {
        var activeProfileId = Current?.Id ?? _activeProfileId;
        // A report built for another profile is hidden, so after a profile switch this returns
        // null until a new evaluation runs.
        return _stewardship.LastReport is { } report && report.ActiveProfileId == activeProfileId ? report : null;
    }
    private async Task SaveContinueWatchingSnapshotAsync(CancellationToken ct = default)
    {
        try
        {
            // Cancellation propagates to the caller; any other save failure is swallowed so saving
            // progress never interrupts the caller.
            await _json.Save(ContinueSnapshotPath(), BuildContinueWatchingSnapshot()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
        }
    }
}
