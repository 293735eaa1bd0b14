using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlneRio.Core;

/// <summary>The settings that travel between PCs, as the app holds them.</summary>
public interface ISyncedSettings
{
    /// <summary>The values to write: those for every PC, and those for PCs of this kind of system.</summary>
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export();

    /// <summary>Takes the folder's values; a key it does not know or a value it can't use is left alone.</summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}

/// <summary>How this PC stands with the sync folder.</summary>
public enum SettingsSyncStatus
{
    /// <summary>Settings are not kept in sync.</summary>
    Off,
    /// <summary>This PC and the folder agreed when last compared.</summary>
    Synced,
    /// <summary>A change waits to be written, or the folder can't be reached now.</summary>
    Waiting,
    /// <summary>The folder holds a settings file that can't be read, so nothing is written over it.</summary>
    Unreadable,
}
