using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GatedTunnel.Agent;

/// <summary>sing-box refused a fetched profile or the run file derived from it.</summary>
public sealed class ProfileRejectedException(string message) : Exception(message);

/// <summary>
/// Where fetched profiles live in Agent context, and the risk check a fetched
/// profile must pass before it replaces the one that is running.
/// </summary>
public sealed class ProfileStore
{
    readonly IProfileChecker _check;

    public ProfileStore(string dataDir, IProfileChecker checker)
    {
        _check = checker;
        ConfigPath = DataDir.Config(dataDir);
        RunPath = DataDir.Run(dataDir);
    }

    public string ConfigPath { get; }
    public bool HasConfig => File.Exists(ConfigPath);

    /// <summary>When the install in place was written — what the table shows.</summary>
    public DateTimeOffset? InstalledAt =>
        HasConfig ? new DateTimeOffset(File.GetLastWriteTimeUtc(ConfigPath), TimeSpan.Zero) : null;

    /// <summary>
    /// The <c>ETag</c> the signed envelope was served with, kept so the next
    /// poll can ask for "the profile as of then" instead of the whole body
    /// (the quota-rich managed subscription share uses it).
    /// </summary>
    public string ETagPath => ConfigPath + ".etag";

    /// <summary>
    /// The validator counts only while a config exists. A leftover .etag beside a missing config,
    /// or an empty or blank file, yields null, so the next poll asks for the whole body.
    /// </summary>
    public string? ETag => HasConfig && File.Exists(ETagPath)
        ? File.ReadAllText(ETagPath).Trim() is { Length: > 0 } v ? v : null
        : null;

    /// <summary>Record a poll that found nothing new: the file is as fresh as it gets.</summary>
    public void MarkFresh()
    {
        if (HasConfig) File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow);
    }

    /// <summary>
    /// Install a fetched profile as <c>config.json</c>. Starting or stopping
    /// the sing-box process is not this class's job — it only decides whether
    /// there is something new to run and puts it on disk.
    /// <para>
    /// <paramref name="etag"/> is the validator the profile was served with.
    /// Passing <c>null</c> removes the
    /// stored validator — used for a v1 signed subscription, whose next body
    /// does not start from the previous one.
    /// </para>
    /// </summary>
    public async Task<ProfileInstall> InstallAsync(byte[] profile, CancellationToken ct, string? etag = null)
    {
        var result = await InstallCoreAsync(profile, ct).ConfigureAwait(false);
        // This runs only after InstallCoreAsync returns. A rejected or failing profile leaves the
        // stored validator matching the profile still in place. An Unchanged result still rewrites
        // or removes it.
        if (etag is null) File.Delete(ETagPath);
        else { File.WriteAllText(ETagPath, etag); DataDir.RestrictToSystem(ETagPath); }
        return result;
    }

    async Task<ProfileInstall> InstallCoreAsync(byte[] profile, CancellationToken ct)
    {
        // A profile byte-for-byte equal to the installed one skips the check and the move. Only
        // the timestamp changes, so InstalledAt reads as the last poll that confirmed it.
        if (HasConfig && (await File.ReadAllBytesAsync(ConfigPath, ct).ConfigureAwait(false)).AsSpan().SequenceEqual(profile))
        {
            File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow);  // it was still valid at this instant
            return ProfileInstall.Unchanged;
        }

        // The candidate sits beside config.json and is checked there. A rejected or throwing check
        // never touches the installed file, and config.json is replaced only after the checker
        // returns null.
        var candidate = ConfigPath + ".candidate";
        await File.WriteAllBytesAsync(candidate, profile, ct).ConfigureAwait(false);
        DataDir.RestrictToSystem(candidate);

        string? error;
        try { error = await _check.CheckAsync(candidate, ct).ConfigureAwait(false); }
        catch { File.Delete(candidate); throw; }

        if (error is not null)
        {
            File.Delete(candidate);
            throw new ProfileRejectedException(
                "fetched profile failed sing-box check; keeping the previous one: " + error);
        }
        // overwrite: true replaces the previous config in one move. The candidate lives in the
        // same directory, so this is a rename rather than a copy.
        File.Move(candidate, ConfigPath, overwrite: true);
        return ProfileInstall.Changed;
    }

    /// <summary>
    /// What is actually handed to sing-box: <see cref="RunPath"/>, a copy of
    /// config.json with the run-time fact — a fresh Clash control
    /// endpoint — merged in. config.json itself stays
    /// exactly what the portal published, so the one on disk is still
    /// byte-identical to the one a human reviewed.
    /// </summary>
    public string RunPath { get; }

    public async Task<RunPrepared> PrepareRunAsync(CancellationToken ct)
    {
        // Requires an installed config. File.ReadAllBytesAsync throws when config.json is absent,
        // so callers check HasConfig first.
        var published = await File.ReadAllBytesAsync(ConfigPath, ct).ConfigureAwait(false);
        var selector = RunConfig.ReadSelector(published);
        // A new port and secret are drawn on every call, so each run gets its own control
        // endpoint. They are returned in RunPrepared because nothing else records them.
        var port = RunConfig.FreePort();
        var secret = RunConfig.NewSecret();

        var run = RunConfig.Derive(published, port, secret);
        await File.WriteAllBytesAsync(RunPath, run, ct).ConfigureAwait(false);
        DataDir.RestrictToSystem(RunPath);

        // Check what is actually handed to sing-box, not the merge's input: the
        // experimental.clash_api block must be what sing-box understands, and
        // this is where a sing-box release that disagrees is caught.
        var error = await _check.CheckAsync(RunPath, ct).ConfigureAwait(false);
        if (error is not null)
        {
            // The copy that failed the check is removed, so the rejected file is not left at
            // RunPath.
            File.Delete(RunPath);
            throw new ProfileRejectedException("the derived run configuration failed sing-box check: " + error);
        }
        return new RunPrepared(RunPath, port, secret, selector);
    }

    public sealed record RunPrepared(string Path, int Port, string Secret, RunConfig.Selector? Selector);

    /// <summary>
    /// The set of "domain or its subdomains" entries the running profile proxies,
    /// exactly as the portal put them in config.json — the others are the ones the tunnel's DNS arrangement catches DNS for.
    /// </summary>
    public IReadOnlyList<string> ProxiedDomains()
    {
        if (!HasConfig) return Array.Empty<string>();
        return RunConfig.ReadProxiedDomains(File.ReadAllBytes(ConfigPath));
    }

    /// <summary>
    /// The IPv4 host of the TUN inbound's address as the running profile has it
    /// — the address the tunnel-matcher helper accepts traffic for.
    /// </summary>
    public string? TunIPv4()
    {
        if (!HasConfig) return null;
        // The published file is parsed on every call; nothing is cached, so the answer follows the
        // latest install.
        using var doc = JsonDocument.Parse(File.ReadAllBytes(ConfigPath));
        return ReadTunIPv4(doc.RootElement);
    }

    /// <summary>
    /// The client UUID of the VLESS outbound in a signed profile — what the
    /// portal's proxy listener gives its SOCKS5 side in exchange for the
    /// Client Token, so the TCP it proxies is the same client as the tunnel.
    /// <c>null</c> when the profile has no VLESS outbound.
    /// </summary>
    public static string? ReadVlessUuid(byte[] profile)
    {
        using var doc = JsonDocument.Parse(profile);
        if (!doc.RootElement.TryGetProperty("outbounds", out var outbounds)) return null;
        foreach (var outbound in outbounds.EnumerateArray())
        {
            // Only the first vless outbound that has a uuid counts; any later ones are ignored.
            if (outbound.TryGetProperty("type", out var type) && type.GetString() == "vless" &&
                outbound.TryGetProperty("uuid", out var uuid)) return uuid.GetString();
        }
        return null;
    }

    public static string? ReadTunIPv4(JsonElement root)
    {
        if (!root.TryGetProperty("inbounds", out var inbounds)) return null;
        foreach (var inbound in inbounds.EnumerateArray())
        {
            if (!inbound.TryGetProperty("type", out var type) || type.GetString() != "tun") continue;
            if (!inbound.TryGetProperty("address", out var addresses)) continue;
            foreach (var a in addresses.EnumerateArray())
            {
                var cidr = a.GetString();
                if (cidr is null || cidr.Contains(':')) continue;   // first IPv4 entry
                var slash = cidr.IndexOf('/');
                return slash < 0 ? cidr : cidr[..slash];
            }
        }
        return null;
    }
}
