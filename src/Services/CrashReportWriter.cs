/*
 * Builds a JSON crash report from an exception incident and the decision taken about it, writes it
 * to a uniquely named file in the given folder, and returns that file's full path. Write gathers a
 * timestamp, a fresh report id, the application version, process and runtime facts, and passes the
 * exception text and caller context through Redact before serializing. The version comes from the
 * informational version attribute, then the assembly version, then "unknown".
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MimeLix.Windows.Services;

// Writes a small structured report for otherwise opaque boundary failures.
// The report contains runtime diagnostics, not user media, credentials, or
// provider URLs; exception details and application context are redacted.
public static class CrashReportWriter
{
    /// <summary>
    /// Throws before touching the disk if folder is blank or incident or decision is null; the
    /// folder is created when missing.
    /// </summary>
    public static string Write(
        string folder,
        GlobalExceptionIncident incident,
        GlobalExceptionDecision decision,
        string? applicationContext,
        DateTimeOffset? timestamp = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(incident);
        ArgumentNullException.ThrowIfNull(decision);

        // A supplied timestamp drives both OccurredAt and the file name; otherwise local time with
        // its offset is used.
        var moment = timestamp ?? DateTimeOffset.Now;
        // The "N" format gives 32 hex digits without hyphens; the full value becomes ReportId and
        // its first eight digits go into the file name.
        var incidentId = Guid.NewGuid().ToString("N");
        // Process is disposable, so the using releases it once WorkingSet64 has been read.
        using var process = Process.GetCurrentProcess();
        // GetEntryAssembly can return null, so this library's own assembly stands in for version
        // lookup.
        var entryAssembly = Assembly.GetEntryAssembly() ?? typeof(CrashReportWriter).Assembly;
        var informationalVersion = CustomAttributeExtensions
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>(entryAssembly)?.InformationalVersion;

        var report = new
        {
            SchemaVersion = 1,
            ReportId = incidentId,
            OccurredAt = moment,
            Origin = incident.Origin,
            RuntimeIsTerminating = incident.RuntimeIsTerminating,
            Disposition = decision.Disposition.ToString(),
            Category = decision.Category,
            Reason = decision.Reason,
            ApplicationVersion = informationalVersion ?? entryAssembly.GetName().Version?.ToString() ?? "unknown",
            ProcessId = Environment.ProcessId,
            OperatingSystem = RuntimeInformation.OSDescription,
            Framework = RuntimeInformation.FrameworkDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            WorkingSetBytes = process.WorkingSet64,
            ManagedMemoryBytes = GC.GetTotalMemory(forceFullCollection: false),
            ExceptionType = incident.Exception.GetType().FullName,
            HResult = FormattableString.Invariant($"0x{incident.Exception.HResult:X8}"),
            Exception = Redact(incident.Exception.ToString()),
            ApplicationContext = Redact(applicationContext),
        };

        Directory.CreateDirectory(folder);
        // Yields crash-yyyyMMdd-HHmmss-pid-id8.json, e.g. ending -4120-a1b2c3d4.json for process
        // 4120; pid and id prefix separate reports written in the same second.
        var fileName = $"crash-{moment:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{incidentId[..8]}.json";
        var path = Path.Combine(folder, fileName);
        var json = JsonSerializer.Serialize(
            report,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Public so other code can apply the same sanitizing the report uses; it only delegates to
    /// LogSanitizer.Sanitize.
    /// </summary>
    public static string? Redact(string? value) => LogSanitizer.Sanitize(value);
}
