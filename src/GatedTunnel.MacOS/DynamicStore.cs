/*
 * Wraps a SystemConfiguration dynamic-store session: Open creates it, and each method builds
 * CoreFoundation keys and values through CF, calls the store, and releases them through CFRef as
 * soon as the call returns. SetDns writes a dictionary under a caller-chosen key and reads it back
 * to confirm the write, Exists and Remove probe and delete by key, and DnsEntries lists every key
 * matching the DNS pattern and turns each dictionary into a DnsEntry. Disposing the instance
 * releases the session, after which no other method may be called.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GatedTunnel.MacOS;

/// <summary>One DNS entry read back out of the configuration store.</summary>
public sealed record DnsEntry(
    string Key,
    string? InterfaceName,
    IReadOnlyList<string> Servers,
    IReadOnlyList<string>? MatchDomains);

/// <summary>
/// The SystemConfiguration dynamic store: <c>scutil</c>'s own database.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class DynamicStore : IDisposable
{
    private const string Lib =
        "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";

    /// <summary>
    /// This is a regular expression, not a literal key: SCDynamicStoreCopyKeyList matches it
    /// against every key, so any service ID between the fixed parts is listed.
    /// </summary>
    private const string DnsKeyPattern = "State:/Network/Service/.*/DNS";

    private readonly CFRef _store;

    [DllImport(Lib)]
    private static extern nint SCDynamicStoreCreate(nint allocator, nint name, nint callout, nint context);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SCDynamicStoreSetValue(nint store, nint key, nint value);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SCDynamicStoreRemoveValue(nint store, nint key);

    [DllImport(Lib)]
    private static extern nint SCDynamicStoreCopyValue(nint store, nint key);

    [DllImport(Lib)]
    private static extern nint SCDynamicStoreCopyKeyList(nint store, nint pattern);

    private DynamicStore(CFRef store) => _store = store;

    public static DynamicStore Open(string sessionName)
    {
        using var name = CF.String(sessionName);
        // No callout or context is given, so the session only reads and writes and gets no change
        // notifications; a zero handle means creation failed.
        var store = SCDynamicStoreCreate(nint.Zero, name, nint.Zero, nint.Zero);
        return store != nint.Zero
            ? new DynamicStore(new CFRef(store))
            : throw new InvalidOperationException("SCDynamicStoreCreate failed");
    }

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// Installs a DNS entry and checks that it can be read back.
    /// <paramref name="matchDomains"/> restricts it to those suffixes; pass
    /// <c>null</c> for a global entry.
    /// </summary>
    public void SetDns(string key, IReadOnlyList<string> servers, IReadOnlyList<string>? matchDomains)
    {
        using var cfKey = CF.String(key);
        using var serverAddresses = CF.String("ServerAddresses");
        using var servs = CF.StringArray(servers);
        var keys = new List<nint> { serverAddresses };
        var values = new List<nint> { servs };
        using var supplemental = CF.String("SupplementalMatchDomains");
        using var matches = matchDomains is null ? default : CF.StringArray(matchDomains);
        if (matchDomains is not null)
        {
            keys.Add(supplemental);
            values.Add(matches);
        }

        // The dictionary retains its keys and values, so the using locals above can release their
        // own references without freeing what the store receives.
        using var dict = CF.Dictionary(keys.ToArray(), values.ToArray());
        if (!SCDynamicStoreSetValue(_store, cfKey, dict))
            throw new InvalidOperationException("the system configuration store refused the entry (not root?)");

        // Copy functions hand back an owned reference, hence the CFRef wrapper that releases it.
        using var readBack = new CFRef(SCDynamicStoreCopyValue(_store, cfKey));
        if (readBack.IsNull)
            throw new InvalidOperationException("the entry was written but cannot be read back");
    }

    public bool Exists(string key)
    {
        using var cfKey = CF.String(key);
        using var value = new CFRef(SCDynamicStoreCopyValue(_store, cfKey));
        return !value.IsNull;
    }

    public bool Remove(string key)
    {
        // A missing key counts as already removed, so repeated cleanup returns true rather than
        // false.
        if (!Exists(key)) return true;
        using var cfKey = CF.String(key);
        return SCDynamicStoreRemoveValue(_store, cfKey);
    }

    /// <summary>Every installed DNS entry, ours included.</summary>
    public IReadOnlyList<DnsEntry> DnsEntries()
    {
        var entries = new List<DnsEntry>();
        using var pattern = CF.String(DnsKeyPattern);
        using var keys = new CFRef(SCDynamicStoreCopyKeyList(_store, pattern));
        if (keys.IsNull) return entries;

        foreach (var key in CF.Strings(keys))
        {
            using var cfKey = CF.String(key);
            using var value = new CFRef(SCDynamicStoreCopyValue(_store, cfKey));
            // A key listed a moment ago can be gone by now; such keys are skipped rather than
            // failing the whole listing.
            if (value.IsNull) continue;
            entries.Add(new DnsEntry(
                key,
                CF.StringValue(value, "InterfaceName"),
                CF.StringsValue(value, "ServerAddresses") ?? [],
                CF.StringsValue(value, "SupplementalMatchDomains")));
        }

        return entries;
    }
}
