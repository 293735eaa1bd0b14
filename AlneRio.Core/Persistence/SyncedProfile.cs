using System.Text.Json;
using AlneRio.Core.Domain;

namespace AlneRio.Core.Persistence;

/// <summary>
/// A profile as the sync folder carries it between PCs, or the tombstone of one that a PC deleted.
/// </summary>
/// <remarks>
/// What travels is the profile's settings: its name, mode, durability, verification, online-only,
/// metadata and hidden-file policies, exclusion rules, safety thresholds and schedule; and its folder
/// paths, which a PC takes only where they exist on it, since the same path on another PC may be
/// nothing or something else. The rest belongs to each PC: the volumes its folders are on, the run
/// history, when its schedule started over, when it last changed and whether it awaits its folders.
/// </remarks>
public sealed class SyncedProfile
{
    /// <summary>The profile as the folder has it, of which only the travelling fields count; null for a tombstone.</summary>
    private readonly SyncProfile? _settings;

    internal SyncedProfile(Guid id, SyncProfile? settings)
    {
        Id = id;
        _settings = settings;
    }

    public Guid Id { get; }

    public bool IsDeleted => _settings is null;

    /// <summary>
    /// <paramref name="current"/> with the synced settings applied and what is this PC's own kept;
    /// <paramref name="current"/> itself when that changes nothing, and a new profile when there is
    /// none yet. A new profile whose folders are not on this PC awaits them there.
    /// </summary>
    /// <param name="rulesForNewProfile">The rules a new profile starts with when it arrives with none.</param>
    public SyncProfile AppliedTo(SyncProfile? current, DateTimeOffset now, List<ExclusionRule>? rulesForNewProfile = null)
    {
        var synced = _settings ?? throw new InvalidOperationException("A deleted profile has nothing to apply.");
        var next = current?.Clone() ?? new SyncProfile { Id = Id };
        next.Name = synced.Name;
        next.Mode = synced.Mode;
        next.Durability = synced.Durability;
        next.Verification = synced.Verification;
        next.OnlineOnlyFiles = synced.OnlineOnlyFiles;
        next.MetadataPolicy = synced.MetadataPolicy;
        next.HiddenFilePolicy = synced.HiddenFilePolicy;
        next.SafetyThresholds = synced.SafetyThresholds;
        next.ExclusionRules = current is null && synced.ExclusionRules.Count == 0 && rulesForNewProfile is not null
            ? rulesForNewProfile
            : synced.ExclusionRules.Select(rule => rule.Clone()).ToList();
        // A schedule that is new here counts from now, so it does not make up for runs before it came.
        if (current is null || current.Schedule with { Since = null } != synced.Schedule with { Since = null })
            next.Schedule = synced.Schedule with { Since = now };
        // A volume read for the old folder says nothing about the new one.
        if (synced.SourcePath != next.SourcePath && Directory.Exists(synced.SourcePath))
            (next.SourcePath, next.SourceVolume) = (synced.SourcePath, null);
        if (synced.DestinationPath != next.DestinationPath && Directory.Exists(synced.DestinationPath))
            (next.DestinationPath, next.DestinationVolume) = (synced.DestinationPath, null);
        if (current is null)
        {
            next.AwaitsLocalFolders = next.SourcePath.Length == 0 || next.DestinationPath.Length == 0;
        }
        else if (next.AwaitsLocalFolders && !next.NeedsFoldersHere)
        {
            // Its folders have turned up here: it can run from now on, as when they are chosen in the editor.
            next.AwaitsLocalFolders = false;
            next.Schedule = next.Schedule with { Since = now };
        }
        else if (Same(next, current))
        {
            return current;
        }
        next.ModifiedAt = now;
        return next;
    }

    /// <summary>Whether two profiles hold the same in every stored field.</summary>
    private static bool Same(SyncProfile one, SyncProfile other) =>
        JsonSerializer.Serialize(one, JsonProfileStore.Options) == JsonSerializer.Serialize(other, JsonProfileStore.Options);
}
