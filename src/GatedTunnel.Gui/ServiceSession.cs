using GatedTunnel.Core.Ipc;

namespace GatedTunnel.Gui;

public sealed class ServiceSession
{
    // Long enough to cover the service queueing in a metered round, short enough that a
    // failure another way (status marked Failed) reads as a failure within a few polls.
    private static readonly TimeSpan UpdatingGrace = TimeSpan.FromMinutes(5);

    // Since the first time Update == Applying reached this window.
    private DateTimeOffset? _applyingSeenAt;

    public Status? Status { get; private set; }
    public bool Reachable { get; private set; }
    public bool Busy { get; private set; }

    public string? Notice { get; private set; }

    /// <summary>
    /// Goes false once the grace runs out even if the service still reports Applying. From then on
    /// the window shows the plain status.
    /// </summary>
    public bool Updating =>
        _applyingSeenAt is { } seen && DateTimeOffset.UtcNow - seen < UpdatingGrace;

    public event Action? Changed;

    public async Task PollAsync()
    {
        try
        {
            var response = await PipeClient.SendAsync(Command.GetStatus);
            Apply(response);
        }
        catch (ServiceUnavailableException)
        {
            Unreachable();
        }
    }

    // What a button drives. A null result means the command was not sent or the
    // service was not reached: the next poll shows the state.
    public async Task<Response?> RunAsync(Command command)
    {
        // A second click while a command is in flight is dropped, not queued.
        if (Busy)
        {
            return null;
        }
        Busy = true;
        Changed?.Invoke();
        try
        {
            var response = await PipeClient.SendAsync(command);
            // Only a command sets or clears Notice, so a poll never wipes an error the user has
            // not seen yet.
            Notice = response.Ok ? null : response.Error;
            Apply(response);
            return response;
        }
        catch (ServiceUnavailableException e)
        {
            Notice = e.Message;
            Unreachable();
            return null;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    private void Apply(Response r)
    {
        Reachable = true;
        // A response without a status keeps the last status and the Applying clock as they were.
        if (r.Status is not null)
        {
            Status = r.Status;
            // The field carries the moment it was first seen, not the last time we looked:
            // a fail-toward-applying spin is itself Update == Applying, so refreshing the
            // timestamp on every poll would keep the state true forever.
            _applyingSeenAt = r.Status.Update == UpdateState.Applying ? _applyingSeenAt ?? DateTimeOffset.UtcNow : null;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The Applying clock is left alone, so a service that drops off the pipe while updating still
    /// reads as Updating until the grace runs out.
    /// </summary>
    private void Unreachable()
    {
        Reachable = false;
        Status = null;
        Changed?.Invoke();
    }
}
