using System.Text.Json;

namespace GatedTunnel.Agent;

/// <summary>
/// The persisted "the GUI was running in these interactive sessions and must be
/// brought back after the update" marker.
///
/// <para>
/// It lives in the update folder of the data directory (<see cref="DataDir.Update"/>),
/// not beside the installed binaries, which the installer replaces.
/// </para>
///
/// <para>
/// Written by <see cref="Updater.ApplyAsync"/> just before it hands the installer over,
/// taken by <see cref="GuiRelaunch"/> once the new service has started.
/// </para>
/// </summary>
public static class RelaunchMarker
{
    /// <summary>The file name under the update base.</summary>
    public const string MarkerName = "relaunch.json";

    /// <summary>The marker's full path for a data directory.</summary>
    public static string MarkerPath(string dataDir) =>
        Path.Combine(DataDir.Update(dataDir), MarkerName);

    /// <summary>
    /// Persists the session ids whose GUI must be relaunched. An empty set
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
    /// Takes the marker: reads and deletes it.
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
            // relaunch attempt, never the update.
            return [];
        }
    }

    /// <summary>
    /// Default System.Text.Json naming, so the file reads {"Sessions":[3,5]}. Writer and reader
    /// share this shape.
    /// </summary>
    sealed record Marker(int[] Sessions);
}
