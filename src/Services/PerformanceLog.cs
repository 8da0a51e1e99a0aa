using System.Text;

namespace MimeLix.Windows.Services;

/// <summary>
/// Diagnostic log (performance.log in the program's folder). Lines are sanitized, buffered in
/// memory and appended on Flush or once the buffer grows; safe to call from any thread, the mpv
/// event thread included. The file is started over once it passes 4 MB.
/// </summary>
public static class PerformanceLog
{
    private const int FlushThreshold = 64;
    private const long MaximumFileBytes = 4L * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly List<string> Pending = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MimeLix TV",
        "performance.log");

    public static void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {LogSanitizer.Sanitize(message)}";
        bool flush;
        lock (Gate)
        {
            Pending.Add(line);
            flush = Pending.Count >= FlushThreshold;
        }

        if (flush)
        {
            Flush();
        }
    }

    public static void Flush()
    {
        lock (Gate)
        {
            if (Pending.Count == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var info = new FileInfo(FilePath);
                var text = string.Join(Environment.NewLine, Pending) + Environment.NewLine;
                if (info.Exists && info.Length > MaximumFileBytes)
                {
                    File.WriteAllText(FilePath, text, Encoding.UTF8);
                }
                else
                {
                    File.AppendAllText(FilePath, text, Encoding.UTF8);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The log is best-effort: a locked or read-only folder drops these lines.
            }

            Pending.Clear();
        }
    }
}
