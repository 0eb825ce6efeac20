using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// Thrown when no profile origin (or update feed) could be reached; distinct from any profile outcome.
public sealed class MachineUnreachableException : Exception
{
    /// <summary>
    /// Inner is optional, so a caller can wrap the last transport error or none at all.
    /// </summary>
    public MachineUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Enrolment/claim returned 429 (per-source burst limit); <see cref="RetryAfter"/> is the server's floored Retry-After.</summary>
public sealed class RateLimitedException : Exception
{
    /// <summary>
    /// The message is fixed. Callers read the wait from RetryAfter.
    /// </summary>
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
/// Snake_case JSON keys map onto these names. ExpiresAt keeps the server's offset as a
/// DateTimeOffset.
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
/// Profile may be null. ETag is optional and defaults to null when omitted.
/// </summary>
public sealed record ProfileFetch(ProfileOutcome Outcome, byte[]? Profile, string? ETag = null);

/// <summary>Machine-API client settings: per-host timeout, head start and platform tag.</summary>
public sealed class MachineApiOptions
{
    /// <summary>
    /// These defaults apply when an initializer omits them. The init-only setters fix the values
    /// after construction.
    /// </summary>
    public TimeSpan PerHostTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan HeadStart { get; init; } = TimeSpan.FromSeconds(2);
    public string Platform { get; init; } = "win";
}
