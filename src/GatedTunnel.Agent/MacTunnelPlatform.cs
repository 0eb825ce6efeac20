using System.Runtime.Versioning;
using GatedTunnel.Core;
using GatedTunnel.MacOS;

namespace GatedTunnel.Agent;

/// <summary>
/// The macOS host half: while the tunnel is up, our resolver in the dynamic store sends the proxied
/// domains to the TUN's address, under the key <see cref="OtherVpn"/> knows as ours.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacTunnelPlatform : ITunnelPlatform
{
    public Task TunnelUpAsync(TunnelRoute route, CancellationToken ct)
    {
        // A TUN-less profile has no address to resolve through, so nothing is written.
        if (route.TunIPv4.Length == 0) return Task.CompletedTask;
        using var store = DynamicStore.Open(Brand.ServiceName);
        store.SetDns(OtherVpn.OurDnsKey, [route.TunIPv4], route.ProxiedDomains);
        return Task.CompletedTask;
    }

    public Task TunnelDownAsync(CancellationToken ct)
    {
        using var store = DynamicStore.Open(Brand.ServiceName);
        if (!store.Remove(OtherVpn.OurDnsKey))
            throw new InvalidOperationException("the system configuration store kept our DNS entry");
        return Task.CompletedTask;
    }
}
