using System.Windows;
using System.Windows.Threading;
using MimeLix.Windows.Services;

namespace MimeLix.Windows;

public partial class App : Application
{
    /// <summary>
    /// The program's folder, beside settings.json and favorites.json.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MimeLix TV");

    private readonly GlobalExceptionCoordinator _exceptions;
    private MainWindow? _window;

    public App()
    {
        _exceptions = new GlobalExceptionCoordinator(RecordIncident, PersistEmergencyState, Terminate);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A cancellation that escapes is marked handled and the app goes on; anything else has
        // been recorded and saved, and the process has ended, by the time Handle returns.
        DispatcherUnhandledException += (_, args) =>
            args.Handled = HandleIncident("dispatcher", args.Exception, false);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            HandleIncident(
                "appdomain",
                args.ExceptionObject as Exception ?? new Exception(Convert.ToString(args.ExceptionObject)),
                args.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            if (HandleIncident("task", args.Exception, false))
                args.SetObserved();
        };

        InitializeErrorReports();

        _window = new MainWindow();
        _window.Show();
    }

    private bool HandleIncident(string origin, Exception exception, bool runtimeIsTerminating) =>
        _exceptions.Handle(new GlobalExceptionIncident(origin, exception, runtimeIsTerminating))
            == GlobalExceptionHandlingOutcome.Continued;

    /// <summary>
    /// A fatal incident leaves a crash report in the "falhas" folder; one the app survives is only
    /// logged.
    /// </summary>
    private void RecordIncident(GlobalExceptionIncident incident, GlobalExceptionDecision decision)
    {
        var report = decision.Disposition == GlobalExceptionDisposition.Terminate
            ? Path.GetFileName(CrashReportWriter.Write(Path.Combine(DataFolder, "falhas"), incident, decision, CrashContext()))
            : "none";
        PerformanceLog.Write(
            $"Unhandled exception origin={incident.Origin} disposition={decision.Disposition} " +
            $"category={decision.Category} reason={decision.Reason} report={report}");
    }

    /// <summary>
    /// Without the window's context the report is still written.
    /// </summary>
    private string? CrashContext()
    {
        try
        {
            return OnWindow(window => window.BuildCrashContext());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The window saves playback progress, resume points, settings and the log; the last two are
    /// flushed here as well for a failure before the window exists, or while its UI thread is
    /// stuck (OnWindow then throws TimeoutException).
    /// </summary>
    private void PersistEmergencyState()
    {
        try
        {
            OnWindow(window =>
            {
                window.PersistEmergencyState();
                return true;
            });
        }
        finally
        {
            AppSettingsStore.Flush();
            PerformanceLog.Flush();
        }
    }

    /// <summary>
    /// The window's state belongs to the UI thread. A failure on another thread waits for it at
    /// most two seconds, because a stuck UI thread may be the failure.
    /// </summary>
    private T? OnWindow<T>(Func<MainWindow, T> read)
    {
        var window = _window;
        if (window is null)
            return default;
        return window.Dispatcher.CheckAccess()
            ? read(window)
            : window.Dispatcher.Invoke(() => read(window), DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(2));
    }

    private static void Terminate(GlobalExceptionIncident incident, GlobalExceptionDecision decision) =>
        Environment.Exit(1);

    /// <summary>
    /// The installation id is made once and kept in the settings, so the reports of one computer
    /// can be told apart. Whether reports are sent is read again on every report.
    /// </summary>
    private static void InitializeErrorReports()
    {
        var settings = AppSettingsStore.Load();
        if (string.IsNullOrWhiteSpace(settings.InstallationId))
        {
            settings.InstallationId = Guid.NewGuid().ToString("N");
            AppSettingsStore.Save(settings);
        }

        ErrorReports.Initialize(
            Path.Combine(DataFolder, "relatorios"),
            () => AppSettingsStore.Load().SendErrorReports,
            settings.InstallationId,
            typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }
}
