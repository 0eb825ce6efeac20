/*
 * Hosts the agent as a Windows service that also reacts to session changes. A logoff or logon is
 * logged and handed to TunnelManager's suspend or resume on a pool task, so the service control
 * handler is not held while the tunnel work runs.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GatedTunnel.Agent;

/// <summary>
/// The Windows service lifetime, with session changes: a logoff suspends the tunnel and a logon
/// resumes it (<see cref="TunnelManager.SuspendAsync"/>, <see cref="TunnelManager.ResumeAsync"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SessionLifetime : WindowsServiceLifetime
{
    private readonly TunnelManager _tunnel;
    private readonly ILogger<SessionLifetime> _log;

    public SessionLifetime(TunnelManager tunnel, IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory, IOptions<HostOptions> hostOptions, IOptions<WindowsServiceLifetimeOptions> serviceOptions)
        : base(environment, applicationLifetime, loggerFactory, hostOptions, serviceOptions)
    {
        _tunnel = tunnel;
        _log = loggerFactory.CreateLogger<SessionLifetime>();
        // Without this flag the service control manager does not send session-change
        // notifications, so OnSessionChange would never run.
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        base.OnSessionChange(change);
        // Only logoff and logon map to an action. Lock, unlock, remote connects and every other
        // reason give null and return without logging.
        Func<CancellationToken, Task>? act = change.Reason switch
        {
            SessionChangeReason.SessionLogoff => _tunnel.SuspendAsync,
            SessionChangeReason.SessionLogon => _tunnel.ResumeAsync,
            _ => null,
        };
        if (act is null) return;
        _log.LogInformation("session {Session}: {Reason}", change.SessionId, change.Reason);
        // The service control handler must return promptly, so the tunnel work runs on its own.
        _ = Task.Run(async () =>
        {
            // No token is passed, so nothing in this class cuts the suspend or resume short. Only
            // the three exception types below are caught and logged as warnings.
            try { await act(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ObjectDisposedException)
            {
                _log.LogWarning("{Reason}: {Error}", change.Reason, ex.Message);
            }
        });
    }
}
