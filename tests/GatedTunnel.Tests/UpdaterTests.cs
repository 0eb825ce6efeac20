/*
 * Exercises the agent's updater against in-memory fakes: a stubbed API feed and download, one
 * object acting as both installer verifier and runner, and a controllable clock. Each test builds
 * updaters over its own temp data directory through Make. It drives CheckAsync to download and
 * stage an installer, then ApplyAsync to hand it to the runner, and asserts on state, last error,
 * download count and files left behind. The last test runs UpdateWorker against a feed that always
 * times out.
 */
using System.Security.Cryptography;
using System.Text;
using GatedTunnel.Agent;
using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GatedTunnel.Tests;

public class UpdaterTests
{
    /// <summary>
    /// One object fills both roles, so a test that changes a field alters both what verification
    /// reports and what the run returns; Ran records each path passed to RunAsync.
    /// </summary>
    sealed class Installer : IInstallerVerifier, IInstallerRunner
    {
        /// <summary>
        /// The default result names the same "own" publisher that Make passes in, so verification
        /// passes unless a test replaces it.
        /// </summary>
        public Authenticode.Result Signed = new(true, true, "own");
        public string Version = "2.0.0";
        public Task<int> Exit = Task.FromResult(0);
        public List<string> Ran = [];
        public Authenticode.Result Signature(string path) => Signed;
        public string ProductVersion(string path) => Version;
        public Task<int> RunAsync(string msiPath, string logPath, CancellationToken ct) { Ran.Add(msiPath); return Exit; }
    }

    static readonly byte[] Msi = Encoding.UTF8.GetBytes("installer bytes");
    /// <summary>
    /// The default feed advertises this hash, so downloads match until a test swaps the downloaded
    /// bytes.
    /// </summary>
    static readonly string Sha = Convert.ToHexString(SHA256.HashData(Msi));

    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The feed offers 2.0.0, newer than the 1.0.0 that Make gives as the running version.
    /// </summary>
    readonly FakeApi _api = new() { Feed = () => new UpdateFeed("2.0.0", Sha, Msi.Length), Download = _ => Msi };
    readonly Installer _installer = new();
    readonly Clock _clock = new();

    /// <summary>
    /// A null own models an unsigned running build. The successor "next" must accept the signer
    /// "NEXT" in the verification cases. Sessions 3 and 5 are expected in the relaunch marker, and
    /// a fixed jitter of 0.5 yields the 30-minute download delay asserted below.
    /// </summary>
    Updater Make(string? own = "own", double jitter = 0.5) => new(_api, _dir, _installer, _installer, own, "1.0.0",
        NullLogger<Updater>.Instance, now: () => _clock.Now, guiSessions: () => [3, 5], acceptedSuccessors: ["next"], jitter: () => jitter);

    [Fact]
    public async Task AnUnsignedBuildRefusesEveryCheck()
    {
        var u = Make(own: null);
        await Assert.ThrowsAsync<UpdateRejectedException>(() => u.CheckAsync(default));
        Assert.Equal((UpdateState.Unavailable, 0), (u.State, _api.Downloads));
        Assert.Contains("unsigned", u.LastError);
    }

    [Theory]
    [InlineData(null, UpdateState.Unavailable)]
    [InlineData("1.0.0", UpdateState.UpToDate)]
    [InlineData("0.9.9", UpdateState.UpToDate)]
    public async Task NothingNewerMeansNothingStaged(string? version, UpdateState state)
    {
        // A null feed gives Unavailable, while an equal or older version gives UpToDate; neither
        // case downloads.
        _api.Feed = () => version is null ? null : new UpdateFeed(version, Sha, Msi.Length);
        var u = Make();
        await u.CheckAsync(default);
        Assert.Equal((state, 0), (u.State, _api.Downloads));
        // The same updater must then reject a version string it cannot parse.
        _api.Feed = () => new UpdateFeed("two", Sha, Msi.Length);
        await Assert.ThrowsAsync<UpdateRejectedException>(() => u.CheckAsync(default));
    }

    [Fact]
    public async Task APeriodicCheckSchedulesTheDownloadBeforeTakingIt()
    {
        var u = Make();
        // With immediate false, the first check only schedules the download and does not perform
        // it.
        await u.CheckAsync(immediate: false, default);
        Assert.Equal((0, _clock.Now.AddMinutes(30)), (_api.Downloads, u.DownloadDueAt));
        Assert.False(u.DownloadDue(_clock.Now.AddMinutes(29)));
        _clock.Advance(TimeSpan.FromMinutes(30));
        Assert.True(u.DownloadDue(_clock.Now));
        // Once the due time has passed, the same call downloads, verifies and stages the
        // installer.
        await u.CheckAsync(immediate: false, default);
        Assert.Equal((1, UpdateState.Staged, "2.0.0"), (_api.Downloads, u.State, u.Version));
        Assert.Equal(Msi, File.ReadAllBytes(u.StagedPath));
    }

    /// <summary>
    /// Each row holds a label, a mutation applied before Make, and the expected error fragment, or
    /// null when staging should succeed.
    /// </summary>
    public static TheoryData<string, Action<UpdaterTests>, string?> Verifications => new()
    {
        { "passes", _ => { }, null },
        { "a successor signer passes", t => t._installer.Signed = new(true, true, "NEXT"), null },
        { "hash", t => t._api.Download = _ => Encoding.UTF8.GetBytes("other bytes, xx"), "SHA-256 does not match" },
        { "unsigned", t => t._installer.Signed = new(false, false, null), "is not signed" },
        { "untrusted", t => t._installer.Signed = new(true, false, "own"), "signature is not valid" },
        { "signer", t => t._installer.Signed = new(true, true, "stranger"), "different publisher" },
        { "not newer", t => t._installer.Version = "1.0.0", "not newer than the running" },
        { "other version", t => t._installer.Version = "2.0.1", "but the feed offered 2.0.0" },
        { "unparseable", t => t._installer.Version = "2.x", "unparseable ProductVersion" },
    };

    [Theory]
    [MemberData(nameof(Verifications))]
    public async Task StagingNeedsHashSignatureSignerAndVersion(string _, Action<UpdaterTests> breakIt, string? why)
    {
        breakIt(this);
        var u = Make();
        if (why is null)
        {
            await u.CheckAsync(default);
            Assert.Equal(UpdateState.Staged, u.State);
            return;
        }
        await Assert.ThrowsAsync<UpdateRejectedException>(() => u.CheckAsync(default));
        Assert.Contains(why, u.LastError);
        // A rejection must leave nothing in the update directory, not just remove the staged file.
        Assert.Equal((UpdateState.Unavailable, false), (u.State, File.Exists(u.StagedPath)));
        Assert.Empty(Directory.GetFiles(DataDir.Update(_dir)));
    }

    [Fact]
    public async Task ApplyReverifiesMarksTheGuiSessionsAndHandsTheFileToTheInstaller()
    {
        var u = Make();
        await u.CheckAsync(default);
        await u.ApplyAsync(default);
        Assert.Equal(UpdateState.Applying, u.State);
        Assert.Equal([u.StagedPath], _installer.Ran);
        Assert.Equal([3, 5], RelaunchMarker.TakeMarker(_dir));

        // Overwriting the staged file after a successful check makes apply's re-verification fail
        // and delete it. A second apply, with nothing staged, then throws
        // InvalidOperationException.
        var tampered = Make();
        await tampered.CheckAsync(default);
        File.WriteAllText(tampered.StagedPath, "swapped");
        await Assert.ThrowsAsync<UpdateRejectedException>(() => tampered.ApplyAsync(default));
        Assert.Equal((UpdateState.Unavailable, false), (tampered.State, File.Exists(tampered.StagedPath)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => tampered.ApplyAsync(default));
    }

    [Fact]
    public async Task AFailingInstallerReturnsToStagedAndWaitsItsRetry()
    {
        var u = Make();
        await u.CheckAsync(default);
        // Auto-apply waits until the installer has been staged for 24 hours.
        Assert.False(u.StagedLongEnough(_clock.Now.AddHours(23)));
        Assert.True(u.StagedLongEnough(_clock.Now.AddHours(24)));
        Assert.True(u.AutoApplyDue(_clock.Now));
        _installer.Exit = Task.FromResult(1603);
        await u.ApplyAsync(default);
        // The exit code is observed asynchronously, so this polls for up to 2 seconds (100 × 20
        // ms) for the return to Staged.
        for (var i = 0; i < 100 && u.State != UpdateState.Staged; i++) await Task.Delay(20);
        Assert.Equal(UpdateState.Staged, u.State);
        Assert.Contains("exited with code 1603", u.LastError);
        // After a failed run, the next automatic attempt waits one hour.
        Assert.False(u.AutoApplyDue(_clock.Now.AddMinutes(59)));
        Assert.True(u.AutoApplyDue(_clock.Now.AddHours(1)));
    }

    /// <summary>The worker's first tick is a minute in, so this takes a minute.</summary>
    [Fact]
    public async Task ThePeriodicWorkerOutlivesACheckThatTimesOut()
    {
        var checks = 0;
        // Each call counts the check and then throws the exception a timed-out HTTP request
        // raises.
        _api.Feed = () => { checks++; throw new TaskCanceledException("the request timed out"); };
        var tunnel = new TunnelManager(_api, new CredentialStore(_dir), new ProfileStore(_dir, new FakeChecker()), new FakeRunner(), _dir,
            NullLogger<TunnelManager>.Instance);
        using var worker = new UpdateWorker(Make(), tunnel, new UpdaterOptions { FirstCheckDelay = TimeSpan.Zero, FirstCheckJitterMax = TimeSpan.Zero },
            NullLogger<UpdateWorker>.Instance);
        await worker.StartAsync(default);
        // Waits up to 90 seconds (900 × 100 ms) for the first tick, then half a second more to
        // catch any premature exit.
        for (var i = 0; i < 900 && checks == 0; i++) await Task.Delay(100);
        await Task.Delay(500);
        // Exactly one check ran, and the worker's loop survived the exception.
        Assert.Equal((1, false), (checks, worker.ExecuteTask!.IsCompleted));
        await worker.StopAsync(default);
    }
}
