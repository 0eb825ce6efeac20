using System.Text.Json;

namespace GatedTunnel.Agent;

/// <summary>
/// The persisted "these interactive sessions' captains were running and must be
/// brought back after the update" marker (design doc ch.18 tier 3/4 — the
/// bootstrap reads and consumes it after the new installation is verified,
/// ch.08b §15).
///
/// <para>
/// It lives under the update base (<c>Update</c> in Common), not under
/// <c>ProgramData\Agent\run</c>: swapping the runtime installations replaces the
/// whole Agent tree, the marker included, so it has to sit beside them — the
/// same reason the App-side share (ch.08b §15.2.1-4) does.
/// </para>
///
/// <para>
/// Written by the Windows Agent on <c>POST /v1/claim/sessions/close-for-update</c>
/// just before its own exit, taken by the bootstrap (<c>read-marker</c>, then
/// <c>clear</c>). <c>runa.py</c> has no writing side in the text basis's mode-A
/// arrangement — it never holds a captain.
/// </para>
///
/// <para>Design: docs/08b-running-the-rebuild.md , item 9.6 (resolved) Part 8.</para>
/// </summary>
public static class RelaunchMarker
{
    /// <summary>The file name under the update base.</summary>
    public const string MarkerName = "relaunch.json";

    /// <summary>The marker's full path for a data directory.</summary>
    public static string MarkerPath(string dataDir) =>
        Path.Combine(DataDir.Update(dataDir), MarkerName);

    /// <summary>
    /// Persists the session ids whose captains must be relaunched. An empty set
    /// removes the marker — "nothing to relaunch" is what must survive the next
    /// update, not an empty file.
    /// </summary>
    public static void Mark(string dataDir, int[] sessions)
    {
        // Deleting instead of writing [] lets TakeMarker's File.Exists check alone say there is
        // nothing to relaunch.
        if (sessions.Length == 0) { File.Delete(MarkerPath(dataDir)); return; }
        // The file is written whole, so an earlier marker is replaced, not merged with.
        File.WriteAllBytes(MarkerPath(dataDir),
            JsonSerializer.SerializeToUtf8Bytes(new Marker(sessions)));
    }

    /// <summary>
    /// Takes the marker: reads and deletes it. The write-then-read across a
    /// process boundary rides on the serialised update pipeline — same
    /// convention as the pending-version marker.
    /// </summary>
    public static int[] TakeMarker(string dataDir)
    {
        var path = MarkerPath(dataDir);
        if (!File.Exists(path)) return [];
        try
        {
            var bytes = File.ReadAllBytes(path);
            // The file is deleted before it is parsed. A marker that fails to deserialise is still
            // consumed and not re-read on the next run.
            File.Delete(path);
            // A JSON null literal, or a null Sessions array, yields the empty set.
            return JsonSerializer.Deserialize<Marker>(bytes)?.Sessions ?? [];
        }
        catch (Exception ex)
            when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The next update run proceeds anyway; a torn marker loses one
            // relaunch attempt, never the update (ch.08b item 9.6 I).
            return [];
        }
    }

    /// <summary>
    /// Default System.Text.Json naming, so the file reads {"Sessions":[3,5]}. Writer and reader
    /// share this shape.
    /// </summary>
    sealed record Marker(int[] Sessions);
}
