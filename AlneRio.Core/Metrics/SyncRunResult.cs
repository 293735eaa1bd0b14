using AlneRio.Core.Domain;

namespace AlneRio.Core.Metrics;

/// <summary>What a run did, as its completion view, its log and the profile record it.</summary>
public sealed class SyncRunResult
{
    /// <summary>The run's id, as the caller gave it; its log is found by it.</summary>
    public Guid Id { get; init; }
    public Guid ProfileId { get; init; }
    public SyncRunOutcome Outcome { get; init; }
    public bool Succeeded => Outcome.IsSuccessful();
    /// <summary>The run in one line.</summary>
    public string Headline { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    public double DurationSeconds => (FinishedAt - StartedAt).TotalSeconds;
    public long BytesTransferred { get; init; }
    public int TotalFilesTransferred => FilesCopied + FilesUpdated;
    public int FilesCopied { get; init; }
    public int FilesUpdated { get; init; }
    /// <summary>Files the plan left out by a policy, or as too large for the destination.</summary>
    public int FilesSkipped { get; init; }
    public int FilesFailed { get; init; }
    public int DirectoriesCreated { get; init; }
    public int ItemsArchived { get; init; }
    public double AverageBytesPerSecond => DurationSeconds > 0 ? BytesTransferred / DurationSeconds : 0;
    public double PeakBytesPerSecond { get; init; }
    public DurabilitySummary Durability { get; init; } = new();
    public VerificationMode Verification { get; init; }
    /// <summary>Files read back whose SHA-256 matched the source's.</summary>
    public int FilesVerified { get; init; }
    public int VerificationFailures { get; init; }
    public IReadOnlyList<RunError> Errors { get; init; } = [];
    public IReadOnlyList<SyncWarning> Warnings { get; init; } = [];
}

/// <summary>How surely the run's files reached the disk.</summary>
public sealed class DurabilitySummary
{
    public DurabilityMode Mode { get; init; }
    /// <summary>Files flushed to the disk before they took their name.</summary>
    public int FilesDurablyCommitted { get; init; }
    /// <summary>Files left to the system's cache, as Fast asks.</summary>
    public int FilesWrittenFastMode { get; init; }
    /// <summary>Files that took their name after a flush that failed.</summary>
    public int FilesUncertainDurability { get; init; }
    public int FileFlushFailures { get; init; }
    public int DirectoryFlushFailures { get; init; }
    /// <summary>Flushes of files and folders that succeeded.</summary>
    public int FlushCount { get; init; }
    public double AverageFlushSeconds { get; init; }
    /// <summary>Files that took their real name in this run.</summary>
    public int CommittedFileCount { get; init; }
    public bool IsFullyDurable => Mode != DurabilityMode.Fast && CommittedFileCount > 0 && FilesDurablyCommitted == CommittedFileCount;
    /// <summary>Folder flushes the file system had no way to do.</summary>
    public int FlushUnsupportedCount { get; init; }
}
