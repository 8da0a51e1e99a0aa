/*
 * Logs in against Xtream-style servers by trying a list of base URLs in parallel. GetDnsListAsync
 * takes the list from the panel config endpoint and falls back to the saved list, deduplicated,
 * when the panel fails or returns nothing. LoginAsync races ProbeAsync over that list, and
 * ClassifyLoginResponse turns each reply into Ok, Rejected, NotHere or Failed. The first Ok
 * cancels the other probes; otherwise the collected results choose the error message. Normalize is
 * applied to URLs before they are stored, compared or probed, and the two static HttpClients are
 * shared by all calls.
 */
namespace MimeLix.Windows.Services;

using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

public static class XtreamLogin
{
    public const string PanelConfigUrl = "https://panel.example/api.php?action=config";

    /// <summary>
    /// Panel requests get 8 s in total and probes 45 s, while both share an 8 s connect timeout
    /// from CreateClient.
    /// </summary>
    private static readonly HttpClient PanelHttp = CreateClient(TimeSpan.FromSeconds(8));
    private static readonly HttpClient ProbeHttp = CreateClient(TimeSpan.FromSeconds(45));

    private static HttpClient CreateClient(TimeSpan timeout)
    {
        // Pooled connections are recycled every two minutes, so the long-lived static clients
        // re-resolve hosts periodically.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            // Socket travado vira erro em poucos segundos em vez de pendurar o corte.
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = timeout
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VLC/3.0.4 LibVLC/3.0.4");
        return client;
    }

    /// <summary>
    /// FromPanel is true only when the list came from the panel config; false means the saved list
    /// was used.
    /// </summary>
    public sealed record DnsList(IReadOnlyList<string> Dns, bool FromPanel);

    public static async Task<DnsList> GetDnsListAsync(
        IReadOnlyList<string> savedDns, CancellationToken cancellationToken)
    {
        // The filter lets a cancellation requested by the caller propagate, while an HttpClient
        // timeout, which also surfaces as OperationCanceledException, is logged and handled like
        // any other panel failure.
        try
        {
            // Se o painel nao responde, o login tenta com o DNS que ja tem.
            var json = await PanelHttp.GetStringAsync(PanelConfigUrl, cancellationToken);
            // Malformed JSON throws out of ParsePanelConfig and lands in the catch below, the same
            // as an unreachable panel.
            var panelDns = ParsePanelConfig(json);
            if (panelDns.Count > 0)
            {
                PerformanceLog.Write($"Login: painel entregou {panelDns.Count} DNS");
                return new DnsList(panelDns, FromPanel: true);
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException)
                                     || !cancellationToken.IsCancellationRequested)
        {
            PerformanceLog.Write($"Login: painel indisponivel ({ex.GetType().Name}), usando DNS salvos");
        }

        // Also reached when the panel answered but produced an empty list.
        return new DnsList(Distinct(savedDns), FromPanel: false);
    }

    public static IReadOnlyList<string> ParsePanelConfig(string json)
    {
        var list = new List<string>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return list;
        }

        // Entries keep array order; non-objects and entries without a string url are skipped, and
        // AddUnique drops invalid or case-insensitive duplicate URLs.
        if (root.TryGetProperty("upstreams", out var ups)
            && ups.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in ups.EnumerateArray())
            {
                if (u.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // "enabled" pode vir como false ou como 0; qualquer outra coisa
                // conta como habilitado, que e o jeito conservador de ler.
                if (u.TryGetProperty("enabled", out var enabled)
                    && (enabled.ValueKind == JsonValueKind.False
                        || (enabled.ValueKind == JsonValueKind.Number && enabled.TryGetInt32(out var number) && number == 0)))
                {
                    // For example "enabled": 0 or false skips the entry, but "enabled": "0", 1 or
                    // a missing field keeps it.
                    continue;
                }

                if (u.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                {
                    AddUnique(list, url.GetString());
                }
            }
        }

        // upstreamUrl goes to the front unless already present, e.g. upstreams [a, b] with
        // upstreamUrl c gives [c, a, b], but with upstreamUrl b it stays [a, b].
        if (root.TryGetProperty("upstreamUrl", out var up) && up.ValueKind == JsonValueKind.String)
        {
            var single = Normalize(up.GetString());
            if (single is not null && !Contains(list, single))
            {
                list.Insert(0, single);
            }
        }

        return list;
    }

    // Resposta de um dns sob teste.
    public enum ProbeKind { Ok, Rejected, NotHere, Failed }

    public sealed record ProbeResult(ProbeKind Kind, string Detail = "");

    // Cada dns e testado ao mesmo tempo e o primeiro que aprova o login
    // ganha; os outros sao cancelados na hora.
    public static async Task<LoginResult> LoginAsync(
        IReadOnlyList<string> dnsList, string username, string password,
        CancellationToken cancellationToken)
    {
        if (dnsList.Count == 0)
        {
            return new LoginResult
            {
                Ok = false,
                Error = "Nao foi possivel encontrar o servidor. Verifique a conexao.",
            };
        }

        var stopwatch = Stopwatch.StartNew();
        // The linked source lets a caller cancellation stop every probe, and lets the winner
        // cancel the rest without touching the caller's token.
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Each probe carries its index so its result lands in the slot of its DNS whatever order
        // they finish in.
        var pending = dnsList
            .Select((dns, index) => RunProbeAsync(index, dns, username, password, raceCts.Token))
            .ToList();

        var results = new ProbeResult[dnsList.Count];
        string? winner = null;

        while (pending.Count > 0)
        {
            var finished = await Task.WhenAny(pending);
            pending.Remove(finished);

            // ProbeAsync reports request failures and cancellation as Failed results instead of
            // throwing them.
            var (index, probe) = await finished;
            results[index] = probe;
            PerformanceLog.Write($"Login: DNS {index + 1}/{dnsList.Count} "
                + $"{LogSanitizer.DescribeUrl(dnsList[index])} -> {probe.Kind}"
                + (probe.Detail.Length > 0 ? $" ({probe.Detail})" : "")
                + $" em {stopwatch.ElapsedMilliseconds} ms");

            if (probe.Kind == ProbeKind.Ok)
            {
                winner = Normalize(dnsList[index]);
                // The remaining probes are abandoned here and finish on their own as Failed
                // "cancelado".
                raceCts.Cancel();
                break;
            }
        }

        // A caller cancellation would otherwise surface as a misleading "server unavailable" error
        // built from the cancelled probes.
        cancellationToken.ThrowIfCancellationRequested();

        if (winner is not null)
        {
            return new LoginResult
            {
                Ok = true,
                Username = username,
                Upstream = winner,
                ServerReplied = true,
            };
        }

        // Rejected beats Failed, which beats NotHere, and the scan goes in list order rather than
        // finish order, e.g. DNS 1 Failed and DNS 2 Rejected with "Expired" yields the
        // expired-subscription message.
        if (results.FirstOrDefault(r => r?.Kind == ProbeKind.Rejected) is { } rejected)
        {
            // Detail holds the status text from ClassifyLoginResponse; a 401 or 403 leaves it
            // empty and so gives the invalid-credentials message.
            var message = rejected.Detail.Equals("Expired", StringComparison.OrdinalIgnoreCase)
                ? "Assinatura vencida. Fale com o seu revendedor."
                : "Usuario ou senha invalidos.";
            return new LoginResult { Ok = false, Error = message, ServerReplied = true };
        }

        // The user sees the first failure's detail, such as "timeout" or "HTTP 502".
        if (results.FirstOrDefault(r => r?.Kind == ProbeKind.Failed) is { } failed)
        {
            return new LoginResult
            {
                Ok = false,
                Error = $"Servidor indisponivel no momento ({failed.Detail}). Tente de novo.",
            };
        }

        // Todo dns respondeu, mas nenhum como api de IPTV.
        return new LoginResult
        {
            Ok = false,
            Error = "Usuario ou senha invalidos.",
            ServerReplied = true,
        };
    }

    /// <summary>
    /// Pairs the probe result with its index for the WhenAny loop in LoginAsync.
    /// </summary>
    private static async Task<(int Index, ProbeResult Result)> RunProbeAsync(
        int index, string dns, string username, string password,
        CancellationToken cancellationToken)
    {
        var result = await ProbeAsync(dns, username, password, cancellationToken);
        return (index, result);
    }

    // Winner na frente, o resto na ordem em que estavam.
    public static IReadOnlyList<string> WithWinnerFirst(
        string winner, IReadOnlyList<string> others)
    {
        var list = new List<string>();
        AddUnique(list, winner);
        foreach (var other in others)
        {
            AddUnique(list, other);
        }

        return list;
    }

    public static async Task<ProbeResult> ProbeAsync(
        string dns, string username, string password,
        CancellationToken cancellationToken)
    {
        var baseUrl = Normalize(dns);
        if (baseUrl is null)
        {
            return new ProbeResult(ProbeKind.Failed, "DNS invalido");
        }

        // Escaping keeps characters such as & or spaces in the credentials from breaking the query
        // string.
        var url = $"{baseUrl}/player_api.php?username={Uri.EscapeDataString(username)}"
            + $"&password={Uri.EscapeDataString(password)}";

        // Cancellation through the token becomes Failed "cancelado"; any other exception becomes
        // Failed with "timeout" for a TaskCanceledException, which is how the 45 s client timeout
        // surfaces, or else the exception type name.
        try
        {
            using var response = await ProbeHttp.GetAsync(url, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body is read even for error statuses, because the classifier decides from both
            // the status code and the body.
            return ClassifyLoginResponse((int)response.StatusCode, body);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new ProbeResult(ProbeKind.Failed, "cancelado");
        }
        catch (Exception ex)
        {
            return new ProbeResult(ProbeKind.Failed,
                ex is TaskCanceledException ? "timeout" : ex.GetType().Name);
        }
    }

    public static ProbeResult ClassifyLoginResponse(int statusCode, string body)
    {
        // 401 and 403 count as a credential rejection and are checked before the generic non-2xx
        // failure.
        if (statusCode is 401 or 403)
        {
            return new ProbeResult(ProbeKind.Rejected);
        }

        if (statusCode is < 200 or >= 300)
        {
            return new ProbeResult(ProbeKind.Failed, $"HTTP {statusCode}");
        }

        var text = body.Trim();
        // A body that is not a JSON object, such as an HTML page, means this host is not the
        // player API.
        if (!text.StartsWith('{'))
        {
            return new ProbeResult(ProbeKind.NotHere);
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("user_info", out var info)
                || info.ValueKind != JsonValueKind.Object)
            {
                return new ProbeResult(ProbeKind.NotHere);
            }

            // auth chega como 1, "1" ou true conforme o painel, entao cada um
            // e lido como o que e, nunca forcado num tipo so.
            var auth = info.TryGetProperty("auth", out var a) ? RawText(a) : string.Empty;
            var status = info.TryGetProperty("status", out var s) ? RawText(s) : string.Empty;

            // auth 0, "0", false or "false" rejects, while a missing auth reads as empty and
            // passes; then auth 1 with status "Expired" is rejected with that status as detail,
            // and a missing status is Ok.
            if (auth == "0" || auth.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return new ProbeResult(ProbeKind.Rejected);
            }

            if (status.Length > 0 && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            {
                return new ProbeResult(ProbeKind.Rejected, status);
            }

            return new ProbeResult(ProbeKind.Ok, status);
        }
        catch (JsonException)
        {
            // Text starting with { that still fails to parse is treated as a non-API host, not as
            // a server failure.
            return new ProbeResult(ProbeKind.NotHere);
        }
    }

    // Le um campo do painel sem presumir o tipo.
    private static string RawText(JsonElement node) => node.ValueKind switch
    {
        JsonValueKind.String => node.GetString()?.Trim() ?? string.Empty,
        JsonValueKind.Number => node.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => string.Empty,
    };

    /// <summary>
    /// First occurrence wins and order is kept; every entry is normalized on the way in.
    /// </summary>
    private static IReadOnlyList<string> Distinct(IReadOnlyList<string> source)
    {
        var result = new List<string>();
        foreach (var url in source)
        {
            AddUnique(result, url);
        }

        return result;
    }

    private static void AddUnique(List<string> list, string? url)
    {
        var normalized = Normalize(url);
        if (normalized is not null && !Contains(list, normalized))
        {
            list.Add(normalized);
        }
    }

    /// <summary>
    /// Compares whole strings ordinally ignoring case, so URLs differing only in path case count as
    /// the same.
    /// </summary>
    private static bool Contains(List<string> list, string url) =>
        list.Any(existing => string.Equals(existing, url, StringComparison.OrdinalIgnoreCase));

    public static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var value = url.Trim().TrimEnd('/');
        if (value.EndsWith("/player_api.php", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^"/player_api.php".Length].TrimEnd('/');
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            // Without this prefix "host:8080" would parse with "host" as its scheme and be
            // rejected.
            value = "http://" + value;
        }

        // Returns the cleaned string rather than the Uri's text, so the original casing is kept.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? value
            : null;
    }
}
