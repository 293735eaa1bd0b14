using System.Text.Json;
using System.Text.Json.Nodes;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>The profile list as the sync folder holds it: the live profiles and the tombstones of deleted ones.</summary>
public static class SyncedProfiles
{
    /// <summary>What a PC keeps to itself (see <see cref="SyncedProfile"/>), as the entries name it.</summary>
    private static readonly string[] LocalFields = new[]
    {
        nameof(SyncProfile.SourceVolume), nameof(SyncProfile.DestinationVolume), nameof(SyncProfile.ModifiedAt),
        nameof(SyncProfile.LastAnalysisDate), nameof(SyncProfile.LastSyncDate), nameof(SyncProfile.LastResult),
        nameof(SyncProfile.LastBytesTransferred), nameof(SyncProfile.LastFilesTransferred), nameof(SyncProfile.LastRunId),
        nameof(SyncProfile.AwaitsLocalFolders),
    }.Select(JsonNamingPolicy.SnakeCaseLower.ConvertName).ToArray();

    private static readonly string Since = JsonNamingPolicy.SnakeCaseLower.ConvertName(nameof(SyncSchedule.Since));

    /// <summary>The word that stands for <paramref name="value"/> in the files: its name in snake_case, such as "on_drive_connection".</summary>
    public static string Word<T>(T value) where T : struct, Enum => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    /// <summary>The profiles' travelling fields, followed by { "id", "deleted": true } for each deleted id.</summary>
    public static JsonNode Export(IReadOnlyList<SyncProfile> profiles, IEnumerable<Guid> deletedIds)
    {
        var list = new JsonArray();
        foreach (var profile in profiles)
        {
            var entry = JsonSerializer.SerializeToNode(profile, JsonProfileStore.Options)!.AsObject();
            foreach (var field in LocalFields)
                entry.Remove(field);
            entry["schedule"]!.AsObject().Remove(Since);
            list.Add(entry);
        }
        foreach (var id in deletedIds)
            list.Add(new JsonObject { ["id"] = id, ["deleted"] = true });
        return list;
    }

    /// <summary>
    /// The entries of an exported list; null when it is no list. An entry without an id, or with
    /// settings that can't be read, is left out, so this PC keeps that profile as it has it.
    /// </summary>
    public static IReadOnlyList<SyncedProfile>? Read(JsonElement profiles)
    {
        if (profiles.ValueKind != JsonValueKind.Array)
            return null;
        var entries = new List<SyncedProfile>();
        foreach (var entry in profiles.EnumerateArray())
            if (Entry(entry) is { } read)
                entries.Add(read);
        return entries;
    }

    private static SyncedProfile? Entry(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.String || !id.TryGetGuid(out var guid))
            return null;
        if (entry.TryGetProperty("deleted", out var deleted) && deleted.ValueKind == JsonValueKind.True)
            return new SyncedProfile(guid, null);
        try
        {
            return new SyncedProfile(guid, entry.Deserialize<SyncProfile>(JsonProfileStore.Options)!);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
