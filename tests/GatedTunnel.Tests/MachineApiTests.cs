/*
 * Runs the agent's machine API client against real HTTP on loopback. FakeHost is an HttpListener
 * that records each request and replies with whatever the test put in Next. A TCP listener that
 * never answers and a port with nothing listening model dead hosts. The tests check host racing
 * with a head start, the path, method and headers each endpoint sends, and how each HTTP status
 * becomes a result or a specific exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GatedTunnel.Agent;
using Xunit;

namespace GatedTunnel.Tests;

/// <summary>A machine API host that answers what the test sets next and records what it was asked.</summary>
public sealed class FakeHost : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }
    /// <summary>
    /// The reply to the next request: status, body and one optional header. Tests overwrite it
    /// between calls, and the serve loop reads it once per request.
    /// </summary>
    public (int Status, string Body, string? Header, string? Value) Next = (200, "{}", null, null);
    public List<(string Method, string Path, string? Auth, string? IfNoneMatch, string Body)> Asked { get; } = [];

    public FakeHost()
    {
        // The listener prefix needs a concrete port, so one is picked up front rather than letting
        // the system choose.
        Url = $"http://127.0.0.1:{RunConfig.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The serve loop runs in the background until the listener is closed; GetContextAsync then
        // throws and the loop ends quietly.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                // Asked is locked because the loop adds to it from a background thread while the
                // test reads it.
                lock (Asked) Asked.Add((c.Request.HttpMethod, c.Request.Url!.PathAndQuery, c.Request.Headers["Authorization"], c.Request.Headers["If-None-Match"], body));
                var (status, text, header, value) = Next;
                c.Response.StatusCode = status;
                if (header is not null) c.Response.Headers[header] = value;
                var bytes = Encoding.UTF8.GetBytes(text);
                // 204 and 304 replies carry no body, so nothing is written for them.
                if (status is not (204 or 304)) await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public class MachineApiTests
{
    /// <summary>
    /// A 300 ms head start and a 3 s per-host timeout keep the race tests quick.
    /// </summary>
    static readonly MachineApiOptions Fast = new() { HeadStart = TimeSpan.FromMilliseconds(300), PerHostTimeout = TimeSpan.FromSeconds(3), Platform = "linux" };
    const string Token = "0123456789abcdef0123456789abcdef";

    [Fact]
    public async Task HostsAreRacedWithAHeadStart()
    {
        // Accepts TCP connections but never speaks HTTP, so a request to it hangs until it times
        // out.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var silentUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";
        var refused = $"http://127.0.0.1:{RunConfig.FreePort()}";
        using var host = new FakeHost { Next = (200, """{"version":"2.0.0","sha256":"ab","size":5}""", null, null) };

        var watch = Stopwatch.StartNew();
        Assert.Equal("2.0.0", (await new MachineApi([silentUrl, host.Url], Fast).UpdateFeedAsync(7, default))!.Version);
        // The silent first host holds the race for about the 300 ms head start before the second
        // host is tried. The upper bound shows the client did not wait out the silent host's full
        // 3 s timeout.
        Assert.InRange(watch.ElapsedMilliseconds, 250, 2500);
        // Only the host that answered recorded the request, and the rollout bucket travels as a
        // query parameter.
        Assert.Equal("/update/dallefenconnect/win?bucket=7", host.Asked.Single().Path);

        // A refused first host does not stop the second one from answering.
        Assert.NotNull(await new MachineApi([refused, host.Url], Fast).UpdateFeedAsync(1, default));
        // With both hosts dead, the client throws MachineUnreachableException with a message that
        // starts with a fixed prefix.
        var ex = await Assert.ThrowsAsync<MachineUnreachableException>(
            () => new MachineApi([refused, silentUrl], new MachineApiOptions { HeadStart = Fast.HeadStart, PerHostTimeout = TimeSpan.FromMilliseconds(600) }).InfoAsync(Token, default));
        Assert.StartsWith("no machine host answered: ", ex.Message);
    }

    [Fact]
    public async Task EnrolAndRenewMapTheirStatuses()
    {
        using var host = new FakeHost();
        var api = new MachineApi([host.Url], Fast);
        // The raw string uses two dollar signs so that {{Token}} is interpolated while single
        // braces stay literal JSON.
        host.Next = (200, $$"""{"access_token":"{{Token}}","vless_uuid":"u","expires_at":"2030-01-01T00:00:00+00:00"}""", null, null);
        Assert.Equal(Token, (await api.EnrolAsync(default))!.AccessToken);
        Assert.Equal(("POST", "/v1/machine/enrol"), (host.Asked[0].Method, host.Asked[0].Path));
        Assert.Contains("\"platform\":\"linux\"", host.Asked[0].Body);
        // A 429 reply carries Retry-After in seconds, which surfaces as
        // RateLimitedException.RetryAfter.
        host.Next = (429, "{}", "Retry-After", "7");
        Assert.Equal(TimeSpan.FromSeconds(7), (await Assert.ThrowsAsync<RateLimitedException>(() => api.EnrolAsync(default))).RetryAfter);

        host.Next = (200, """{"status":"active","expires_at":"2031-02-03T00:00:00+00:00"}""", null, null);
        Assert.Equal(new DateTimeOffset(2031, 2, 3, 0, 0, 0, TimeSpan.Zero), await api.RenewAsync(Token, default));
        // Renew authenticates with a bearer header that carries the token.
        Assert.Equal("Bearer " + Token, host.Asked[^1].Auth);
        host.Next = (404, "{}", null, null);
        // A 404 on renew or info means the credential is gone. A 409 means renewal is paused, with
        // the server's error text as the message. Other failures use the JSON error field, or
        // "HTTP " plus the status code when the body isn't JSON.
        await Assert.ThrowsAsync<CredentialGoneException>(() => api.RenewAsync(Token, default));
        await Assert.ThrowsAsync<CredentialGoneException>(() => api.InfoAsync(Token, default));
        host.Next = (409, """{"error":"renewal paused by the operator"}""", null, null);
        Assert.Equal("renewal paused by the operator", (await Assert.ThrowsAsync<RenewalPausedException>(() => api.RenewAsync(Token, default))).Message);
        host.Next = (500, """{"error":"boom"}""", null, null);
        Assert.Equal("boom", (await Assert.ThrowsAsync<MachineApiException>(() => api.RenewAsync(Token, default))).Message);
        host.Next = (502, "<html/>", null, null);
        Assert.Equal("HTTP 502", (await Assert.ThrowsAsync<MachineApiException>(() => api.EnrolAsync(default))).Message);
    }

    [Fact]
    public async Task ProfileFeedAndDownloadMapTheirStatuses()
    {
        using var host = new FakeHost();
        var api = new MachineApi([host.Url], Fast);
        host.Next = (200, "{\"p\":1}", "ETag", "\"v1\"");
        var ok = await api.FetchProfileAsync(Token, null, default);
        Assert.Equal((ProfileOutcome.Ok, "{\"p\":1}", "\"v1\""), (ok.Outcome, Encoding.UTF8.GetString(ok.Profile!), ok.ETag));
        // The first fetch has no ETag, so it sends no If-None-Match; later fetches send the stored
        // value.
        Assert.Null(host.Asked[^1].IfNoneMatch);
        // 304, 404 and 410 are returned as outcomes rather than thrown.
        foreach (var (status, outcome) in new[] { (304, ProfileOutcome.NotModified), (404, ProfileOutcome.NotFound), (410, ProfileOutcome.Gone) })
        {
            host.Next = (status, "{}", null, null);
            Assert.Equal(outcome, (await api.FetchProfileAsync(Token, "\"v1\"", default)).Outcome);
            Assert.Equal("\"v1\"", host.Asked[^1].IfNoneMatch);
        }
        host.Next = (204, "", null, null);
        // A 204 from the feed means no update is offered, and it comes back as null.
        Assert.Null(await api.UpdateFeedAsync(0, default));

        var dest = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.msi");
        host.Next = (200, "12345", null, null);
        await api.DownloadInstallerAsync(dest, 5, default);
        Assert.Equal("12345", File.ReadAllText(dest));
        Assert.Equal("/update/dallefenconnect/win/installer", host.Asked[^1].Path);
        // The download is checked against the expected size: 5 bytes served when 6 are expected is
        // an error.
        await Assert.ThrowsAsync<MachineApiException>(() => api.DownloadInstallerAsync(dest, 6, default));
    }
}
