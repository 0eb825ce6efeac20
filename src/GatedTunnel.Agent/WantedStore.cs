using System.Text.Json;
using System.Text.Json.Serialization;

namespace GatedTunnel.Agent;

/// <summary>What the operator asked for last, so a crash or an update does not un-ask it.</summary>
public sealed class WantedStore(string dataDir)
{
    public string Path { get; } = System.IO.Path.Combine(dataDir, "wanted.json");

    /// <summary>True only when the last thing the operator asked for was Connect.</summary>
    public bool Load()
    {
        try
        {
            // A missing file, a JSON null, or "connected": false all read as not wanted.
            return File.Exists(Path)
                   && JsonSerializer.Deserialize<Wanted>(File.ReadAllBytes(Path))?.Connected == true;
        }
        // A damaged file must not keep this service from coming up; the safe reading is
        // "not wanted", and the next Connect or Disconnect rewrites it.
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Save(bool connected)
    {
        // The file is written under a temporary name, restricted, then moved over the old one, so
        // readers only see a complete file with restricted access.
        var tmp = Path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(new Wanted(connected)));
        DataDir.RestrictToSystem(tmp);
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>
    /// Stored as {"connected":true} or {"connected":false}.
    /// </summary>
    sealed record Wanted([property: JsonPropertyName("connected")] bool Connected);
}
