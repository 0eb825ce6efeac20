/*
 * Tests the macOS helpers that read system tool output. OtherVpn.Detect looks first at connected
 * VPN service names, then at a utun interface that holds the default route, then at DNS resolvers
 * bound to another interface. ParseConnected, PkgInfo.VersionOf and PkgSignature.Parse pull fields
 * out of text, and SignerRequirement builds code-signing requirement strings from a certificate
 * hash or from team IDs.
 */
using GatedTunnel.MacOS;
using Xunit;

namespace GatedTunnel.Tests;

public class MacOSTests
{
    /// <summary>
    /// Every entry uses the same resolver address; only the key, the interface and the match
    /// domains vary.
    /// </summary>
    static DnsEntry Dns(string key, string? iface, string[]? match) => new(key, iface, ["10.0.0.53"], match);

    [Fact]
    public void OtherVpnChecksServicesThenRouteThenResolvers()
    {
        var globalUtun = Dns("State:/Network/Service/x/DNS", "utun3", null);
        // Service names are trimmed and blank ones skipped, and a named service wins over route
        // and resolver evidence.
        Assert.Equal("Work VPN", OtherVpn.Detect("utun1", [globalUtun], ["", " Work VPN "]));
        // With no service named, a utun interface holding the default route is reported by its
        // interface name.
        Assert.Equal("a VPN on utun1 (it holds the default route)", OtherVpn.Detect("utun1", [globalUtun], []));
        // A resolver counts when it is global (no match domains, or a blank one among them) and
        // sits on an interface other than the default-route one. Our own key and scoped resolvers
        // are excluded.
        Assert.Equal("a VPN resolver on utun3 (10.0.0.53)", OtherVpn.Detect("en0", [globalUtun], []));
        Assert.Equal("a VPN resolver on en5 (10.0.0.53)", OtherVpn.Detect("en0", [Dns("k", "en5", ["corp", ""])], []));
        // Ours, a scoped resolver and a plain global one are not another VPN.
        Assert.Null(OtherVpn.Detect("en0",
            [Dns(OtherVpn.OurDnsKey, "utun9", null), Dns("k", "utun4", ["corp"]), Dns("k", "en0", null)], []));
    }

    [Theory]
    [InlineData("* (Connected)   ABCD PPP --> Device  \"Work VPN\"  [PPP:L2TP]", "Work VPN")]
    [InlineData("* (Connected)   ABCD no quotes", "a VPN")]
    [InlineData("* (Disconnected) ABCD \"Home\"", null)]
    public void ParseConnectedNamesOnlyConnectedServices(string line, string? name) =>
        Assert.Equal(name, OtherVpn.ParseConnected(line).SingleOrDefault());

    [Theory]
    [InlineData("<pkg-info format-version=\"2\" VERSION=\"1.2.0\" id=\"x\">", "1.2.0")]
    [InlineData("<pkg-info format-version=\"2\">", null)]
    public void PkgInfoReadsTheVersionAttribute(string xml, string? version) => Assert.Equal(version, PkgInfo.VersionOf(xml));

    /// <summary>
    /// Each fingerprint constant wraps onto a second indented line, so the parser has to join hex
    /// pairs across the line break.
    /// </summary>
    const string Leaf = "AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA AA\n           AA AA AA AA AA AA AA AA AA AA";
    const string Root = "B0 B1 73 0E CB C7 FF 45 05 14 2C 49 F1 29 5E 6E DA 6B CA ED 7E 2C\n           68 C5 BE 91 B5 A1 10 01 F0 24";

    /// <summary>
    /// The report uses CRLF line endings, so parsing cannot rely on bare newlines.
    /// </summary>
    static string Report(string status) => $"Package \"x.pkg\":\r\n   Status: {status}\r\n   Certificate Chain:\r\n" +
        $"    1. Developer ID Installer: Example Corp (ABCDE12345)\r\n       SHA256 Fingerprint:\r\n           {Leaf.Replace("\n", "\r\n")}\r\n" +
        $"       ---\r\n    2. Apple Root CA\r\n       SHA256 Fingerprint:\r\n           {Root.Replace("\n", "\r\n")}\r\n\r\n";

    [Fact]
    public void PkgSignatureReadsStatusTeamAndTheAnchorFingerprint()
    {
        // The anchor hash comes from the chain's final certificate, lowercased with spaces
        // removed. The team ID is taken from the parentheses in the first certificate's name.
        var ok = PkgSignature.Parse(Report("signed by a developer certificate issued by Apple for distribution"));
        Assert.Equal(new PkgSignature.Result(true, true,
            "b0b1730ecbc7ff4505142c49f1295e6eda6bcaed7e2c68c5be91b5a11001f024", "ABCDE12345"), ok);
        Assert.Equal("ABCDE12345", ok.Identity);
        Assert.False(PkgSignature.Parse(Report("signed by a certificate that has expired")).Trusted);
        Assert.Equal(new PkgSignature.Result(false, false, null, null), PkgSignature.Parse("   Status: no signature\n"));
        // A fingerprint cut short to 31 byte pairs gives no anchor hash rather than a wrong one.
        Assert.Null(PkgSignature.Parse(Report("signed Apple").Replace("F0 24", "F0")).AnchorSha256);
    }

    [Fact]
    public void SignerRequirementJoinsOwnClauseWithTeamIdSuccessors()
    {
        var sha = new string('a', 64);
        // When a 40-character hash is given, the clause uses it in lowercase. Given only the
        // 64-character hash, or a team ID, it throws.
        Assert.Equal("anchor = H\"" + new string('b', 40) + "\"", SignerRequirement.Clause(sha, new string('B', 40)));
        Assert.Throws<ArgumentException>(() => SignerRequirement.Clause(sha));
        Assert.Throws<ArgumentException>(() => SignerRequirement.Clause("abcde12345"));
        // Clauses are joined with "or". The team ID passed both as the first argument and in the
        // list appears only once, and a 64-character hash in the list is refused.
        Assert.Equal("anchor apple generic and certificate leaf[subject.OU] = \"ABCDE12345\" or " +
                     "anchor apple generic and certificate leaf[subject.OU] = \"ZZZZZ99999\"",
            SignerRequirement.For("ABCDE12345", "", ["ABCDE12345", "ZZZZZ99999"]));
        Assert.Throws<ArgumentException>(() => SignerRequirement.For("ABCDE12345", "", [sha]));
    }
}
