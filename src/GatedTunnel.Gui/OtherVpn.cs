namespace GatedTunnel.Gui;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using Microsoft.Win32;

/// <summary>
/// Spots another VPN on this machine, because it is the one thing that will
/// silently stop a connected tunnel working: a VPN that tunnels all traffic
/// owns the route to our proxy host, so our own packets go back into its tunnel
/// and the link dies.
///
/// An adapter counts when it is up, has an address of its own, looks like a
/// VPN by product name, link type or generic naming, and either carries a DNS
/// server or NRPT rules are in force.
///
/// Everything is a best-effort signal. A false positive scares people; a false
/// negative costs nothing. The scan is the pure <see cref="Detect(IEnumerable{Adapter},bool)"/> so
/// it can be tested without a real NIC.
///
/// Only reports things that are UP.
/// </summary>
public static class OtherVpn
{
    // Our own tunnel adapter, which is never another VPN.
    private const string OurDescription = "sing-tun";

    // The first adapter that is up, addressed, looks like a VPN and resolves
    // (by its own DNS server or through NRPT rules) is the one named.
    public static string? Detect(IEnumerable<Adapter> adapters, bool nrptRules = false) {
        // Adapters are tried in the order given and the first match wins, so the enumeration order
        // decides which name the user sees. An empty sequence yields null.
        foreach (var adapter in adapters)
            if (adapter.Up && adapter.HasAddress && IsVpn(adapter) && (adapter.HasDns || nrptRules))
                // Display strips the driver glue from the description, and for
                // an adapter with no useful description falls back to its name.
                return Display(adapter);
        return null;
    }

    /// <summary>The live read, and the whole job: every adapter Windows reports,
    /// with whether it is up, has an address that is not link-local, and has a
    /// usable DNS server. Every address family counts, not just IPv4.
    /// Readable without privilege.</summary>
    public static string? DetectOnThisMachine() {
        // Only NetworkInformationException is caught, and it reads as no other VPN, because a
        // missed VPN costs less than a false alarm.
        try {
            var adapters = new List<Adapter>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                // Down adapters are still listed, with no address and no DNS, and Detect rejects
                // them on Up alone.
                var up = adapter.OperationalStatus == OperationalStatus.Up;
                var addressed = false;
                var resolving = false;
                if (up) {
                    var properties = adapter.GetIPProperties();
                    // One address outside the link-local ranges is enough, so the scan stops at
                    // the first. An adapter holding only 169.254.x.x or fe80:: addresses is not
                    // counted.
                    foreach (var address in properties.UnicastAddresses)
                        if (!IsLinkLocal(address.Address)) { addressed = true; break; }
                    foreach (var dns in properties.DnsAddresses)
                        // Not link-local and not fec0::/10, the deprecated
                        // site-local prefix, which is not a resolver a VPN
                        // has handed us.
                        if (!IsLinkLocal(dns) && !IsSiteLocalPlaceholder(dns)) { resolving = true; break; }
                }
                adapters.Add(new Adapter(adapter.Name, adapter.Description, adapter.NetworkInterfaceType,
                    up, addressed, resolving));
            }
            // NRPT rules in force stand in for a DNS server on every adapter.
            return Detect(adapters, NrptRulesPresent());
        } catch (NetworkInformationException) { return null; }
    }

    // Product and driver names of VPN clients, matched case-insensitively
    // against both the adapter's description and its name.
    private static readonly string[] Products = {
        "Tailscale", "WireGuard", "OpenVPN", "TAP-Windows", "TAP-Win32",
        "TAP Adapter", "NordLynx", "NordVPN", "ExpressVPN",
        "Proton", "Mullvad", "Surfshark", "Windscribe", "Private Internet Access",
        "CyberGhost", "TunnelBear", "Hotspot Shield", "IPVanish",
        // Corporate gateways
        "Cisco AnyConnect", "Cisco Secure Client",
        "GlobalProtect", "PANGP", "FortiClient", "Fortinet", "Check Point",
        "Pulse Secure", "Ivanti", "SonicWall", "Zscaler", "Netskope",
        "F5 Networks", "Juniper",
        // Home virtual networks
        "SoftEther", "ZeroTier", "Hamachi", "Cloudflare WARP",
        // Common consumer VPNs
        "Radmin VPN", "Psiphon", "Outline", "Hide.me",
        "PrivadoVPN", "Speedify",
        "Avast SecureLine", "Bitdefender VPN"};

    // Windows' own transition tunnels, which are never another VPN.
    private static readonly string[] SystemTunnels = {
        "Teredo", "6to4", "ISATAP", "IP-HTTPS"};

    // Registry locations for NRPT rules: the one the DNS client keeps, and the
    // policy-managed one where Group Policy rules land.
    private static readonly string[] NrptKeys = {
        @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig",
        @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig"};

    /// <summary>Whether any NRPT rule is actually in force, by the registry's own
    /// record of it: a rule that names a DNS server. Best-effort: anything
    /// unreadable reads as absent, and the DNS-server signature carries on
    /// alone.</summary>
    public static bool NrptRulesPresent() {
        foreach (var root in NrptKeys) {
            try {
                // A missing key reads as null rather than throwing, and the other location is
                // still tried.
                using var key = Registry.LocalMachine.OpenSubKey(root);
                if (key is null) continue;
                foreach (var name in key.GetSubKeyNames())
                    using (var rule = key.OpenSubKey(name)) {
                        if (rule?.GetValue("GenericDNSServers") is string dns && dns.Trim().Length > 0)
                            return true;
                    }
            } catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) {
                // An unreadable key is an unknown, and unknown reads as absent: the
                // DNS-server signature still stands for what it was for before this
                // check existed at all.
            }
        }
        return false;
    }

    /// <summary>
    /// Order matters: our own adapter, loopback and Windows transition tunnels are ruled out before
    /// the product list, so a name that matches both is never reported.
    /// </summary>
    private static bool IsVpn(Adapter adapter) {
        // Ours, excluded by name.
        if (Has(adapter.Description, OurDescription) || Has(adapter.Name, OurDescription)) return false;
        if (adapter.Type == NetworkInterfaceType.Loopback || IsSystemTunnel(adapter)) return false;
        foreach (var product in Products)
            if (Has(adapter.Description, product) || Has(adapter.Name, product)) return true;
        // Ethernet and Wi-Fi stop here, so the generic "VPN" and " Tunnel" checks below never
        // apply to them. Products that present as Ethernet are caught only by the list above.
        switch (adapter.Type) {
            case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.Wireless80211:
                return false; // hardware: only by product name, confirmed above
            case NetworkInterfaceType.Ppp:
                return true; // the type a WAN miniport reports no matter what
        }
        // Generic naming.
        return Has(adapter.Description, "VPN") || Has(adapter.Name, "VPN")
            || (adapter.Type == (NetworkInterfaceType)53 /* IF_TYPE_PROP_VIRTUAL */
                && adapter.Description.EndsWith(" Tunnel", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSystemTunnel(Adapter adapter) {
        foreach (var name in SystemTunnels)
            if (Has(adapter.Description, name) || Has(adapter.Name, name)) return true;
        return false;
    }

    private static bool IsLinkLocal(IPAddress ip) {
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal;
        // 169.254.0.0/16, the IPv4 link-local range.
        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    // fec0::/10: the site-local prefix RFC 3879 deprecated.
    private static bool IsSiteLocalPlaceholder(IPAddress ip) {
        if (ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
        var b = ip.GetAddressBytes();
        // The top ten bits must be 1111111011. fec0:: gives 0xfe, 0xc0 and matches, while fe80::
        // gives 0xfe, 0x80 and does not.
        return b[0] == 0xfe && (b[1] & 0xc0) == 0xc0;
    }

    // Conventional suffixes come off, and what is left is a product name or
    // nothing. WAN Miniport and an empty description mean no product, so they
    // fall back to the connection's name.
    private static string Display(Adapter adapter) {
        var raw = adapter.Description.Trim();
        if (raw.StartsWith("WAN Miniport", StringComparison.OrdinalIgnoreCase) || raw.Length == 0)
            return adapter.Name.Trim().Length > 0 ? adapter.Name.Trim() : "a Windows VPN connection";
        // Each suffix is tried once, in this order, so the longer forms come off before "
        // Adapter". "Foo Virtual Adapter" becomes "Foo", while "Foo Tunnel Adapter" only loses "
        // Adapter" and stays "Foo Tunnel".
        foreach (var glue in new[] { " Virtual Adapter", " Network Adapter", " Tunnel", " Adapter" })
            if (raw.EndsWith(glue, StringComparison.OrdinalIgnoreCase))
                raw = raw[..^glue.Length].TrimEnd();
        return raw.Length > 0 ? raw : adapter.Name;
    }

    private static bool Has(string s, string needle) => s.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// HasAddress defaults to true and HasDns to false, so an Adapter built without HasDns is
    /// detected only when NRPT rules are passed as present.
    /// </summary>
    public sealed record Adapter(string Name, string Description, NetworkInterfaceType Type,
        bool Up, bool HasAddress = true, bool HasDns = false);
}
