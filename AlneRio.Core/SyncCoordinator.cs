using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Planning;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Core;

/// <summary>
/// Analyses a profile into a plan and carries a confirmed plan out. Partial files are written in
/// <paramref name="staging"/> (below a folder per profile and per run) when it lies on the
/// destination's drive, so that a rename puts them in place; elsewhere they are written beside the
/// files they become.
/// </summary>
public sealed class SyncCoordinator(IFileSystem fileSystem, RunLogStore logStore, string staging)
{
    /// <summary>
    /// Reads both sides and plans the run; nothing on either side is written. Reports the phases
    /// CollectingSource, CollectingDestination, Comparing and SafetyCheck, and the scan's progress.
    /// </summary>
    /// <exception cref="SyncException">A folder or its drive is missing, or went away during the scan.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="token"/> was cancelled.</exception>
    public Task<AnalysisOutcome> AnalyzeAsync(SyncProfile profile, Action<ScanProgress> progress, Action<SyncPhase> phase, CancellationToken token) =>
        Task.Run(() => Analyze(profile, progress, phase, token), token);

    /// <summary>
    /// Carries out the analysed plan. A cancelled run returns a result that says so; a file that
    /// fails is an error in the result and the others go on.
    /// </summary>
    /// <exception cref="InvalidOperationException">The confirmation does not satisfy the analysis's decision.</exception>
    /// <exception cref="DurabilityException">A flush that Maximum durability needs failed.</exception>
    public Task<SyncRunResult> ExecuteAsync(AnalysisOutcome analysis, SyncProfile profile, Confirmation confirmation, Guid runId,
        Action<TransferProgress> progress, CancellationToken token)
    {
        if (!confirmation.IsSatisfying(analysis.Decision))
            throw new InvalidOperationException(Strings.Error_NotConfirmed);
        // Not handed the token: a run cancelled before it starts still returns its result and its log.
        return Task.Run(() => new Transfer(fileSystem, logStore, analysis.Plan, profile, runId, ProfileStaging(profile.Id), progress, token).Run());
    }

    private AnalysisOutcome Analyze(SyncProfile profile, Action<ScanProgress> progress, Action<SyncPhase> phase, CancellationToken token)
    {
        phase(SyncPhase.CollectingSource);
        // Both ends are found first, so a missing drive is told before a long scan.
        var (sourceRoot, sourceVolume) = Reach(profile.SourcePath, profile.SourceVolume);
        var (destinationRoot, destinationVolume) = Reach(profile.DestinationPath, profile.DestinationVolume);
        var scanner = new TreeScanner(fileSystem, profile, progress, token);
        var source = scanner.Scan(sourceRoot, EndpointRole.Source);

        phase(SyncPhase.CollectingDestination);
        var destination = scanner.Scan(destinationRoot, EndpointRole.Destination);

        phase(SyncPhase.Comparing);
        var warnings = source.Warnings.Concat(destination.Warnings).ToList();
        var actions = PlanBuilder.Compare(profile.Mode, source, destination, destinationVolume.Identity.DriveFormat, warnings);
        var plan = new SyncPlan(profile.Id, sourceRoot, destinationRoot, actions, warnings)
        {
            DestinationFreeBytes = destinationVolume.FreeBytes,
            DestinationConfirmed = profile.DestinationVolume?.Compare(destinationVolume.Identity) == VolumeIdentity.MatchResult.Identical,
            StagingFolder = IsOnVolume(staging, destinationVolume) ? staging : null,
        };

        phase(SyncPhase.SafetyCheck);
        var destinationItems = destination.Entries.Count(entry => entry.LeftOut is null);
        var decision = SafetyGate.Decide(profile, plan, destinationItems, destinationVolume.Identity, fileSystem.CanWrite(destinationRoot));
        return new AnalysisOutcome
        {
            Plan = plan,
            Decision = decision,
            RefreshedSourcePath = sourceRoot == profile.SourcePath ? null : sourceRoot,
            RefreshedDestinationPath = destinationRoot == profile.DestinationPath ? null : destinationRoot,
            SourceVolume = sourceVolume.Identity,
            DestinationVolume = destinationVolume.Identity,
            PartialFiles = Leftovers(scanner, destination, destinationRoot, profile.Id),
        };
    }

    /// <summary>
    /// The partial files earlier runs left for a profile, found as an analysis finds them (at its
    /// destination and in its staging folder), without the rest of an analysis.
    /// </summary>
    /// <exception cref="SyncException">The destination or its drive is missing.</exception>
    public Task<PartialFileSummary> FindPartialFilesAsync(SyncProfile profile, CancellationToken token) => Task.Run(() =>
    {
        var (destinationRoot, _) = Reach(profile.DestinationPath, profile.DestinationVolume);
        var scanner = new TreeScanner(fileSystem, profile, _ => { }, token);
        return Leftovers(scanner, scanner.Scan(destinationRoot, EndpointRole.Destination), destinationRoot, profile.Id);
    }, token);

    /// <summary>Removes partial files, except those of the run going on now (<paramref name="activeRunTag"/>); returns the ones that stay.</summary>
    public IReadOnlyList<PartialFile> RemovePartialFiles(IEnumerable<PartialFile> files, string? activeRunTag) =>
        files.Where(file => !Removed(file, activeRunTag)).ToList();

    private bool Removed(PartialFile file, string? activeRunTag)
    {
        if (file.IsFromRun(activeRunTag))
            return false;
        try
        {
            fileSystem.DeleteFile(file.Path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private PartialFileSummary Leftovers(TreeScanner scanner, TreeScan destination, string destinationRoot, Guid profileId)
    {
        var partials = destination.Partials.Concat(scanner.StagedPartials(ProfileStaging(profileId), destinationRoot)).ToList();
        return partials.Count == 0 ? PartialFileSummary.Empty : new PartialFileSummary(partials);
    }

    /// <summary>Where a stored folder is now, and its drive; a missing one throws what is missing.</summary>
    private (string Path, VolumeInfo Volume) Reach(string path, VolumeIdentity? stored)
    {
        var located = new FolderLocator(fileSystem).Locate(path, stored);
        if (!fileSystem.IsDirectory(located.Path))
            throw new SyncException(located.Volume is null || stored?.Compare(located.Volume.Identity) == VolumeIdentity.MatchResult.Different
                ? new SyncError.VolumeNotMounted(path)
                : new SyncError.EndpointNotFound(located.Path));
        return (located.Path, located.Volume ?? fileSystem.VolumeInfo(located.Path));
    }

    /// <summary>Whether <paramref name="folder"/>, or the nearest folder above it that exists, lies on <paramref name="volume"/>.</summary>
    private bool IsOnVolume(string folder, VolumeInfo volume)
    {
        try
        {
            var existing = Path.GetFullPath(folder);
            while (!fileSystem.IsDirectory(existing))
                existing = Path.GetDirectoryName(existing) ?? throw new DirectoryNotFoundException(folder);
            return PathRules.Comparer.Equals(fileSystem.VolumeInfo(existing).Root, volume.Root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private string ProfileStaging(Guid profileId) => Path.Combine(staging, profileId.ToString("N"));

    /// <summary>An analysis's plan and verdict, and what it found out about the profile's folders.</summary>
    public sealed class AnalysisOutcome
    {
        public required SyncPlan Plan { get; init; }
        public required SafetyDecision Decision { get; init; }
        /// <summary>Where the source was found, when that is not where the profile had it.</summary>
        public string? RefreshedSourcePath { get; init; }
        public string? RefreshedDestinationPath { get; init; }
        /// <summary>The identities of the drives found now.</summary>
        public VolumeIdentity? SourceVolume { get; init; }
        public VolumeIdentity? DestinationVolume { get; init; }
        /// <summary>The partial files earlier runs left for the profile.</summary>
        public PartialFileSummary PartialFiles { get; init; } = PartialFileSummary.Empty;
    }

    /// <summary>What the person confirmed: the concerns they saw, and the word they typed, as typed.</summary>
    public sealed class Confirmation(IReadOnlySet<string> acknowledged, string reason)
    {
        /// <summary>Nothing acknowledged: enough only for a decision with no concerns.</summary>
        public static Confirmation None { get; } = new(new HashSet<string>(), "");

        /// <summary>Every concern acknowledged, and ARCHIVE typed where asked, trimmed and in any case, as the window accepts it.</summary>
        public bool IsSatisfying(SafetyDecision decision) =>
            decision.Concerns.All(concern => acknowledged.Contains(concern.Id))
            && (!decision.RequiresTypedConfirmation || string.Equals(reason.Trim(), "ARCHIVE", StringComparison.OrdinalIgnoreCase));
    }
}
