using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>Cadence of <see cref="SelectorWatch"/>, testable without wall-clock waits.</summary>
public sealed class SelectorWatchOptions
{
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The wait after the first sweep, and the floor every sweep's wait is
    /// inflated above. Generous by design: gated connectivity returns only when
    /// the portal has published something the ceremony confirmed it should,
    /// so spending the Client API's connect budget on silence is
    /// not something an idle Workstation does.
    /// </summary>
    public TimeSpan SweepSpacingMin { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan SweepSpacingMax { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(5);
}

/// <summary>
/// What runs "when the connection goes": watches the one the <c>proxy</c>
/// selector is actually using. Whether a connection is gone is
/// answered by sing-box's own outbound history (<c>GET /proxies/proxy</c>'s
/// <c>history</c>, measured on the pinned 1.13.11) — the one health observation
/// present in every build whether or not its balancer is embedded
/// (<c>last_healthcheck</c> is expected to stay
/// empty on a legacy build). "No fresh result" is a
/// failed connection, and re-probing every member re-elects the fastest among
/// the servers that still answer. No
/// other trigger exists: an idle Workstation discovers a dead connection when
/// it next uses one, and a spacing governs the sweeps that verify.
/// </summary>
public sealed class SelectorWatch
{
    readonly ISelectorApi _api;
    readonly RunConfig.Selector _selector;
    readonly SelectorWatchOptions _opt;
    readonly ILogger _log;
    readonly Func<DateTimeOffset> _now;
    readonly Func<CancellationToken, Task>? _refresh;
    int _sweepsInARow;
    DateTimeOffset _nextSweep, _nextRefresh;

    public SelectorWatch(
        ISelectorApi api, RunConfig.Selector selector, ILogger log,
        SelectorWatchOptions? options = null, Func<DateTimeOffset>? clock = null,
        Func<CancellationToken, Task>? refresh = null)
    {
        _api = api;
        _selector = selector;
        _log = log;
        _refresh = refresh;
        _opt = options ?? new SelectorWatchOptions();
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        // MinValue lets the first failure sweep at once and the first zero-answer sweep request a
        // refresh at once.
        _nextSweep = DateTimeOffset.MinValue;
        _nextRefresh = DateTimeOffset.MinValue;
    }

    /// <summary>Sweeps performed since start.</summary>
    public int Sweeps { get; private set; }

    /// <summary>Subscription refreshes requested since start, when the whole selector has gone quiet.</summary>
    public int Refreshes { get; private set; }

    /// <summary>The tag chosen at the last poll, for the status file.</summary>
    public string? Selected { get; private set; }

    /// <summary>
    /// Polls until cancelled. Reconnection churn (sing-box re-dialling a
    /// long-lived stream after a brief outage, or the retry multiplier's own
    /// backoff) records successive failures under one member entry and can make
    /// it appear dead while its endpoint is fine; the sweep spacing grows across
    /// consecutive sweeps so the churn empties, and history on the selected
    /// member resets it (<see cref="PollOnceAsync"/>).
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PollOnceAsync(ct).ConfigureAwait(false);
                // Cancellation during the delay ends the loop quietly via the catch below. Any
                // other exception from a poll ends RunAsync.
                await Task.Delay(_opt.PollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <returns><c>true</c> when a sweep ran this poll.</returns>
    public async Task<bool> PollOnceAsync(CancellationToken ct)
    {
        var snapshot = await _api.SnapshotAsync(ct).ConfigureAwait(false);
        // An unreachable API changes nothing: no sweep, no counter change, and Selected keeps its
        // last value.
        if (snapshot is null) return false;   // sing-box not reachable yet — not our failure to react to
        Selected = snapshot.Selected;

        // Not ours to act on: nothing usable selected, or the
        // selector was repointed outside the group the published profile
        // described — re-probing a foreign choice would fight whoever chose it.
        if (snapshot.Selected is null || !_selector.Members.Contains(snapshot.Selected, StringComparer.Ordinal))
            return false;

        // History on the selected member means it works. Resetting _nextSweep lets the next
        // failure sweep immediately, starting again from the floor spacing.
        if (snapshot.WithHistory.Contains(snapshot.Selected))
        {
            if (_sweepsInARow > 0)
            {
                _log.LogInformation("selector recovered on {Tag} after {N} sweep(s)", snapshot.Selected, _sweepsInARow);
                _sweepsInARow = 0;
                _nextSweep = DateTimeOffset.MinValue;
            }
            return false;
        }

        // A failure inside the spacing window is skipped, and _sweepsInARow keeps its value, so
        // the next sweep still backs off.
        if (_now() < _nextSweep) return false;
        await SweepAsync(snapshot.Selected, ct).ConfigureAwait(false);
        return true;
    }

    async Task SweepAsync(string lost, CancellationToken ct)
    {
        Sweeps++;
        _sweepsInARow++;

        // Members are probed in parallel, so a sweep waits for the slowest probe, not the sum of
        // all probe timeouts.
        var results = await Task.WhenAll(_selector.Members
            .Select(m => _api.ProbeAsync(m, _selector.ProbeUrl, _opt.ProbeTimeout, ct)))
            .ConfigureAwait(false);
        var answered = results.Count(success => success);

        // Each member's delay is now a fresh record, and sing-box — which holds
        // the literal "select the lowest delay record on the urltest outbound"
        // (its selector_urltest.go) — selects accordingly: nothing is told.
        // This is enough when one member failed while others were fast. When
        // every member fails together the records are all failures
        // and there is no honest winner, and the fastest of
        // dead servers still wins on arithmetic. So the spacing grows with each
        // consecutive sweep, and the selected member recovering resets it.
        var wait = Spacing(_sweepsInARow);
        // The spacing is set whether or not any member answered.
        _nextSweep = _now() + wait;
        if (answered > 0)
        {
            _log.LogInformation("{Lost} failed a connection; re-probed {N} endpoints, {Ok} answered; sing-box re-selects",
                lost, _selector.Members.Count, answered);
            return;
        }
        _log.LogWarning("{Lost} failed a connection and none of {N} endpoints answered a probe; next sweep in {Wait:0} s",
            lost, _selector.Members.Count, wait.TotalSeconds);

        // What remains is the zero-answer sweep, repeated every spacing-max
        // window for as long as the selector stays empty — a firewalled
        // Workstation otherwise sweeps forever while the portal already holds
        // a working fleet it could have published. One race-free step: the
        // share URL a member derived from, an ordinary poll; a
        // signed imperative is declined where it cannot be checked.
        if (_refresh is null || _now() < _nextRefresh) return;
        // The window is claimed before awaiting, so a slow or throwing refresh still counts
        // against it.
        _nextRefresh = _now() + _opt.SweepSpacingMax;
        _log.LogInformation("no endpoint answers; asking for a subscription refresh in case the fleet has moved (refresh {N})",
            ++Refreshes);
        await _refresh(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The wait after a sweep that restored nothing: starts at the floor and
    /// doubles per consecutive empty sweep, so
    /// the rounds that hang on their own per-member timeouts stop recurring
    /// within the window, with jitter so a sick fleet does not sweep in
    /// lockstep. On 1.13.11 an empty round is ~15/s of failed dials either way;
    /// the spacing buys time, it is not relief — the
    /// Client's CPU is relieved by construction, never by running this later.
    /// </summary>
    TimeSpan Spacing(int sweepsInARow)
    {
        // The exponent is sweeps minus one, clamped to 0 to 12. With the defaults, the waits are:
        // sweep 1 15 s, 2 30 s, 3 60 s, 4 120 s, 5 240 s, and sweep 6 is capped at 300 s.
        var exponent = Math.Min(Math.Max(sweepsInARow - 1, 0), 12);
        var basis = Math.Min(
            _opt.SweepSpacingMin.TotalMilliseconds * Math.Pow(2, exponent),
            _opt.SweepSpacingMax.TotalMilliseconds);
        // Jitter multiplies by 0.75 to 1.25 after the cap, so a 300 s basis gives 225 to 375 s.
        // The wait can exceed SweepSpacingMax.
        return TimeSpan.FromMilliseconds(basis * (0.75 + Random.Shared.NextDouble() * 0.5));
    }
}
