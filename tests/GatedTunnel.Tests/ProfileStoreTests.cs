/*
 * Tests ProfileStore and RunConfig in a temp folder. Installing a profile writes it only when the
 * bytes change and the checker accepts them, and stores the ETag alongside. PrepareRunAsync
 * derives a run config with a loopback clash API port and secret and passes that through the
 * checker too. The static readers pull the proxied domains, the proxy urltest group and the TUN
 * IPv4 address out of profile JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GatedTunnel.Agent;
using Xunit;

namespace GatedTunnel.Tests;

public class ProfileStoreTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temp folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly FakeChecker _checker = new();
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task InstallKeepsOrReplacesTheProfileAndItsETag()
    {
        var store = new ProfileStore(_dir, _checker);
        var v1 = B(TunnelManagerTests.TunProfile());
        Assert.Equal(ProfileInstall.Changed, await store.InstallAsync(v1, default, "\"a\""));
        Assert.Equal("\"a\"", store.ETag);
        // The same bytes give Unchanged, but the newer ETag is still recorded.
        Assert.Equal(ProfileInstall.Unchanged, await store.InstallAsync(v1, default, "\"b\""));
        Assert.Equal("\"b\"", store.ETag);

        _checker.Verdict = text => text.Contains("bad") ? "outbound not found: bad" : null;
        // A rejected profile leaves the installed file and ETag untouched and removes the
        // candidate file it was checked in.
        var ex = await Assert.ThrowsAsync<ProfileRejectedException>(() => store.InstallAsync(B("{\"bad\":1}"), default, "\"c\""));
        Assert.EndsWith("outbound not found: bad", ex.Message);
        Assert.Equal(v1, File.ReadAllBytes(store.ConfigPath));
        Assert.Equal("\"b\"", store.ETag);
        Assert.False(File.Exists(store.ConfigPath + ".candidate"));

        // Installing without an ETag clears the stored one.
        Assert.Equal(ProfileInstall.Changed, await store.InstallAsync(B("{}"), default));
        Assert.Null(store.ETag);
    }

    [Fact]
    public async Task PrepareRunWritesTheDerivedFileOrRemovesARejectedOne()
    {
        var store = new ProfileStore(_dir, _checker);
        await store.InstallAsync(B(TunnelManagerTests.TunProfile()), default);
        var run = await store.PrepareRunAsync(default);
        // The clash API is pointed at loopback on the chosen port with the generated secret.
        var clash = JsonNode.Parse(File.ReadAllText(run.Path))!["experimental"]!["clash_api"]!;
        Assert.Equal(($"127.0.0.1:{run.Port}", run.Secret), ((string)clash["external_controller"]!, (string)clash["secret"]!));
        Assert.Equal(["ep"], run.Selector!.Members);
        Assert.Equal(["example.com"], store.ProxiedDomains());
        Assert.Equal("172.19.0.1", store.TunIPv4());

        _checker.Verdict = text => text.Contains("clash_api") ? "unknown field clash_api" : null;
        // When the checker rejects the derived file, the file is deleted rather than left behind
        // for a run.
        await Assert.ThrowsAsync<ProfileRejectedException>(() => store.PrepareRunAsync(default));
        Assert.False(File.Exists(store.RunPath));
    }

    [Fact]
    public void DeriveReplacesAPublishedClashApiAndKeepsTheRest()
    {
        // A published clash API bound to all interfaces with an empty secret is replaced whole,
        // while sibling settings such as cache_file are kept.
        var derived = JsonNode.Parse(RunConfig.Derive(
            B("""{"experimental":{"cache_file":{"enabled":true},"clash_api":{"external_controller":"0.0.0.0:9090","secret":""}}}"""), 4242, "s"))!;
        Assert.Equal("""{"external_controller":"127.0.0.1:4242","secret":"s"}""", derived["experimental"]!["clash_api"]!.ToJsonString());
        Assert.True((bool)derived["experimental"]!["cache_file"]!["enabled"]!);
        // Port 0 is out of range, and a JSON root that isn't an object is invalid data.
        Assert.Throws<ArgumentOutOfRangeException>(() => RunConfig.Derive(B("{}"), 0, "s"));
        Assert.Throws<InvalidDataException>(() => RunConfig.Derive(B("[]"), 1, "s"));
    }

    [Theory]
    [InlineData("""{"route":{"rules":[{"outbound":"proxy","domain_suffix":[" .Example.COM ","example.com","."]},{"outbound":"direct","domain_suffix":"x.org"},{"outbound":"proxy","domain_suffix":"b.net"}]}}""", "example.com,b.net")]
    [InlineData("""{"route":{"rules":"nope"}}""", "")]
    [InlineData("""{"route":[]}""", "")]
    public void ProxiedDomainsAreTheProxyRulesSuffixes(string profile, string domains) =>
        Assert.Equal(domains, string.Join(",", RunConfig.ReadProxiedDomains(B(profile))));

    [Theory]
    [InlineData("""{"outbounds":[{"type":"urltest","tag":"other","url":"u","outbounds":["x"]},{"type":"urltest","tag":"proxy","url":"http://p/","outbounds":["a","","b"]}]}""", "http://p/ a,b")]
    [InlineData("""{"outbounds":[{"type":"selector","tag":"proxy","url":"u","outbounds":["a"]}]}""", null)]
    [InlineData("""{"outbounds":[{"type":"urltest","tag":"proxy","outbounds":["a"]}]}""", null)]
    [InlineData("""{"outbounds":[{"type":"urltest","tag":"proxy","url":"u","outbounds":[""]}]}""", null)]
    public void SelectorIsTheUrltestGroupTaggedProxy(string profile, string? selector)
    {
        var s = RunConfig.ReadSelector(B(profile));
        Assert.Equal(selector, s is null ? null : s.ProbeUrl + " " + string.Join(",", s.Members));
    }

    [Theory]
    [InlineData("""{"inbounds":[{"type":"mixed"},{"type":"tun","address":["fdfe::1/126","172.19.0.1/30"]}]}""", "172.19.0.1")]
    [InlineData("""{"inbounds":[{"type":"tun","address":["fdfe::1/126"]}]}""", null)]
    [InlineData("""{"inbounds":[{"type":"mixed","address":["10.0.0.1/8"]}]}""", null)]
    public void TunIPv4IsTheFirstIPv4OfTheTunInbound(string profile, string? ip)
    {
        using var doc = JsonDocument.Parse(profile);
        Assert.Equal(ip, ProfileStore.ReadTunIPv4(doc.RootElement));
    }
}
