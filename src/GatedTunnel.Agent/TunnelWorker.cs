using GatedTunnel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>Wakes once a minute and lets the tunnel do whatever is due.</summary>
public sealed class TunnelWorker(TunnelWorker.Settings settings,
    TunnelManager tunnel, ILogger<TunnelWorker> log, IPostUpdateRelaunch? relaunch = null) : BackgroundService
{
    /// <summary>Timers drift and the first tick after boot can be late; a minute's slack is
    /// negligible.</summary>
    static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Startup runs in a fixed order: folder checks, engine check, load, stray cleanup, platform
    /// cleanup, relaunch. Only then does the tick loop start.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        log.LogInformation("{Product} service {Version} starting; data in {DataDir}",
            Brand.Product,
            ServiceInfo.Version, settings.DataDir);

        // Everything below stands on the assumption that DataDir is writable only by the
        // trusted account; if that stops being true, stop trusting the files.
        if (DataDir.IsUserWritable(settings.DataDir))
        {
            log.LogCritical("{DataDir} is writable by ordinary users; refusing to run", settings.DataDir);
            // Throwing here ends ExecuteAsync before anything is loaded from the folder, so no
            // tick ever runs.
            throw new InvalidOperationException("data directory is user-writable");
        }
        var binDir = Path.GetDirectoryName(Environment.ProcessPath);
        // ProcessPath can be null, and then this check is skipped. A user-writable binary folder
        // only warns; the service keeps running.
        if (binDir != null && DataDir.IsUserWritable(binDir))
        {
            log.LogWarning("the service binary directory {Dir} is user-writable; the installer must not allow this", binDir);
        }

        if (!File.Exists(DataDir.SingBoxExe(settings.DataDir)))
        {
            // Not fatal: the agent still comes up. Connect fails until the engine is in place.
            log.LogError("{Exe} is missing; Connect will fail until it is installed", DataDir.SingBoxExe(settings.DataDir));
        }

        // State is loaded before strays are killed and the platform cleaned, so both steps run
        // against what the last run recorded.
        tunnel.Load();
        // Any sing-box left over from a crashed run is stopped before anything else starts.
        tunnel.KillStrays();

        // Whatever a service that stopped badly left behind on the platform is cleaned up.
        await tunnel.CleanUpPlatformAsync(ct).ConfigureAwait(false);

        // After an update, relaunch whatever the marker asks for once startup has finished.
        relaunch?.RelaunchIfMarked(settings.DataDir, log);

        using var timer = new PeriodicTimer(Tick);
        // Only cancellation ends the loop. The three API errors below are retried next tick. Any
        // other exception leaves ExecuteAsync and ends this worker.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await tunnel.TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e) when (e is RateLimitedException or MachineUnreachableException or MachineApiException)
            {
                // Expected and retried next tick.
                log.LogDebug("tick: {Error}", e.Message);
            }

            try
            {
                // If TickAsync took longer than a minute, this completes at once rather than
                // waiting another full minute. On cancellation it throws instead of returning
                // false.
                await timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The tunnel is suspended before base.StopAsync cancels ExecuteAsync, so a tick may still be
    /// in flight while this runs.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        log.LogInformation("stopping; suspending the tunnel");
        // Bounded: stopping the service must not hang on the tunnel, and the next start
        // cleans up whatever is left.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The 10-second token is separate from cancellationToken. A timeout surfaces as
        // OperationCanceledException and is only logged.
        try { await tunnel.SuspendAsync(stop.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException)
        {
            log.LogWarning("disconnect on stop: {Error}", e.Message);
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public sealed record Settings(string DataDir);
}
