namespace GatedTunnel.Gui;

using System;
using System.Reflection;
using System.Text.RegularExpressions;
using GatedTunnel.Core;
using GatedTunnel.Core.Ipc;

/// <summary>
/// Turns the service's status into what the window shows. Kept separate from the
/// window so it can be tested without a Windows desktop to run it on, and kept as
/// simple as its job allows: the state the service reports is the answer.
/// </summary>
public static class Presenter
{
    /// <summary>
    /// The build version the window shows, read from the assembly's version.
    /// Resolved once and held: the version cannot change while the window is
    /// alive. The revision is left out.
    /// </summary>
    public static string AppVersion { get; } =
        typeof(Presenter).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";

    /// <summary>
    /// Checks run in order of precedence: an unreachable service first, then an update being
    /// applied, then the tunnel state. A null otherVpn means none was found.
    /// </summary>
    public static View Describe(Status? s, bool reachable, bool busy, DateTimeOffset now, string? notice = null,
        bool updating = false, string? otherVpn = null) {
        var foot = "VellaLio " + AppVersion;

        // The parent knows whether it started an update, so a service that is
        // not answering during one reads as updating.
        if (!reachable || s is null)
            return updating
                ? new View("Updating…", "The update is installing. The app will restart automatically.",
                    Tone.Busy, "Connect", false, null, null, false, false, foot)
                : new View("Not running", "VellaLio isn't running in the background. Reinstall the app to fix this.",
                    Tone.Bad, "Connect", false, null, notice is null ? null : Plain(notice), false, false, foot);

        // The service build goes in the footer as well.
        var footer = foot + " · service " + s.ServiceVersion;

        // The update is installing. Nothing else the user can do is safe right
        // now, and everything else stays disabled for the same reason.
        if (s.Update == UpdateState.Applying)
            return new View("Updating…", $"Installing version {s.UpdateVersion ?? "?"}. The app will restart automatically.",
                Tone.Busy, "Connect", false, null, null, false, false, footer);

        // Connect and Disconnect are only offered while nothing else is in progress.
        var ready = !busy;

        // The last element is the enrol action's label, shown only when not busy. Transitional
        // states disable the primary button whatever busy says.
        var (headline, detail, tone, primary, primaryEnabled, enrolAction) = s.State switch {
            TunnelState.NotEnrolled
                => ("Setting up", "Preparing your access. This happens automatically and may take a moment.", Tone.Busy, "Connect", false, "Try again now"),
            TunnelState.Enrolling
                => ("Setting up…", "Preparing your access.", Tone.Busy, "Connect", false, null),
            TunnelState.Disconnected when s.Reconnecting
                => ("Reconnecting…", "Connection lost. Reconnecting automatically. Press Disconnect to stop.", Tone.Busy, "Disconnect", ready, null),
            TunnelState.Disconnected
                => ("Disconnected", $"Connect to reach {Brand.SitesNoun}." + Environment.NewLine
                    + "All other sites work as they normally would.", Tone.Neutral, "Connect", ready, null),
            TunnelState.Connecting
                => ("Connecting…", "Starting the tunnel.", Tone.Busy, "Connect", false, null),
            TunnelState.Connected
                => ("Connected", Capitalize(Brand.SitesNoun) + " are reachable." + Environment.NewLine
                    + "All other sites work as they normally would.", Tone.Good, "Disconnect", ready, null),
            TunnelState.AccessEnded
                => ("Your access has ended", "Your access expired after a long time offline. New access is being set up automatically.", Tone.Bad, "Connect", false, "Enrol again"),
            _ => ("Unknown", "The service reported a state this app does not know.", Tone.Bad, "Connect", false, null),
        };

        // A connection that is in the middle of changing reads as busy.
        if (busy && s.State is TunnelState.Disconnected or TunnelState.Connected)
            tone = Tone.Busy;

        // Another VPN blocks Connect while disconnected, and is a caution once
        // connecting or connected.
        string? warning = null;
        var connectAnyway = false;
        if (otherVpn is not null) {
            // Reconnecting is left out so its Disconnect button stays enabled. NotEnrolled,
            // Enrolling and AccessEnded get no warning.
            if (s.State == TunnelState.Disconnected && !s.Reconnecting) {
                warning = $"Another VPN is running: {otherVpn}. VellaLio can't work while it is on. Turn {otherVpn} off, then connect.";
                // Connect is disabled, and connecting anyway is offered only when nothing else is
                // in progress.
                primaryEnabled = false;
                connectAnyway = ready;
            } else if (s.State is TunnelState.Connecting or TunnelState.Connected) {
                warning = $"{otherVpn} is also running. If {Brand.SitesNoun} stop loading, turn {otherVpn} off. VellaLio doesn't work alongside other VPNs.";
            }
        }

        // A notice from the window takes precedence over the service's last error, and either one
        // is reworded before it is shown.
        var error = notice ?? s.LastError;
        // A ready update is announced even while busy, but applying it is offered only when not
        // busy.
        var updateReady = s.Update == UpdateState.Staged;
        return new View(headline, detail, tone,
            primary,
            primaryEnabled,
            ready ? enrolAction : null,
            error is null ? null : Plain(error),
            updateReady,
            ready && updateReady,
            footer,
            warning,
            connectAnyway);
    }

    /// <summary>
    /// An empty string is returned as is, since s[0] would throw.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public static string Plain(string raw) {
        // Lowercased once with the invariant culture, so every check below is case-insensitive
        // regardless of locale.
        var l = raw.ToLowerInvariant();
        // Order matters: the specific phrases must be tested before the broad patterns below. "not
        // enrolled" contains "enrol", and "gave up reconnecting" contains "reconnect", so moving
        // either later changes the message shown.
        if (l.Contains("already enrolled")) return "Your access is already set up.";
        if (l.Contains("access has ended")) return "Your access has ended. Press Enrol again.";
        if (l.Contains("not enrolled")) return "Your access isn't set up yet. Please wait a moment.";
        if (l.Contains("already connecting")) return "Already connecting.";
        if (l.Contains("no update is staged")) return "No update is ready to install.";
        if (l.Contains("credential file")) return "Something went wrong with your stored access. Reinstall the app to fix this.";
        if (l.Contains("gave up reconnecting")) return "Couldn't connect. Press Connect to try again.";
        if (l.Contains("sing-box") || l.Contains("reconnect") || l.Contains("no profile")) return "Couldn't connect. Retrying automatically.";
        // Network, enrolment and HTTP 4xx/5xx failures: say what happened rather
        // than echo HTTP at the user.
        if (Regex.IsMatch(l,
            @"no machine host answered|timed out|did not answer|renewal|enrol|subscription|feed|download|rate|too many|expired|\b([45]\d\d)\b")
        ) return "Can't reach the service right now. Check your internet connection.";
        // "If it keeps happening" pairs with the Logs button in the window, so
        // the advice and what it refers to are in the same place.
        return "Something went wrong. Turn on Debug and export the logs if it keeps happening.";
    }
}
