using System;

namespace GatedTunnel.Agent;

/// <summary>Tuning knobs for the tunnel lifecycle manager.</summary>
public sealed class TunnelOptions
{
    /// <summary>How far before expiry the credential is renewed.</summary>
    public TimeSpan RenewalLead { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Inbound config-refresh period while connected.</summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Wait for the tunnel adapter to appear after launching the core.</summary>
    public TimeSpan TunWait { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Enrolment retry backoff bounds.</summary>
    public TimeSpan EnrolBackoffMin { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each Min and Max pair bounds one backoff, so keep Min no greater than Max.
    /// </summary>
    public TimeSpan EnrolBackoffMax { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>Period between renewal attempts once inside the renewal window.</summary>
    public TimeSpan RenewRetry { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Inbound-refresh retry backoff.</summary>
    public TimeSpan RefreshBackoffMin { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan RefreshBackoffMax { get; init; } = TimeSpan.FromHours(1);

    /// <summary>In-session tunnel-loss reconnect backoff and budget.</summary>
    public TimeSpan ReconnectDelayMin { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ReconnectDelayMax { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// With the defaults, reconnect waits fall between five seconds and five minutes across at most
    /// eight attempts.
    /// </summary>
    public int ReconnectMaxAttempts { get; init; } = 8;
    public TimeSpan ReconnectStableAfter { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Successive 404 strikes before the credential is
    /// declared dead. Three strikes, ten minutes apart, by default.</summary>
    public int GoneStrikes { get; init; } = 3;
    /// <summary>
    /// With the defaults, three strikes spaced ten minutes apart take at least twenty minutes from
    /// the first 404 to the identity being declared dead.
    /// </summary>
    public TimeSpan GoneStrikeSpacing { get; init; } = TimeSpan.FromMinutes(10);
}
