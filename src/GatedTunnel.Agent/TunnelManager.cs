using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>
/// Ties enrolment, renewal, the profile cache and sing-box together, and exposes the state that the
/// named-pipe server reports.
///
/// A single lock serialises connect, disconnect and refresh: a profile must never be half-installed
/// under a running instance, and two callers must never race to start two. The UI is separate from
/// this service, so "state" is defined by what the service knows, not by whether any hop in the
/// chain has yet confirmed connectivity.
/// </summary>
public sealed class TunnelManager : IDisposable
{
    private readonly IMachineApi _api;
    private readonly CredentialStore _creds;
    private readonly ProfileStore _profiles;
    private readonly ISingBoxRunner _runner;
    private readonly ITunnelPlatform _platform;
    private readonly WantedStore _wantedStore;
    private readonly string _dataDir;
    private readonly ILogger _log;
    private readonly TunnelOptions _opt;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private TunnelState _state = TunnelState.Disconnected;
    private Credential? _cred;
    private bool _credentialFileBroken;
    private string? _lastError;
    private DateTimeOffset? _lastRefresh;
    private int _enrolFailures;
    private bool _renewPaused;
    private int? _runPid;
    private DateTimeOffset _nextEnrolAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextRenewAttempt = DateTimeOffset.MinValue;

    // Self-healing. The subscription's answer has to be "gone" more than once, and spaced, before
    // the enrolment is discarded: a single answer is usually a transient miss rather than a
    // deletion.
    private int _goneStrikes;
    private DateTimeOffset? _lastGoneAt;

    // Backoff for automatic refresh. Without it the loop retries as fast as its tick period
    // whenever a refresh fails.
    private int _refreshFailures;
    private DateTimeOffset _nextRefreshAttempt = DateTimeOffset.MinValue;

    // Reconnect. "Wanted" is the user's intent and is persisted, so that a service restart or a
    // reboot can finish a connection the user asked for. "Suspended" is the logoff case: wanted,
    // but running nothing, because a tunnel left up would have no way to be torn down when its
    // user goes away.
    private bool _wanted;
    private bool _suspended;
    private int _reconnectFailures;
    private bool _reconnectGaveUp;
    private DateTimeOffset _nextReconnect = DateTimeOffset.MinValue;
    private DateTimeOffset _connectedSince;
    private int _reconnectSeq;

    // Endpoint selection: see SelectorWatch, and why a refresh result counts as proof of life.
    private readonly Func<int, string, ISelectorApi>? _selectorApi;
    private readonly SelectorWatchOptions? _watchOptions;
    private CancellationTokenSource? _watchCts;
    private Task? _watchTask;
    private int _watchSeq; // which run a refresh was requested on, so a stale call does nothing
    private bool _disposed;

    /// <summary>
    /// <paramref name="selectorApi"/> and <paramref name="watchOptions"/> default to null, which
    /// leaves endpoint selection to sing-box, with no watch running.
    /// <paramref name="platform"/> defaults to <see cref="NoTunnelPlatform"/>, which does nothing.
    /// </summary>
    public TunnelManager(
        IMachineApi api,
        CredentialStore creds,
        ProfileStore profiles,
        ISingBoxRunner runner,
        string dataDir,
        ILogger<TunnelManager> log,
        TunnelOptions? options = null,
        Func<DateTimeOffset>? clock = null,
        WantedStore? wanted = null,
        Func<int, string, ISelectorApi>? selectorApi = null,
        SelectorWatchOptions? watchOptions = null,
        ITunnelPlatform? platform = null)
    {
        _api = api;
        _creds = creds;
        _profiles = profiles;
        _runner = runner;
        _wantedStore = wanted ?? new WantedStore(dataDir);
        _dataDir = dataDir;
        _log = log;
        _opt = options ?? new TunnelOptions();
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _selectorApi = selectorApi;
        _watchOptions = watchOptions;
        _platform = platform ?? NoTunnelPlatform.Instance;
        _runner.Exited += OnRunnerExited;
    }

    public TunnelState State => _state;

    public IUpdateStatus? Updates { get; set; }

    /// <summary>Loads stored state without touching the network.</summary>
    public void Load()
    {
        try
        {
            _cred = _creds.Load();
            _credentialFileBroken = false;
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or IOException)
        {
            _credentialFileBroken = true;
            _lastError = $"credential file unreadable ({ex.Message}); not enrolling over it";
            _log.LogError("{Error}", _lastError);
        }

        _wanted = _wantedStore.Load();

        // A persisted intent is not acted on here; the reconnect happens on a later tick.
        _state = _cred is null ? TunnelState.NotEnrolled : TunnelState.Disconnected;
        _log.LogInformation("loaded: {State}, expires {Expires}, wanted {Wanted}", _state, _cred?.ExpiresAt.ToString("u") ?? "-", _wanted);
    }

    /// <summary>
    /// Kills sing-box processes from a previous service instance. Any of them would be holding the
    /// adapter and its routes; startup must clear the way before any tunnel is attempted.
    /// </summary>
    public int KillStrays()
    {
        int killed = _runner.KillStrays();
        if (killed > 0)
            _log.LogWarning("killed {Count} stray sing-box process(es) from a previous service instance", killed);
        return killed;
    }

    /// <summary>
    /// Pre-lock wrapper for startup clean-up; disconnect paths reach
    /// <see cref="PlatformDownAsync"/> inside the manager lock.
    /// </summary>
    public Task CleanUpPlatformAsync(CancellationToken ct) => PlatformDownAsync(ct);

    /// <summary>
    /// Read without taking _gate: it never waits behind a connect, and it reports the fields as
    /// they are at that moment.
    /// </summary>
    public Status GetStatus() => new(
        _state,
        Enrolled: _cred is not null,
        ExpiresAt: _cred?.ExpiresAt,
        LastRefreshAt: _lastRefresh,
        LastError: _lastError,
        SingBoxPid: _runner.Pid,
        Update: Updates?.State ?? UpdateState.Unavailable,
        ServiceVersion: ServiceInfo.Version,
        UpdateVersion: Updates?.Version,
        Reconnecting: Reconnecting);

    // True in the gap between two connections that the user wants.
    private bool Reconnecting =>
        _wanted && !_suspended && !_reconnectGaveUp && _cred is not null && _state == TunnelState.Disconnected;

    // ---- commands ---------------------------------------------------------

    public async Task EnrolAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Enrolling over an existing credential is allowed only once access has ended.
            if (_cred is not null && _state != TunnelState.AccessEnded)
                throw new InvalidOperationException("already enrolled; enrolling again would abandon the current credential");
            // A credential file that could not be read still exists. Writing over it here would
            // turn a permissions or parse problem into the loss of an enrolment the operator could
            // have repaired, so the service refuses until that file is dealt with by hand.
            if (_credentialFileBroken)
                throw new InvalidOperationException("the stored credential file is unreadable; repair or remove it before enrolling");
            await EnrolCoreAsync(ct);
        }
        finally { _gate.Release(); }
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Recording the intent first means that whatever happens next, even a crash mid-connect,
            // the service brings the tunnel back up after a restart or a reboot.
            SetWanted(true);
            _suspended = false;
            // Asking for a connection is asking again, even after a run of failures gave up.
            _reconnectFailures = 0;
            _reconnectGaveUp = false;
            _nextReconnect = DateTimeOffset.MinValue;
            await ConnectCoreAsync(ct);
        }
        finally { _gate.Release(); }
    }

    public async Task DisconnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Stopping on purpose is not a reason to bring it back up.
            SetWanted(false);
            // Invalidates any pending reconnect wake-up.
            _reconnectSeq++;
            await StopRunnerAsync(ct);
            // Only an active tunnel moves; NotEnrolled, Enrolling and AccessEnded are left as they
            // are.
            if (_state is TunnelState.Connected or TunnelState.Connecting)
                _state = TunnelState.Disconnected;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The host is about to log the user off. Whatever the service runs would outlive their
    /// session, which for the tunnel means a privileged process holding the network with no one left
    /// to remove it. So it is stopped, but the intent is kept: <see cref="ResumeAsync"/> brings it
    /// back when the session returns.
    /// </summary>
    public async Task SuspendAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _suspended = true;
            _reconnectSeq++;
            await StopRunnerAsync(ct);
            if (_state is TunnelState.Connected or TunnelState.Connecting)
                _state = TunnelState.Disconnected;
        }
        finally { _gate.Release(); }
    }

    public async Task ResumeAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _suspended = false;
            // The resume tries at once instead of waiting out a backoff from before the suspend.
            _nextReconnect = DateTimeOffset.MinValue;
            await ReconnectIfWantedAsync(ct);
        }
        finally { _gate.Release(); }
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_cred is null)
                throw new InvalidOperationException("not enrolled");
            if (_state == TunnelState.AccessEnded)
                throw new InvalidOperationException("access has ended; enrol again to continue");
            try
            {
                await RefreshCoreAsync(ct);
            }
            catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException or ProfileRejectedException)
            {
                // Turning a manual refresh's failure into a state transition would let a simple
                // "Try now" destroy an enrolment that may still be valid.
                _lastError = ex.Message;
                // Callers see one exception type whatever went wrong with the fetch.
                throw new InvalidOperationException(ex.Message);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// One housekeeping pass: enrol if needed, renew near expiry, refresh the profile on an interval
    /// or after repeated "not found" answers, and reconnect when wanted.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var now = _now();

            // Enrolment is retried on every pass until it succeeds, with the backoff being the
            // only thing that spaces it out.
            if (_cred is null)
            {
                // A broken credential file is left for the operator rather than being enrolled over.
                if (!_credentialFileBroken && _state == TunnelState.NotEnrolled && now >= _nextEnrolAttempt)
                {
                    // A failed enrolment rethrows, which ends this pass before the reconnect
                    // below.
                    await EnrolCoreAsync(ct);
                    // A brand-new enrolment is intent too: if the user asked for a connection while
                    // this machine was still waiting for the service to come up, they get one now
                    // rather than being left to click again.
                    await ReconnectIfWantedAsync(ct);
                }
                return;
            }

            // At this point the service knows the enrolment is dead, not that the network is bad.
            // Keep the file and retry with backoff.
            if (_state == TunnelState.AccessEnded)
            {
                // This branch shares its schedule with enrolment; both read _nextEnrolAttempt.
                if (now >= _nextEnrolAttempt)
                    await ReEnrolCoreAsync(ct);
                return;
            }

            // Renewal is time-driven and only becomes due when the credential is about to lapse.
            if (now >= _cred.ExpiresAt - _opt.RenewalLead && now >= _nextRenewAttempt && !_renewPaused)
                await RenewCoreAsync(ct);

            // Refresh is time-driven too: the profile can change without anything on this client
            // failing, and the ETag keeps the poll cheap. A missing entry is treated as due.
            bool gone = _goneStrikes > 0 && _state != TunnelState.AccessEnded
                        && _lastGoneAt is { } g && now >= g + _opt.GoneStrikeSpacing;
            // No install time means no profile yet, which counts as due.
            bool dueForRefresh = _profiles.InstalledAt is { } installed
                ? installed < now - _opt.RefreshInterval
                : true;
            // Apart from a pending strike, the profile is polled only while connected.
            if (gone || (_state == TunnelState.Connected && dueForRefresh))
            {
                // Gated on _nextRefreshAttempt so that a failing endpoint is not asked again on
                // every tick.
                if (now >= _nextRefreshAttempt)
                {
                    try { await RefreshCoreAsync(ct); }
                    catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException or ProfileRejectedException)
                    {
                        RecordRefreshFailure(ex.Message);
                    }
                }
            }

            await ReconnectIfWantedAsync(ct);
        }
        finally { _gate.Release(); }
    }

    // ---- core -------------------------------------------------------------

    /// <summary>
    /// Records the user's intent, in memory and on disk.
    /// </summary>
    private void SetWanted(bool wanted)
    {
        // An unchanged intent writes nothing.
        if (_wanted == wanted) return;
        _wanted = wanted;
        try { _wantedStore.Save(wanted); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory intent still holds; what cannot be promised is surviving a restart.
            _log.LogWarning("could not record the tunnel intent: {Error}", ex.Message);
        }
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        switch (_state)
        {
            case TunnelState.Connected:
                return; // already up; connecting must be idempotent
            case TunnelState.Connecting:
                throw new InvalidOperationException("already connecting");
            case TunnelState.NotEnrolled or TunnelState.Enrolling:
                throw new InvalidOperationException("not enrolled yet: " + (_lastError ?? "enrolment pending"));
            case TunnelState.AccessEnded:
                throw new InvalidOperationException("access has ended; enrol again to continue");
        }

        _lastError = null;

        // Refresh opportunistically, but never let a failed refresh block a connect when a cached
        // profile is available.
        if (_profiles.InstalledAt is not { } installed || installed < _now() - _opt.RefreshInterval)
        {
            try { await RefreshCoreAsync(ct); }
            catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException or ProfileRejectedException)
            {
                _lastError = ex.Message;
                // Without a cached profile there is nothing to fall back to.
                if (!_profiles.HasConfig)
                    throw new InvalidOperationException("no profile yet and the subscription could not be fetched: " + ex.Message);
                _log.LogWarning("refresh failed, connecting with the previous profile: {Error}", ex.Message);
            }
            // The refresh may have ended access, in which case there is nothing to connect with.
            if (_state == TunnelState.AccessEnded)
                throw new InvalidOperationException("access has ended; enrol again to continue");
        }

        await StartRunnerAsync(ct);
    }

    /// <summary>
    /// Brings the tunnel back up after a failure, while intent is still set. It paces itself
    /// against <c>_nextReconnect</c> rather than retrying immediately.
    /// </summary>
    private async Task ReconnectIfWantedAsync(CancellationToken ct)
    {
        var now = _now();
        // Reconnecting is false unless the state is Disconnected, so this never interrupts
        // Connecting, NotEnrolled or AccessEnded.
        if (!Reconnecting || now < _nextReconnect) return;
        try
        {
            await ConnectCoreAsync(ct);
            _log.LogInformation("reconnected (attempt {Attempt})", _reconnectFailures + 1);
        }
        // Every caller holds _gate, which is what keeps two sing-box starts from overlapping.
        catch (Exception ex) when (ex is InvalidOperationException or MachineUnreachableException or MachineApiException or ProfileRejectedException)
        {
            RecordReconnectFailure(ex.Message);
        }
    }

    private void RecordReconnectFailure(string why)
    {
        _reconnectFailures++;
        // With ReconnectMaxAttempts 5, the fifth failure gives up and schedules no wake-up.
        if (_reconnectFailures >= _opt.ReconnectMaxAttempts)
        {
            // Stop rather than retrying forever, but do not forget the intent: the next manual
            // connect resumes it. Giving up is about how long to keep trying, not about the user.
            _reconnectGaveUp = true;
            _lastError = $"gave up reconnecting after {_reconnectFailures} attempts ({why}); Connect to try again";
            _log.LogError("{Error}", _lastError);
            return;
        }

        var wait = ReconnectBackoff(_reconnectFailures);
        _nextReconnect = _now() + wait;
        // The attempt shown is the next one: after the second failure the message reads "attempt 3
        // of 5".
        _lastError = $"{why}; reconnecting in {wait.TotalSeconds:0} s (attempt {_reconnectFailures + 1} of {_opt.ReconnectMaxAttempts})";
        _log.LogWarning("{Error}", _lastError);
        ScheduleReconnect(wait);
    }

    private TimeSpan ReconnectBackoff(int failures)
    {
        // The exponent is failures - 1, clamped to 0..12, so the first failure waits
        // ReconnectDelayMin. The value is in milliseconds. With a 2 s minimum and a 60 s maximum,
        // failure 1 gives 2 s and failure 3 gives 8 s. Failure 6 would give 64 s and is capped at
        // 60 s, all before jitter.
        var milliseconds = _opt.ReconnectDelayMin.TotalMilliseconds * Math.Pow(2, Math.Min(Math.Max(failures - 1, 0), 12));
        var capped = TimeSpan.FromMilliseconds(Math.Min(milliseconds, _opt.ReconnectDelayMax.TotalMilliseconds));
        // Jitter, because a fleet that simply lost its exit at the same moment must not all come
        // back on the same second.
        return TimeSpan.FromMilliseconds(capped.TotalMilliseconds * (0.75 + Random.Shared.NextDouble() * 0.5));
    }

    /// <summary>
    /// Wakes the tunnel up without waiting for the next housekeeping tick. The tick still does the
    /// job if this never runs, so a failure here is slower, not fatal.
    /// </summary>
    private void ScheduleReconnect(TimeSpan wait)
    {
        // Every newer schedule also bumps the sequence, so only the most recent pending wake-up
        // can act. Earlier ones return at the checks below.
        var seq = ++_reconnectSeq;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(wait);
                // A disconnect, a suspend, or a reconnect that has since succeeded all leave a
                // newer _reconnectSeq, and a disposed manager has no gate left to take.
                if (_disposed || seq != _reconnectSeq) return;
                // Re-checked under the gate before anything is brought back: the seq test above can
                // still be racing the operation that superseded this wake-up.
                await _gate.WaitAsync();
                try
                {
                    if (seq == _reconnectSeq)
                    {
                        // The delay has already served the backoff. Clearing the deadline keeps
                        // the time check in ReconnectIfWantedAsync from turning this wake-up away
                        // when the clock it reads has not moved as far as the delay.
                        _nextReconnect = DateTimeOffset.MinValue;
                        await ReconnectIfWantedAsync(CancellationToken.None);
                    }
                }
                finally { _gate.Release(); }
            }
            // The timer outlived the manager. The check above narrows this but cannot close it, and
            // an unobserved exception here would end the host over a wake-up that no longer matters.
            catch (ObjectDisposedException) { }
        });
    }

    private async Task EnrolCoreAsync(CancellationToken ct)
    {
        var before = _state;
        _state = TunnelState.Enrolling;
        try
        {
            var result = await _api.EnrolAsync(ct);
            _cred = new Credential(result.AccessToken, result.VlessUuid, result.ExpiresAt, _now());
            // Saved before the state leaves Enrolling.
            _creds.Save(_cred);
            _state = TunnelState.Disconnected;
            _lastError = null;
            _enrolFailures = 0;
            // A new credential starts with no strikes and no renewal retry pending.
            _goneStrikes = 0;
            _lastGoneAt = null;
            _nextRenewAttempt = DateTimeOffset.MinValue;
            _log.LogInformation("enrolled; expires {Expires}", result.ExpiresAt.ToString("u"));
        }
        catch (Exception ex) when (ex is RateLimitedException or MachineUnreachableException or MachineApiException)
        {
            // A failed re-enrolment stays in AccessEnded, a failed first enrolment goes back to
            // NotEnrolled; either way the tick retries after the backoff.
            _state = before == TunnelState.AccessEnded ? TunnelState.AccessEnded : TunnelState.NotEnrolled;
            _lastError = ex.Message;
            // The wait is computed from the count before it is incremented, so the first failure
            // waits about EnrolBackoffMin. A rate-limit answer uses RetryAfter as given, with no
            // jitter, but still counts as a failure.
            var wait = ex is RateLimitedException rl ? rl.RetryAfter : Backoff(_enrolFailures);
            _enrolFailures++;
            _nextEnrolAttempt = _now() + wait;
            _log.LogWarning("enrol failed ({Error}); next attempt in {Wait}", ex.Message, wait);
            throw;
        }
        catch
        {
            _state = before;
            throw;
        }

        // The first profile fetch is best-effort: the enrolment succeeded, and the tick will fetch
        // again. Failing the whole call here would report an enrolment that did not happen.
        try { await RefreshCoreAsync(ct); }
        catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException or ProfileRejectedException)
        {
            _lastError = ex.Message;
            _log.LogWarning("profile fetch after enrol failed: {Error}", ex.Message);
        }
    }

    private TimeSpan Backoff(int failures)
    {
        // Unlike the reconnect backoff, the exponent is the count itself, clamped at 10. A call
        // with 0 waits EnrolBackoffMin and a call with 3 waits eight times that, capped at
        // EnrolBackoffMax and then jittered by 0.75..1.25.
        var milliseconds = _opt.EnrolBackoffMin.TotalMilliseconds * Math.Pow(2, Math.Min(failures, 10));
        var capped = TimeSpan.FromMilliseconds(Math.Min(milliseconds, _opt.EnrolBackoffMax.TotalMilliseconds));
        return TimeSpan.FromMilliseconds(capped.TotalMilliseconds * (0.75 + Random.Shared.NextDouble() * 0.5));
    }

    /// <summary>
    /// Records one answer of "not found", which on its own is not enough to conclude anything: a
    /// delay during startup, a transient error in front of the subscription, or a manual refresh's
    /// single request can look the same as a deletion. Only a run of them, spaced out, ends the
    /// access; anything short of that keeps it and says in the status that it is checking.
    /// </summary>
    /// <returns>True when access was ended and a re-enrolment is now wanted.</returns>
    private async Task<bool> RecordGoneAsync(string why, CancellationToken ct)
    {
        var now = _now();
        // Answers closer together than the spacing count as one.
        if (_lastGoneAt is { } last && now - last < _opt.GoneStrikeSpacing)
            return false;
        _goneStrikes++;
        _lastGoneAt = now;

        if (_goneStrikes >= _opt.GoneStrikes)
        {
            await AccessEndedAsync($"{why}: {_goneStrikes} answers of 404 at least {_opt.GoneStrikeSpacing.TotalMinutes:0} min apart; treating the credential as gone and re-enrolling", ct);
            // This makes re-enrolment due at once: the tick's AccessEnded branch acts on the next
            // pass without waiting out an earlier backoff.
            _nextEnrolAttempt = DateTimeOffset.MinValue;
            _enrolFailures = 0;
            return true;
        }

        _lastError = $"{why} (404, {_goneStrikes} of {_opt.GoneStrikes}); checking again in {_opt.GoneStrikeSpacing.TotalMinutes:0} min before giving it up";
        _log.LogWarning("{Error}", _lastError);
        return false;
    }

    /// <summary>
    /// Spaces out automatic refresh attempts, doubling the wait with each failure up to a cap, so
    /// that a run of failures does not turn a sick endpoint into a steady stream of requests.
    /// </summary>
    private void RecordRefreshFailure(string why)
    {
        _refreshFailures++;
        // The count is incremented first, so the exponent is failures - 1. The first failure waits
        // RefreshBackoffMin and the fourth waits eight times that, before the cap and the
        // 0.75..1.25 jitter.
        var milliseconds = _opt.RefreshBackoffMin.TotalMilliseconds * Math.Pow(2, Math.Min(_refreshFailures - 1, 12));
        var capped = TimeSpan.FromMilliseconds(Math.Min(milliseconds, _opt.RefreshBackoffMax.TotalMilliseconds));
        var jittered = TimeSpan.FromMilliseconds(capped.TotalMilliseconds * (0.75 + Random.Shared.NextDouble() * 0.5));

        _nextRefreshAttempt = _now() + jittered;
        _lastError = why;
        _log.LogWarning("refresh failed: {Error}; next automatic refresh in {Wait} (failure {N})", why, jittered, _refreshFailures);
    }

    /// <summary>
    /// A successful refresh clears both the backoff and, after failures, the last error, so a
    /// healthy status does not keep showing a failure that has passed.
    /// </summary>
    private void ResetRefreshBackoff()
    {
        if (_refreshFailures > 0)
        {
            _log.LogInformation("refresh succeeded after {N} failure(s)", _refreshFailures);
            _lastError = null;
        }
        _refreshFailures = 0;
        _nextRefreshAttempt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Clears the strike count without logging unless there was something to clear, so the common
    /// case of a refresh that always worked stays silent.
    /// </summary>
    private void ResetGone()
    {
        if (_goneStrikes == 0) return;
        _log.LogInformation("the credential answered again after {Strikes} 404(s); not gone", _goneStrikes);
        _goneStrikes = 0;
        _lastGoneAt = null;
        // The strike warning is what set this; now it would describe a state that no longer exists.
        _lastError = null;
    }

    private async Task ReEnrolCoreAsync(CancellationToken ct)
    {
        // Before enrolling, one refresh attempt with the old credential: it is the cheapest way to
        // ask again whether the credential is really gone. It has to accept the same outcomes a
        // refresh does, or an unchanged profile would force a whole re-enrolment on every recovery.
        if (_cred is null) return;
        ProfileFetch fetch;
        try
        {
            fetch = await _api.FetchProfileAsync(_cred.AccessToken, _profiles.ETag, ct);
        }
        catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException)
        {
            // The service cannot reach its fleet, which is not evidence the credential is dead.
            var wait = Backoff(_enrolFailures++);
            _nextEnrolAttempt = _now() + wait;
            _lastError = $"re-enrolment postponed: {ex.Message}";
            _log.LogWarning("{Error}; next attempt in {Wait}", _lastError, wait);
            return;
        }

        // Either answer proves the old credential still works. Every other outcome falls through
        // to a fresh enrolment, which replaces the credential.
        if (fetch.Outcome is ProfileOutcome.Ok or ProfileOutcome.NotModified)
        {
            var installResult = ProfileInstall.Unchanged;
            if (fetch.Outcome == ProfileOutcome.Ok)
                installResult = await _profiles.InstallAsync(fetch.Profile!, ct, fetch.ETag);
            else
                _profiles.MarkFresh();
            _lastRefresh = _now();
            _state = TunnelState.Disconnected;
            _goneStrikes = 0;
            _lastGoneAt = null;
            _lastError = null;
            _log.LogInformation("the credential answered again (profile {Result}); access restored without re-enrolling", installResult);
            await ReconnectIfWantedAsync(ct);
            return;
        }

        await EnrolCoreAsync(ct);
        _log.LogInformation("re-enrolled after the previous credential was gone");
        await ReconnectIfWantedAsync(ct);
    }

    private async Task<bool> RenewCoreAsync(CancellationToken ct)
    {
        if (_cred is null) return false;
        try
        {
            var expires = await _api.RenewAsync(_cred.AccessToken, ct);
            // Only the expiry changes; the access token and VlessUuid are kept, which is why the
            // retry after renewal can reuse _cred.AccessToken.
            _cred = _cred with { ExpiresAt = expires };
            _creds.Save(_cred);
            _nextRenewAttempt = DateTimeOffset.MinValue;
            ResetGone();
            _log.LogInformation("renewed; expires {Expires}", expires.ToString("u"));
            return true;
        }
        catch (CredentialGoneException)
        {
            // One refusal is a strike, not a verdict; the current tunnel is left alone.
            await RecordGoneAsync("renewal was refused: unknown credential", ct);
            return false;
        }
        catch (RenewalPausedException ex)
        {
            _renewPaused = true;
            _lastError = ex.Message;
            _log.LogWarning("{Error}; automatic renewal paused until the next connect", ex.Message);
            // True means "not refused", so RefreshCoreAsync goes on to fetch again. Only
            // CredentialGoneException returns false, and by then RecordGoneAsync has already run.
            return true;
        }
        catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException)
        {
            // A failed renewal is real trouble only once the lead window is consumed.
            ResetGone();
            _lastError = $"renewal failed: {ex.Message}";
            _nextRenewAttempt = _now() + _opt.RenewRetry;
            _log.LogWarning("{Error}; retrying in {Wait}", _lastError, _opt.RenewRetry);
            return true;
        }
    }

    private async Task RefreshCoreAsync(CancellationToken ct)
    {
        if (_cred is null) return;
        ProfileFetch fetch;
        try
        {
            fetch = await _api.FetchProfileAsync(_cred.AccessToken, _profiles.ETag, ct);
        }
        catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException)
        {
            // Same rule as in renewal: an unreachable or erroring API breaks a run of 404s.
            ResetGone();
            throw;
        }

        // Gone on the profile GET means the credential has expired, so renew once and retry inside
        // this call.
        if (fetch.Outcome == ProfileOutcome.Gone)
        {
            // A refused renewal has already been recorded as a strike. Returning here installs
            // nothing and leaves the tunnel as it is.
            if (!await RenewCoreAsync(ct))
                return;
            fetch = await _api.FetchProfileAsync(_cred.AccessToken, _profiles.ETag, ct);
        }

        if (fetch.Outcome == ProfileOutcome.NotFound)
        {
            await RecordGoneAsync("the subscription does not know this credential", ct);
            return;
        }

        // Gone still after the renewal-and-retry.
        if (fetch.Outcome == ProfileOutcome.Gone)
        {
            _lastError = $"the credential is expired and renewal did not restore it";
            _log.LogWarning("{Error}", _lastError);
            return;
        }

        if (fetch.Outcome == ProfileOutcome.NotModified)
        {
            ResetGone();
            ResetRefreshBackoff();
            _profiles.MarkFresh();
            _lastRefresh = _now();
            _log.LogDebug("profile unchanged (304)");
            return;
        }

        ResetGone();
        ResetRefreshBackoff();
        var result = await _profiles.InstallAsync(fetch.Profile!, ct, fetch.ETag);
        _lastRefresh = _now();
        _log.LogInformation("profile {Result}", result);

        // A connected instance keeps running on the old sing-box config until it restarts, so a
        // changed profile means the tunnel is briefly down rather than silently out of date.
        if (result == ProfileInstall.Changed && _runner.Pid is not null)
        {
            _log.LogInformation("profile changed while connected; restarting sing-box");
            await StopRunnerAsync(ct);
            await StartRunnerAsync(ct);
        }
    }

    private async Task StartRunnerAsync(CancellationToken ct)
    {
        if (!_profiles.HasConfig)
            throw new InvalidOperationException("no profile installed");

        // Every failure below puts the state back to Disconnected before throwing.
        _state = TunnelState.Connecting;
        var logPath = Path.Combine(DataDir.Logs(_dataDir), "sing-box.log");

        // PrepareRunAsync writes a derived run file and never the installed profile, so one that
        // cannot be derived falls back to running what is installed, without the watch, rather
        // than refusing to connect at all.
        string configPath = _profiles.ConfigPath;
        ProfileStore.RunPrepared? prepared = null;
        try
        {
            prepared = await _profiles.PrepareRunAsync(ct);
            configPath = prepared.Path;
        }
        catch (Exception ex) when (ex is ProfileRejectedException or IOException or UnauthorizedAccessException
                                   or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.LogError("could not derive the run configuration ({Error}); running the profile as installed, without the selector watch", ex.Message);
        }

        try
        {
            await _runner.StartAsync(configPath, _dataDir, logPath, ct);
        }
        catch (Exception ex)
        {
            _state = TunnelState.Disconnected;
            _lastError = $"sing-box did not start: {ex.Message}";
            throw new InvalidOperationException(_lastError, ex);
        }
        // Recorded so the exit handler can tell this run's exit from one belonging to an earlier
        // run.
        _runPid = _runner.Pid;

        // Connected means the TUN adapter came up, not merely that the process is running. A
        // profile with no TUN adapter has nothing to wait for, and there the grace period is what
        // separates a startup error from a running tunnel.
        var tun = _profiles.TunIPv4();
        bool ok;
        try
        {
            ok = tun is null
                ? await NoTunGraceAsync(ct)
                : await _runner.WaitForTunAsync(tun, _opt.TunWait, ct);
        }
        catch (OperationCanceledException)
        {
            // A connect called off mid-wait leaves nothing half up: the runner is stopped with a
            // token of its own, since ct is already cancelled.
            await StopRunnerAsync(CancellationToken.None);
            _state = TunnelState.Disconnected;
            throw;
        }

        // Checked even when the wait succeeded: the process can raise the adapter and still exit
        // before this point.
        var exited = _runner.Pid is null;
        if (!ok || exited)
        {
            // The runner is stopped before the state moves, and StopRunnerAsync also undoes the
            // platform side.
            await StopRunnerAsync(ct);
            _state = TunnelState.Disconnected;
            _lastError = exited
                ? "sing-box exited during startup; see logs\\sing-box.log"
                : $"the TUN adapter did not come up within {_opt.TunWait.TotalSeconds:0} s";
            throw new InvalidOperationException(_lastError);
        }

        // The platform's part of bringing the tunnel up. A failure has to bring the runner down
        // rather than leave it half up.
        try
        {
            // A TUN-less profile passes an empty address.
            await _platform.TunnelUpAsync(new TunnelRoute(tun ?? string.Empty, _profiles.ProxiedDomains()), ct);
        }
        catch (OperationCanceledException)
        {
            await StopRunnerAsync(CancellationToken.None);
            _state = TunnelState.Disconnected;
            throw;
        }
        catch (Exception ex)
        {
            await StopRunnerAsync(ct);
            _state = TunnelState.Disconnected;
            _lastError = $"the tunnel could not be completed on this system: {ex.Message}";
            _log.LogError("{Error}", _lastError);
            throw new InvalidOperationException(_lastError, ex);
        }

        _state = TunnelState.Connected;
        // This starts the stability window that the exit handler measures against
        // ReconnectStableAfter.
        _connectedSince = _now();
        // A connect is an explicit reason to retry even if renewal was paused.
        _renewPaused = false;
        _log.LogInformation("connected");

        StartWatch(prepared);
    }

    /// <summary>
    /// Starts watching the endpoints, if there is something to watch with: a selector to act on and
    /// a probe URL to judge by. Otherwise sing-box keeps its own grouping behaviour entirely.
    /// </summary>
    private void StartWatch(ProfileStore.RunPrepared? prepared)
    {
        // At most one watch runs: any previous one is cancelled before a new one can start.
        StopWatch();
        if (_selectorApi is null || prepared is null)
            return;

        // No probe URL, nothing to judge by.
        if (prepared.Selector is null)
        {
            _log.LogDebug("the profile has no urltest selector with a probe URL; nothing to watch");
            return;
        }

        // Each run gets its own number. A refresh requested by an earlier run's watch compares it
        // and does nothing.
        var seq = ++_watchSeq;
        // The selector API is built per run, from the port and secret in that run's derived file.
        var api = _selectorApi(prepared.Port, prepared.Secret);
        var watch = new SelectorWatch(api, prepared.Selector, _log, _watchOptions, _now,
            ct => RefreshForWatchAsync(seq, ct));

        var cts = new CancellationTokenSource();
        _watchCts = cts;
        // The task is not awaited; the watch is stopped by cancelling cts.
        _watchTask = Task.Run(() => watch.RunAsync(cts.Token));
    }

    /// <summary>
    /// The single reaction the watch has when it finds no endpoint answering: a refresh of the
    /// subscription, nothing else, and crucially not a disconnect. The connection is still the
    /// user's intent and the most likely thing to work once there is something new to try.
    ///
    /// Under the manager's gate, and ignored unless this is still the run the watch belonged to and
    /// still connected: a teardown can be waiting on the gate when this goes in.
    /// </summary>
    private async Task RefreshForWatchAsync(int seq, CancellationToken ct)
    {
        // The watch's final observation and the host's teardown can race, which lets
        // ObjectDisposedException reach a task nobody awaits; it is benign and swallowed.
        try
        {
            await _gate.WaitAsync(ct);
            try
            {
                // Every condition here can have changed while this call waited for the gate.
                if (_disposed || seq != _watchSeq || _cred is null || _state != TunnelState.Connected)
                    return;

                // A dead selector does not bypass the backoff left by a failed refresh.
                if (_now() < _nextRefreshAttempt)
                {
                    _log.LogInformation("no endpoint answers, but the last refresh failed; waiting for its backoff before asking again");
                    return;
                }

                _log.LogWarning("no endpoint in the profile answers; refreshing the subscription in case the fleet has moved");
                try
                {
                    // CancellationToken.None rather than the watch's token: a refresh that began is
                    // better seen through than torn.
                    await RefreshCoreAsync(CancellationToken.None);
                }
                catch (Exception ex) when (ex is MachineUnreachableException or MachineApiException or ProfileRejectedException)
                {
                    RecordRefreshFailure(ex.Message);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // Installing the profile or restarting the runner failed locally; recorded, not
                    // rethrown into the watch.
                    _lastError = ex.Message;
                    _log.LogError("refresh after a dead selector: {Error}", ex.Message);
                }
            }
            finally { _gate.Release(); }
        }
        catch (ObjectDisposedException) { }
    }

    private void StopWatch()
    {
        // The fields are cleared first, so the manager never holds a source that has been
        // disposed.
        var cts = _watchCts;
        _watchCts = null;
        _watchTask = null;
        if (cts is null) return;
        // Cancel comes before Dispose; cancelling a disposed source would throw.
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// Waits a short while for the runner to exit on its own, which is how a TUN-less machine's
    /// misconfiguration shows up: sing-box rejects the profile and quits, and that must not be
    /// reported as a successful connection.
    /// </summary>
    private async Task<bool> NoTunGraceAsync(CancellationToken ct)
    {
        // Two seconds, polled every 250 ms. A process still present at the end counts as started.
        var grace = _now() + TimeSpan.FromSeconds(2);
        while (_now() < grace)
        {
            if (_runner.Pid is null) return false;
            await Task.Delay(250, ct);
        }
        return _runner.Pid is not null;
    }

    private async Task StopRunnerAsync(CancellationToken ct)
    {
        StopWatch();
        // Cleared before the stop, so the Exited event that the stop itself causes finds no
        // matching pid and is ignored.
        _runPid = null;
        await _runner.StopAsync(ct);
        await PlatformDownAsync(ct);
    }

    /// <summary>
    /// Undoes whatever <see cref="ITunnelPlatform.TunnelUpAsync"/> did.
    /// </summary>
    private async Task PlatformDownAsync(CancellationToken ct)
    {
        try { await _platform.TunnelDownAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure here leaves platform state behind, which is recoverable by hand but is said
            // out loud rather than swallowed.
            _log.LogError("the platform could not undo its tunnel state: {Error}", ex.Message);
        }
    }

    private async Task AccessEndedAsync(string why, CancellationToken ct)
    {
        _log.LogWarning("access ended: {Why}", why);
        // Stopping first means access ends with nothing left running under it.
        await StopRunnerAsync(ct);
        _state = TunnelState.AccessEnded;
        _lastError = why;
        // The credential and profile file are kept, so a later restore can resume without an
        // operator manually deleting anything. The tick's AccessEnded re-enrol attempt is the
        // restore path.
    }

    // ---- reconciliation ---------------------------------------------------

    private void OnRunnerExited(int pid, int code)
    {
        // The runner is already gone when this fires. Reconcile under the manager's lock, so a
        // user disconnect racing this cannot observe half of each other's state.
        _ = Task.Run(async () =>
        {
            try
            {
                // No token here: the reconciliation always runs unless the gate itself is gone.
                await _gate.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                // The manager was torn down between the exit and this reconciliation, so there is no
                // state left to reconcile.
                return;
            }

            try
            {
                // A user disconnect also kills the runner, but it has already cleared _runPid and
                // moved the state before the exit arrives, so this must not fire a second time.
                if (_runPid != pid || _state is not (TunnelState.Connected or TunnelState.Connecting))
                    return;

                StopWatch();
                _runPid = null;
                _state = TunnelState.Disconnected;
                var why = $"sing-box exited unexpectedly with code {code}; see logs\\sing-box.log";
                _lastError = why;
                _log.LogError("{Error}", why);

                // Best-effort undo: once the process is gone there is nothing of the tunnel worth
                // trusting.
                await PlatformDownAsync(CancellationToken.None);

                // The platform undo above runs regardless of intent; only the reconnect depends on
                // it.
                if (!_wanted || _suspended) return;

                // A runner that stayed up for a while before dying starts the count again: losing a
                // connection once an hour is not a dead endpoint, and counting it against the limit
                // would slowly run down a manager that has in fact been working.
                if (_now() - _connectedSince >= _opt.ReconnectStableAfter)
                {
                    _reconnectFailures = 0;
                    _reconnectGaveUp = false;
                }
                // This also schedules a wake-up, so the tunnel comes back without waiting for the
                // next tick.
                RecordReconnectFailure(why);
            }
            finally { _gate.Release(); }
        });
    }


    public void Dispose()
    {
        _disposed = true;
        // Bumping the sequence makes any pending reconnect wake-up return before it reaches the
        // gate.
        _reconnectSeq++;
        // Unsubscribed before the gate is disposed, so no new reconciliation starts against it.
        _runner.Exited -= OnRunnerExited;
        StopWatch();
        _gate.Dispose();
    }
}
