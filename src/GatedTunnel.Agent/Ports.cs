using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>Runs the engine against a finished profile and decides when the tunnel is up.</summary>
public interface ISingBoxRunner
{
    /// <summary>The running process id, or null.</summary>
    int? Pid { get; }

    /// <summary>Raised when the engine stops on its own, with (pid, raw exit code).</summary>
    event Action<int, int>? Exited;

    /// <summary>Starts the engine with the given profile, working directory and log.</summary>
    Task StartAsync(string configPath, string workDir, string logPath, CancellationToken ct);

    /// <summary>Stops the engine.</summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>True once the tunnel is up within <paramref name="timeout"/>.</summary>
    Task<bool> WaitForTunAsync(string ipv4, TimeSpan timeout, CancellationToken ct);

    /// <summary>Kills any <c>sing-box.exe</c> this service did not start.</summary>
    int KillStrays();
}

/// <summary>The selector's current member, and the members whose health history is not empty.</summary>
public sealed record SelectorSnapshot(string? Selected, IReadOnlyList<string> WithHistory);

public interface ISelectorApi
{
    /// <summary>The engine's selector state, or null when the engine does not answer.</summary>
    Task<SelectorSnapshot?> SnapshotAsync(CancellationToken ct);

    /// <summary>Probes <paramref name="url"/> through <paramref name="member"/>.</summary>
    Task<bool> ProbeAsync(string member, string url, TimeSpan timeout, CancellationToken ct);
}

/// <summary>
/// Failures surface as MachineUnreachableException or MachineApiException. TunnelWorker treats both
/// as retryable, and Updater records them in LastError and rethrows.
/// </summary>
public interface IMachineApi
{
    Task<EnrolResult?> EnrolAsync(CancellationToken ct);

    /// <summary>Extends the lease and returns its new expiry.</summary>
    Task<DateTimeOffset> RenewAsync(string token, CancellationToken ct);

    Task<ProfileFetch> FetchProfileAsync(string token, string? etag, CancellationToken ct);

    Task<CredentialInfo> InfoAsync(string token, CancellationToken ct);

    /// <summary>What the feed says is the newest build for this service's rollout bucket,
    /// or null when there is none.</summary>
    Task<UpdateFeed?> UpdateFeedAsync(int rolloutBucket, CancellationToken ct);

    /// <summary>Downloads the installer to <paramref name="destPath"/>.</summary>
    Task DownloadInstallerAsync(string destPath, long expectedBytes, CancellationToken ct);
}

/// <summary>Checks an installer's signature and declared version.</summary>
public interface IInstallerVerifier
{
    /// <summary>
    /// Updater requires Trusted, then requires Identity to pass SignerPolicy.Accepts. Signed only
    /// chooses the rejection message.
    /// </summary>
    Authenticode.Result Signature(string path);
    /// <summary>
    /// Must parse as System.Version and equal the feed's version exactly, or the installer is
    /// rejected.
    /// </summary>
    string ProductVersion(string path);
}

/// <summary>Relaunches what an update left marked, once the service has started.</summary>
public interface IPostUpdateRelaunch
{
    /// <summary>
    /// Called once, after stray engines are killed and platform cleanup finishes, before the first
    /// tunnel tick.
    /// </summary>
    void RelaunchIfMarked(string dataDir, ILogger log);
}

public interface IProfileChecker
{
    /// <summary>Null when the profile passes, otherwise why it does not.</summary>
    Task<string?> CheckAsync(string path, CancellationToken ct);
}

public interface IUpdateStatus
{
    /// <summary>
    /// Applying means an installer has been handed off. Updater then ignores further checks and
    /// applies.
    /// </summary>
    UpdateState State { get; }
    /// <summary>
    /// Set when an installer is staged and cleared when it is discarded.
    /// </summary>
    string? Version { get; }
}

public enum ProfileInstall
{
    Unchanged,
    Changed,
}

public enum ProfileOutcome
{
    Ok,
    Gone,
    NotFound,
    NotModified,
}
