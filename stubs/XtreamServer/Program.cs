// Stand-in for the IPTV provider's Xtream-style server (see StandInServer.cs), not part of
// MimeLix TV. Usage: dotnet run --project stubs/XtreamServer -- <port> [data.json]
using XtreamServer;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 8080;
using var server = StandInServer.Start(port, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Stand-in do servidor IPTV em {server.BaseUrl} (usuario teste, senha teste123). Ctrl+C para parar.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
