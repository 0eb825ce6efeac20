using System.Security.Cryptography;
using GatedTunnel.Core;
using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>How often and how long to wait. Service PCs starting together must not ask the
/// feed all at once, so the first check is delayed and every periodic one is jittered.</summary>
public sealed class UpdaterOptions
{
    /// <summary>
    /// With the default 15-minute jitter, periodic checks land 45 to just under 75 minutes apart.
    /// </summary>
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(1);
    /// <summary>A lower bound on the first check after the service starts, plus up to
    /// <see cref="FirstCheckJitterMax"/> more.</summary>
    public TimeSpan FirstCheckDelay { get; init; } = TimeSpan.FromMinutes(3);
    /// <summary>
    /// With the defaults, the first check lands between 3 and 63 minutes after start.
    /// </summary>
    public TimeSpan FirstCheckJitterMax { get; init; } = TimeSpan.FromMinutes(60);
    /// <summary>Added to every periodic interval: up to ± this much.</summary>
    public TimeSpan CheckJitter { get; init; } = TimeSpan.FromMinutes(15);
    /// <summary>How long after a version appears its download may be delayed, uniform over
    /// this window, unless the check is immediate
    /// (<see cref="Updater.CheckAsync(bool, System.Threading.CancellationToken)"/>).</summary>
    public TimeSpan DownloadJitterMax { get; init; } = TimeSpan.FromHours(1);
    /// <summary>After a failed hand-off, how long before the agent tries again on its own.</summary>
    public TimeSpan ApplyRetry { get; init; } = TimeSpan.FromHours(1);
    /// <summary>Sanity cap on the download.</summary>
    public long MaxInstallerBytes { get; init; } = 400L << 20;

    /// <summary>How long a staged installer waits on disk before it may be applied
    /// automatically.</summary>
    public TimeSpan ApplyWhileConnectedAfter { get; init; } = TimeSpan.FromHours(24);

    /// <summary>The installer's file name.</summary>
    public string InstallerFileName { get; init; } = Brand.InstallerFileName;
}

/// <summary>The feed offered something this service will not download or install.</summary>
public sealed class UpdateRejectedException(string message) : Exception(message);

/// <summary>Finds new versions, downloads them, proves they are ours, and installs them.
///
/// This is the fleet's remote code execution, so nothing is taken on trust. The feed may say
/// anything; the binary on disk is the only source of what gets run.
/// </summary>
public sealed class Updater : IUpdateStatus
{
    /// <summary>What the installer is saved as in the data directory's update folder.</summary>
    public const string InstallerFileName = Brand.InstallerFileName;

    readonly IMachineApi _api;
    readonly string _dataDir;
    readonly IInstallerVerifier _verifier;
    readonly IInstallerRunner _runner;
    /// <summary>
    /// Null makes every check throw and every Verify reject.
    /// </summary>
    readonly string? _ownIdentity;
    /// <summary>Accepted successors of the running signer. Defaults to
    /// <see cref="SignerPolicy.Successors"/>.</summary>
    readonly IReadOnlyList<string> _successors;
    readonly Version _running;
    readonly ILogger _log;
    readonly UpdaterOptions _opt;
    /// <summary>Injectable so the apply schedule is testable without waiting a day.</summary>
    readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Expected in [0, 1). It scales DownloadJitterMax: 0.25 over one hour delays the download by
    /// 15 minutes.
    /// </summary>
    readonly Func<double> _jitter;

    /// <summary>
    /// One permit. CheckAsync, ApplyAsync and WatchAsync's failure path change State, Version and
    /// the staged fields only while holding it.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Which installer is staged, by SHA-256. Two different feeds can name the same
    /// version, and "already staged" has to mean the same bytes, not the same label.</summary>
    string? _stagedSha;
    /// <summary>When a discovered version may first be downloaded.</summary>
    DateTimeOffset? _downloadDueAt;
    /// <summary>Which version the download jitter was drawn for, so a fresh random delay is
    /// not drawn on every check.</summary>
    string? _downloadPending;
    /// <summary>Cached: the bucket is fixed and a hash on every check is wasted work.</summary>
    int? _bucket;

    /// <summary>Injectable so apply hand-off can be covered without spawning an MSI. Defaults
    /// to "nobody holds a GUI session".</summary>
    readonly Func<int[]> _guiSessions;

    /// <param name="ownSignerIdentity">The identity an update must be signed by
    /// (<see cref="SignerPolicy.IdentityFromCertificate"/>), or null when this build is
    /// unsigned, in which case there is nothing to verify against and this updater refuses.</param>
    public Updater(IMachineApi api, string dataDir, IInstallerVerifier verifier, IInstallerRunner runner, string? ownSignerIdentity, string runningVersion,
        ILogger<Updater> log, UpdaterOptions? options = null, Func<DateTimeOffset>? now = null, Func<int[]>? guiSessions = null,
        IReadOnlyList<string>? acceptedSuccessors = null, Func<double>? jitter = null)
    {
        _api = api;
        _dataDir = dataDir;
        _verifier = verifier;
        _runner = runner;
        _ownIdentity = ownSignerIdentity;
        _successors = acceptedSuccessors ?? SignerPolicy.Successors;
        // A malformed running version fails construction here, so no later comparison can run
        // against it.
        _running = System.Version.Parse(runningVersion);
        _log = log;
        _opt = options ?? new UpdaterOptions();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _jitter = jitter ?? Random.Shared.NextDouble;
        // With no sessions supplied, the relaunch marker records none.
        _guiSessions = guiSessions ?? (static () => []);
    }

    public UpdateState State { get; private set; } = UpdateState.Unavailable;
    public string? Version { get; private set; }
    /// <summary>When the staged installer was verified (UTC).</summary>
    public DateTimeOffset? StagedAt { get; private set; }

    /// <summary>True when an installer was staged at least
    /// <see cref="UpdaterOptions.ApplyWhileConnectedAfter"/> before <paramref name="now"/>;
    /// false when none was.</summary>
    public bool StagedLongEnough(DateTimeOffset now)
        => StagedAt is { } at
           && now - at >= _opt.ApplyWhileConnectedAfter;
    public string? LastError { get; private set; }

    /// <summary>Where the verified installer waits. Under the data directory, which only the
    /// trusted account can write.</summary>
    public string StagedPath => Path.Combine(DataDir.Update(_dataDir), _opt.InstallerFileName);

    /// <summary>True when an installer is staged and no failed hand-off is waiting out its
    /// retry delay.</summary>
    public bool AutoApplyDue(DateTimeOffset now) => State == UpdateState.Staged && now >= _nextAutoApply;

    /// <summary>When a discovered version may first be downloaded, or null for none pending.</summary>
    public DateTimeOffset? DownloadDueAt => _downloadDueAt;

    /// <summary>True when a discovered version has waited out its jittered delay.</summary>
    public bool DownloadDue(DateTimeOffset now) => _downloadDueAt is { } at && now >= at;

    /// <summary>
    /// Computed on first read and cached for the life of this instance.
    /// </summary>
    public int Bucket => _bucket ??= RolloutBucket.For(_dataDir);

    /// <summary>A lower bound plus jitter, so a fleet does not herd on startup.</summary>
    public static DateTimeOffset NextFirstCheck(DateTimeOffset now, UpdaterOptions o)
    {
        return now + o.FirstCheckDelay
            + TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * o.FirstCheckJitterMax.TotalMilliseconds);
    }

    /// <summary>Next periodic check: base interval plus uniform jitter in ±CheckJitter.</summary>
    public static DateTimeOffset NextCheck(DateTimeOffset now, UpdaterOptions o)
    {
        // NextDouble is in [0, 1), so the factor is in [-1, 1). A 60-minute interval with 15
        // minutes of jitter gives 45 to just under 75 minutes.
        var jitter = (Random.Shared.NextDouble() * 2 - 1) * o.CheckJitter.TotalMilliseconds;
        return now + o.CheckInterval + TimeSpan.FromMilliseconds(jitter);
    }

    /// <summary>A check that downloads at once, without the download jitter.</summary>
    public Task CheckAsync(CancellationToken ct) => CheckAsync(immediate: true, ct);

    /// <summary>Asks the feed what the newest sanctioned build is and stages it if it is newer.
    /// <paramref name="immediate"/> skips the download jitter — see <see cref="UpdaterOptions"/>.</summary>
    public async Task CheckAsync(bool immediate, CancellationToken ct)
    {
        // Waits on the same gate as ApplyAsync, so a check cannot delete or replace the file an
        // apply is verifying.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Once the installer is running the service is going away; asking again is noise.
            if (State == UpdateState.Applying)
            {
                return;
            }
            // Fail records LastError before the throw. State is forced to Unavailable even if something
            // was staged earlier.
            if (_ownIdentity is null)
            {
                State = UpdateState.Unavailable;
                throw Fail("this build is unsigned, so it cannot verify an update; updates are disabled");
            }

            UpdateFeed? feed;
            try
            {
                feed = await _api.UpdateFeedAsync(Bucket, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is MachineUnreachableException or MachineApiException)
            {
                // A failed check stages nothing, and the installed version keeps running.
                LastError = "update check failed: " + e.Message;
                _log.LogWarning("{Error}", LastError);
                // State is untouched, so an installer staged earlier stays staged and can still be
                // applied.
                throw;
            }

            if (feed is null)
            {
                // A withdrawn release deletes anything staged. Clearing _downloadDueAt forces a
                // fresh delay to be drawn if a version reappears.
                Discard();
                State = UpdateState.Unavailable;
                LastError = null;
                _downloadDueAt = null;
                _log.LogInformation("no release is published (or none for this rollout bucket yet)");
                return;
            }

            if (!System.Version.TryParse(feed.Version, out var offered))
            {
                throw Fail($"the feed offers an unparseable version {feed.Version}");
            }
            // Equal or older versions never get staged, so the feed cannot cause a downgrade or a
            // reinstall.
            if (offered <= _running)
            {
                Discard();
                State = UpdateState.UpToDate;
                LastError = null;
                _downloadDueAt = null;
                _log.LogInformation("up to date: running {Running}, feed offers {Offered}", _running, offered);
                return;
            }
            // All four must hold: a hash change or a missing file under the same version triggers
            // a new download.
            if (State == UpdateState.Staged && Version == feed.Version && _stagedSha == feed.Sha256
                && File.Exists(StagedPath))
            {
                _log.LogInformation("{Version} is already staged", feed.Version);
                return;
            }

            // A random delay before the first download of a new version so one fleet does not
            // fetch it at once. An immediate check skips this.
            if (!immediate && _opt.DownloadJitterMax > TimeSpan.Zero)
            {
                var now = _now();
                // A delay is drawn only when none is pending or the feed moved to another version.
                // This pass only schedules. The download happens on a later check once the delay
                // has passed.
                if (_downloadDueAt is not { } due || _downloadPending != feed.Version)
                {
                    _downloadPending = feed.Version;
                    _downloadDueAt = now + TimeSpan.FromMilliseconds(_jitter() * _opt.DownloadJitterMax.TotalMilliseconds);
                    _log.LogInformation("{Version} is available; downloading at {At} so the fleet does not fetch it all at once",
                        feed.Version, _downloadDueAt.Value.ToString("u"));
                    return;
                }
                // Not due yet: nothing is deleted or downloaded.
                if (now < due)
                {
                    return;
                }
            }

            Directory.CreateDirectory(DataDir.Update(_dataDir));
            // Anything staged for an older feed version must go before the new download, so
            // a failed download of version N can never be mistaken for version M.
            Discard();
            var part = StagedPath + ".part";
            try
            {
                // Zero and negative sizes are rejected. The default cap is 400 << 20 = 419,430,400
                // bytes.
                if (feed.Size <= 0 || feed.Size > _opt.MaxInstallerBytes)
                {
                    throw Fail($"the feed declares an installer of {feed.Size} bytes, which is outside what the service will download");
                }
                await _api.DownloadInstallerAsync(part, feed.Size, ct).ConfigureAwait(false);
                // Hash, signature, signer and version all pass before the file is renamed.
                Verify(part, feed.Sha256, feed.Version);
                // Only a verified file is ever given the staged name, so the file on disk
                // is always one this service has proven to be a newer sanctioned build.
                File.Move(part, StagedPath, overwrite: true);
            }
            catch
            {
                // Any failure, including cancellation, removes the partial file. Discard has
                // already left State Unavailable with no Version.
                TryDelete(part);
                throw;
            }

            State = UpdateState.Staged;
            Version = feed.Version;
            // Starts the ApplyWhileConnectedAfter wait, which is 24 hours by default, before
            // automatic apply.
            StagedAt = _now();
            _stagedSha = feed.Sha256;
            _downloadDueAt = null;
            _downloadPending = null;
            // A newly staged installer drops any retry delay left from an earlier failed hand-off.
            _nextAutoApply = DateTimeOffset.MinValue;
            LastError = null;
            _log.LogInformation("staged {Version} ({Size} bytes), verified: sha256 matches, signed by our signer, " +
                                "ProductVersion {Version}", feed.Version, feed.Size, feed.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Hands the staged installer to the MSI and returns. This service belongs to
    /// that installer, so it is stopped by it: nothing observes the outcome in this process.
    /// The installer's own log says how it went.</summary>
    public async Task ApplyAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A second apply while the installer runs is a no-op, not an error.
            if (State == UpdateState.Applying)
            {
                return;
            }
            if (State != UpdateState.Staged || Version is null || _stagedSha is null)
            {
                throw new InvalidOperationException("no update is staged");
            }
            // Re-verify what is on disk rather than trusting what was after the last download:
            // between the check and this apply the file could have been replaced.
            try
            {
                // Checks against the hash and version recorded at staging. A missing or unreadable
                // file throws I/O errors that leave State Staged.
                Verify(StagedPath, _stagedSha, Version);
            }
            catch (UpdateRejectedException)
            {
                // Only a rejected file is deleted. Other failures keep the staged installer for a
                // later retry.
                Discard();
                State = UpdateState.Unavailable;
                throw;
            }

            var log = Path.Combine(DataDir.Logs(_dataDir), "update.log");
            // Record the GUI sessions before the installer can stop this service, so the GUI
            // can be relaunched in them after the update.
            var guiSessions = _guiSessions();
            // The marker is written before the runner starts, because the installer may stop this
            // service at any point after that.
            RelaunchMarker.Mark(_dataDir, guiSessions);
            _log.LogInformation("applying {Version}: running the installer from {Path}; this service will be stopped by it; GUI in {Count} session(s) to relaunch",
                Version, StagedPath, guiSessions.Length);
            // Set before the run starts, so any check or apply that takes the gate next returns
            // early.
            State = UpdateState.Applying;
            // The installer is not tied to the caller's token, and it is not awaited. ApplyAsync
            // returns and the gate is released while it runs.
            var run = _runner.RunAsync(StagedPath, log, CancellationToken.None);
            _ = WatchAsync(run);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only a failure to start or a non-zero exit moves State back to Staged. After exit 0 it stays
    /// Applying.
    /// </summary>
    async Task WatchAsync(Task<int> run)
    {
        int code;
        try
        {
            code = await run.ConfigureAwait(false);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            // -1 stands for "never ran" and takes the same path as a non-zero exit.
            code = -1;
            _log.LogError("the installer could not be started: {Error}", e.Message);
        }

        if (code == 0)
        {
            _log.LogInformation("the installer exited 0");
            return;
        }

        // No token: the failure must be recorded even while the service is stopping.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            State = UpdateState.Staged; // still staged; a later apply retries it
            LastError = $"the installer exited with code {code}; see logs\\update.log";
            // AutoApplyDue stays false until this passes, which is one hour later by default.
            _nextAutoApply = _now() + _opt.ApplyRetry;
            _log.LogError("{Error}", LastError);
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- checks -------------------------------------------------------------

    void Verify(string path, string expectedSha, string expectedVersion)
    {
        // The binding that matters: the feed's hash names the file, and nothing else counts.
        if (!string.Equals(Sha256Hex(path), expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw Fail("the downloaded installer's SHA-256 does not match the feed");
        }
        // The signature is read only for bytes whose hash already matches the feed.
        var signature = _verifier.Signature(path);
        if (!signature.Trusted)
        {
            throw Fail(signature.Signed ? "the installer's signature is not valid" : "the installer is not signed");
        }
        // The signer must be our own identity or an accepted successor of it. An unsigned build
        // rejects everything here.
        if (_ownIdentity is null || !SignerPolicy.Accepts(_ownIdentity, signature.Identity, _successors))
        {
            throw Fail("the installer is signed by a different publisher");
        }
        var declared = _verifier.ProductVersion(path);
        if (!System.Version.TryParse(declared, out var declaredVersion))
        {
            throw Fail($"the installer declares an unparseable ProductVersion {declared}");
        }
        // Checked against the running build, whatever the feed claims.
        if (declaredVersion <= _running)
        {
            throw Fail($"the installer's version {declared} is not newer than the running {_running}");
        }
        // Exact System.Version equality: "2.1" and "2.1.0" differ, because a missing component
        // counts as -1.
        if (!System.Version.TryParse(expectedVersion, out var offered) || declaredVersion != offered)
        {
            throw Fail($"the installer declares version {declared} but the feed offered {expectedVersion}");
        }
    }

    /// <summary>
    /// Records and logs the reason, then returns the exception for the caller to throw. LastError
    /// stays set even when the caller catches it.
    /// </summary>
    UpdateRejectedException Fail(string why)
    {
        LastError = why;
        _log.LogWarning("update rejected: {Why}", why);
        return new UpdateRejectedException(why);
    }

    /// <summary>
    /// Deletes both the staged and the partial file. Only Staged drops to Unavailable, so UpToDate and
    /// Applying are left to the caller.
    /// </summary>
    void Discard()
    {
        TryDelete(StagedPath);
        TryDelete(StagedPath + ".part");
        if (State == UpdateState.Staged)
        {
            State = UpdateState.Unavailable;
        }
        Version = null;
        _stagedSha = null;
        StagedAt = null;
    }

    static void TryDelete(string path)
    {
        // A file or folder that is already gone throws nothing or an IOException, so both count as
        // done.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An orphan in a directory the service can always delete in; retried next time.
        }
    }

    static string Sha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex. The comparison in Verify ignores case anyway.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Earliest time a staged installer may be applied automatically.</summary>
    DateTimeOffset _nextAutoApply = DateTimeOffset.MinValue;
}
