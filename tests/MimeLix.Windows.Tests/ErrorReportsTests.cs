/*
 * Tests the static ErrorReports queue. Because its state is shared, these tests sit in the
 * "ErrorReports" collection so they run one at a time. ResetForTests points the queue at a temp
 * folder, Report writes a JSON file there, and FlushAsync posts queued reports through the handler
 * returned by HandlerFactory. A file stays queued until a send succeeds. Dispose resets the queue
 * with reporting disabled.
 */
using System.Net;
using System.Text.Json.Nodes;
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

[Collection("ErrorReports")]
public sealed class ErrorReportsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimelix-reports-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        ErrorReports.ResetForTests(_folder, enabled: false);
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task QueuedReportsAreSentMaskedAndKeptOnServerError()
    {
        ErrorReports.ResetForTests(_folder);
        // Registers the username and password that must be masked in report text.
        ErrorReports.SetAccount("maria", "segredo123");
        var endpoint = new Endpoint(HttpStatusCode.ServiceUnavailable);
        ErrorReports.HandlerFactory = () => endpoint;

        // The message contains both account values, and the server URL includes a port and a path.
        ErrorReports.Report("reproducao", "falha ao abrir segredo123 de maria", servidor: "http://tv.local:8080/live/x", conteudo: "live:42");
        await ErrorReports.FlushAsync(CancellationToken.None);
        // A 503 answer leaves the report file queued for the next flush.
        Assert.Single(Directory.GetFiles(_folder, "*.json"));

        endpoint.Status = HttpStatusCode.OK;
        await ErrorReports.FlushAsync(CancellationToken.None);

        Assert.Empty(Directory.GetFiles(_folder, "*.json"));
        // Reads the last body posted; the reports are under the "relatorios" array.
        var sent = JsonNode.Parse(endpoint.Bodies[^1])!["relatorios"]![0]!;
        Assert.Equal("falha ao abrir *** de ***", (string)sent["mensagem"]!);
        // The server field keeps only the host "tv.local", without scheme, port or path.
        Assert.Equal("tv.local", (string)sent["servidor"]!);
        Assert.Equal("live:42", (string)sent["conteudo"]!);
    }

    [Fact]
    public void DisabledReportingWritesNothing()
    {
        ErrorReports.ResetForTests(_folder, enabled: false);

        ErrorReports.Report("login", "Nenhum servidor respondeu");

        Assert.False(Directory.Exists(_folder) && Directory.GetFiles(_folder).Length > 0);
    }

    /// <summary>
    /// Records each request body and answers with a status that the test can change between
    /// flushes.
    /// </summary>
    private sealed class Endpoint(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpStatusCode Status { get; set; } = status;
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(Status);
        }
    }
}
