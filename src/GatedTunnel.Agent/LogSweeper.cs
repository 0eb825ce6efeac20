using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>
/// Service-log hygiene: on start and every 12 h, remove files in the log dir whose last-write UTC is older than
/// 14 days.
/// </summary>
public sealed class LogSweeper : BackgroundService
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(14);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    private readonly string logsDir;
    private readonly ILogger<LogSweeper> log;

    public LogSweeper(string logsDir, ILogger<LogSweeper> log)
    {
        this.logsDir = logsDir;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        // The do/while sweeps once at start, before the first wait, then once per Interval.
        do
        {
            try
            {
                // The clock and window are passed in, so Prune can run against a fixed time.
                var n = Prune(logsDir, DateTime.UtcNow, Retention);
                if (n > 0) log.LogInformation("pruned {Count} log file(s) older than {Days} days", n, (int)Retention.TotalDays);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Errors from listing the directory land here. The loop goes on to the next tick,
                // but any other exception ends ExecuteAsync.
                log.LogWarning("log prune: {Error}", ex.Message);
            }
        }
        while (await WaitAsync(timer, ct).ConfigureAwait(false));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Next sweep after 12 h; a stop signal ends the loop.
        try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>One sweep pass: delete files in the log dir whose last-write UTC is older than the retention window. Returns the deleted count.</summary>
    public static int Prune(string logsDir, DateTime nowUtc, TimeSpan retention)
    {
        // A missing directory counts as nothing to prune rather than an error.
        if (!Directory.Exists(logsDir)) return 0;
        // With a 14-day retention, a file last written 15 days before nowUtc is deleted and one
        // written 13 days before is kept.
        var cutoff = nowUtc - retention;
        var removed = 0;
        // Only top-level files are listed, so subdirectories and their contents are never touched.
        foreach (var path in Directory.GetFiles(logsDir))
        {
            try
            {
                // The comparison is strict, so a file written exactly at the cutoff survives.
                if (File.GetLastWriteTimeUtc(path) < cutoff)
                {
                    File.Delete(path);
                    removed++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { /* in use or already gone: a later pass cleans it */ }
        }
        return removed;
    }
}
