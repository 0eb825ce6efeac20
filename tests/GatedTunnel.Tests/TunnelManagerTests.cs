/*
 * Drives TunnelManager through enrolment, connect, refresh, renewal, reconnect and suspend. It
 * uses FakeApi, FakeRunner, FakeChecker and a test clock on one temporary data directory that
 * holds the credential, profile and wanted intent. Make builds a manager and calls Load, so a
 * manager can read what an earlier one saved; Enrolled then runs one TickAsync, which enrols
 * automatically. Time-based rules are checked by advancing the clock between ticks. Reconnects
 * after an unexpected exit run in the background, so those tests poll with Until.
 */
using GatedTunnel.Agent;
using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GatedTunnel.Tests;

public class TunnelManagerTests
{
    /// <summary>A profile with a TUN inbound, so a connect waits on the runner's TUN, not a grace period.</summary>
    public static string TunProfile(string tag = "ep") => $$$"""
        {"inbounds":[{"type":"tun","tag":"tun-in","address":["fdfe::1/126","172.19.0.1/30"]}],
         "outbounds":[{"type":"vless","tag":"{{{tag}}}","server":"127.0.0.1","server_port":1,"uuid":"u"},
          {"type":"urltest","tag":"proxy","outbounds":["{{{tag}}}"],"url":"http://probe.invalid/"}],
         "route":{"rules":[{"domain_suffix":"example.com","outbound":"proxy"}]}}
        """;

    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Every fetch returns the TUN profile unless a test swaps Fetch.
    /// </summary>
    readonly FakeApi _api = new() { Fetch = _ => FakeApi.Ok(TunProfile()) };
    readonly FakeRunner _runner = new();
    readonly FakeChecker _checker = new();
    readonly Clock _clock = new();

    /// <summary>
    /// Reconnect delays of 20 to 40 ms keep the background reconnect tests within Until's 5 s, and
    /// three attempts bound them.
    /// </summary>
    static readonly TunnelOptions Options = new()
    {
        ReconnectDelayMin = TimeSpan.FromMilliseconds(20), ReconnectDelayMax = TimeSpan.FromMilliseconds(40), ReconnectMaxAttempts = 3,
    };

    /// <summary>
    /// Load reads the stored credential and wanted intent, so a second manager on the same
    /// directory picks up the first one's state.
    /// </summary>
    TunnelManager Make()
    {
        var tm = new TunnelManager(_api, new CredentialStore(_dir), new ProfileStore(_dir, _checker), _runner, _dir,
            NullLogger<TunnelManager>.Instance, Options, () => _clock.Now);
        tm.Load();
        return tm;
    }

    /// <summary>
    /// One tick enrols automatically and leaves the manager Disconnected.
    /// </summary>
    async Task<TunnelManager> Enrolled()
    {
        var tm = Make();
        await tm.TickAsync(default);
        Assert.Equal(TunnelState.Disconnected, tm.State);
        return tm;
    }

    /// <summary>
    /// Polls every 25 ms for up to 200 tries, about 5 s.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task AutomaticEnrolmentBacksOffAndTakesA429sWaitAsGiven()
    {
        var tm = Make();
        Assert.Equal(TunnelState.NotEnrolled, tm.State);
        var enrol = _api.Enrol;
        _api.Enrol = () => throw new MachineUnreachableException("down");
        // TickAsync rethrows the failure of its automatic enrolment attempt.
        await Assert.ThrowsAsync<MachineUnreachableException>(() => tm.TickAsync(default));
        // Neither this immediate tick nor one 20 s later makes an attempt, so the backoff after
        // the first failure is over 20 s.
        await tm.TickAsync(default);
        _clock.Advance(TimeSpan.FromSeconds(20));
        await tm.TickAsync(default);
        Assert.Equal(1, _api.Enrols);
        _clock.Advance(TimeSpan.FromSeconds(20));
        _api.Enrol = () => throw new RateLimitedException(TimeSpan.FromMinutes(5));
        // 40 s after the first failure the backoff has passed; this attempt is rate-limited for
        // five minutes.
        await Assert.ThrowsAsync<RateLimitedException>(() => tm.TickAsync(default));
        _clock.Advance(TimeSpan.FromMinutes(5) - TimeSpan.FromSeconds(1));
        // One second short of the rate-limit wait nothing is tried; at exactly five minutes the
        // restored delegate enrols, the third call.
        await tm.TickAsync(default);
        Assert.Equal(2, _api.Enrols);
        _clock.Advance(TimeSpan.FromSeconds(1));
        _api.Enrol = enrol;
        await tm.TickAsync(default);
        Assert.Equal((3, TunnelState.Disconnected, true), (_api.Enrols, tm.State, tm.GetStatus().Enrolled));
        // The token is persisted and read back by a fresh CredentialStore.
        Assert.Equal(FakeApi.Token, new CredentialStore(_dir).Load()!.AccessToken);
    }

    [Fact]
    public async Task EnrolIsRefusedWhileEnrolledAndOverAnUnreadableCredentialFile()
    {
        var tm = await Enrolled();
        Assert.StartsWith("already enrolled", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.EnrolAsync(default))).Message);

        // A corrupt credential file shows in LastError, is refused by EnrolAsync and is skipped by
        // automatic enrolment, so the count stays at the one earlier enrolment.
        File.WriteAllText(new CredentialStore(_dir).Path, "{not json");
        var broken = Make();
        Assert.Contains("credential file unreadable", broken.GetStatus().LastError);
        Assert.Contains("unreadable", (await Assert.ThrowsAsync<InvalidOperationException>(() => broken.EnrolAsync(default))).Message);
        await broken.TickAsync(default);
        Assert.Equal(1, _api.Enrols);
    }

    [Fact]
    public async Task ConnectIsRefusedBeforeEnrolmentAndIdempotentOnceConnected()
    {
        _api.Enrol = () => throw new MachineUnreachableException("down");
        var tm = Make();
        // Make does not tick, so the manager is still unenrolled when Connect is refused.
        Assert.StartsWith("not enrolled", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.ConnectAsync(default))).Message);
        // Borrows a working delegate from a fresh FakeApi, since this one's was overwritten.
        _api.Enrol = new FakeApi().Enrol;
        await tm.EnrolAsync(default);
        await tm.ConnectAsync(default);
        // A second connect while connected starts nothing: one start in all.
        await tm.ConnectAsync(default);
        Assert.Equal((TunnelState.Connected, 1), (tm.State, _runner.Starts));
        // sing-box is started on the derived run file, not on the cached profile.
        Assert.Equal(DataDir.Run(_dir), _runner.LastConfig);
        Assert.Equal(_runner.Pid, tm.GetStatus().SingBoxPid);
    }

    [Fact]
    public async Task AStaleProfileIsRefreshedBeforeConnectingAndAFailedRefreshFallsBackToTheCache()
    {
        _api.Fetch = _ => throw new MachineUnreachableException("down");
        var tm = await Enrolled();
        // Enrolment worked but the fetch failed, so there is no cached profile to connect with.
        Assert.StartsWith("no profile yet", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.ConnectAsync(default))).Message);

        _api.Fetch = _ => FakeApi.Ok(TunProfile());
        await tm.ConnectAsync(default);
        var fetches = _api.Fetches;
        await tm.DisconnectAsync(default);
        // Reconnecting right away reuses the profile fetched moments ago without fetching again.
        await tm.ConnectAsync(default);
        Assert.Equal(fetches, _api.Fetches);

        await tm.DisconnectAsync(default);
        // After 11 minutes the cache is stale, so connect tries a fetch; its HTTP 500 lands in
        // LastError while the cached profile still connects.
        _clock.Advance(TimeSpan.FromMinutes(11));
        _api.Fetch = _ => throw new MachineApiException("HTTP 500");
        await tm.ConnectAsync(default);
        Assert.Equal((TunnelState.Connected, fetches + 1, "HTTP 500"), (tm.State, _api.Fetches, tm.GetStatus().LastError));
    }

    [Fact]
    public async Task AStartThatFailsLeavesDisconnectedWithTheReason()
    {
        var tm = await Enrolled();
        _runner.ExitsAtStart = true;
        // sing-box exiting during start fails the connect and leaves the manager Disconnected.
        Assert.StartsWith("sing-box exited during startup", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.ConnectAsync(default))).Message);
        Assert.Equal(TunnelState.Disconnected, tm.State);
        _runner.ExitsAtStart = false;
        _runner.TunComes = false;
        // When the TUN does not come up the runner is stopped as well, so no pid remains.
        Assert.StartsWith("the TUN adapter did not come up", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.ConnectAsync(default))).Message);
        Assert.Equal((TunnelState.Disconnected, (int?)null), (tm.State, _runner.Pid));

        // Called off while waiting for the TUN: nothing is left running, and the next connect goes ahead.
        _runner.TunComes = true;
        using var cts = new CancellationTokenSource();
        // The verdict passes the profile by returning null while cancelling the token, so the
        // connect is cancelled after the check has run.
        _checker.Verdict = _ => { cts.Cancel(); return null; };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => tm.ConnectAsync(cts.Token));
        Assert.Equal((TunnelState.Disconnected, (int?)null), (tm.State, _runner.Pid));
        await tm.ConnectAsync(default);
        Assert.Equal(TunnelState.Connected, tm.State);
    }

    [Fact]
    public async Task RefreshMarksFreshOn304AndRestartsARunningTunnelOnAChange()
    {
        var tm = await Enrolled();
        await tm.ConnectAsync(default);
        var config = DataDir.Config(_dir);
        // Backdating the config lets the test see the Not Modified answer move its write time.
        File.SetLastWriteTimeUtc(config, DateTime.UtcNow.AddDays(-1));
        string? asked = null;
        _api.Fetch = etag => { asked = etag; return new ProfileFetch(ProfileOutcome.NotModified, null); };
        await tm.RefreshAsync(default);
        // The refresh sends the etag stored from the first fetch.
        Assert.Equal("\"e1\"", asked);
        Assert.True(File.GetLastWriteTimeUtc(config) > DateTime.UtcNow.AddMinutes(-1));
        // Not Modified leaves the running tunnel alone: still one start.
        Assert.Equal(1, _runner.Starts);

        _api.Fetch = _ => FakeApi.Ok(TunProfile("other"), "\"e2\"");
        await tm.RefreshAsync(default);
        // A changed profile restarts sing-box while connected, and the new etag is saved beside
        // the config.
        Assert.Equal((2, TunnelState.Connected), (_runner.Starts, tm.State));
        Assert.Equal("\"e2\"", File.ReadAllText(config + ".etag"));
    }

    [Fact]
    public async Task NotFoundStrikesCountOnlyWhenSpacedAndEndAccess()
    {
        var tm = await Enrolled();
        await tm.ConnectAsync(default);
        _api.Fetch = _ => new ProfileFetch(ProfileOutcome.NotFound, null);
        await tm.RefreshAsync(default);
        // Two 404s back to back count as a single strike.
        await tm.RefreshAsync(default);
        Assert.Contains("(404, 1 of 3)", tm.GetStatus().LastError);
        _clock.Advance(TimeSpan.FromMinutes(10));
        await tm.RefreshAsync(default);
        // A 404 ten minutes later counts as the second strike.
        Assert.Contains("(404, 2 of 3)", tm.GetStatus().LastError);
        _clock.Advance(TimeSpan.FromMinutes(10));
        await tm.RefreshAsync(default);
        // The third strike ends access: sing-box is stopped and connects are refused.
        Assert.Equal((TunnelState.AccessEnded, (int?)null), (tm.State, _runner.Pid));
        Assert.StartsWith("access has ended", (await Assert.ThrowsAsync<InvalidOperationException>(() => tm.ConnectAsync(default))).Message);

        // The next tick asks once more with the old credential, enrols afresh and reconnects as wanted.
        await tm.TickAsync(default);
        // Two enrolments: the one at setup and the fresh one after access ended.
        Assert.Equal((2, TunnelState.Connected), (_api.Enrols, tm.State));
    }

    [Fact]
    public async Task GoneRenewsThenRetries()
    {
        var tm = await Enrolled();
        var answers = new Queue<ProfileFetch>([new(ProfileOutcome.Gone, null), FakeApi.Ok(TunProfile("renewed"))]);
        _api.Fetch = _ => answers.Dequeue();
        // Gone leads to one renewal, after which the fetch is retried and gets the renewed
        // profile.
        await tm.RefreshAsync(default);
        Assert.Equal(1, _api.Renewals);
        Assert.Contains("renewed", File.ReadAllText(DataDir.Config(_dir)));
    }

    [Fact]
    public async Task RenewalNearExpiryPausesOn409AndRetriesAFailureLater()
    {
        // A credential expiring in three days is inside the renewal window, so the second tick
        // renews it.
        var expires = _clock.Now.AddDays(3);
        _api.Enrol = () => new EnrolResult(FakeApi.Token, "u", expires);
        var tm = Make();
        await tm.TickAsync(default);
        var renewed = _clock.Now.AddDays(30);
        _api.Renew = () => renewed;
        await tm.TickAsync(default);
        // The renewed 30-day expiry is written to the credential store.
        Assert.Equal((1, renewed), (_api.Renewals, new CredentialStore(_dir).Load()!.ExpiresAt));

        // With five days left renewal is due again; the paused answer is tried once, and the next
        // tick does not call Renew.
        _clock.Advance(TimeSpan.FromDays(25));
        _api.Renew = () => throw new RenewalPausedException("paused by the operator");
        await tm.TickAsync(default);
        await tm.TickAsync(default);
        Assert.Equal((2, "paused by the operator"), (_api.Renewals, tm.GetStatus().LastError));
        // A connect lifts the pause; a failed renewal then waits RenewRetry.
        await tm.ConnectAsync(default);
        _api.Renew = () => throw new MachineUnreachableException("down");
        // The failed renewal is one call; an immediate tick does not retry, and one an hour later
        // does.
        await tm.TickAsync(default);
        await tm.TickAsync(default);
        Assert.Equal(3, _api.Renewals);
        _clock.Advance(TimeSpan.FromHours(1));
        await tm.TickAsync(default);
        Assert.Equal(4, _api.Renewals);
    }

    [Fact]
    public async Task AnUnexpectedExitReconnectsWithBackoffAndGivesUp()
    {
        var tm = await Enrolled();
        await tm.ConnectAsync(default);
        // Exit makes the runner report sing-box as gone on its own; the manager restarts it in the
        // background.
        _runner.Exit(1);
        await Until(() => tm.State == TunnelState.Connected && _runner.Starts == 2);

        _runner.ExitsAtStart = true;
        // With every start now failing, the manager keeps trying until it gives up.
        _runner.Exit(2);
        await Until(() => tm.GetStatus().LastError?.StartsWith("gave up reconnecting after 3 attempts") == true);
        // Reconnects that do not stay up count together: the one that worked, and one that did not.
        Assert.Equal((3, TunnelState.Disconnected, false), (_runner.Starts, tm.State, tm.GetStatus().Reconnecting));
    }

    [Fact]
    public async Task TheWantedIntentSurvivesARestartAndResumesOnTheTick()
    {
        var tm = await Enrolled();
        await tm.ConnectAsync(default);
        // Disposed first, so the exit reaches no live manager and the saved wanted intent stays as
        // it was.
        tm.Dispose();
        _runner.Exit(1);

        var again = Make();
        // The new manager has read the wanted intent but does not connect before its first tick.
        Assert.Equal(TunnelState.Disconnected, again.State);
        await again.TickAsync(default);
        Assert.Equal(TunnelState.Connected, again.State);
        await again.DisconnectAsync(default);
        // A deliberate disconnect clears the saved intent.
        Assert.False(new WantedStore(_dir).Load());
    }

    [Fact]
    public async Task SuspendStopsTheTunnelAndResumeBringsItBack()
    {
        var tm = await Enrolled();
        await tm.ConnectAsync(default);
        await tm.SuspendAsync(default);
        // Suspend stops sing-box without scheduling a reconnect.
        Assert.Equal((TunnelState.Disconnected, (int?)null, false), (tm.State, _runner.Pid, tm.GetStatus().Reconnecting));
        await tm.TickAsync(default);
        // A tick while suspended does not reconnect, although the intent is still saved.
        Assert.Equal(TunnelState.Disconnected, tm.State);
        Assert.True(new WantedStore(_dir).Load());
        await tm.ResumeAsync(default);
        Assert.Equal(TunnelState.Connected, tm.State);
    }
}
