using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GatedTunnel.Agent;

/// <summary>
/// The run-time side of config.json: the file the portal
/// publishes is inert — it opens no Clash control endpoint, because that is a
/// property of this machine, chosen when its
/// sing-box runs. The Agent therefore never hands config.json itself to
/// sing-box: it reads it (selector discovery; the managed domain
/// set), and what sing-box runs is that same file with these
/// machine-local facts merged in, at a copy of its own.
/// </summary>
public static class RunConfig
{
    /// <summary>The selector tag the Client profile gives its fastest-of group.</summary>
    public const string SelectorTag = "proxy";

    /// <summary>
    /// The run-time copy handed to sing-box: the published file as-is, plus
    /// the Clash control endpoint this machine allows the process
    /// to listen on and the secret the Agent authenticates its switcher requests
    /// with. The TUN device named in the file is used as published.
    /// <para>
    /// The copy exists because config.json stays exactly the signed, uploaded
    /// bytes, and local knowledge has to reach
    /// sing-box some other way, so it is merged into a file of its own.
    /// </para>
    /// </summary>
    public static byte[] Derive(byte[] profile, int port, string secret)
    {
        // Ports run from 1 to 65535; 0 and anything outside that range are rejected before
        // parsing.
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // Malformed JSON throws JsonException. Valid JSON whose top level is an array or scalar
        // throws InvalidDataException.
        var root = JsonNode.Parse(profile) as JsonObject
            ?? throw new InvalidDataException("the profile is not a JSON object");

        // An existing experimental object keeps its other keys. A non-object value there makes the
        // cast yield null and is replaced by an empty object.
        var experimental = root["experimental"] as JsonObject;
        if (experimental is null)
        {
            experimental = new JsonObject();
            root["experimental"] = experimental;
        }
        // Any published clash_api block is replaced whole, so the file cannot choose the
        // controller address or secret. The listener is loopback-only.
        experimental["clash_api"] = new JsonObject
        {
            ["external_controller"] = $"127.0.0.1:{port}",
            ["secret"] = secret,
        };

        // The result is re-serialised, so its whitespace and layout differ from config.json even
        // outside the merged block.
        return JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>An unguessable control secret for one run (32 random bytes, hex).</summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// A loopback port that was free, for the control endpoint of one run. The
    /// listener is closed before it is returned, so the residual window is a
    /// collision over a closed listener, which surfaces as sing-box failing to
    /// bind, a caution the switcher already reports rather than a state to guard.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 asks the OS to pick a free port. Stopping the listener releases it for sing-box
        // to bind.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// The "domain or its subdomains" entries the profile proxies: the
    /// <c>domain_suffix</c> of every rule that routes to the <c>proxy</c>
    /// selector. Other selectors and the catch-all are not
    /// domain matchers and are skipped.
    /// </summary>
    public static IReadOnlyList<string> ReadProxiedDomains(byte[] profile)
    {
        using var doc = JsonDocument.Parse(profile);
        var set = new List<string>();
        // A missing or wrongly typed route or rules yields an empty list rather than an exception.
        if (!doc.RootElement.TryGetProperty("route", out var route) ||
            route.ValueKind != JsonValueKind.Object ||
            !route.TryGetProperty("rules", out var rules) ||
            rules.ValueKind != JsonValueKind.Array)
            return set;
        foreach (var rule in rules.EnumerateArray())
        {
            if (rule.ValueKind != JsonValueKind.Object) continue;
            // Only rules whose outbound is exactly "proxy", compared ordinally, contribute
            // domains.
            if (!rule.TryGetProperty("outbound", out var outbound) ||
                outbound.GetString() != SelectorTag ||
                !rule.TryGetProperty("domain_suffix", out var suffixes)) continue;
            // domain_suffix may be a single string or an array; both forms are read.
            if (suffixes.ValueKind == JsonValueKind.String)
                Add(set, suffixes.GetString());
            else if (suffixes.ValueKind == JsonValueKind.Array)
                foreach (var s in suffixes.EnumerateArray()) Add(set, s.GetString());
        }
        return set;
    }

    /// <summary>
    /// Normalises one <c>domain_suffix</c> entry the way sing-box's own matcher
    /// sees it (the DNS arrangement duplicates that matcher):
    /// trimmed, a leading dot dropped, lower-cased, first occurrence kept.
    /// </summary>
    internal static void Add(List<string> into, string? value)
    {
        // " .Example.COM " becomes "example.com". Entries that end up empty, such as "." or
        // blanks, are dropped.
        var entry = value?.Trim().TrimStart('.').ToLowerInvariant();
        if (!string.IsNullOrEmpty(entry) && !into.Contains(entry)) into.Add(entry);
    }

    /// <summary>
    /// The probe URL and member list that decide whether the running profile
    /// carries the fastest-of arrangement at all:
    /// the <c>urltest</c> outbound that both serves the route rule and names the
    /// selector, and the members its groups may choose from.
    /// <c>null</c> when the profile has no such group — a profile may legitimately
    /// be not fastest-of, and the switcher then has nothing to do.
    /// </summary>
    public static Selector? ReadSelector(byte[] profile)
    {
        using var doc = JsonDocument.Parse(profile);
        if (!doc.RootElement.TryGetProperty("outbounds", out var outbounds) ||
            outbounds.ValueKind != JsonValueKind.Array) return null;

        foreach (var outbound in outbounds.EnumerateArray())
        {
            // Both type urltest and tag "proxy" must match; other urltest groups are skipped.
            if (!outbound.TryGetProperty("type", out var type) || type.GetString() != "urltest") continue;
            if (!outbound.TryGetProperty("tag", out var tag) || tag.GetString() != SelectorTag) continue;
            // The first matching group decides. If its url or member list is missing, the result
            // is null without searching further.
            if (!outbound.TryGetProperty("url", out var url) || url.GetString() is not { Length: > 0 } probeUrl ||
                !outbound.TryGetProperty("outbounds", out var members) || members.ValueKind != JsonValueKind.Array) return null;

            var names = new List<string>();
            foreach (var member in members.EnumerateArray())
            {
                // Empty member names are skipped. A group left with no members yields null, the
                // same as no group.
                if (member.GetString() is { Length: > 0 } name) names.Add(name);
            }
            return names.Count == 0 ? null : new Selector(probeUrl, names);
        }
        return null;
    }

    public sealed record Selector(string ProbeUrl, IReadOnlyList<string> Members);
}
