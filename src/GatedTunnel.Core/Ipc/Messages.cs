/*
 * Carries one command from a client to the service and brings back one answer with the service's
 * current status. PipeClient connects over a named pipe on Windows or a Unix domain socket
 * elsewhere, within ConnectTimeout. It then writes one Request frame and reads one Response frame
 * under AnswerTimeout, which is linked to the caller's token. PipeContract frames every message as
 * a 4-byte length and a JSON body of at most 4 KiB. Connection, timeout and I/O failures are
 * rethrown as ServiceUnavailableException, while a cancellation by the caller passes through
 * unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GatedTunnel.Core.Ipc;

/// <summary>
/// Enums go on the wire as their member names through JsonStringEnumConverter, so renaming a member
/// changes what the other side must parse.
/// </summary>
public enum Command
{
    Connect,
    Disconnect,
    GetStatus,
    RefreshSubscription,
    Enrol,
    CheckForUpdate,
    ApplyUpdate,
}

/// <summary>Where the daemon listens outside Windows, connected to the same way as the pipe.</summary>
public static class SocketContract
{
    /// <summary>
    /// ConnectSocketAsync connects here whenever the process is not on Windows.
    /// </summary>
    public const string Path = "/var/run/gatedtunnel.sock";
}

public sealed record Request(
    [property: JsonPropertyName("command")] Command Command);

/// <summary>
/// <c>ok</c> says whether the command was carried out; <c>error</c> says why not; <c>status</c>
/// rides along whenever the process answered, even with a refusal, so the caller never has to
/// ask again.
/// </summary>
public sealed record Response(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("status")] Status Status)
{
    public static Response Success(Status status) => new(true, null, status);
    public static Response Failure(string error, Status status) => new(false, error, status);
}

public enum TunnelState
{
    NotEnrolled,
    Enrolling,
    Disconnected,
    Connecting,
    Connected,
    AccessEnded,
}

public enum UpdateState
{
    Unavailable,
    UpToDate,
    Staged,
    Applying,
}

/// <summary>
/// The last two parameters have defaults and may be left out. For example, DaysRemaining gives 2
/// when ExpiresAt is 2.9 days after now, 0 once it has passed, and null when there is no ExpiresAt.
/// </summary>
public sealed record Status(
    [property: JsonPropertyName("state")] TunnelState State,
    [property: JsonPropertyName("enrolled")] bool Enrolled,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("lastRefreshAt")] DateTimeOffset? LastRefreshAt,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("singBoxPid")] int? SingBoxPid,
    [property: JsonPropertyName("update")] UpdateState Update,
    [property: JsonPropertyName("serviceVersion")] string? ServiceVersion,
    [property: JsonPropertyName("updateVersion")] string? UpdateVersion = null,
    [property: JsonPropertyName("reconnecting")] bool Reconnecting = false)
{
    /// <remarks>Whole days, rounded down and never negative.</remarks>
    public int? DaysRemaining(DateTimeOffset now) =>
        ExpiresAt is { } at ? Math.Max(0, (int)Math.Floor((at - now).TotalDays)) : null;
}

/// <summary>Raised when the service cannot be reached.</summary>
public sealed class ServiceUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

public static class PipeClient
{
    /// <remarks>Exceeding either fails <see cref="ServiceUnavailableException"/>.</remarks>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Covers the write and the read together, counted from just before the request is sent.
    /// </summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(130);

    public static async Task<Response> SendAsync(Command command, CancellationToken ct = default)
    {
        try
        {
            await using Stream transport = OperatingSystem.IsWindows()
                ? await ConnectPipeAsync(ct).ConfigureAwait(false)
                : await ConnectSocketAsync(ct).ConfigureAwait(false);
            using var answer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Only the exchange is timed here, since connecting has its own ConnectTimeout. The
            // filter on the OperationCanceledException catch tells this timeout apart from the
            // caller's own cancellation.
            answer.CancelAfter(AnswerTimeout);

            await PipeContract.WriteFrameAsync(transport, new Request(command), answer.Token).ConfigureAwait(false);
            // A null frame means the peer closed before sending any header byte. This
            // ServiceUnavailableException matches none of the catch filters below, so it reaches
            // the caller as is.
            return await PipeContract.ReadFrameAsync<Response>(transport, answer.Token).ConfigureAwait(false)
                ?? throw new ServiceUnavailableException("the service closed the connection without answering");
        }
        catch (TimeoutException ex)
        {
            // NamedPipeClientStream.ConnectAsync throws TimeoutException when no server accepts
            // within ConnectTimeout.
            throw new ServiceUnavailableException("the GatedTunnel service is not running", ex);
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // A missing or refused socket file surfaces as SocketException.
            throw new ServiceUnavailableException("the GatedTunnel daemon is not running", ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the linked AnswerTimeout fired and the caller's token did not.
            throw new ServiceUnavailableException("the service did not answer in time", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new ServiceUnavailableException("cannot talk to the service: " + ex.Message, ex);
        }
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<Stream> ConnectPipeAsync(CancellationToken ct)
    {
        var pipe = new System.IO.Pipes.NamedPipeClientStream(
            ".", PipeContract.PipeName, System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.Asynchronous);
        try
        {
            // ConnectAsync takes whole milliseconds, here 3000.
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            // The stream is not yet owned by the caller's await using, so it must be disposed here
            // on failure.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    private static async Task<Stream> ConnectSocketAsync(CancellationToken ct)
    {
        var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.IP);
        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connect.CancelAfter(ConnectTimeout);
            await socket.ConnectAsync(new System.Net.Sockets.UnixDomainSocketEndPoint(SocketContract.Path),
                                      connect.Token).ConfigureAwait(false);
            // ownsSocket makes disposing the returned stream also close the socket.
            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // For sockets the connect timeout shows up as cancellation rather than
            // TimeoutException, so it is mapped here.
            socket.Dispose();
            throw new ServiceUnavailableException("the GatedTunnel daemon is not running", ex);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}

public static class PipeContract
{
    public const string PipeName = Brand.PipeName;

    /// <summary>
    /// Limits the JSON body only; the 4-byte header comes on top.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024;

    /// <remarks>string enums, omitted nulls, a tolerant parser.</remarks>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task WriteFrameAsync<T>(Stream s, T message, CancellationToken ct)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // SendAsync does not catch this InvalidOperationException.
        if (body.Length > MaxFrameBytes)
            throw new InvalidOperationException($"frame of {body.Length} bytes exceeds {MaxFrameBytes}");
        var frame = new byte[4 + body.Length];
        // BitConverter uses machine byte order, matching BitConverter.ToInt32 on the reading side.
        // For example, a 300-byte body gives the header 2C 01 00 00 on a little-endian machine.
        BitConverter.TryWriteBytes(frame, body.Length);
        body.CopyTo(frame, 4);
        // Header and body go out in a single write.
        await s.WriteAsync(frame, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <returns><c>null</c> when the peer closed without sending anything.</returns>
    public static async Task<T?> ReadFrameAsync<T>(Stream s, CancellationToken ct)
        where T : class
    {
        var header = new byte[4];
        int got = await ReadUpToAsync(s, header, ct).ConfigureAwait(false);
        // A clean close before any byte gives null, while one to three bytes is a broken header.
        if (got == 0) return null;
        if (got < 4) throw new InvalidDataException("truncated frame header");

        int len = BitConverter.ToInt32(header, 0);
        // The length is checked before allocating, so a corrupt header cannot request a huge
        // buffer or a negative size.
        if (len <= 0 || len > MaxFrameBytes)
            throw new InvalidDataException($"invalid frame length {len}");

        var body = new byte[len];
        if (await ReadUpToAsync(s, body, ct).ConfigureAwait(false) != len)
            throw new InvalidDataException("truncated frame body");

        // A body of JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body, Json)
            ?? throw new InvalidDataException("empty frame");
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full or the
    /// stream ends. The count it returns lets the caller tell a clean close from truncation.
    /// </summary>
    private static async Task<int> ReadUpToAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(total), ct).ConfigureAwait(false);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}

/// <summary>
/// A VPN access token: 32 lowercase hexadecimal characters.
/// </summary>
public static class AccessToken
{
    /// <summary>
    /// \z anchors at the true end, where $ would also accept a trailing newline. Uppercase hex
    /// digits do not match.
    /// </summary>
    public static readonly Regex Pattern = new(@"^[0-9a-f]{32}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// NotNullWhen lets the compiler treat token as non-null after a true result.
    /// </summary>
    public static bool IsValid([NotNullWhen(true)] string? token) =>
        token is not null && Pattern.IsMatch(token);
}
