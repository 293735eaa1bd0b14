using System.Text.Json;

namespace AlneRio.Core;

/// <summary>
/// The settings-sync.json in a sync folder, one file for all the apps that sync through it:
/// <code>
/// { "settings": { "&lt;app id&gt;": { "version": "…", "shared": { … }, "systems": { "windows": { … } } } } }
/// </code>
/// "shared" travels to every PC; each part under "systems" only to PCs of that kind of system.
/// </summary>
public sealed class SettingsFile
{
    internal const string Area = "settings";

    private static readonly JsonElement NoPart = JsonSerializer.Deserialize<JsonElement>("{}");

    private SettingsFile(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
    {
        Shared = shared;
        System = system;
    }

    /// <summary>The app's values for every PC; empty when the file holds none for it.</summary>
    public IReadOnlyDictionary<string, JsonElement> Shared { get; }

    /// <summary>The app's values for PCs of this kind of system.</summary>
    public IReadOnlyDictionary<string, JsonElement> System { get; }

    /// <summary>This kind of system's name in the file.</summary>
    internal static string SystemName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>The file in <paramref name="folder"/>; every app has its section in the same one.</summary>
    public static string PathFor(string folder, string appId) => Path.Combine(folder, "settings-sync.json");

    /// <summary>The app's part of the file; null when it is not JSON or not in this shape.</summary>
    public static SettingsFile? Parse(string json, string appId)
    {
        try
        {
            var section = Part(Part(JsonSerializer.Deserialize<JsonElement>(json), Area), appId);
            return Part(section, "shared") is { ValueKind: JsonValueKind.Object } shared
                && Part(Part(section, "systems"), SystemName) is { ValueKind: JsonValueKind.Object } system
                ? new SettingsFile(Values(shared), Values(system))
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The named part of an object, an empty one where it is missing; null when there is no object to look in.</summary>
    private static JsonElement? Part(JsonElement? parent, string name) =>
        parent is not { ValueKind: JsonValueKind.Object } found ? null
        : found.TryGetProperty(name, out var part) ? part : NoPart;

    private static Dictionary<string, JsonElement> Values(JsonElement part)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in part.EnumerateObject())
            values[property.Name] = property.Value;
        return values;
    }
}
