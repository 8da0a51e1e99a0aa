using System.Net;
using System.Net.Sockets;
using XtreamServer;

namespace MimeLix.Windows.Tests;

/// <summary>The IPTV server stand-in on a free loopback port, with its data.json users.</summary>
public sealed class StubServerFixture : IDisposable
{
    public const string User = "teste";
    public const string Password = "teste123";

    public StandInServer Server { get; } = StandInServer.Start(FreePort());

    public string Url => Server.BaseUrl;

    /// <summary>A loopback address where nothing listens.</summary>
    public static string UnusedUrl() => $"http://127.0.0.1:{FreePort()}";

    public void Dispose() => Server.Dispose();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
