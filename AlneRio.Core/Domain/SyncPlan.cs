using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>What an analysis found: every item with what a run would do to it. Nothing is done yet.</summary>
public sealed class SyncPlan
{
    internal SyncPlan(Guid profileId, string sourceRoot, string destinationRoot, IReadOnlyList<SyncAction> actions, IReadOnlyList<SyncWarning> warnings)
    {
        ProfileId = profileId;
        SourceRoot = sourceRoot;
        DestinationRoot = destinationRoot;
        Actions = actions;
        Warnings = warnings;
        Summary = new PlanSummary(actions);
    }

    public Guid ProfileId { get; }
    public string SourceRoot { get; }
    public string DestinationRoot { get; }
    public PlanSummary Summary { get; }
    public IReadOnlyList<SyncAction> Actions { get; }
    public IReadOnlyList<SyncWarning> Warnings { get; }

    /// <summary>What leaves its place at the destination: the moves into the archive.</summary>
    public IEnumerable<SyncAction> DestructiveActions => Actions.Where(action => action.Type == SyncActionType.ArchiveSession);

    /// <summary>The free space on the destination's drive when it was analysed.</summary>
    public long DestinationFreeBytes { get; internal init; }

    /// <summary>Whether the destination drive is the one stored with the profile.</summary>
    public bool DestinationConfirmed { get; internal init; }

    /// <summary>
    /// The folder partial files are written in before they take their place, when it lies on the
    /// destination's drive; null when they are written beside the files they become.
    /// </summary>
    public string? StagingFolder { get; internal init; }
}

/// <summary>The plan's totals.</summary>
public sealed class PlanSummary
{
    internal PlanSummary(IReadOnlyList<SyncAction> actions)
    {
        foreach (var action in actions)
        {
            switch (action.Type)
            {
                case SyncActionType.AddSession: FilesToCopy++; break;
                case SyncActionType.UpdateSession:
                    FilesToUpdate++;
                    // The new version is written whole beside the old one before it takes its place.
                    TemporaryBytes = Math.Max(TemporaryBytes, action.DisplaySize);
                    break;
                case SyncActionType.CreateFolder: FoldersToCreate++; break;
                case SyncActionType.ArchiveSession: ItemsToArchive++; BytesToArchive += action.DisplaySize; break;
            }
            if (action.Type is SyncActionType.AddSession or SyncActionType.UpdateSession)
            {
                BytesToTransfer += action.DisplaySize;
                if (action.OnlineOnly)
                {
                    FilesToDownload++;
                    BytesToDownload += action.DisplaySize;
                }
            }
            if (action.Type.IsExecutable())
                ExecutableActionCount++;
        }
    }

    public int FilesToCopy { get; }
    public int FilesToUpdate { get; }
    public int FoldersToCreate { get; }
    public int ItemsToArchive { get; }
    public long BytesToArchive { get; }
    /// <summary>What the run writes to the destination, and so the space it needs there.</summary>
    public long BytesToTransfer { get; }
    /// <summary>The most room a file takes twice for a while: the largest update, beside the version it replaces.</summary>
    public long TemporaryBytes { get; }
    /// <summary>Online-only files that reading them for the copy will download first.</summary>
    public int FilesToDownload { get; }
    public long BytesToDownload { get; }
    public int ExecutableActionCount { get; }
    public bool HasWork => ExecutableActionCount > 0;
}

/// <summary>One item of the plan.</summary>
/// <param name="DisplaySize">The file's size; 0 for folders, which show none.</param>
public sealed record SyncAction(SyncActionType Type, RelativePath RelativePath, long DisplaySize, ActionReason Reason)
{
    /// <summary>A cloud file that is only online, so reading it downloads it.</summary>
    internal bool OnlineOnly { get; init; }

    /// <summary>A folder rather than a file.</summary>
    internal bool IsFolder { get; init; }
}

/// <summary>Why the plan does what it does with an item, in a sentence to show.</summary>
public sealed record ActionReason(string DisplayText);

public enum SyncActionType
{
    /// <summary>A file the destination lacks is copied there.</summary>
    AddSession,
    /// <summary>A folder the destination lacks is copied with its content; the analysis lists its files one by one instead.</summary>
    AddFolder,
    /// <summary>A file that differs at the destination is replaced with the source's.</summary>
    UpdateSession,
    /// <summary>A folder's content is updated; the analysis lists its files one by one instead.</summary>
    UpdateFolder,
    Unchanged,
    CreateFolder,
    /// <summary>An item moves from the destination into its archive.</summary>
    ArchiveSession,
    /// <summary>An exclusion rule leaves the item out.</summary>
    Exclude,
    /// <summary>The file is larger than the destination's file system can hold.</summary>
    TooLarge,
    /// <summary>A policy leaves the item out: hidden, or only online.</summary>
    Skipped,
    /// <summary>The item can't be synchronised as it stands, and is left alone.</summary>
    Warning,
    /// <summary>The item could not be read.</summary>
    Error,
}

/// <summary>Extension methods, so both <c>SyncActionTypeText.DisplayName(t)</c> and <c>t.DisplayName()</c> read.</summary>
public static class SyncActionTypeText
{
    /// <summary>Whether a run changes something at the destination for this action.</summary>
    public static bool IsExecutable(this SyncActionType type) => type is SyncActionType.AddSession or SyncActionType.AddFolder
        or SyncActionType.UpdateSession or SyncActionType.UpdateFolder or SyncActionType.CreateFolder or SyncActionType.ArchiveSession;

    public static string DisplayName(this SyncActionType type) => type switch
    {
        SyncActionType.AddSession => Strings.Action_AddSession,
        SyncActionType.AddFolder => Strings.Action_AddFolder,
        SyncActionType.UpdateSession => Strings.Action_UpdateSession,
        SyncActionType.UpdateFolder => Strings.Action_UpdateFolder,
        SyncActionType.Unchanged => Strings.Action_Unchanged,
        SyncActionType.CreateFolder => Strings.Action_CreateFolder,
        SyncActionType.ArchiveSession => Strings.Action_ArchiveSession,
        SyncActionType.Exclude => Strings.Action_Exclude,
        SyncActionType.TooLarge => Strings.Action_TooLarge,
        SyncActionType.Skipped => Strings.Action_Skipped,
        SyncActionType.Warning => Strings.Action_Warning,
        _ => Strings.Action_Error,
    };
}

public enum WarningCategory { Access, Conflict, Metadata, Durability, Archive }

/// <summary>Something worth knowing that did not stop the work.</summary>
public sealed record SyncWarning(WarningCategory Category, RelativePath? RelativePath, string Message)
{
    public static string CategoryName(WarningCategory category) => category switch
    {
        WarningCategory.Conflict => Strings.Warning_Conflict,
        WarningCategory.Metadata => Strings.Warning_Metadata,
        WarningCategory.Durability => Strings.Warning_Durability,
        WarningCategory.Archive => Strings.Warning_Archive,
        _ => Strings.Warning_Access,
    };
}

/// <summary>An item a run could not do, with a short code for the log and the summary.</summary>
public sealed record RunError(string Code, RelativePath? RelativePath, string Message);
