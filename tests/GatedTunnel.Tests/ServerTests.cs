/*
 * Runs the whole service in-process for each test through WithServiceAsync and sends it commands
 * over the IPC pipe, asserting on the Response and Status that come back. Setup links the data
 * directory's sing-box path to SingBoxStandIn.Exe, swaps in a scripted FakeApi, starts the host
 * and waits until GetStatus answers. Teardown stops the host even when the test body throws. The
 * service enrols and refreshes on its own, so tests use Until to wait for those states instead of
 * sending commands for them.
 */
using System.Text.Json.Nodes;
using GatedTunnel.Agent;
using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GatedTunnel.Tests;

/// <summary>
/// Each gtctl command through PipeClient, the service's own server and TunnelManager as
/// ServiceHost joins them, on a fresh data directory with the sing-box stand-in in place. Only
/// the machine API is scripted. These tests own SocketContract.Path while they run.
/// </summary>
[Collection("sing-box")]
public class ServerTests
{
    static async Task<T> WithServiceAsync<T>(FakeApi api, Func<string, Task<T>> run)
    {
        // A fresh temporary directory per call keeps credentials, profiles and logs of one test
        // out of the next.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.CreateSymbolicLink(DataDir.SingBoxExe(dir), SingBoxStandIn.Exe);
        var builder = ServiceHost.Create(["--MachineApi:Hosts:0=http://127.0.0.1:9"], dir);
        // Added after ServiceHost.Create, so this is the last IMachineApi registration and the one
        // Microsoft.Extensions.DependencyInjection returns when a single instance is resolved.
        builder.Services.AddSingleton<IMachineApi>(api);
        using var host = builder.Build();
        await host.StartAsync();
        try
        {
            // Waits only until the pipe answers at all, so run starts against a listening server.
            await Until(_ => true);
            return await run(dir);
        }
        finally { await host.StopAsync(); }
    }

    static Task<Response> Send(Command c) => PipeClient.SendAsync(c);

    /// <summary>
    /// Polls GetStatus every 100 ms for up to 100 tries, about 10 s, and returns the first Status
    /// that satisfies done; a pipe that is not listening yet throws ServiceUnavailableException,
    /// which counts as not yet.
    /// </summary>
    static async Task<Status> Until(Func<Status, bool> done)
    {
        for (var i = 0; i < 100; i++)
        {
            // The is var pattern binds the Status so that the same value is tested and returned.
            try { if ((await Send(Command.GetStatus)).Status is var s && done(s)) return s; }
            catch (ServiceUnavailableException) { }
            await Task.Delay(100);
        }
        throw new TimeoutException("the service never reached the state");
    }

    /// <summary>
    /// Waits for the enrolment the service starts on its own, with no command sent.
    /// </summary>
    static Task<Status> Enrolled() => Until(s => s.Enrolled);

    [Fact]
    public Task StatusReportsTheServiceAndItsAutomaticEnrolment() => WithServiceAsync(new FakeApi(), async _ =>
    {
        var s = await Enrolled();
        Assert.Equal((TunnelState.Disconnected, ServiceInfo.Version, UpdateState.Unavailable), (s.State, s.ServiceVersion, s.Update));
        Assert.True((await Send(Command.GetStatus)).Ok);
        return 0;
    });

    [Fact]
    public Task EnrolMintsACredentialAndIsRefusedWhileOneIsHeld()
    {
        var api = new FakeApi();
        var first = true;
        var enrol = api.Enrol;
        // The first enrolment fails with a one-hour rate limit, so automatic enrolment stalls;
        // clearing first later lets the explicit Enrol command reach the original delegate.
        api.Enrol = () => first ? throw new RateLimitedException(TimeSpan.FromHours(1)) : enrol();
        return WithServiceAsync(api, async _ =>
        {
            // A LastError shows that the rate-limited attempt has been made.
            var waiting = await Until(s => s.LastError is not null);
            Assert.Equal((TunnelState.NotEnrolled, false), (waiting.State, waiting.Enrolled));
            first = false;
            // The command enrols even though the hour has not passed.
            var ok = await Send(Command.Enrol);
            Assert.True(ok.Ok);
            Assert.Equal((TunnelState.Disconnected, true), (ok.Status.State, ok.Status.Enrolled));
            // A second Enrol while a credential is held is refused with Ok false.
            var again = await Send(Command.Enrol);
            Assert.False(again.Ok);
            Assert.StartsWith("already enrolled", again.Error);
            return 0;
        });
    }

    [Fact]
    public Task ConnectStartsSingBoxOnTheDerivedRunFile() => WithServiceAsync(new FakeApi(), async dir =>
    {
        await Enrolled();
        var r = await Send(Command.Connect);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(TunnelState.Connected, r.Status.State);
        Assert.NotNull(r.Status.SingBoxPid);
        // The run file is the derived config that sing-box is started on; its Clash API controller
        // must be bound to loopback.
        var run = JsonNode.Parse(File.ReadAllText(DataDir.Run(dir)))!;
        Assert.StartsWith("127.0.0.1:", (string)run["experimental"]!["clash_api"]!["external_controller"]!);
        // The executable's own startup line in sing-box.log under the logs directory shows that
        // the service started it and redirected its output there.
        Assert.Contains("stand-in started", File.ReadAllText(Path.Combine(DataDir.Logs(dir), "sing-box.log")));
        return 0;
    });

    [Fact]
    public Task DisconnectStopsSingBox() => WithServiceAsync(new FakeApi(), async _ =>
    {
        await Enrolled();
        var pid = (await Send(Command.Connect)).Status.SingBoxPid!.Value;
        var r = await Send(Command.Disconnect);
        Assert.True(r.Ok);
        Assert.Equal((TunnelState.Disconnected, (int?)null), (r.Status.State, r.Status.SingBoxPid));
        // Process.GetProcessById throws ArgumentException when no process has that id, so this
        // proves the sing-box process is gone.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
        return 0;
    });

    [Fact]
    public Task RefreshFetchesTheSubscriptionNow()
    {
        var api = new FakeApi();
        var fetch = api.Fetch;
        // The first fetch carries no etag and gets the real profile; later ones send the stored
        // etag and get NotModified, so the command only moves the refresh time.
        api.Fetch = etag => etag is null ? fetch(etag) : new ProfileFetch(ProfileOutcome.NotModified, null);
        return WithServiceAsync(api, async _ =>
        {
            var before = (await Until(s => s.LastRefreshAt is not null)).LastRefreshAt;
            // Lets the clock move so the new LastRefreshAt can be strictly later than the first.
            await Task.Delay(20);
            var r = await Send(Command.RefreshSubscription);
            Assert.True(r.Ok);
            Assert.True(r.Status.LastRefreshAt > before);
            // One fetch the service made at startup, plus the one the command made.
            Assert.Equal(2, api.Fetches);
            return 0;
        });
    }

    [Fact]
    public Task CheckForUpdateIsRefusedByAnUnsignedBuild() => WithServiceAsync(new FakeApi(), async _ =>
    {
        var r = await Send(Command.CheckForUpdate);
        Assert.False(r.Ok);
        // An unsigned build refuses the update check with Ok false and says why in Error.
        Assert.Contains("this build is unsigned", r.Error);
        return 0;
    });

    [Fact]
    public Task ApplyUpdateSaysNoneIsStaged() => WithServiceAsync(new FakeApi(), async _ =>
    {
        var r = await Send(Command.ApplyUpdate);
        Assert.Equal((false, "no update is staged"), (r.Ok, r.Error));
        return 0;
    });
}
