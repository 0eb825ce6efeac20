/*
 * Client for the machine API: each public call builds a path and sends it through SendAsync, then
 * maps the HTTP status to a typed record, a null, or a specific exception. SendAsync races the
 * configured hosts with a head start, and any HTTP status from a host ends the race. Only
 * transport failures and per-host timeouts move on to another host. If no host answers, the result
 * is MachineUnreachableException. Non-OK statuses go through ReadAsync, FailureAsync and
 * ErrorTextAsync, which take the message from the server's JSON error text where there is one. All
 * instances share one static HttpClient, and time limits come only from cancellation tokens.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// Thrown when no profile origin (or update feed) could be reached; distinct from any profile outcome.
public sealed class MachineUnreachableException : Exception
{
    public MachineUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Enrolment/claim returned 429 (per-source burst limit); <see cref="RetryAfter"/> is the server's floored Retry-After.</summary>
public sealed class RateLimitedException : Exception
{
    public RateLimitedException(TimeSpan retryAfter) : base("enrolment rate limited by the server") => RetryAfter = retryAfter;
    public TimeSpan RetryAfter { get; }
}

/// <summary>The credential no longer exists on the server.</summary>
public sealed class CredentialGoneException : Exception
{
    public CredentialGoneException(string message) : base(message) { }
}

/// <summary>Machine renewal of the subscription is paused.</summary>
public sealed class RenewalPausedException : Exception
{
    public RenewalPausedException(string message) : base(message) { }
}

/// <summary>A machine-API failure carrying the server's message.</summary>
public sealed class MachineApiException : Exception
{
    public MachineApiException(string message) : base(message) { }
}

/// <summary>Current signed desktop-client release: version, SHA-256 and size of the installer.</summary>
public sealed record UpdateFeed(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);

/// <summary>
/// Body of a successful enrolment, bound from the snake_case JSON names below.
/// </summary>
public sealed record EnrolResult(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("vless_uuid")] string VlessUuid,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>Credential state: status and expiry.</summary>
public sealed record CredentialInfo(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Profile and ETag are set only for ProfileOutcome.Ok; NotModified, NotFound and Gone carry null.
/// </summary>
public sealed record ProfileFetch(ProfileOutcome Outcome, byte[]? Profile, string? ETag = null);

/// <summary>Machine-API client settings: per-host timeout, head start and platform tag.</summary>
public sealed class MachineApiOptions
{
    /// <summary>
    /// Bounds each host attempt on its own, so a slow first host may keep running for up to 20 s
    /// while later hosts join at 2 s intervals.
    /// </summary>
    public TimeSpan PerHostTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan HeadStart { get; init; } = TimeSpan.FromSeconds(2);
    public string Platform { get; init; } = "win";
}

/// <summary>
/// The machine API over HTTP. Calls race the hosts with a head start: the first host is asked,
/// and each HeadStart without an answer asks the next one as well. The first host to answer with
/// any status decides; the others are cancelled.
/// </summary>
public sealed class MachineApi(IReadOnlyList<string> hosts, MachineApiOptions? options = null) : IMachineApi
{
    /// <summary>
    /// An infinite client timeout leaves the per-host and caller tokens in SendAsync as the only
    /// limits, instead of HttpClient's default 100 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly MachineApiOptions _opt = options ?? new MachineApiOptions();

    public async Task<EnrolResult?> EnrolAsync(CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/machine/enrol", null, ct,
            body: new { platform = _opt.Platform }).ConfigureAwait(false);
        // Only the delta form of Retry-After is used; an absolute-date header or a missing one
        // falls back to one minute.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new RateLimitedException(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
        return await ReadAsync<EnrolResult>(response, ct).ConfigureAwait(false);
    }

    public async Task<DateTimeOffset> RenewAsync(string token, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, "/v1/machine/renew", token, ct).ConfigureAwait(false);
        // 409 means renewal is paused; a 404 is handled later in ReadAsync, which raises
        // CredentialGoneException because the type read is CredentialInfo.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            throw new RenewalPausedException(await ErrorTextAsync(response, ct).ConfigureAwait(false));
        return (await ReadAsync<CredentialInfo>(response, ct).ConfigureAwait(false)).ExpiresAt;
    }

    public async Task<ProfileFetch> FetchProfileAsync(string token, string? etag, CancellationToken ct)
    {
        // The stored ETag, if any, is sent as If-None-Match so the server can answer 304.
        using var response = await SendAsync(HttpMethod.Get, "/v1/machine/profile", token, ct, etag: etag).ConfigureAwait(false);
        switch ((int)response.StatusCode)
        {
            case 200:
                return new ProfileFetch(ProfileOutcome.Ok,
                    await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
                    response.Headers.ETag?.ToString());
            case 304: return new ProfileFetch(ProfileOutcome.NotModified, null);
            case 404: return new ProfileFetch(ProfileOutcome.NotFound, null);
            case 410: return new ProfileFetch(ProfileOutcome.Gone, null);
            // Any other status, such as 401 or 500, becomes a MachineApiException carrying the
            // server's text.
            default: throw await FailureAsync(response, ct).ConfigureAwait(false);
        }
    }

    public async Task<CredentialInfo> InfoAsync(string token, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "/v1/machine/credential", token, ct).ConfigureAwait(false);
        // A 404 here becomes CredentialGoneException through ReadAsync.
        return await ReadAsync<CredentialInfo>(response, ct).ConfigureAwait(false);
    }

    public async Task<UpdateFeed?> UpdateFeedAsync(int rolloutBucket, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, $"{GatedTunnel.Core.Brand.UpdateFeedPath}?bucket={rolloutBucket}", null, ct).ConfigureAwait(false);
        // 204 means there is no release to offer for this bucket.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        return await ReadAsync<UpdateFeed>(response, ct).ConfigureAwait(false);
    }

    public async Task DownloadInstallerAsync(string destPath, long expectedBytes, CancellationToken ct)
    {
        // Reads only the headers, so the body is streamed into the file instead of being buffered
        // in memory.
        using var response = await SendAsync(HttpMethod.Get, GatedTunnel.Core.Brand.UpdateInstallerPath, null, ct,
            headersOnly: true).ConfigureAwait(false);
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw await FailureAsync(response, ct).ConfigureAwait(false);
        long written;
        // FileMode.Create truncates any earlier partial download at the same path.
        await using (var file = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            written = file.Length;
        }
        // The bytes written are compared with the size given by the feed.
        if (written != expectedBytes)
            throw new MachineApiException($"the installer download is {written} bytes, the feed said {expectedBytes}");
    }

    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // 404 counts as a vanished credential only for calls that read CredentialInfo; for any
        // other type it becomes a plain failure.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && typeof(T) == typeof(CredentialInfo))
            throw new CredentialGoneException(await ErrorTextAsync(response, ct).ConfigureAwait(false));
        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw await FailureAsync(response, ct).ConfigureAwait(false);
        try
        {
            // A body of JSON null deserializes to null and is reported as empty. A zero-length
            // body makes the deserializer throw, which is handled below as malformed.
            return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false)
                   ?? throw new MachineApiException("the machine API answered with an empty body");
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new MachineApiException("the machine API answered with a malformed body: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw await and the compiler
    /// sees that the path ends.
    /// </summary>
    private static async Task<MachineApiException> FailureAsync(HttpResponseMessage response, CancellationToken ct) =>
        new(await ErrorTextAsync(response, ct).ConfigureAwait(false));

    /// <summary>The server's <c>{"error": "…"}</c> text, else <c>HTTP code</c>.</summary>
    private static async Task<string> ErrorTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
            // TryGetProperty on a non-object root, or GetString on a non-string value, throws
            // InvalidOperationException, which leads to the fallback. A body of {"error":""} also
            // falls back, giving for example "HTTP 500".
            if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } text) return text;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
        return $"HTTP {(int)response.StatusCode}";
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token, CancellationToken ct,
        object? body = null, string? etag = null, bool headersOnly = false)
    {
        HttpRequestMessage Build(string host)
        {
            var request = new HttpRequestMessage(method, host.TrimEnd('/') + path);
            if (token is not null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Added without validation so the stored ETag passes exactly as it was received.
            if (etag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            if (body is not null) request.Content = JsonContent.Create(body);
            return request;
        }

        async Task<HttpResponseMessage> AskAsync(string host, CancellationToken race)
        {
            // Linked to the race token, so race.Cancel stops every host. The timer counts from
            // this host's own start.
            using var perHost = CancellationTokenSource.CreateLinkedTokenSource(race);
            perHost.CancelAfter(_opt.PerHostTimeout);
            using var request = Build(host);
            return await Http.SendAsync(request,
                headersOnly ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                perHost.Token).ConfigureAwait(false);
        }

        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = new List<Task<HttpResponseMessage>>();
        var next = 0;
        Exception? last = null;
        try
        {
            while (true)
            {
                // When nothing is pending, the next host starts at once without waiting for a head
                // start. For example, with hosts A, B and C, if A fails after 0.5 s, B starts
                // immediately.
                if (pending.Count == 0 && next < hosts.Count) pending.Add(AskAsync(hosts[next++], race.Token));
                if (pending.Count == 0) break;
                // A head start is armed only while unasked hosts remain; after that the loop waits
                // on the pending requests alone.
                var headStart = next < hosts.Count ? Task.Delay(_opt.HeadStart, race.Token) : null;
                var done = await Task.WhenAny(headStart is null ? pending : pending.Append<Task>(headStart)).ConfigureAwait(false);
                // The head start elapsed with no answer: the next host is asked too, and earlier
                // hosts keep running.
                if (done == headStart)
                {
                    pending.Add(AskAsync(hosts[next++], race.Token));
                    continue;
                }
                var answer = (Task<HttpResponseMessage>)done;
                pending.Remove(answer);
                try
                {
                    // Any status counts as an answer here, even 500, and it is passed back to the
                    // caller.
                    return await answer.ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // A transport failure or per-host timeout is kept as the last error. If the
                    // caller cancelled, the OperationCanceledException is not caught and
                    // propagates.
                    last = ex;
                }
            }
        }
        finally
        {
            // Stops hosts that are still pending and the head-start delay, whether the method
            // returns or throws.
            race.Cancel();
            // A loser that answered after all is released unread.
            foreach (var loser in pending)
                _ = loser.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); }, TaskScheduler.Default);
        }
        // Caller cancellation is reported as cancellation, not as an unreachable service.
        ct.ThrowIfCancellationRequested();
        // last is null only when the host list is empty.
        throw new MachineUnreachableException("no machine host answered: " + (last?.Message ?? "no host is configured"), last);
    }
}
