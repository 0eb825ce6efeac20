/*
 * Tests the classes that run sing-box as a process. SingBoxRunner starts and stops it and reports
 * exits. SingBoxChecker validates profiles. ClashApi reads the selector and probes members through
 * the controller that a derived run config enables. SingBoxStandIn supplies the executable path
 * and a profile whose urltest group spans one port that accepts connections and one that refuses
 * them. The shared sing-box collection keeps these process-starting tests, and ServerTests, from
 * running alongside any other collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GatedTunnel.Agent;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GatedTunnel.Tests;

/// <summary>The sing-box stand-in the tests run, and profiles for it.</summary>
public static class SingBoxStandIn
{
    /// <summary>
    /// Sits next to the test assembly under the name sing-box; ServerTests links it into each data
    /// directory.
    /// </summary>
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "sing-box");

    /// <summary>A profile over two endpoints: one that accepts connections, one that refuses them.</summary>
    public static string Profile(int livePort, int deadPort, string rule = "proxy") => $$$"""
        {"inbounds":[{"type":"mixed","tag":"mixed-in","listen":"127.0.0.1","listen_port":2080}],
         "outbounds":[{"type":"vless","tag":"live","server":"127.0.0.1","server_port":{{{livePort}}},"uuid":"u"},
          {"type":"vless","tag":"dead","server":"127.0.0.1","server_port":{{{deadPort}}},"uuid":"u"},
          {"type":"urltest","tag":"proxy","outbounds":["dead","live"],"url":"http://probe.invalid/generate_204"},
          {"type":"direct","tag":"direct"}],
         "route":{"rules":[{"domain_suffix":["example.com"],"outbound":"{{{rule}}}"}]}}
        """;
}

/// <summary>
/// DisableParallelization keeps this collection from running in parallel with every other
/// collection, not only among its own tests.
/// </summary>
[CollectionDefinition("sing-box", DisableParallelization = true)]
public class SingBoxCollection;

[Collection("sing-box")]
public class SingBoxTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Writes text to a file in the test directory and returns its path, for StartAsync or
    /// CheckAsync.
    /// </summary>
    string Write(string name, string text) { var p = Path.Combine(_dir, name); File.WriteAllText(p, text); return p; }

    [Fact]
    public async Task RunnerStartsWaitsStopsAndReportsExits()
    {
        var runner = new SingBoxRunner(SingBoxStandIn.Exe, NullLogger<SingBoxRunner>.Instance);
        var exits = new List<(int, int)>();
        runner.Exited += (pid, code) => { lock (exits) exits.Add((pid, code)); };
        var log = Path.Combine(_dir, "logs", "sing-box.log");

        // Ports 1 and 2 need no listener, since only starting, stopping and exits are checked
        // here.
        await runner.StartAsync(Write("ok.json", SingBoxStandIn.Profile(1, 2)), _dir, log, default);
        var pid = runner.Pid!.Value;
        Assert.True(await runner.WaitForTunAsync("127.0.0.1", TimeSpan.FromSeconds(1), default));
        Assert.False(await runner.WaitForTunAsync("192.0.2.77", TimeSpan.FromMilliseconds(300), default));

        // A second engine on the same config and directory that the runner did not start itself.
        using var stray = Process.Start(SingBoxStandIn.Exe, ["run", "-c", Path.Combine(_dir, "ok.json"), "-D", _dir]);
        await Task.Delay(300);
        // KillStrays kills exactly that process and spares the runner's own, whose pid is
        // unchanged.
        Assert.Equal(1, runner.KillStrays());
        Assert.True(stray.WaitForExit(5000));
        Assert.Equal(pid, runner.Pid);

        await runner.StopAsync(default);
        Assert.Null(runner.Pid);
        // Polled, because the exit report need not be in the list yet when StopAsync returns.
        await WaitUntil(() => exits.Count == 1);
        Assert.Equal(pid, exits[0].Item1);

        // A profile sing-box refuses: it exits on its own with code 1, and says why in the log.
        await runner.StartAsync(Write("bad.json", SingBoxStandIn.Profile(1, 2, rule: "nowhere")), _dir, log, default);
        // The refused profile makes the engine exit by itself with code 1; the runner reports it
        // through Exited and clears Pid.
        await WaitUntil(() => exits.Count == 2);
        Assert.Equal(1, exits[1].Item2);
        Assert.Null(runner.Pid);
        // With no engine running, the TUN wait ends false after its timeout instead of hanging.
        Assert.False(await runner.WaitForTunAsync("192.0.2.77", TimeSpan.FromSeconds(5), default));
        var text = File.ReadAllText(log);
        Assert.Contains("outbound not found: nowhere", text);
        // The log keeps both the engine's startup line and its refusal reason.
        Assert.Contains("stand-in started", text);
    }

    [Fact]
    public async Task CheckPassesAGoodProfileAndHandsBackWhySingBoxRefusesABadOne()
    {
        var check = new SingBoxChecker(SingBoxStandIn.Exe);
        // A valid profile yields null; a refused one yields sing-box's reason, and a JSON array is
        // rejected as not an object.
        Assert.Null(await check.CheckAsync(Write("ok.json", SingBoxStandIn.Profile(1, 2)), default));
        Assert.Contains("outbound not found: nowhere", await check.CheckAsync(Write("bad.json", SingBoxStandIn.Profile(1, 2, "nowhere")), default));
        Assert.Contains("not a JSON object", await check.CheckAsync(Write("arr.json", "[]"), default));
        // Derive takes the profile bytes, a controller port and a secret, and its output must
        // still pass the check.
        var derived = RunConfig.Derive(File.ReadAllBytes(Path.Combine(_dir, "ok.json")), 80, "s");
        Assert.Null(await check.CheckAsync(Write("run.json", System.Text.Encoding.UTF8.GetString(derived)), default));
    }

    [Fact]
    public async Task ClashApiReadsTheSelectorAndProbesThroughTheStandIn()
    {
        // Port 0 lets the OS pick a free port; this listener is the live endpoint that accepts
        // connections.
        using var live = new TcpListener(IPAddress.Loopback, 0);
        live.Start();
        var livePort = ((IPEndPoint)live.LocalEndpoint).Port;
        var port = RunConfig.FreePort();
        // The dead endpoint gets a free port with no listener, so connections to it are refused;
        // port and secret configure the Clash API controller.
        var run = RunConfig.Derive(System.Text.Encoding.UTF8.GetBytes(SingBoxStandIn.Profile(livePort, RunConfig.FreePort())), port, "secret");
        File.WriteAllBytes(Path.Combine(_dir, "run.json"), run);
        using var engine = Process.Start(new ProcessStartInfo(SingBoxStandIn.Exe, ["run", "-c", Path.Combine(_dir, "run.json"), "-D", _dir])
            { RedirectStandardOutput = true })!;
        try
        {
            var api = new ClashApi(port, "secret");
            SelectorSnapshot? snapshot = null;
            // Polls until the controller answers with a snapshot, since the engine needs time to
            // bind.
            await WaitUntil(async () => (snapshot = await api.SnapshotAsync(default)) is not null);
            Assert.Equal("live", snapshot!.Selected);
            // Only live has a latency history, and the urltest group selected it.
            Assert.Equal(["live"], snapshot.WithHistory);
            Assert.True(await api.ProbeAsync("live", "http://probe.invalid/", TimeSpan.FromSeconds(2), default));
            Assert.False(await api.ProbeAsync("dead", "http://probe.invalid/", TimeSpan.FromSeconds(2), default));
            // A wrong secret yields null rather than an exception.
            Assert.Null(await new ClashApi(port, "wrong").SnapshotAsync(default));
        }
        finally { engine.Kill(); engine.WaitForExit(); }
        // Once the engine is killed, SnapshotAsync returns null and ProbeAsync false.
        Assert.Null(await new ClashApi(port, "secret").SnapshotAsync(default));
        Assert.False(await new ClashApi(port, "secret").ProbeAsync("live", "http://probe.invalid/", TimeSpan.FromSeconds(1), default));
    }

    static Task WaitUntil(Func<bool> done) => WaitUntil(() => Task.FromResult(done()));

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 s, then asserts once more so that a timeout fails
    /// the test.
    /// </summary>
    static async Task WaitUntil(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }
}
