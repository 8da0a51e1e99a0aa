/*
 * Queues error reports as JSON files in a local folder and posts them in batches to an HTTP
 * endpoint. Report builds a record with a scrubbed message and detail, writes it under FileLock,
 * trims the queue and schedules at most one delayed flush. FlushAsync reads the oldest files by
 * name, posts them, and deletes them unless the server answers 5xx. Both Report and FlushAsync
 * return at once until Initialize has set the folder. When the enabled callback returns false, the
 * next flush deletes the queue without sending.
 */
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace MimeLix.Windows.Services;

/// <summary>
/// Relatórios de erro inteligentes.
///
/// Cada relatório fica em uma fila local, limitada a 50 arquivos, e é
/// enviado quando a internet volta.
/// </summary>
public static class ErrorReports
{
    public const string EndpointUrl = "https://reports-panel.example/relatorios.php?action=enviar";

    /// <summary>
    /// Checked after every write; files beyond this count are deleted oldest first by TrimQueue.
    /// </summary>
    private const int MaxQueue = 50;
    /// <summary>
    /// Files per POST; with four rounds a single flush sends at most 80 files.
    /// </summary>
    private const int BatchSize = 20;
    private const int MaxMessage = 300;
    private const int MaxDetail = 4096;

    /// <summary>
    /// Serializes every create, list and delete in the folder between reporting threads and the
    /// flush.
    /// </summary>
    private static readonly object FileLock = new();
    /// <summary>
    /// Capacity one, taken with a zero timeout, so a second concurrent flush returns instead of
    /// waiting.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1, 1);
    private static string? _folder;
    private static Func<bool> _isEnabled = () => false;
    private static string _installationId = string.Empty;
    private static string _version = string.Empty;
    private static string _username = string.Empty;
    private static string _password = string.Empty;
    /// <summary>
    /// 1 while a delayed flush is pending, 0 otherwise; changed only through Interlocked.Exchange.
    /// </summary>
    private static int _flushScheduled;

    /// <summary>
    /// When set, the client is built with disposeHandler false, so the factory's handler outlives
    /// each flush.
    /// </summary>
    internal static Func<HttpMessageHandler>? HandlerFactory { get; set; }

    /// <summary>
    /// Envio automático agrupado com outras falhas por 30 s.
    /// Testes definem <see cref="Timeout.InfiniteTimeSpan"/>.
    /// </summary>
    internal static TimeSpan AutoFlushDelay { get; set; } = TimeSpan.FromSeconds(30);

    public static void Initialize(
        string folder,
        Func<bool> isEnabled,
        string installationId,
        string version)
    {
        _folder = folder;
        _isEnabled = isEnabled;
        _installationId = installationId;
        _version = version;
    }

    /// <summary>
    /// Credenciais são removidas da mensagem e do detalhe do relatório.
    /// </summary>
    public static void SetAccount(string username, string password)
    {
        // Null becomes empty so Clean can read Length without a null check.
        _username = username ?? string.Empty;
        _password = password ?? string.Empty;
    }

    public static void Report(
        string tipo,
        string mensagem,
        Exception? erro = null,
        string servidor = "",
        string conteudo = "")
    {
        try
        {
            var folder = _folder;
            // The callback is evaluated per report, so toggling it takes effect without calling
            // Initialize again.
            if (folder is null || !_isEnabled())
            {
                return;
            }

            var json = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["quando"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["plataforma"] = "windows",
                ["versao"] = _version,
                ["aparelho"] = Limit(RuntimeInformation.OSDescription, 120),
                ["instalacao"] = _installationId,
                ["tipo"] = tipo,
                ["mensagem"] = Limit(Clean(mensagem), MaxMessage),
                ["detalhe"] = Limit(Clean(erro?.ToString() ?? string.Empty), MaxDetail),
                ["servidor"] = HostOnly(servidor),
                ["conteudo"] = conteudo ?? string.Empty,
            };

            lock (FileLock)
            {
                Directory.CreateDirectory(folder);
                // Ticks are zero-padded to 19 digits so ordinal name order equals write order; the
                // id suffix keeps two reports in the same tick apart.
                var fileName = $"{DateTime.UtcNow.Ticks:D19}-{json["id"]}.json";
                File.WriteAllText(Path.Combine(folder, fileName), json.ToJsonString());
                // Trimming inside the same lock counts the file just written.
                TrimQueue(folder);
            }

            // "fechamento" stays in the queue to go out with the next send
            // instead of racing process teardown with a detached task.
            if (tipo != "fechamento")
            {
                ScheduleFlush();
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so Report never throws to its caller.
            PerformanceLog.Write("ErrorReports report failed error=" + ex.GetType().Name);
        }
    }

    private static void ScheduleFlush()
    {
        var delay = AutoFlushDelay;
        // An infinite delay turns auto-flush off; Exchange returning 1 means a delayed flush is
        // already pending.
        if (delay == Timeout.InfiniteTimeSpan ||
            Interlocked.Exchange(ref _flushScheduled, 1) == 1)
        {
            return;
        }

        TaskObserver.Forget(Task.Run(async () =>
        {
            await Task.Delay(delay).ConfigureAwait(false);
            // Cleared before flushing, so reports arriving during the send schedule a fresh
            // delayed flush.
            Interlocked.Exchange(ref _flushScheduled, 0);
            await FlushAsync().ConfigureAwait(false);
        }), "error-reports-scheduled-flush");
    }

    public static void FlushInBackground() =>
        TaskObserver.Forget(Task.Run(() => FlushAsync()), "error-reports-flush");

    // Envia a fila em lotes, da mais antiga para a mais nova.
    // A fila só é apagada depois do envio: sem internet o arquivo fica para
    // a próxima vez.
    public static async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        var folder = _folder;
        // A false result means another flush holds the gate; this early return happens before the
        // try, so the finally does not release a gate that was never taken.
        if (folder is null || !await FlushGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Reporting is disabled, so queued files are deleted rather than sent.
            if (!_isEnabled())
            {
                lock (FileLock)
                {
                    if (Directory.Exists(folder))
                    {
                        foreach (var file in Directory.GetFiles(folder, "*.json"))
                        {
                            try { File.Delete(file); } catch { /* best-effort */ }
                        }
                    }
                }
                return;
            }

            using var client = HandlerFactory is null
                ? new HttpClient()
                : new HttpClient(HandlerFactory(), disposeHandler: false);
            client.Timeout = TimeSpan.FromSeconds(10);
            var endpoint = Environment.GetEnvironmentVariable("MIMELIX_RELATORIOS_URL");
            // A non-empty MIMELIX_RELATORIOS_URL overrides the built-in endpoint.
            endpoint = string.IsNullOrEmpty(endpoint) ? EndpointUrl : endpoint;

            // Four rounds of up to 20 files; anything left waits for the next flush.
            for (var round = 0; round < 4; round++)
            {
                string[] batch;
                lock (FileLock)
                {
                    // Ordinal sort on full paths puts the lowest tick prefix, the oldest report,
                    // first.
                    batch = Directory.Exists(folder)
                        ? Directory.GetFiles(folder, "*.json")
                            .OrderBy(f => f, StringComparer.Ordinal)
                            .Take(BatchSize)
                            .ToArray()
                        : Array.Empty<string>();
                }
                if (batch.Length == 0)
                {
                    break;
                }

                var items = new JsonArray();
                foreach (var file in batch)
                {
                    try
                    {
                        items.Add(JsonNode.Parse(File.ReadAllText(file)));
                    }
                    catch
                    {
                        // Corrupt files are dropped, not sent.
                    }
                }

                // Unparsable files are still in batch, so they are deleted after a non-5xx answer;
                // a batch of only corrupt files posts an empty relatorios array.
                var body = new JsonObject { ["relatorios"] = items }.ToJsonString();
                using var response = await client.PostAsync(
                        endpoint,
                        new StringContent(body, Encoding.UTF8, "application/json"),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Only 5xx keeps the batch for a later retry; any other answer
                // drops it so one bad entry cannot wedge the queue forever.
                var status = (int)response.StatusCode;
                if (status >= 500)
                {
                    PerformanceLog.Write($"ErrorReports flush kept queue status={status}");
                    // Returning here leaves the batch files in place; the finally still releases
                    // the gate.
                    return;
                }

                var deleteFailures = false;
                lock (FileLock)
                {
                    foreach (var file in batch)
                    {
                        try { File.Delete(file); } catch { /* best-effort */ }
                        // Checking existence after deleting detects files that could not be
                        // removed without aborting the loop.
                        deleteFailures |= File.Exists(file);
                    }
                }

                if (deleteFailures)
                {
                    // Refuse to loop without advancing; the next flush retries.
                    PerformanceLog.Write("ErrorReports flush stopped: queue file could not be deleted");
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException ||
            !cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested through the caller's token propagates; other failures,
            // including HttpClient's own timeout, are only logged.
            PerformanceLog.Write("ErrorReports flush failed error=" + ex.GetType().Name);
        }
        finally
        {
            FlushGate.Release();
        }
    }

    /// <summary>
    /// Also sets the delay to infinite, so Report never starts a background flush during tests.
    /// </summary>
    internal static void ResetForTests(string folder, bool enabled = true)
    {
        _folder = folder;
        _isEnabled = () => enabled;
        _installationId = "instalacao-teste";
        _version = "teste";
        _username = string.Empty;
        _password = string.Empty;
        HandlerFactory = null;
        AutoFlushDelay = Timeout.InfiniteTimeSpan;
        Interlocked.Exchange(ref _flushScheduled, 0);
    }

    private static string Clean(string text)
    {
        // Pairing tokens and query credentials must not travel in the report;
        // only specific password/username values are removed below.
        var normalized = LogSanitizer.Sanitize(text);
        // Values shorter than three characters are not masked; the password match is
        // case-sensitive.
        if (_password.Length >= 3)
        {
            normalized = normalized.Replace(_password, "***");
        }
        if (_username.Length >= 3)
        {
            // Case-insensitive so the account does not leak in any spelling.
            // OrdinalIgnoreCase: Turkish-I safe.
            normalized = normalized.Replace(_username, "***", StringComparison.OrdinalIgnoreCase);
        }

        return normalized;
    }

    private static string HostOnly(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        // An absolute URI gives its host; other text keeps what precedes the first slash, e.g.
        // "servidor/live" gives "servidor".
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? uri.Host
            : value.Split('/')[0];
    }

    /// <summary>
    /// Cuts by UTF-16 code units, not by characters as displayed.
    /// </summary>
    private static string Limit(string text, int max) =>
        text.Length <= max ? text : text[..max];

    private static void TrimQueue(string folder)
    {
        // Queue limit 50: discard the oldest reclamations instead of growing forever.
        var files = Directory.GetFiles(folder, "*.json")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToArray();
        // Runs only above the limit; e.g. 53 files deletes indices 0 to 2, the three oldest.
        for (var i = 0; i < files.Length - MaxQueue; i++)
        {
            try { File.Delete(files[i]); } catch { /* best-effort */ }
        }
    }
}
