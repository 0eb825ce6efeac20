using System.IO;

namespace GatedTunnel.Gui;

public static class SelfRestart
{
    // What the GUI records when it starts: the size and mtime of its own executable.
    // Size is there because mtime alone is not trusted to change on a block-level copy.
    public readonly record struct Stamp(DateTime WriteUtc, long Length);

    /// <summary>
    /// A null path, a missing file or an unreadable one all give null, which Due treats as no
    /// change.
    /// </summary>
    public static Stamp? StampOf(string? path)
    {
        if (path is null)
        {
            return null;
        }
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new Stamp(info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // Restart only on a positive difference. No file at either moment means the
    // window carries on rather than trying to find a binary.
    public static bool Due(Stamp? atStart, Stamp? now, string running, Core.Ipc.Status? s, bool reachable)
    {
        // Stamps are compared before status is read, so an unchanged or unreadable executable
        // never restarts, whatever version the service reports.
        if (atStart is null || now is null || atStart == now)
        {
            return false;
        }
        // While the service is down or still applying, the new binary may be half written, so the
        // restart waits for a later poll.
        if (!reachable || s is null || s.Update == Core.Ipc.UpdateState.Applying)
        {
            return false;
        }
        return s.ServiceVersion != running;
    }
}
