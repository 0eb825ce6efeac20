using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using GatedTunnel.Core.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>
/// The server gtctl and the GUI talk to: one Request frame in, one Response frame out, the status
/// riding along. A named pipe on Windows, a Unix socket elsewhere. Connections are served
/// concurrently, so a status never waits behind a connect.
/// </summary>
public sealed class PipeServer(TunnelManager tunnel, Updater updater, ILogger<PipeServer> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken ct) =>
        OperatingSystem.IsWindows() ? ServePipeAsync(ct) : ServeSocketAsync(ct);

    private async Task ServeSocketAsync(CancellationToken ct)
    {
        // A socket file left by a service that did not stop cleanly would refuse the bind.
        File.Delete(SocketContract.Path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(SocketContract.Path));
        // Read and write for everyone, so an ordinary user's gtctl can connect.
        File.SetUnixFileMode(SocketContract.Path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite |
            UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        listener.Listen(16);
        log.LogInformation("listening on {Path}", SocketContract.Path);
        try
        {
            while (true)
            {
                var client = await listener.AcceptAsync(ct).ConfigureAwait(false);
                _ = Task.Run(() => ServeAsync(new NetworkStream(client, ownsSocket: true), ct), CancellationToken.None);
            }
        }
        catch (OperationCanceledException) { }
        finally { File.Delete(SocketContract.Path); }
    }

    [SupportedOSPlatform("windows")]
    private async Task ServePipeAsync(CancellationToken ct)
    {
        // SYSTEM and Administrators get full control; signed-in users may read and write, which
        // a pipe's default ACL would not let them.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        log.LogInformation("listening on pipe {Name}", PipeContract.PipeName);
        while (!ct.IsCancellationRequested)
        {
            var pipe = NamedPipeServerStreamAcl.Create(PipeContract.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            _ = Task.Run(() => ServeAsync(pipe, ct), CancellationToken.None);
        }
    }

    private async Task ServeAsync(Stream stream, CancellationToken ct)
    {
        await using (stream.ConfigureAwait(false))
        {
            try
            {
                var request = await PipeContract.ReadFrameAsync<Request>(stream, ct).ConfigureAwait(false);
                if (request is null) return;
                var response = await HandleAsync(request.Command, ct).ConfigureAwait(false);
                await PipeContract.WriteFrameAsync(stream, response, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException
                                           or OperationCanceledException or InvalidOperationException)
            {
                log.LogDebug("client connection: {Error}", ex.Message);
            }
        }
    }

    private async Task<Response> HandleAsync(Command command, CancellationToken ct)
    {
        try
        {
            await (command switch
            {
                Command.GetStatus => Task.CompletedTask,
                Command.Connect => tunnel.ConnectAsync(ct),
                Command.Disconnect => tunnel.DisconnectAsync(ct),
                Command.RefreshSubscription => tunnel.RefreshAsync(ct),
                Command.Enrol => tunnel.EnrolAsync(ct),
                Command.CheckForUpdate => updater.CheckAsync(ct),
                Command.ApplyUpdate => updater.ApplyAsync(ct),
                _ => throw new InvalidOperationException($"unknown command {command}"),
            }).ConfigureAwait(false);
            return Response.Success(tunnel.GetStatus());
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogInformation("{Command} refused: {Error}", command, ex.Message);
            return Response.Failure(ex.Message, tunnel.GetStatus());
        }
    }
}
