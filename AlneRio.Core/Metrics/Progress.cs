using AlneRio.Core.Domain;

namespace AlneRio.Core.Metrics;

/// <summary>Where the scan of one side stands; a new snapshot each report.</summary>
public sealed record ScanProgress(EndpointRole Role, long ItemsFound, long DirectoriesScanned, RelativePath? CurrentRelativePath);

/// <summary>
/// Where a run stands, as one immutable snapshot; each report is a new instance, so a view never
/// sees one change under it. A new instance is the empty state before a run reports.
/// </summary>
public sealed class TransferProgress
{
    public SyncPhase Phase { get; init; }
    /// <summary>What is being done, when the phase's name alone would not say it.</summary>
    public string? CurrentOperation { get; init; }
    /// <summary>From 0 to 1.</summary>
    public double FractionComplete { get; init; }
    public string AccessibilityDescription { get; init; } = "";
    public long BytesTransferred { get; init; }
    public long TotalBytesPlanned { get; init; }
    public long RemainingBytes => Math.Max(0, TotalBytesPlanned - BytesTransferred);
    /// <summary>Null until the rate has settled enough to estimate.</summary>
    public double? EstimatedSecondsRemaining { get; init; }
    public double SmoothedBytesPerSecond { get; init; }
    public double AverageBytesPerSecond { get; init; }
    public double PeakBytesPerSecond { get; init; }
    public double ElapsedSeconds { get; init; }
    public int FilesCompleted { get; init; }
    public int TotalFilesPlanned { get; init; }
    public int RemainingFiles => Math.Max(0, TotalFilesPlanned - FilesCompleted - FilesFailed);
    public int FilesSkipped { get; init; }
    public int FilesFailed { get; init; }
    public int DirectoriesCreated { get; init; }
    public int ItemsArchived { get; init; }
    /// <summary>Files being copied right now: one at a time, so 1 while a copy runs.</summary>
    public int ActiveCopyCount { get; init; }
    /// <summary>The file being copied, with '/' between its parts.</summary>
    public string? CurrentRelativePath { get; init; }
    public long CurrentFileSize { get; init; }
    public long CurrentFileBytesTransferred { get; init; }
    public double CurrentFileFraction => CurrentFileSize > 0 ? Math.Min(1, (double)CurrentFileBytesTransferred / CurrentFileSize) : 0;
}
