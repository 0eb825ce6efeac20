using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GatedTunnel.Agent;

/// <summary>
/// The Clash API of one sing-box run, at the loopback port and with the secret that
/// <see cref="RunConfig.Derive"/> wrote into its run file.
/// </summary>
public sealed class ClashApi(int port, string secret) : ISelectorApi
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(5);

    public async Task<SelectorSnapshot?> SnapshotAsync(CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync("proxies", SnapshotTimeout, ct).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
            var proxies = doc.RootElement.GetProperty("proxies");
            string? selected = proxies.TryGetProperty(RunConfig.SelectorTag, out var group) &&
                               group.TryGetProperty("now", out var now) && now.ValueKind == JsonValueKind.String
                ? now.GetString() is { Length: > 0 } s ? s : null
                : null;
            var withHistory = new List<string>();
            foreach (var proxy in proxies.EnumerateObject())
            {
                if (proxy.Value.TryGetProperty("history", out var history) && history.ValueKind == JsonValueKind.Array &&
                    history.GetArrayLength() > 0 &&
                    history[history.GetArrayLength() - 1].TryGetProperty("delay", out var delay) && delay.GetInt32() > 0)
                    withHistory.Add(proxy.Name);
            }
            return new SelectorSnapshot(selected, withHistory);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                                   || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return null;
        }
    }

    public async Task<bool> ProbeAsync(string member, string url, TimeSpan timeout, CancellationToken ct)
    {
        var path = $"proxies/{Uri.EscapeDataString(member)}/delay?url={Uri.EscapeDataString(url)}&timeout={(int)timeout.TotalMilliseconds}";
        try
        {
            // A second beyond the probe's own timeout, so the engine's answer wins the race.
            using var response = await SendAsync(path, timeout + TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        return await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
    }
}
