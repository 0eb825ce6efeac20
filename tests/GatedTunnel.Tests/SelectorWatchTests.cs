/*
 * Drives SelectorWatch through PollOnceAsync against a scripted ISelectorApi and a test clock.
 * Each snapshot pairs the selected member with the members that have a latency history. The tests
 * expect a sweep, which probes every configured member, when the selected configured member has no
 * history. They expect none when it has history, when the snapshot is null, or when the selected
 * member is not configured. Between sweeps the spacing grows within the 10 to 100 second bounds.
 * The refresh delegate counts its calls so they can be compared with the watch's own Refreshes.
 */
using GatedTunnel.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GatedTunnel.Tests;

public class SelectorWatchTests
{
    /// <summary>
    /// SnapshotAsync returns Snapshot, where null means the engine gives no answer; ProbeAsync
    /// counts each call in Probes and answers every probe with Answers.
    /// </summary>
    sealed class Selector : ISelectorApi
    {
        public SelectorSnapshot? Snapshot = new("a", []);
        public bool Answers;
        public int Probes;
        public Task<SelectorSnapshot?> SnapshotAsync(CancellationToken ct) => Task.FromResult(Snapshot);
        public Task<bool> ProbeAsync(string member, string url, TimeSpan timeout, CancellationToken ct) { Probes++; return Task.FromResult(Answers); }
    }

    readonly Selector _api = new();
    readonly Clock _clock = new();
    int _refreshes;

    /// <summary>
    /// Members a and b are configured, sweep spacing is bounded by 10 and 100 seconds, and both the
    /// clock and the refresh delegate are injected so the tests control time and can count refresh
    /// requests.
    /// </summary>
    SelectorWatch Make() => new(_api, new RunConfig.Selector("http://probe.invalid/", ["a", "b"]), NullLogger.Instance,
        new SelectorWatchOptions { SweepSpacingMin = TimeSpan.FromSeconds(10), SweepSpacingMax = TimeSpan.FromSeconds(100) },
        () => _clock.Now, _ => { _refreshes++; return Task.CompletedTask; });

    [Fact]
    public async Task NoSweepWhileTheSelectedMemberWorksOrTheEngineIsUnreachable()
    {
        var watch = Make();
        // The selected member a has a history, so it counts as working and nothing is swept.
        _api.Snapshot = new("a", ["a"]);
        Assert.False(await watch.PollOnceAsync(default));
        _api.Snapshot = null;
        Assert.False(await watch.PollOnceAsync(default));
        Assert.Equal("a", watch.Selected);
        // elsewhere is not among the configured a and b, so even with no history there is no
        // sweep.
        _api.Snapshot = new("elsewhere", []);
        Assert.False(await watch.PollOnceAsync(default));
        Assert.Equal(0, _api.Probes);
    }

    [Fact]
    public async Task SweepsAreSpacedMoreEachTimeUntilTheSelectedMemberRecovers()
    {
        _api.Answers = true;
        var watch = Make();
        // The first unhealthy poll sweeps at once and probes both configured members, hence 2
        // probes.
        Assert.True(await watch.PollOnceAsync(default));
        Assert.Equal(2, _api.Probes);
        Assert.False(await watch.PollOnceAsync(default));
        _clock.Advance(TimeSpan.FromSeconds(13));
        // 13 s is past the 10 s spacing that follows the first sweep.
        Assert.True(await watch.PollOnceAsync(default));
        _clock.Advance(TimeSpan.FromSeconds(14));
        // 14 s after the second sweep is still too soon, so the spacing grew beyond 14 s; another
        // 12 s, 26 s in all, passes it.
        Assert.False(await watch.PollOnceAsync(default));
        _clock.Advance(TimeSpan.FromSeconds(12));
        Assert.True(await watch.PollOnceAsync(default));

        // A snapshot with history for a resets the spacing, so the next unhealthy poll sweeps with
        // no clock advance.
        _api.Snapshot = new("a", ["a"]);
        await watch.PollOnceAsync(default);
        _api.Snapshot = new("a", []);
        Assert.True(await watch.PollOnceAsync(default));
        // Four sweeps and no refresh, since a member answered every sweep.
        Assert.Equal((4, 0), (watch.Sweeps, _refreshes));
    }

    [Fact]
    public async Task WhenNoMemberAnswersARefreshIsAskedForAtMostOnceAWindow()
    {
        // Answers stays false, so the first sweep finds no member answering and asks for one
        // refresh.
        var watch = Make();
        await watch.PollOnceAsync(default);
        Assert.Equal(1, _refreshes);
        _clock.Advance(TimeSpan.FromSeconds(50));
        // The sweep is due again 50 s later but asks no second refresh; by 100 s a second one is
        // asked, so the window lies between 50 and 100 s.
        Assert.True(await watch.PollOnceAsync(default));
        Assert.Equal(1, _refreshes);
        _clock.Advance(TimeSpan.FromSeconds(50));
        await watch.PollOnceAsync(default);
        Assert.Equal((2, 2), (_refreshes, watch.Refreshes));
    }
}
