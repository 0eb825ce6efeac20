using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace GatedTunnel.MacOS;

/// <summary>
/// Spots a VPN that would eat the tunnel's traffic, or a VPN's DNS, and names it so
/// the user can turn it off instead of suspecting gtun.
/// </summary>
/// <remarks>
/// Three signals, checked in this order:
/// <list type="number">
///   <item>a connected network service reported by <c>scutil --nc list</c></item>
///   <item>a default route on interface <c>utun*</c></item>
///   <item>a DNS resolver other than ours that either has an empty match domain
///         or is a global resolver on interface <c>utun*</c>.</item>
/// </list>
/// </remarks>
public static class OtherVpn
{
    /// <summary>
    /// Detect skips this key, so it must equal the key our own resolver is stored under, or ours is
    /// reported as another VPN.
    /// </summary>
    public const string OurDnsKey = "State:/Network/Service/com.eltaza.gatedtunnel/DNS";

    /// <summary>
    /// The most specific VPN this machine can be seen to run, or null when none is.
    /// Pure: takes the raw observations, so it can be tested on any OS.
    /// </summary>
    public static string? Detect(
        string? defaultRouteInterface,
        IEnumerable<DnsEntry> dnsEntries,
        IEnumerable<string> connectedServices)
    {
        // The first non-blank service wins, trimmed; blank lines are ignored.
        foreach (var service in connectedServices)
            if (!string.IsNullOrWhiteSpace(service)) return service.Trim();

        if (defaultRouteInterface is { } utun && utun.StartsWith("utun", StringComparison.Ordinal))
            return $"a VPN on {utun} (it holds the default route)";

        foreach (var entry in dnsEntries)
        {
            if (string.Equals(entry.Key, OurDnsKey, StringComparison.Ordinal)) continue;

            // An empty string among the match domains catches every name.
            var catchesEverything = entry.MatchDomains?.Any(d => d.Length == 0) == true;
            // The interface test applies only to global entries, meaning no match-domain list at
            // all. An entry with a null interface never passes it.
            var isVpnInterface = entry.MatchDomains is null &&
                                 entry.InterfaceName?.StartsWith("utun", StringComparison.Ordinal) == true;
            if (!catchesEverything && !isVpnInterface) continue;

            var iface = entry.InterfaceName ?? "an interface";
            var server = entry.Servers.Count > 0 ? entry.Servers[0] : "?";
            return $"a VPN resolver on {iface} ({server})";
        }

        return null;
    }

    /// <summary>The same check against this machine; shells out, so off the proxy's hot path.</summary>
    [SupportedOSPlatform("macos")]
    public static string? DetectOnThisMachine()
    {
        var route = DefaultRouteInterface();
        IReadOnlyList<DnsEntry> entries;
        // If the store cannot be opened, only the DNS signal is lost; the other two are still
        // checked.
        try
        {
            using var store = DynamicStore.Open("gtctl");
            entries = store.DnsEntries();
        }
        catch (InvalidOperationException)
        {
            entries = [];
        }

        return Detect(route, entries, ConnectedServices());
    }

    [SupportedOSPlatform("macos")]
    public static string? DefaultRouteInterface()
    {
        foreach (var line in Run("/sbin/route", "-n", "get", "default"))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("interface:", StringComparison.Ordinal))
                return trimmed["interface:".Length..].Trim();
        }

        return null;
    }

    [SupportedOSPlatform("macos")]
    public static IReadOnlyList<string> ConnectedServices()
    {
        var connected = new List<string>();
        foreach (var line in Run("/usr/sbin/scutil", "--nc", "list"))
            connected.AddRange(ParseConnected(line));
        return connected;
    }

    /// <summary>
    /// Connected services out of one <c>scutil --nc list</c> output line, or
    /// nothing. The name is the first quoted string on the line.
    /// </summary>
    public static IEnumerable<string> ParseConnected(string line)
    {
        if (!line.Contains("(Connected)", StringComparison.Ordinal)) yield break;

        var open = line.IndexOf('"');
        var close = open < 0 ? -1 : line.IndexOf('"', open + 1);
        // For example, a connected line naming "Work VPN" in quotes yields Work VPN; with no
        // closing quote it yields "a VPN".
        yield return open >= 0 && close > open ? line[(open + 1)..close] : "a VPN";
    }

    [SupportedOSPlatform("macos")]
    private static IEnumerable<string> Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        string text;
        try
        {
            using var process = Process.Start(start);
            if (process is null) return [];
            // Output is read to the end before waiting, so the child cannot stall on a full stdout
            // pipe. The wait is capped at five seconds.
            text = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // A tool that cannot be started yields no lines, which callers read as nothing found.
            return [];
        }

        // The last element may be empty, and callers trim each line.
        return text.Split('\n');
    }
}
