using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlneRio.Core.Syncing;

/// <summary>Puts one app's values into a <see cref="SettingsFile"/>'s text, leaving the other apps' sections and the other systems' parts as they were.</summary>
internal static class SettingsSection
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <param name="existing">The file's text, which <see cref="SettingsFile.Parse"/> has read; null for no file.</param>
    public static string Merged(string? existing, string appId, string version,
        (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) values)
    {
        var root = existing is null ? new JsonObject() : JsonNode.Parse(existing)!.AsObject();
        var section = Part(Part(root, SettingsFile.Area), appId);
        // Set in place, so keys keep their order and an unchanged file comes out as the same text.
        section["version"] = version;
        section["shared"] = new JsonObject(values.Shared);
        Part(section, "systems")[SettingsFile.SystemName] = new JsonObject(values.System);
        return root.ToJsonString(Indented);
    }

    private static JsonObject Part(JsonObject parent, string name)
    {
        if (parent[name] is not JsonObject part)
            parent[name] = part = new JsonObject();
        return part;
    }
}
