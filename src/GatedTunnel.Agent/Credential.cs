using System.Text.Json;
using System.Text.Json.Serialization;

namespace GatedTunnel.Agent;

/// <summary>
/// What an enrolment yields: the token that authenticates this install to
/// the gate, and the uuid sing-box connects with until the token next expires.
/// </summary>
public sealed record Credential(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("vless_uuid")] string VlessUuid,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("enrolled_at")] DateTimeOffset EnrolledAt);

/// <summary>
/// The access credential, stored where only the system and administrators can read it.
/// </summary>
public sealed class CredentialStore(string dataDir)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Path { get; } = System.IO.Path.Combine(dataDir, "credential.json");

    public Credential? Load()
    {
        // A missing file means not yet enrolled and yields null. A file that exists but fails to
        // decode or validate throws instead, so callers can tell absent from corrupt.
        if (!File.Exists(Path)) return null;
        var c = JsonSerializer.Deserialize<Credential>(File.ReadAllBytes(Path), Json);

        // Never hand back a malformed token just because the file decoded.
        return c is not null && GatedTunnel.Core.Ipc.AccessToken.IsValid(c.AccessToken)
            ? c
            : throw new InvalidDataException(Path + " does not hold a valid credential");
    }

    public void Save(Credential c)
    {
        if (!GatedTunnel.Core.Ipc.AccessToken.IsValid(c.AccessToken))
            throw new ArgumentException("refusing to store a malformed access token", nameof(c));

        var tmp = Path + ".tmp";
        // The temporary file is created locked down, before the token is written into it, so the
        // credential is never readable by anyone but SYSTEM and Administrators. The move then
        // replaces any earlier credential whole.
        DataDir.WriteRestricted(tmp, JsonSerializer.SerializeToUtf8Bytes(c, Json));
        File.Move(tmp, Path, overwrite: true);
    }
}
