/*
 * Tests the GUI's pure helpers without opening a window. Presenter.Describe turns a service
 * status, or null when no status arrived, plus flags into a View of headline, tone and button
 * states. Presenter.Plain rewrites raw service errors into user wording by trying patterns in
 * order. SelfRestart.Due decides when a relaunch is due, ServiceLog tails and zips the log folder,
 * and OtherVpn.Detect picks another active VPN adapter from a list. Each test builds its inputs
 * directly and compares the returned values.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using GatedTunnel.Core.Ipc;
using GatedTunnel.Gui;
using Xunit;

namespace GatedTunnel.Tests;

public class GuiTests
{
    /// <summary>
    /// Builds a status where everything is fixed except state, update state, reconnect flag and
    /// last error; the service version 1.0.0 feeds the footer and self-restart checks.
    /// </summary>
    static Status S(TunnelState state, UpdateState update = UpdateState.UpToDate, bool reconnecting = false, string? error = null) =>
        new(state, true, null, null, error, null, update, "1.0.0", null, reconnecting);

    static readonly DateTimeOffset Now = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// The reconnect flag outranks the reported state: a Disconnected status that is reconnecting
    /// reads as busy and offers Disconnect. Connecting, setting up and access ended all disable the
    /// primary button.
    /// </summary>
    [Theory]
    [InlineData(TunnelState.Disconnected, false, "Disconnected", Tone.Neutral, "Connect", true)]
    [InlineData(TunnelState.Disconnected, true, "Reconnecting…", Tone.Busy, "Disconnect", true)]
    [InlineData(TunnelState.Connected, false, "Connected", Tone.Good, "Disconnect", true)]
    [InlineData(TunnelState.Connecting, false, "Connecting…", Tone.Busy, "Connect", false)]
    [InlineData(TunnelState.NotEnrolled, false, "Setting up", Tone.Busy, "Connect", false)]
    [InlineData(TunnelState.AccessEnded, false, "Your access has ended", Tone.Bad, "Connect", false)]
    public void DescribeShowsTheReportedState(TunnelState state, bool reconnecting, string headline, Tone tone, string primary, bool enabled)
    {
        var v = Presenter.Describe(S(state, reconnecting: reconnecting), true, false, Now);
        Assert.Equal((headline, tone, primary, enabled), (v.Headline, v.Tone, v.PrimaryAction, v.PrimaryEnabled));
    }

    [Fact]
    public void DescribeHandlesUnreachableUpdatingBusyEnrolAndUpdates()
    {
        // A null status reads as not running unless the caller says an update is under way, and an
        // Applying update reported by the service gives the same Updating headline.
        Assert.Equal(("Not running", Tone.Bad), Pair(Presenter.Describe(null, false, false, Now)));
        Assert.Equal(("Updating…", Tone.Busy), Pair(Presenter.Describe(null, false, false, Now, updating: true)));
        Assert.Equal(("Updating…", Tone.Busy), Pair(Presenter.Describe(S(TunnelState.Connected, UpdateState.Applying), true, false, Now)));
        // With the fourth argument true, the view turns busy and disables the primary button, and
        // a staged update is still reported but cannot be applied.
        var busy = Presenter.Describe(S(TunnelState.Connected, UpdateState.Staged), true, true, Now);
        Assert.Equal((Tone.Busy, false, true, false), (busy.Tone, busy.PrimaryEnabled, busy.UpdateReady, busy.CanApplyUpdate));
        Assert.True(Presenter.Describe(S(TunnelState.Connected, UpdateState.Staged), true, false, Now).CanApplyUpdate);
        Assert.Equal("Enrol again", Presenter.Describe(S(TunnelState.AccessEnded), true, false, Now).EnrolAction);
        // The notice argument is reworded and shown in place of the status's own error.
        Assert.Equal("Your access is already set up.",
            Presenter.Describe(S(TunnelState.Connected, error: "x"), true, false, Now, notice: "already enrolled").Error);
        // The footer ends with the version the service reports.
        Assert.EndsWith("service 1.0.0", Presenter.Describe(S(TunnelState.Connected), true, false, Now).Footer);
        static (string, Tone) Pair(View v) => (v.Headline, v.Tone);
    }

    [Fact]
    public void AnotherVpnBlocksConnectAndWarnsWhileConnected()
    {
        // Another VPN disables Connect while disconnected but offers a connect-anyway path. Once
        // connected it only warns, and during a reconnect there is no warning at all.
        var down = Presenter.Describe(S(TunnelState.Disconnected), true, false, Now, otherVpn: "WireGuard");
        Assert.Equal((false, true), (down.PrimaryEnabled, down.ConnectAnyway));
        Assert.Contains("WireGuard", down.Warning);
        var up = Presenter.Describe(S(TunnelState.Connected), true, false, Now, otherVpn: "WireGuard");
        Assert.Equal((true, false), (up.PrimaryEnabled, up.ConnectAnyway));
        Assert.Contains("also running", up.Warning);
        var again = Presenter.Describe(S(TunnelState.Disconnected, reconnecting: true), true, false, Now, otherVpn: "WireGuard");
        Assert.Null(again.Warning);
    }

    [Theory]
    [InlineData("already enrolled; enrolling again would abandon", "Your access is already set up.")]
    [InlineData("not enrolled yet: enrolment pending", "Your access isn't set up yet. Please wait a moment.")]
    [InlineData("gave up reconnecting after 8 attempts (sing-box exited)", "Couldn't connect. Press Connect to try again.")]
    [InlineData("sing-box exited during startup", "Couldn't connect. Retrying automatically.")]
    [InlineData("no machine host answered: refused", "Can't reach the service right now. Check your internet connection.")]
    [InlineData("HTTP 503", "Can't reach the service right now. Check your internet connection.")]
    [InlineData("no update is staged", "No update is ready to install.")]
    [InlineData("boom", "Something went wrong. Turn on Debug and export the logs if it keeps happening.")]
    public void PlainRewordsErrorsInOrder(string raw, string plain) => Assert.Equal(plain, Presenter.Plain(raw));

    [Fact]
    public void SelfRestartOnlyWhenTheBinaryChangedAndTheServiceRunsAnotherVersion()
    {
        // A stamp pairs the binary's timestamp with its length; a change in length alone counts as
        // a changed binary.
        var a = new SelfRestart.Stamp(DateTime.UnixEpoch, 10);
        var b = a with { Length = 11 };
        var newer = S(TunnelState.Connected) with { ServiceVersion = "2.0.0" };
        // A relaunch is due only when all of these hold: the stamp changed (a missing current
        // stamp counts as unchanged), the GUI's version differs from the service's, the fifth
        // argument is true, and no update is being applied.
        Assert.True(SelfRestart.Due(a, b, "1.0.0", newer, true));
        Assert.False(SelfRestart.Due(a, a, "1.0.0", newer, true));
        Assert.False(SelfRestart.Due(a, null, "1.0.0", newer, true));
        Assert.False(SelfRestart.Due(a, b, "2.0.0", newer, true));
        Assert.False(SelfRestart.Due(a, b, "1.0.0", newer, false));
        Assert.False(SelfRestart.Due(a, b, "1.0.0", newer with { Update = UpdateState.Applying }, true));
    }

    [Fact]
    public void ServiceLogTailsAndExportsTheLogsFolder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var log = Path.Combine(dir, "service.log");
        // A missing file and an empty file each give their own placeholder text instead of an
        // empty tail.
        Assert.Equal("(no log yet)", ServiceLog.Tail(log, 2));
        File.WriteAllText(log, "");
        Assert.Equal("(the log is empty)", ServiceLog.Tail(log, 2));
        File.WriteAllLines(log, ["one", "two", "three"]);
        // The log stays open for writing while it is tailed, so Tail must open the file with
        // sharing that allows a writer, or the open fails.
        using (new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.Read))
            Assert.Equal("two" + Environment.NewLine + "three", ServiceLog.Tail(log, 2));
        File.WriteAllText(Path.Combine(dir, "sing-box.log"), "x");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        var zip = Path.Combine(Directory.CreateTempSubdirectory().FullName, ServiceLog.ExportZipName(new DateTime(2026, 1, 2, 3, 4, 5)));
        // Only the files directly in the folder are zipped and the subdirectory is skipped, which
        // gives a count of 2.
        Assert.Equal(2, ServiceLog.ExportZip(dir, zip));
        Assert.EndsWith("dallefenconnect-logs-20260102-030405.zip", zip);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal(["service.log", "sing-box.log"], archive.Entries.Select(e => e.Name).Order());
        Assert.EndsWith(Path.Combine("DallefenConnect", "logs", "service.log"), ServiceLog.DefaultPath());
    }

    static OtherVpn.Adapter A(string name, string desc, NetworkInterfaceType type = NetworkInterfaceType.Unknown,
        bool up = true, bool dns = true) => new(name, desc, type, up, true, dns);

    [Fact]
    public void WindowsOtherVpnNamesTheFirstUpResolvingVpnAdapter()
    {
        // An adapter is recognised either by a known name in its description, which yields that
        // name, or by a PPP link, which yields the adapter's own name. An adapter that doesn't
        // resolve DNS still counts when NRPT rules are present.
        Assert.Equal("WireGuard", OtherVpn.Detect([A("wg0", "WireGuard Tunnel")]));
        Assert.Equal("Corp", OtherVpn.Detect([A("Corp", "WAN Miniport (IKEv2)", NetworkInterfaceType.Ppp)]));
        Assert.Equal("Tailscale", OtherVpn.Detect([A("ts", "Tailscale Tunnel", dns: false)], nrptRules: true));
        // None of these count: the sing-tun adapter, a down adapter, one without DNS and with no
        // NRPT rules, an Ethernet card whose description merely contains VPN, and a Teredo tunnel.
        Assert.Null(OtherVpn.Detect([
            A("tun0", "sing-tun Tunnel"), A("x", "OpenVPN Adapter", up: false), A("y", "OpenVPN Adapter", dns: false),
            A("Ethernet", "Intel VPN-ready NIC", NetworkInterfaceType.Ethernet), A("t", "Teredo Tunneling VPN")]));
    }
}
