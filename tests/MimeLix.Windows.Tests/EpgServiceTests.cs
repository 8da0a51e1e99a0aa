/*
 * Tests EpgService's download size limit against XmltvSource, a loopback HttpListener that serves
 * one fixed XMLTV body. XmltvSource finds a free port by briefly binding a TcpListener to port 0,
 * then listens on that port and answers every request from a background loop. Each EpgServiceTests
 * instance gets its own temp folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

/// <summary>
/// A loopback XMLTV source: answers every request with Body.
/// </summary>
internal sealed class XmltvSource : IDisposable
{
    private readonly HttpListener _listener = new();

    public XmltvSource(string body)
    {
        Body = body;
        // Port 0 makes the OS choose a free port. The probe is stopped so that HttpListener can
        // claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/guide.xml";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The loop runs unawaited. Dispose closes the listener, which makes GetContextAsync throw
        // and ends the loop.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public string Body { get; }

    /// <summary>
    /// XMLTV timestamp in UTC, with an explicit +0000 offset.
    /// </summary>
    public static string Time(DateTimeOffset time) => time.ToUniversalTime().ToString("yyyyMMddHHmmss +0000");

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            byte[] bytes = Encoding.UTF8.GetBytes(Body);
            // Chunked sending omits Content-Length, so the service cannot learn the body size from
            // a header.
            context.Response.SendChunked = true;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class EpgServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("epg-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task OversizedDownloadFailsAndLeavesNoFile()
    {
        var now = DateTimeOffset.Now;
        using var source = new XmltvSource($"""
            <tv><programme start="{XmltvSource.Time(now.AddHours(-1))}" stop="{XmltvSource.Time(now.AddHours(1))}" channel="um"><title>Jornal</title></programme></tv>
            """);
        // The one-programme body is well over 64 bytes, so the download must exceed the limit.
        using var service = new EpgService(_folder, maximumDownloadBytes: 64);

        EpgLoadResult result = await service.LoadAsync([source.Url], CancellationToken.None);

        Assert.Equal(new EpgLoadResult(1, 0, 0, 1), result);
        // No partial file is left in the folder, and no cache time is recorded for the URL.
        Assert.Empty(Directory.GetFiles(_folder, "*.*"));
        Assert.Null(service.GetCachedAtUtc([source.Url]));
    }
}
