using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>The profiles as one JSON array in a file of their own, profiles.json in the settings folder.</summary>
public sealed class JsonProfileStore(string path) : IProfileStore
{
    /// <summary>
    /// How a profile is written, here and in the synced settings alike: names in snake_case and enum
    /// values as their <see cref="SyncedProfiles.Word"/>, never as numbers that an enum's order decides.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false) },
        // What a profile works out from its fields (ValidationProblems, NeedsFoldersHere...) is not stored.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                type =>
                {
                    foreach (var property in type.Properties.Where(property => property.Set is null).ToList())
                        type.Properties.Remove(property);
                },
            },
        },
        // A null or a missing rule value fails the entry here rather than whoever uses the profile later.
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        WriteIndented = true,
    };

    /// <summary>Whether the last load gave ids to entries that had none; saving keeps those ids across restarts.</summary>
    public bool LoadedProfilesWithoutIds { get; private set; }

    /// <summary>The saved profiles; none before the first save.</summary>
    public IEnumerable<SyncProfile> LoadAll()
    {
        if (!File.Exists(path))
            return [];
        var entries = JsonNode.Parse(File.ReadAllText(path))?.AsArray()
            ?? throw new JsonException($"{path} holds no list of profiles.");
        // An entry without an id gets a new one from SyncProfile itself.
        LoadedProfilesWithoutIds = entries.Any(entry => entry?["id"] is null);
        return entries.Select(entry => entry.Deserialize<SyncProfile>(Options)
            ?? throw new JsonException($"{path} holds an empty profile.")).ToList();
    }

    public void Save(IReadOnlyList<SyncProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        AtomicFile.Write(path, JsonSerializer.Serialize(profiles, Options));
        LoadedProfilesWithoutIds = false;
    }
}
