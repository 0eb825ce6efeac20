namespace GatedTunnel.Agent;

/// <summary>
/// This machine's stable rung on the update rollout ladder: a number from 0 to 99, fixed for the life of the
/// machine — the client counterpart of the Client API's attempt-bucket roll.
/// A release's canary percentage gates a machine whose bucket is at or above it.
///
/// <para>Kept in a small file in the data directory so the number survives
/// updates and reinstalls (the reinstall-spacing clock lives there too).</para>
/// </summary>
public static class RolloutBucket
{
    /// <summary>Where the number lives: <c>rollout-bucket</c> in the data directory.</summary>
    public const string FileName = "rollout-bucket";

    public static string PathFor(string dataDir) => Path.Combine(dataDir, FileName);

    /// <summary>
    /// The machine's bucket, created on first ask. An unreadable or out-of-range
    /// file is replaced — the bucket is a cohort label, not an identity, so a
    /// fresh roll costs nothing but a re-draw of the cohort.
    /// </summary>
    public static int For(string dataDir)
    {
        var path = PathFor(dataDir);
        try
        {
            // Only integers 0 to 99 are kept. "100", "-1" or any text falls through to a fresh
            // roll that overwrites the file.
            if (File.Exists(path) &&
                int.TryParse(File.ReadAllText(path).Trim(), out var kept) && kept is >= 0 and <= 99)
                return kept;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* roll a fresh number */ }

        // Next(100) returns 0 to 99 inclusive, the same range the reader accepts.
        var rolled = Random.Shared.Next(100);
        // If the write fails, every call rolls again, so the bucket can change between calls until
        // the file is writable.
        try { File.WriteAllText(path, rolled.ToString()); }  // best effort: an unwritable disk still yields a machine this poll
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return rolled;
    }
}
