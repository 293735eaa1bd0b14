using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Core;

/// <summary>
/// One run of a plan: the archive moves first (what Mirror takes away, and what is in the way),
/// then the new folders, then the files, each through a partial file that takes its real name
/// only once it is complete.
/// </summary>
internal sealed class Transfer
{
    // The attributes a copy carries; the rest (compression, cloud state, reparse data) belong to the disk.
    private const FileAttributes CopiedAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System
        | FileAttributes.Archive | FileAttributes.NotContentIndexed;

    private readonly IFileSystem _fileSystem;
    private readonly RunLogStore _logStore;
    private readonly SyncPlan _plan;
    private readonly SyncProfile _profile;
    private readonly Guid _runId;
    private readonly string _runTag;
    /// <summary>This run's folder in the staging folder, when its partial files are written there.</summary>
    private readonly string? _stagingRun;
    private readonly Action<TransferProgress> _progress;
    private readonly CancellationToken _token;
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<RunError> _errors = [];
    private readonly List<SyncWarning> _warnings;
    private readonly int _filesPlanned, _filesSkipped;
    /// <summary>The files whose current version Mirror archives just before their update replaces it.</summary>
    private readonly HashSet<string> _replaced;

    private int _copied, _updated, _failed, _foldersCreated, _archived, _verified, _verificationFailures;
    private int _durable, _fast, _uncertain, _fileFlushFailures, _directoryFlushFailures, _flushes, _flushUnsupported, _committed;
    private double _flushSeconds;
    private long _bytes, _committedBytes;
    private bool _cancelled;
    private string? _archiveRun, _partial;

    private SyncPhase _phase;
    private string? _operation;
    private RelativePath? _current;
    private long _currentSize, _currentDone;
    private TimeSpan? _reportedAt;
    private long _reportedBytes;
    private double _smoothedRate, _peakRate;

    public Transfer(IFileSystem fileSystem, RunLogStore logStore, SyncPlan plan, SyncProfile profile, Guid runId, string profileStaging,
        Action<TransferProgress> progress, CancellationToken token)
    {
        _fileSystem = fileSystem;
        _logStore = logStore;
        _plan = plan;
        _profile = profile;
        _runId = runId;
        _runTag = PartialFileNaming.RunTag(runId);
        _stagingRun = plan.StagingFolder is null ? null : Path.Combine(profileStaging, _runTag);
        _progress = progress;
        _token = token;
        _warnings = [.. plan.Warnings];
        _filesPlanned = plan.Summary.FilesToCopy + plan.Summary.FilesToUpdate;
        _filesSkipped = plan.Actions.Count(action => action.Type is SyncActionType.Skipped or SyncActionType.TooLarge && !action.IsFolder);
        var updated = plan.Actions.Where(action => action.Type == SyncActionType.UpdateSession).Select(action => action.RelativePath.Value);
        _replaced = plan.DestructiveActions.Select(action => action.RelativePath.Value).Intersect(updated, PathRules.Comparer).ToHashSet(PathRules.Comparer);
    }

    public SyncRunResult Run()
    {
        var log = _logStore.Begin(_runId, _startedAt, _profile, _plan);
        try
        {
            Enter(SyncPhase.Preparing);
            foreach (var root in new[] { _plan.SourceRoot, _plan.DestinationRoot })
                if (!_fileSystem.IsDirectory(root))
                    throw new SyncException(new SyncError.EndpointNotFound(root));
            ArchiveWhatLeaves();

            Enter(SyncPhase.CreatingFolders);
            foreach (var action in _plan.Actions.Where(action => action.Type == SyncActionType.CreateFolder))
            {
                _token.ThrowIfCancellationRequested();
                Attempt(action.RelativePath, "FolderFailed", () =>
                {
                    _fileSystem.CreateDirectory(action.RelativePath.Under(_plan.DestinationRoot));
                    _foldersCreated++;
                });
                Report();
            }

            Enter(SyncPhase.TransferringFiles);
            foreach (var action in _plan.Actions.Where(action => action.Type is SyncActionType.AddSession or SyncActionType.UpdateSession))
            {
                _token.ThrowIfCancellationRequested();
                CopyFile(action);
            }
            _current = null;
            Enter(SyncPhase.FinalizingFiles);
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
            _cancelled = true;
            // The half-written file is removed, so only what took its real name stays counted.
            _bytes = _committedBytes;
        }
        catch (Exception exception)
        {
            CleanUp();
            _logStore.Stopped(log, exception.Message);
            throw;
        }
        CleanUp();

        Enter(SyncPhase.WritingLog);
        var result = Result();
        _logStore.End(log, result);
        Report(force: true);
        return result;
    }

    /// <summary>
    /// Moves into this run's archive folder what Mirror takes away: files one by one, then each
    /// folder, deepest first, which is kept (empty) in the archive and leaves the destination once
    /// emptied. The versions that updates replace go later, each just before its update.
    /// </summary>
    private void ArchiveWhatLeaves()
    {
        var leaving = _plan.DestructiveActions.Where(action => !_replaced.Contains(action.RelativePath.Value)).ToList();
        if (leaving.Count == 0)
            return;
        _operation = Strings.Progress_Archiving;
        try
        {
            foreach (var action in leaving.Where(action => !action.IsFolder))
            {
                _token.ThrowIfCancellationRequested();
                Attempt(action.RelativePath, "ArchiveFailed", () => ArchiveFile(action.RelativePath));
                Report();
            }
            foreach (var action in leaving.Where(action => action.IsFolder).Reverse())
            {
                try
                {
                    _fileSystem.CreateDirectory(action.RelativePath.Under(ArchiveRun()));
                    // Not recursive: what came into the folder since the analysis stays where it is.
                    _fileSystem.DeleteDirectory(action.RelativePath.Under(_plan.DestinationRoot), recursive: false);
                    _archived++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _warnings.Add(new SyncWarning(WarningCategory.Archive, action.RelativePath, string.Format(CultureInfo.CurrentCulture, Strings.Warning_FolderKept, exception.Message)));
                }
            }
        }
        finally
        {
            _operation = null;
        }
    }

    private void CopyFile(SyncAction action)
    {
        var path = action.RelativePath;
        var source = path.Under(_plan.SourceRoot);
        var target = path.Under(_plan.DestinationRoot);
        (_current, _currentSize, _currentDone) = (path, action.DisplaySize, 0);
        Report();
        try
        {
            var original = _fileSystem.Entry(source);
            if (original is null)
            {
                _errors.Add(new RunError("SourceMissing", path, Strings.Error_SourceMissing));
                _failed++;
                return;
            }
            // In the staging folder the partial file sits at the same path below the run's folder.
            var partialFolder = Path.GetDirectoryName(path.Under(_stagingRun ?? _plan.DestinationRoot))!;
            var partial = Path.Combine(partialFolder, PartialFileNaming.PartialName(path.Name, _runTag));
            if (_stagingRun is not null)
                _fileSystem.CreateDirectory(partialFolder);
            _partial = partial;
            var (hash, flushed) = Write(source, partial);
            if (hash is not null && !Matches(partial, hash))
            {
                // A copy that differs from its source never takes the real name.
                _errors.Add(new RunError("VerificationFailed", path, Strings.Error_VerificationFailed));
                _verificationFailures++;
                _failed++;
                _bytes -= _currentDone;
                return;
            }
            if (hash is not null)
                _verified++;
            KeepMetadata(path, () => _fileSystem.SetTimes(partial, Extended && HasCreationTime ? original.CreationTimeUtc : null, original.LastWriteTimeUtc));

            if (_replaced.Contains(path.Value))
                ArchiveFile(path);
            // Windows replaces no read-only file; the copy brings its own attributes.
            else if (_fileSystem.Entry(target) is { } old && old.Attributes.HasFlag(FileAttributes.ReadOnly))
                _fileSystem.SetAttributes(target, old.Attributes & ~FileAttributes.ReadOnly);
            _fileSystem.Move(partial, target, overwrite: true);
            _partial = null;
            Committed(target, flushed);

            if (Extended && OperatingSystem.IsWindows())
            {
                var kept = original.Attributes & CopiedAttributes;
                KeepMetadata(path, () => _fileSystem.SetAttributes(target, kept == 0 ? FileAttributes.Normal : kept));
            }
            if (action.Type == SyncActionType.AddSession)
                _copied++;
            else
                _updated++;
            _committedBytes += _currentDone;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _errors.Add(new RunError("CopyFailed", path, exception.Message));
            _failed++;
            // What a failed file had moved no longer counts as done.
            _bytes -= _currentDone;
        }
        finally
        {
            DeletePartial();
            Report();
        }
    }

    /// <summary>Copies <paramref name="source"/> into <paramref name="partial"/>, hashing as it reads when asked, and flushing as the mode asks.</summary>
    private (byte[]? Hash, bool Flushed) Write(string source, string partial)
    {
        using var hash = _profile.Verification == VerificationMode.Sha256 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        using var input = _fileSystem.OpenRead(source);
        using var output = _fileSystem.Create(partial);
        var buffer = new byte[1 << 20];
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            _token.ThrowIfCancellationRequested();
            output.Write(buffer, 0, read);
            hash?.AppendData(buffer, 0, read);
            _bytes += read;
            _currentDone += read;
            Report();
        }
        var flushed = _profile.Durability != DurabilityMode.Fast && Flush(partial, () => _fileSystem.FlushToDisk(output), folder: false);
        return (hash?.GetHashAndReset(), flushed);
    }

    /// <summary>Counts a file that took its real name; Maximum also flushes the folder that now names it.</summary>
    private void Committed(string target, bool flushed)
    {
        _committed++;
        if (_profile.Durability == DurabilityMode.Fast)
            _fast++;
        else if (!flushed)
            _uncertain++;
        else if (_profile.Durability == DurabilityMode.Balanced)
            _durable++;
        else
        {
            var folder = Path.GetDirectoryName(target)!;
            var supported = true;
            Flush(folder, () => supported = _fileSystem.FlushDirectory(folder), folder: true);
            if (!supported)
                _flushUnsupported++;
            _durable++;
        }
    }

    /// <summary>
    /// Runs one flush and counts it. A failure is counted; Maximum stops the run for it, Balanced
    /// goes on with the file's durability uncertain.
    /// </summary>
    private bool Flush(string path, Action flush, bool folder)
    {
        var started = _clock.Elapsed;
        try
        {
            flush();
            _flushes++;
            _flushSeconds += (_clock.Elapsed - started).TotalSeconds;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (folder)
                _directoryFlushFailures++;
            else
                _fileFlushFailures++;
            var message = string.Format(CultureInfo.CurrentCulture, Strings.Error_FlushFailed, path, exception.Message);
            if (_profile.Durability == DurabilityMode.Maximum)
                throw new DurabilityException(new RunError("FlushFailed", _current, message));
            _warnings.Add(new SyncWarning(WarningCategory.Durability, _current, message));
            return false;
        }
    }

    private bool Extended => _profile.MetadataPolicy != MetadataPolicy.Basic;

    /// <summary>Only Windows and macOS keep a creation time that can be set.</summary>
    private static bool HasCreationTime => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>A time or attribute that can't be kept is a warning, and an error under Strict.</summary>
    private void KeepMetadata(RelativePath path, Action keep)
    {
        try
        {
            keep();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var message = string.Format(CultureInfo.CurrentCulture, Strings.Error_Metadata, exception.Message);
            if (_profile.MetadataPolicy == MetadataPolicy.Strict)
                _errors.Add(new RunError("MetadataFailed", path, message));
            else
                _warnings.Add(new SyncWarning(WarningCategory.Metadata, path, message));
        }
    }

    /// <summary>Moves a destination file into this run's archive folder, at its own path there.</summary>
    private void ArchiveFile(RelativePath path)
    {
        var archived = path.Under(ArchiveRun());
        _fileSystem.CreateDirectory(Path.GetDirectoryName(archived)!);
        _fileSystem.Move(path.Under(_plan.DestinationRoot), archived, overwrite: false);
        _archived++;
    }

    /// <summary>This run's folder in the archive, named by its local start time; made when first needed.</summary>
    private string ArchiveRun()
    {
        if (_archiveRun is not null)
            return _archiveRun;
        var name = Path.Combine(_plan.DestinationRoot, TreeScanner.ArchiveFolderName, _startedAt.ToLocalTime().ToString(RunLogStore.TimeFormat, CultureInfo.InvariantCulture));
        var folder = name;
        for (var n = 2; _fileSystem.IsDirectory(folder); n++)
            folder = $"{name} ({n})";
        _fileSystem.CreateDirectory(folder);
        return _archiveRun = folder;
    }

    /// <summary>Does one step for an item; a failure is the item's error, and the run goes on.</summary>
    private void Attempt(RelativePath path, string code, Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _errors.Add(new RunError(code, path, exception.Message));
        }
    }

    private void DeletePartial()
    {
        if (_partial is null)
            return;
        try
        {
            _fileSystem.DeleteFile(_partial);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // What can't be removed now, the next analysis finds as a leftover.
        }
        _partial = null;
    }

    /// <summary>Removes the current partial file and this run's staging folder, however the run ends.</summary>
    private void CleanUp()
    {
        DeletePartial();
        try
        {
            if (_stagingRun is not null && _fileSystem.IsDirectory(_stagingRun))
                _fileSystem.DeleteDirectory(_stagingRun, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Reads the written file back and compares its SHA-256 with the one taken from the source as it was copied.</summary>
    private bool Matches(string written, byte[] sourceHash)
    {
        using var stream = _fileSystem.OpenRead(written);
        return SHA256.HashData(stream).AsSpan().SequenceEqual(sourceHash);
    }

    private void Enter(SyncPhase phase)
    {
        _phase = phase;
        Report(force: true);
    }

    /// <summary>Reports a snapshot: at most ten a second, and always when forced (a phase begins, the run ends).</summary>
    private void Report(bool force = false)
    {
        var now = _clock.Elapsed;
        var interval = _reportedAt is { } last ? (now - last).TotalSeconds : double.PositiveInfinity;
        if (!force && interval < 0.1)
            return;
        // Rates are measured over intervals of a tenth of a second or more, so a forced report does not spike them.
        if (interval >= 0.1)
        {
            if (_reportedAt is not null)
            {
                var rate = Math.Max(0, (_bytes - _reportedBytes) / interval);
                _smoothedRate = _smoothedRate == 0 ? rate : 0.7 * _smoothedRate + 0.3 * rate;
                _peakRate = Math.Max(_peakRate, _smoothedRate);
            }
            (_reportedAt, _reportedBytes) = (now, _bytes);
        }

        var total = _plan.Summary.BytesToTransfer;
        var files = _copied + _updated;
        var fraction = _phase >= SyncPhase.FinalizingFiles && !_cancelled ? 1
            : total > 0 ? Math.Min(1, (double)_bytes / total)
            : _filesPlanned > 0 ? (double)(files + _failed) / _filesPlanned : 0;
        var elapsed = now.TotalSeconds;
        var remaining = Math.Max(0, total - _bytes);
        _progress(new TransferProgress
        {
            Phase = _phase,
            CurrentOperation = _operation,
            FractionComplete = fraction,
            AccessibilityDescription = string.Format(CultureInfo.CurrentCulture, Strings.Progress_Spoken, fraction, files, _filesPlanned,
                ByteFormatter.Format(_bytes), ByteFormatter.Format(total)),
            BytesTransferred = _bytes,
            TotalBytesPlanned = total,
            EstimatedSecondsRemaining = remaining == 0 ? 0 : elapsed >= 1 && _smoothedRate > 0 ? remaining / _smoothedRate : null,
            SmoothedBytesPerSecond = _smoothedRate,
            AverageBytesPerSecond = elapsed > 0 ? _bytes / elapsed : 0,
            PeakBytesPerSecond = _peakRate,
            ElapsedSeconds = elapsed,
            FilesCompleted = files,
            TotalFilesPlanned = _filesPlanned,
            FilesSkipped = _filesSkipped,
            FilesFailed = _failed,
            DirectoriesCreated = _foldersCreated,
            ItemsArchived = _archived,
            ActiveCopyCount = _current is null ? 0 : 1,
            CurrentRelativePath = _current?.Value,
            CurrentFileSize = _currentSize,
            CurrentFileBytesTransferred = _currentDone,
        });
    }

    private SyncRunResult Result()
    {
        var outcome = _cancelled ? SyncRunOutcome.Cancelled
            : _errors.Count > 0 ? SyncRunOutcome.Failed
            : _warnings.Count > 0 ? SyncRunOutcome.SucceededWithWarnings
            : SyncRunOutcome.Succeeded;
        var headline = outcome switch
        {
            SyncRunOutcome.Cancelled => string.Format(CultureInfo.CurrentCulture, Strings.Result_HeadlineCancelled, _copied + _updated, _filesPlanned),
            SyncRunOutcome.Failed => string.Format(CultureInfo.CurrentCulture, Strings.Result_HeadlineErrors, _errors.Count, _copied, _updated, _archived),
            _ => string.Format(CultureInfo.CurrentCulture, Strings.Result_Headline, _copied, _updated, _archived, ByteFormatter.Format(_committedBytes)),
        };
        return new SyncRunResult
        {
            Id = _runId,
            ProfileId = _profile.Id,
            Outcome = outcome,
            Headline = headline,
            StartedAt = _startedAt,
            FinishedAt = DateTimeOffset.Now,
            BytesTransferred = _committedBytes,
            FilesCopied = _copied,
            FilesUpdated = _updated,
            FilesSkipped = _filesSkipped,
            FilesFailed = _failed,
            DirectoriesCreated = _foldersCreated,
            ItemsArchived = _archived,
            PeakBytesPerSecond = _peakRate,
            Durability = new DurabilitySummary
            {
                Mode = _profile.Durability,
                FilesDurablyCommitted = _durable,
                FilesWrittenFastMode = _fast,
                FilesUncertainDurability = _uncertain,
                FileFlushFailures = _fileFlushFailures,
                DirectoryFlushFailures = _directoryFlushFailures,
                FlushCount = _flushes,
                AverageFlushSeconds = _flushes > 0 ? _flushSeconds / _flushes : 0,
                CommittedFileCount = _committed,
                FlushUnsupportedCount = _flushUnsupported,
            },
            Verification = _profile.Verification,
            FilesVerified = _verified,
            VerificationFailures = _verificationFailures,
            Errors = _errors,
            Warnings = _warnings,
        };
    }
}
