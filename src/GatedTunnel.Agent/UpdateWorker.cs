using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>Runs <see cref="Updater"/> on a jittered schedule and applies a staged installer
/// once it is due.</summary>
public sealed class UpdateWorker(Updater updater, TunnelManager tunnel, UpdaterOptions options,
    ILogger<UpdateWorker> log) : BackgroundService
{
    /// <summary>Timers drift and the first tick after boot can be late; a minute's slack is
    /// negligible against jitter windows and hourly checks.</summary>
    static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // With the defaults, the first check falls 3 to 63 minutes after start.
        var due = Updater.NextFirstCheck(DateTimeOffset.UtcNow, options);
        using var timer = new PeriodicTimer(Tick);
        // Cancellation makes this throw outside the try, which ends ExecuteAsync.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            var now = DateTimeOffset.UtcNow;
            try
            {
                // DownloadDue wakes the check at the jittered download time instead of waiting for
                // the next periodic one. The next due time is set before the check, so a failing
                // check is not retried every minute.
                if (now >= due || updater.DownloadDue(now))
                {
                    due = Updater.NextCheck(now, options);
                    await updater.CheckAsync(immediate: false, ct).ConfigureAwait(false);
                }
                // Both must hold: staged long enough, and no failed hand-off still waiting out its
                // retry delay.
                if (updater.StagedLongEnough(now) && updater.AutoApplyDue(now))
                {
                    await updater.ApplyAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                // The updater has recorded why where it could; this line also covers a request that
                // timed out. Only the host's own cancellation, above, ends the loop: the next due
                // check tries again.
                log.LogWarning("update: {Error}", e.Message);
            }
        }
    }
}
