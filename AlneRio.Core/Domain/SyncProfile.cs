using AlneRio.Core.FileSystem;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>A source folder, a destination folder, and how one follows the other.</summary>
/// <remarks>Mutable and compared by reference: the model replaces a stored profile with an edited copy.</remarks>
public sealed class SyncProfile
{
    public SyncProfile() { }

    private SyncProfile(SyncProfile other)
    {
        Id = other.Id;
        Name = other.Name;
        Mode = other.Mode;
        Durability = other.Durability;
        Verification = other.Verification;
        OnlineOnlyFiles = other.OnlineOnlyFiles;
        MetadataPolicy = other.MetadataPolicy;
        HiddenFilePolicy = other.HiddenFilePolicy;
        // Rules are edited in place, so a copy gets rules of its own.
        ExclusionRules = other.ExclusionRules.Select(rule => rule.Clone()).ToList();
        SafetyThresholds = other.SafetyThresholds;
        Schedule = other.Schedule;
        SourcePath = other.SourcePath;
        DestinationPath = other.DestinationPath;
        SourceVolume = other.SourceVolume;
        DestinationVolume = other.DestinationVolume;
        ModifiedAt = other.ModifiedAt;
        LastAnalysisDate = other.LastAnalysisDate;
        LastSyncDate = other.LastSyncDate;
        LastResult = other.LastResult;
        LastBytesTransferred = other.LastBytesTransferred;
        LastFilesTransferred = other.LastFilesTransferred;
        LastRunId = other.LastRunId;
        AwaitsLocalFolders = other.AwaitsLocalFolders;
    }

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public SyncMode Mode { get; set; }
    public DurabilityMode Durability { get; set; } = DurabilityMode.Balanced;
    public VerificationMode Verification { get; set; }
    public OnlineOnlyPolicy OnlineOnlyFiles { get; set; }
    public MetadataPolicy MetadataPolicy { get; set; }
    public HiddenFilePolicy HiddenFilePolicy { get; set; }
    public List<ExclusionRule> ExclusionRules { get; set; } = [];
    public SafetyThresholds SafetyThresholds { get; set; } = new();
    public SyncSchedule Schedule { get; set; } = new();
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    public VolumeIdentity? SourceVolume { get; set; }
    public VolumeIdentity? DestinationVolume { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public DateTimeOffset? LastAnalysisDate { get; set; }
    public DateTimeOffset? LastSyncDate { get; set; }
    public SyncRunOutcome? LastResult { get; set; }
    public long? LastBytesTransferred { get; set; }
    public int? LastFilesTransferred { get; set; }
    public Guid? LastRunId { get; set; }

    /// <summary>Set when the profile came from another PC and its folders are not known here yet.</summary>
    public bool AwaitsLocalFolders { get; set; }

    /// <summary>Waits for its folders to be chosen on this PC before it can run here.</summary>
    public bool NeedsFoldersHere => AwaitsLocalFolders && (SourcePath.Length == 0 || DestinationPath.Length == 0);

    /// <summary>What stops the profile from running, as sentences to show; empty when it can run.</summary>
    public IReadOnlyList<string> ValidationProblems
    {
        get
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(Name))
                problems.Add(Strings.Profile_NameMissing);
            if (SourcePath.Length == 0)
                problems.Add(Strings.Profile_SourceMissing);
            if (DestinationPath.Length == 0)
                problems.Add(Strings.Profile_DestinationMissing);
            // Either inside the other would copy the copy into itself, or archive the source.
            else if (SourcePath.Length > 0 && (PathRules.IsSameOrInside(SourcePath, DestinationPath) || PathRules.IsSameOrInside(DestinationPath, SourcePath)))
                problems.Add(Strings.Profile_FoldersOverlap);
            if (ExclusionRules.Any(rule => rule.IsEnabled && string.IsNullOrWhiteSpace(rule.Value)))
                problems.Add(Strings.Profile_RuleEmpty);
            return problems;
        }
    }

    public bool IsRunnable => ValidationProblems.Count == 0;

    /// <summary>A copy to edit; its exclusion rules are its own.</summary>
    public SyncProfile Clone() => new(this);

    /// <summary>A new profile with the same settings under another name, and no run history.</summary>
    public SyncProfile Duplicated(string name) => new(this)
    {
        Id = Guid.NewGuid(),
        Name = name,
        ModifiedAt = DateTimeOffset.Now,
        LastAnalysisDate = null,
        LastSyncDate = null,
        LastResult = null,
        LastBytesTransferred = null,
        LastFilesTransferred = null,
        LastRunId = null,
    };
}

/// <summary>How much a Mirror run may archive before the typed confirmation is asked for.</summary>
public sealed record SafetyThresholds
{
    public int MaxItemsBeforeWarning { get; init; } = 1000;
    /// <summary>A share of the destination's items, 0.25 for a quarter.</summary>
    public double MaxFractionBeforeWarning { get; init; } = 0.25;
    public long MaxBytesBeforeWarning { get; init; } = 10L * 1024 * 1024 * 1024;
}
