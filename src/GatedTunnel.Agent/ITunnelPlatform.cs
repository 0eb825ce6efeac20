namespace GatedTunnel.Agent;

/// <summary>
/// What the agent knows about the sing-box tunnel it raised: the TUN's IPv4 address
/// and which domains it takes.
/// </summary>
public sealed record TunnelRoute(string TunIPv4, IReadOnlyList<string> ProxiedDomains);

/// <summary>
/// The host's half of the tunnel.
/// </summary>
public interface ITunnelPlatform
{
    /// <summary>
    /// Brings the host half of the tunnel up for an established proxy session.
    /// </summary>
    /// <param name="route">What sing-box connected with: the TUN's address and which
    /// domains it serves.</param>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>A task that completes once the host half is in place.</returns>
    Task TunnelUpAsync(TunnelRoute route, CancellationToken ct);

    /// <summary>Tears back down what <see cref="TunnelUpAsync"/> did.</summary>
    /// <param name="ct">Cancels the wait.</param>
    /// <returns>A task that completes once the host half is gone.</returns>
    Task TunnelDownAsync(CancellationToken ct);
}

/// <summary>Does nothing, for platforms whose host half needs no work.</summary>
public sealed class NoTunnelPlatform : ITunnelPlatform
{
    /// <summary>
    /// It holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoTunnelPlatform Instance = new();

    /// <summary>
    /// Both operations complete at once and ignore the token, so callers can await them
    /// unconditionally on any platform.
    /// </summary>
    public Task TunnelUpAsync(TunnelRoute route, CancellationToken ct) => Task.CompletedTask;
    public Task TunnelDownAsync(CancellationToken ct) => Task.CompletedTask;
}
