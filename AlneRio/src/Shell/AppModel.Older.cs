using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Windows.Threading;
using AlneRio.Core;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Persistence;
using AlneRio.Core.Planning;
using AlneRio.Core.Recovery;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Shell;

/// <summary>
/// The store behind every screen: the profiles, which one is selected, and what the app is doing. One
/// instance, owned by the application; every screen the user opens is a view of the same object rather
/// than a copy of it.
///
/// Work is dispatched from here. The analysis and the transfer each have their own cancellation;
/// progress is posted to the UI thread and ignored once its run has ended. Every callback carries the
/// generation of the run that created it and is discarded when it disagrees, before it touches a
/// property any window reads.
/// </summary>
public sealed class AppModel
{
    private readonly Dispatcher _dispatcher;
    private readonly IProfileStore _profileStore;
    private readonly SyncCoordinator _coordinator;
    private readonly RunLogStore _logStore;
    private readonly IFileSystem _fileSystem;

    private Guid? _selectedProfileId;
    private CancellationTokenSource? _analyzeCancel;
    // The transfer has its own token, apart from the analysis's, so cancelling one never stops the other.
    private CancellationTokenSource? _runCancel;

    // Why the last transfer failed, for a scheduled run's outcome when there is no result to read it from.
    private string? _lastTransferFailure;

    // Whether a transfer is running. Kept apart from the phase, which the analysis half also moves.
    private bool _transferring;

    /// <summary>
    /// Set while a scheduled run is going, so that a drive removal is reported through its outcome
    /// rather than as an error.
    /// </summary>
    private bool _scheduledRunActive;
    private string? _driveRemovedMessage;

    /// <summary>
    /// Bumped by every analysis, every cancelled analysis and every transfer; a callback bound to an
    /// earlier value is ignored. Only the UI thread touches it.
    /// </summary>
    private int _generation;

    // Which profile the running work is about, for the removable-media checks. The analysis and the
    // transfer can run against different profiles - cancel one, pick another, start again - and a
    // removal should be measured against the one actually being worked on, not whichever is selected.
    private Guid? _activeProfileId;

    /// <summary>
    /// The one instance. It is created by the application and keeps a static registration so that
    /// windows, which have no parent to pass it down, can reach the model their screens are views
    /// of.
    /// </summary>
    public static AppModel Shared { get; private set; } = null!;

    public static bool IsUiTesting { get; private set; }

    /// <summary>Fires on the UI thread after any state change that a window should reflect.</summary>
    public event Action? Changed;

    /// <summary>
    /// The high-rate half of <see cref="Changed"/>: fires on every progress tick of a running scan or
    /// transfer, where a rebuild of the whole notice list on every file would cost more than the
    /// redraw it produces. Windows that show counters subscribe to both.
    /// </summary>
    public event Action? ProgressChanged;

    /// <summary>A failure to report, as a title and a message.</summary>
    public event Action<string, string>? ErrorRaised;

    /// <summary>A transfer has ended, with whether it was successful.</summary>
    public event Action<bool>? RunEnded;

    public Guid? SelectedProfileId
    {
        get => _selectedProfileId;
        set
        {
            if (_selectedProfileId == value)
            {
                return;
            }
            _selectedProfileId = value;
            RaiseChanged();
        }
    }

    public SyncPhase Phase { get; private set; } = SyncPhase.Idle;

    public ScanProgress? ScanProgress { get; private set; }

    /// <summary>The reviewed plan for the selected profile, or <c>null</c> when analysis has not run or the selection changed.</summary>
    public SyncCoordinator.AnalysisOutcome? Analysis { get; private set; }

    public SyncRunResult? LastResult { get; private set; }

    /// <summary>
    /// Which profile <see cref="PartialFiles"/> was counted for, so a count is shown only against the
    /// profile it belongs to.
    /// </summary>
    public Guid? PartialFilesProfileId { get; internal set; }

    /// <summary>
    /// The correlation tag of the attempt currently running. Carried on the running state rather than
    /// per profile because at most one run exists at a time.
    /// </summary>
    public string? ActiveRunTag { get; private set; }

    /// <summary>
    /// Whether a destructive tool operation - the archive cleanup, today - is running. Every surface
    /// that would start a run decides off this one value.
    /// </summary>
    public bool IsDestructiveToolOperationRunning { get; internal set; }

    /// <summary>
    /// Whether a manual Test is running. Same cached-flag reason as
    /// <see cref="IsDestructiveToolOperationRunning"/>.
    /// </summary>
    public bool IsValidating { get; internal set; }

    /// <summary>All profiles, in the order the list shows them.</summary>
    public ObservableCollection<SyncProfile> Profiles { get; } = new();

    public TransferProgress TransferProgress { get; private set; } = new();

    /// <summary>The recent entries, oldest first, at most 500 of them.</summary>
    public List<ActivityEntry> ActivityLog { get; } = new();

    public PartialFileSummary PartialFiles { get; internal set; } = PartialFileSummary.Empty;

    private int _endedGeneration = -1;

    public AppModel(Dispatcher dispatcher, IProfileStore profileStore,
        SyncCoordinator coordinator, RunLogStore logStore, IFileSystem fileSystem)
    {
        _dispatcher = dispatcher;
        _profileStore = profileStore;
        _coordinator = coordinator;
        _logStore = logStore;
        _fileSystem = fileSystem;
        // The constructor registers Shared, so the instance constructed most recently is the one
        // windows will reach.
        Shared = this;
    }

    /// <summary>
    /// The production wiring. Under UI testing the profile store and the log run against an empty
    /// directory rather than this user's own, but the real file system stays: the scripts create the
    /// tree they select, and nothing in a window writes until the person asks.
    /// </summary>
    public static AppModel CreateDefault(Dispatcher dispatcher, bool uiTesting,
        string? uiTestingRoot = null)
    {
        var settings = AppInfo.SettingsFolder;
        var logs = AppInfo.LogsFolder;
        var staging = AppInfo.StagingFolder;

        IsUiTesting = uiTesting;
        // Under UI testing, settings, logs and staging all move under one temporary root, named
        // per process when no root is given, so that parallel instances do not share files.
        if (uiTesting)
        {
            var root = uiTestingRoot
                ?? Path.Combine(Path.GetTempPath(), $"alnerio-uitest-{Environment.ProcessId}");
            settings = Path.Combine(root, "settings");
            logs = Path.Combine(root, "logs");
            staging = Path.Combine(root, "staging");
        }

        var fileSystem = new RealFileSystem();
        var runLog = new RunLogStore(logs);
        return new AppModel(
            dispatcher,
            new JsonProfileStore(Path.Combine(settings, "profiles.json")),
            new SyncCoordinator(fileSystem, runLog, stagingFolder: staging),
            runLog,
            fileSystem);
    }

    public SyncProfile? SelectedProfile =>
        Profiles.FirstOrDefault(p => p.Id == SelectedProfileId);

    /// <summary>
    /// The profile the running work is about, for locating its drives - not necessarily the selected
    /// one, which can have been changed while it ran.
    /// </summary>
    public SyncProfile? RunningProfile => IsBusy && _activeProfileId is { } id
        ? Profiles.FirstOrDefault(p => p.Id == id)
        : null;

    public bool IsBusy => Phase is not (SyncPhase.Idle or SyncPhase.Confirming or SyncPhase.Succeeded
        or SyncPhase.Stopped or SyncPhase.Failed);
    public bool IsAnalyzing => Phase is SyncPhase.Analyzing or SyncPhase.Scanning or SyncPhase.BuildingPlan
        or SyncPhase.Checking;
    /// <summary>A live transfer: every phase from the start of the transfer to its log.</summary>
    public bool IsTransferring => IsTransferPhase(Phase);

    private static bool IsTransferPhase(SyncPhase phase) => phase is
        SyncPhase.Transferring or SyncPhase.CleanupOnly or SyncPhase.Verifying or SyncPhase.UpdatingDatabase
        or SyncPhase.Logging;
    public bool IsConfirming => Phase == SyncPhase.Confirming;

    /// <summary>Whether <see cref="Analysis"/> belongs to the currently selected profile.</summary>
    public bool AnalysisIsForSelection =>
        Analysis is { } outcome && outcome.Plan.ProfileId == SelectedProfileId;

    public void LoadProfiles()
    {
        try
        {
            foreach (var profile in _profileStore.LoadAll())
            {
                Profiles.Add(profile);
            }
            SelectedProfileId = Profiles.FirstOrDefault()?.Id;
        }
        catch (Exception ex)
        {
            RaiseError(Strings.Model_ProfilesNotLoaded, Describe(ex));
        }
    }

    private void Persist()
    {
        try
        {
            _profileStore.Save(Profiles.ToArray());
        }
        catch (Exception ex)
        {
            RaiseError(Strings.Model_ProfilesNotSaved, Describe(ex));
        }
    }

    public SyncProfile AddProfile(string? name = null)
    {
        var profile = Preferences.Shared.NewProfile(name ?? Strings.Profile_NewName);
        Profiles.Add(profile);
        SelectedProfileId = profile.Id;
        Persist();
        RaiseChanged();
        return profile;
    }

    /// <summary>
    /// Replaces a stored profile with the one supplied. The identifier is the key, so a profile can be
    /// edited from whichever window holds it without the order of the list mattering.
    /// </summary>
    public void Update(SyncProfile profile)
    {
        var index = IndexOf(profile.Id);
        if (index < 0)
        {
            return;
        }

        // ModifiedAt is set on the supplied instance, which is the one being stored, so callers
        // should pass a copy if they want to keep the original unchanged.
        profile.ModifiedAt = DateTimeOffset.Now;
        Profiles[index] = profile;
        // A plan built from the old settings no longer describes this profile, so it is dropped.
        if (Analysis?.Plan.ProfileId == profile.Id)
        {
            ClearAnalysis();
        }
        Persist();
        RaiseChanged();
    }

    public void DuplicateProfile(SyncProfile profile)
    {
        var copy = profile.Duplicated(string.Format(Strings.Model_CopyName, profile.Name));
        Profiles.Add(copy);
        SelectedProfileId = copy.Id;
        Persist();
        RaiseChanged();
    }

    public void DeleteProfile(SyncProfile profile)
    {
        var index = IndexOf(profile.Id);
        if (index < 0)
        {
            return;
        }

        Profiles.RemoveAt(index);
        if (SelectedProfileId == profile.Id)
        {
            SelectedProfileId = Profiles.FirstOrDefault()?.Id;
            ClearAnalysis();
        }
        Persist();
        RaiseChanged();
    }

    public void RenameProfile(SyncProfile profile, string name)
    {
        var renamed = profile.Clone();
        renamed.Name = name.Trim();
        Update(renamed);
    }

    /// <summary>
    /// Identifies the volume a path lives on, for a profile being created: the identity has to exist
    /// before the profile does, and what is stored is what the drive says rather than what the user's
    /// input implied.
    /// </summary>
    public VolumeIdentity ReadVolume(string path) => _fileSystem.VolumeInfo(path).Identity;

    private int IndexOf(Guid id)
    {
        for (var i = 0; i < Profiles.Count; i++)
        {
            if (Profiles[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Starts a read-only analysis of the selected profile. Nothing on either side is written.</summary>
    public void Analyze()
    {
        // IsConfirming is checked separately, because IsBusy treats Confirming as idle.
        if (SelectedProfile is not { IsRunnable: true } profile || IsBusy || IsConfirming)
        {
            return;
        }

        ClearAnalysis();
        Phase = SyncPhase.Analyzing;
        var generation = ++_generation;
        _activeProfileId = profile.Id;
        _analyzeCancel = new CancellationTokenSource();
        var token = _analyzeCancel.Token;
        AppendActivity(string.Format(Strings.Model_AnalysisStarted, profile.Name), ActivityKind.Info);
        RaiseChanged();

        // The task is not awaited. RunAnalysisAsync catches its own failures, apart from storage
        // errors, which are rethrown only when the run is unattended.
        _ = RunAnalysisAsync(profile, generation, token, unattended: false);
    }

    /// <summary>
    /// The analysis half of a run, shared by the interactive path and the scheduled one. Progress and
    /// phase changes are posted to the UI thread; the result is adopted after the await. Every
    /// continuation checks the generation so nothing from a run that has already ended can move this one.
    /// </summary>
    private async Task<SyncCoordinator.AnalysisOutcome?> RunAnalysisAsync(
        SyncProfile profile, int generation, CancellationToken token, bool unattended)
    {
        try
        {
            var outcome = await Task.Run(() =>
                _coordinator.AnalyzeAsync(
                    profile,
                    progress => Post(generation, () =>
                    {
                        ScanProgress = progress;
                        ProgressChanged?.Invoke();
                    }),
                    phase => Post(generation, () =>
                    {
                        Phase = phase;
                        RaiseChanged();
                    }),
                    token),
                token);
            // A cancel or a newer run bumped _generation while the coordinator was working. That
            // later work now owns the state, so this result is dropped without touching Phase or
            // the plan.
            if (generation != _generation)
            {
                return null;
            }
            // Marks this generation as ended before the state is adopted, so a progress or phase
            // post still queued for it cannot move Phase back to Scanning afterwards.
            _endedGeneration = generation;
            _analyzeCancel = null;
            FinishAnalysis(outcome, profile);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // A cancellation that arrives after a newer analysis has started belongs to the old
            // run. Resetting Phase here would stop the new one from showing.
            if (generation != _generation)
            {
                return null;
            }
            _endedGeneration = generation;
            _analyzeCancel = null;
            Phase = SyncPhase.Idle;
            ScanProgress = null;
            AppendActivity(Strings.Model_AnalysisCancelled, ActivityKind.Warning);
            RaiseChanged();
            return null;
        }
        catch (Exception ex)
        {
            if (generation != _generation)
            {
                return null;
            }
            _endedGeneration = generation;
            _analyzeCancel = null;
            ScanProgress = null;
            // Unattended, a drive that went missing is handed back to the scheduled run, which reports it
            // as waiting for the drive rather than as a failure.
            var storage = (ex as SyncException)?.Error is SyncError.VolumeNotMounted
                or SyncError.VolumeDisappeared or SyncError.EndpointNotFound;
            // Rethrown only for an unattended run, whose caller turns it into WaitingForDrive. An
            // interactive run with the same error is reported as a failure below.
            if (unattended && storage)
            {
                throw;
            }
            FailAnalysis(ex, unattended);
            return null;
        }
    }

    private void FinishAnalysis(SyncCoordinator.AnalysisOutcome outcome, SyncProfile profile)
    {
        Analysis = outcome;
        Phase = SyncPhase.Idle;
        ScanProgress = null;

        // What this profile turned out to hold is what its badge reports, so the completed analysis goes
        // back onto the stored profile rather than living only while the window happens to be open.
        var index = IndexOf(profile.Id);
        // The profile may have been deleted during the analysis. In that case nothing is recorded
        // or persisted.
        if (index >= 0)
        {
            var recorded = Profiles[index];
            recorded.LastAnalysisDate = DateTimeOffset.Now;
            // The endpoints this profile points at now, not the ones it was created with: analysis
            // re-locates them, and the screens read only these fields.
            if (outcome.RefreshedSourcePath is { } refreshedSource)
            {
                recorded.SourcePath = refreshedSource;
            }
            if (outcome.RefreshedDestinationPath is { } refreshedDestination)
            {
                recorded.DestinationPath = refreshedDestination;
            }
            // The recorded identity is confirmed by the live read, never replaced by a different one.
            recorded.SourceVolume = Confirmed(recorded.SourceVolume, outcome.SourceVolume);
            recorded.DestinationVolume = Confirmed(recorded.DestinationVolume, outcome.DestinationVolume);
            Persist();
        }

        // A manual analysis counts only what is there now; while a run is going, the partial files it
        // is producing are not replaced by this count. The count is recorded against the profile it
        // was taken for.
        if (ActiveRunTag is null)
        {
            PartialFiles = outcome.PartialFiles;
            PartialFilesProfileId = profile.Id;
        }

        var summary = outcome.Plan.Summary;
        AppendActivity(
            string.Format(Strings.Model_AnalysisComplete, summary.FilesToCopy, summary.FilesToUpdate,
                summary.ItemsToArchive, ByteFormatter.Format(summary.BytesToTransfer)),
            ActivityKind.Info);
        // At most 50 warnings are logged, so that a single plan does not take up the log's
        // 500-entry cap.
        foreach (var warning in outcome.Plan.Warnings.Take(50))
        {
            AppendActivity(warning.Message, ActivityKind.Warning);
        }

        RaiseChanged();
    }

    /// <summary>
    /// What should be recorded against a profile after an analysis: the live read when there is no
    /// record or the live read is identical to it, otherwise the record as it stands.
    /// </summary>
    private static VolumeIdentity? Confirmed(VolumeIdentity? stored, VolumeIdentity live) =>
        stored is not null && stored.Compare(live) is not VolumeIdentity.MatchResult.Identical
            ? stored
            : live;

    private void FailAnalysis(Exception exception, bool unattended)
    {
        Phase = SyncPhase.Failed;
        var message = Describe(exception);
        if (!unattended)
        {
            RaiseError(Strings.Model_AnalysisFailed, message);
        }
        AppendActivity(message, ActivityKind.Error);
        RaiseChanged();
    }

    /// <summary>
    /// Cancels an analysis without touching the destination: the plan is the only thing a scan
    /// has produced. A transfer in flight is not stopped from here; it has its own cancellation.
    /// </summary>
    public void CancelAnalysis()
    {
        // Does nothing while a transfer is running, even if an analysis token still exists,
        // because a transfer has its own cancellation through CancelRun.
        if (_analyzeCancel is null || _transferring)
        {
            return;
        }

        _analyzeCancel.Cancel();
        _analyzeCancel = null;
        // Bumps the generation at once, so the cancelled analysis's pending callbacks and its
        // eventual OperationCanceledException see a mismatch and change nothing. This is why
        // RunAnalysisAsync logs no cancelled entry for a cancel made from here.
        ++_generation;
        Phase = SyncPhase.Idle;
        ScanProgress = null;
        RaiseChanged();
    }

    /// <summary>Discards the reviewed plan, the last result and the activity log.</summary>
    public void ClearAnalysis()
    {
        Analysis = null;
        LastResult = null;
        TransferProgress = new TransferProgress();
        ActivityLog.Clear();
        // Only a finished state is reset to Idle. A running phase is left as it is, so clearing
        // never hides live work.
        if (Phase.IsTerminal())
        {
            Phase = SyncPhase.Idle;
        }
        RaiseChanged();
    }

    /// <summary>Asks the person for their confirmation of a reviewed plan; the answer is the reason they gave.</summary>
    public Func<SyncCoordinator.AnalysisOutcome, string?>? Confirm { get; set; }

    /// <summary>Runs the selected profile from its analysis, after whatever confirmation the plan requires.</summary>
    public void Synchronize()
    {
        if (Analysis is not { } analysis
            || SelectedProfile is not { } profile
            || IsBusy
            || IsConfirming)
        {
            return;
        }
        // A plan built for another profile is never run against the selected one. Analysis is not
        // cleared when the selection changes.
        if (analysis.Plan.ProfileId != profile.Id)
        {
            return;
        }
        // A cleanup that is running gates the run.
        if (IsDestructiveToolOperationRunning)
        {
            RaiseError(Strings.Model_CleanupRunningTitle, Strings.Model_CleanupRunningText);
            return;
        }

        // The first blocker the plan names stops the run here, with its message.
        if (analysis.Decision.Blockers.FirstOrDefault() is { } blocker)
        {
            RaiseError(Strings.Model_CannotStart, blocker.Message);
            return;
        }
        var confirmation = SyncCoordinator.Confirmation.None;
        if (analysis.Decision.RequiresConfirmation)
        {
            // Hold every navigation control for the whole time the person is reading and typing: the
            // sidebar reflects this phase, so no screen can be left behind a modal confirmation or
            // re-analysed out from under it.
            Phase = SyncPhase.Confirming;
            RaiseChanged();
            string? reason;
            try
            {
                // A null answer means the person declined, and so does the absence of a Confirm
                // callback: the run does not start.
                reason = Confirm?.Invoke(analysis);
            }
            finally
            {
                // If the confirm callback throws, restore the Idle phase rather than stranding the UI in
                // Confirming with no modal open.
                if (Phase == SyncPhase.Confirming)
                {
                    Phase = SyncPhase.Idle;
                }
                RaiseChanged();
            }
            if (reason is null)
            {
                return;
            }
            // The plan may have been replaced, or a run started, while the confirmation was open.
            if (!ReferenceEquals(Analysis, analysis) || IsBusy)
            {
                return;
            }
            // Checked again after the modal, because a cleanup may have started while the person
            // was reading.
            if (IsDestructiveToolOperationRunning)
            {
                RaiseError(Strings.Model_CleanupRunningTitle, Strings.Model_CleanupRunningText);
                return;
            }

            confirmation = new SyncCoordinator.Confirmation(
                analysis.Decision.Concerns.Select(c => c.Id).ToHashSet(),
                reason);
            // The confirmation covers every concern in the decision. If the decision still rejects
            // it, the run stops without a message.
            if (!confirmation.IsSatisfying(analysis.Decision))
            {
                return;
            }
        }

        _ = TransferAsync(profile, analysis, confirmation, unattended: false);
    }

    /// <summary>
    /// The transfer half, shared by the interactive path and the scheduled one. The generation and
    /// cancellation token are captured before the await, so a cancel that arrives mid-run targets this
    /// run, and a result that lands after its generation has ended is discarded rather than written to
    /// the UI it no longer owns.
    /// </summary>
    private async Task<SyncRunResult?> TransferAsync(
        SyncProfile profile,
        SyncCoordinator.AnalysisOutcome analysis,
        SyncCoordinator.Confirmation confirmation,
        bool unattended)
    {
        // _transferring is set before any await, so a CancelAnalysis or VolumeRemoved that arrives
        // during the transfer sees it immediately, whatever Phase currently says.
        _transferring = true;
        Phase = SyncPhase.Transferring;
        TransferProgress = new TransferProgress();
        LastResult = null;
        _lastTransferFailure = null;
        var runId = Guid.NewGuid();
        ActiveRunTag = PartialFileNaming.RunTag(runId);
        // Taking a new generation here also invalidates any analysis callbacks still queued from
        // the analysis that produced this plan.
        var generation = ++_generation;
        _activeProfileId = profile.Id;
        _runCancel = new CancellationTokenSource();
        var token = _runCancel.Token;

        AppendActivity(Strings.Model_SyncStarted, ActivityKind.Info);
        RaiseChanged();

        try
        {
            var result = await Task.Run(() => _coordinator.ExecuteAsync(
                analysis,
                profile,
                confirmation,
                runId,
                progress => Post(generation, () =>
                {
                    TransferProgress = progress;
                    // Keep the coarse phase in step with the fine one: the transfer moves through
                    // its own phases (Verifying, UpdatingDatabase, Logging) and without this the
                    // outer phase would stay at Transferring for them.
                    if (IsTransferPhase(progress.Phase) && Phase != progress.Phase)
                    {
                        Phase = progress.Phase;
                        RaiseChanged();
                    }
                    ProgressChanged?.Invoke();
                }),
                token));
            // A run that was superseded while it ran leaves the state to whatever replaced it.
            if (generation != _generation)
            {
                return null;
            }
            // Recording the end stops any progress still queued for this run from being applied.
            _endedGeneration = generation;
            _transferring = false;
            FinishRun(result, profile);
            return result;
        }
        catch (Exception ex)
        {
            if (generation != _generation)
            {
                return null;
            }
            _endedGeneration = generation;
            _transferring = false;
            var message = Describe(ex);
            // ActiveRunTag is cleared on failure as well as in FinishRun, so the next manual
            // analysis is allowed to replace the partial-file count.
            ActiveRunTag = null;
            Phase = SyncPhase.Failed;
            _lastTransferFailure = message;
            if (!unattended)
            {
                RaiseError(Strings.Model_SyncFailed, message);
            }
            AppendActivity(message, ActivityKind.Error);
            RaiseChanged();
            return null;
        }
        finally
        {
            _transferring = false;
        }
    }

    private void FinishRun(SyncRunResult result, SyncProfile profile)
    {
        // RunEnded fires before LastResult and Phase are updated, so a handler that reads them
        // still sees the values from before this run ended.
        RunEnded?.Invoke(result.Outcome.IsSuccessful());
        ActiveRunTag = null;
        LastResult = result;
        Phase = result.Outcome switch
        {
            SyncRunOutcome.Succeeded or SyncRunOutcome.SucceededWithWarnings => SyncPhase.Succeeded,
            SyncRunOutcome.Cancelled => SyncPhase.Stopped,
            _ => SyncPhase.Failed,
        };

        var index = IndexOf(profile.Id);
        if (index >= 0)
        {
            var complete = Profiles[index];
            complete.LastSyncDate = result.FinishedAt;
            complete.LastResult = result.Outcome;
            complete.LastBytesTransferred = result.BytesTransferred;
            complete.LastFilesTransferred = result.TotalFilesTransferred;
            complete.LastRunId = result.Id;
            // Assigning the same instance back into the ObservableCollection raises its replace
            // notification, so bound lists refresh the changed fields.
            Profiles[index] = complete;
            Persist();
        }

        AppendActivity(result.Headline, result.Outcome.IsSuccessful() ? ActivityKind.Success : ActivityKind.Error);
        // At most 100 errors are logged here. CopyableSummary includes all of them.
        foreach (var error in result.Errors.Take(100))
        {
            AppendActivity(error.Message, ActivityKind.Error);
        }

        // A completed run keeps its result as the ground truth of what happened, but the plan is gone: it
        // was built against a view of the drives that no longer exists.
        Analysis = null;
        RaiseChanged();
    }

    public void CancelRun()
    {
        // Returns when no transfer is running or when a cancel has already been requested, so a
        // second press neither re-cancels nor logs a second Cancelling entry.
        if (!_transferring || _runCancel is not { IsCancellationRequested: false })
        {
            return;
        }

        AppendActivity(Strings.Model_Cancelling, ActivityKind.Warning);
        _runCancel.Cancel();
        RaiseChanged();
    }

    /// <summary>Cancels whichever half of a run is currently in flight.</summary>
    public void Cancel()
    {
        if (_transferring)
        {
            CancelRun();
        }
        else
        {
            CancelAnalysis();
        }
    }

    /// <summary>
    /// Runs a profile unattended, with the same two phases and the same checks as the buttons. A run
    /// that would need confirmation stops where an interactive one would wait - an unattended run
    /// confirms nothing - and the outcome says why.
    /// </summary>
    public async Task<ScheduledRunOutcome> RunScheduledAsync(Guid profileId)
    {
        // Checked both before and after the reachability probe, because the probe awaits on the
        // thread pool and the person can start something in between.
        if (IsOccupied || HoldsScheduledRuns)
        {
            return new ScheduledRunOutcome.Busy();
        }
        // An unknown identifier is reported as Blocked with an empty reason rather than as an
        // exception.
        if (Profiles.FirstOrDefault(p => p.Id == profileId) is not { } queriedProfile)
        {
            return new ScheduledRunOutcome.Blocked("");
        }
        if (!queriedProfile.IsRunnable)
        {
            return new ScheduledRunOutcome.Blocked(
                queriedProfile.ValidationProblems.FirstOrDefault() ?? Strings.Model_ProfileIncomplete);
        }
        // The probe touches the file system, which can block on a drive that is slow or waking, so
        // it runs off the UI thread.
        if (await Task.Run(() => Reach(queriedProfile)) == Reachability.DriveMissing)
        {
            // A drive the profile needs is not connected: the run waits for it rather than failing.
            return new ScheduledRunOutcome.WaitingForDrive();
        }
        // The probe above suspends on the pool; anything may have started meanwhile.
        if (IsOccupied || HoldsScheduledRuns)
        {
            return new ScheduledRunOutcome.Busy();
        }
        // Looked up again after the await, since the profile may have been deleted or replaced
        // while the probe ran.
        if (Profiles.FirstOrDefault(p => p.Id == profileId) is not { } profile)
        {
            return new ScheduledRunOutcome.Blocked("");
        }

        // While this is set, a drive removal is reported through the outcome rather than as an error.
        _scheduledRunActive = true;
        _driveRemovedMessage = null;

        try
        {
            // The run acts on the selected profile, so the profile being run becomes the selected one.
            SelectedProfileId = profile.Id;
            // ClearAnalysis also empties the activity log, so the Failed reason read from the log
            // later can only come from this run.
            ClearAnalysis();
            Phase = SyncPhase.Analyzing;
            var analysisGeneration = ++_generation;
            _activeProfileId = profile.Id;
            _analyzeCancel = new CancellationTokenSource();
            var analysisToken = _analyzeCancel.Token;
            AppendActivity(string.Format(Strings.Model_ScheduledStarted, profile.Name), ActivityKind.Info);
            RaiseChanged();

            SyncCoordinator.AnalysisOutcome? analysis;
            try
            {
                analysis = await RunAnalysisAsync(
                    profile, analysisGeneration, analysisToken, unattended: true);
            }
            catch (SyncException ex)
            {
                // The drive is gone, and that is the whole difference between this and a failure.
                Phase = SyncPhase.Idle;
                AppendActivity(string.Format(Strings.Model_ScheduledWaits, ex.Error.Message),
                    ActivityKind.Warning);
                RaiseChanged();
                return new ScheduledRunOutcome.WaitingForDrive();
            }

            // Checked before the generation test, so a removal that cancelled the analysis is
            // reported as DriveRemoved rather than as Cancelled.
            if (_driveRemovedMessage is { } removed)
            {
                return new ScheduledRunOutcome.DriveRemoved(removed);
            }
            // A newer generation means someone cancelled or replaced this run from the UI while it
            // was being analysed.
            if (analysisGeneration != _generation)
            {
                return new ScheduledRunOutcome.Cancelled();
            }
            if (analysis is null)
            {
                // Not a teardown, so this is a failure or a cancel - and either way the message the
                // interactive path would have shown is already in the activity log.
                return Phase == SyncPhase.Failed
                    ? new ScheduledRunOutcome.Failed(
                        ActivityLog.LastOrDefault(e => e.Kind == ActivityKind.Error)?.Message ?? "")
                    : new ScheduledRunOutcome.Cancelled();
            }

            // The first blocker the plan names stops an unattended run as it would an interactive one.
            if (analysis.Decision.Blockers.FirstOrDefault() is { } blocker)
            {
                return new ScheduledRunOutcome.Blocked(blocker.Message);
            }
            if (analysis.Decision.RequiresConfirmation)
            {
                AppendActivity(Strings.Model_ScheduledNeedsReview, ActivityKind.Warning);
                RaiseChanged();
                return new ScheduledRunOutcome.NeedsReview(
                    analysis.Decision.Concerns.FirstOrDefault()?.Title ?? "");
            }
            // Skipping the transfer here means LastSyncDate is not updated for a run that had
            // nothing to do.
            if (analysis.Plan.Summary.ExecutableActionCount == 0)
            {
                // Nothing to move: the destination is already up to date.
                return new ScheduledRunOutcome.UpToDate();
            }
            if (IsDestructiveToolOperationRunning)
            {
                // A cleanup in flight ends on its own, so this is Busy rather than Blocked.
                return new ScheduledRunOutcome.Busy();
            }

            // Confirmation.None is passed because any plan requiring confirmation already returned
            // NeedsReview above.
            var result = await TransferAsync(profile, analysis, SyncCoordinator.Confirmation.None, unattended: true);
            if (_driveRemovedMessage is { } removedMid)
            {
                return new ScheduledRunOutcome.DriveRemoved(removedMid);
            }
            // No result: the run was stopped, superseded or failed.
            if (result is null)
            {
                // Stopped is set only by FinishRun, and FinishRun only runs when there is a
                // result. So with no result this is almost always Failed, using the reason
                // TransferAsync recorded.
                return Phase == SyncPhase.Stopped
                    ? new ScheduledRunOutcome.Cancelled()
                    : new ScheduledRunOutcome.Failed(_lastTransferFailure ?? "");
            }

            return result.Outcome == SyncRunOutcome.Cancelled
                ? new ScheduledRunOutcome.Cancelled()
                : new ScheduledRunOutcome.Finished(result.Outcome, result.Headline);
        }
        finally
        {
            _scheduledRunActive = false;
        }
    }

    /// <summary>
    /// Whether a run is already going, and so whether another may start.
    /// </summary>
    public bool IsOccupied => IsBusy || IsConfirming || IsDestructiveToolOperationRunning || IsValidating;

    /// <summary>
    /// Set while a window needs work to stay put as it is read, such as a confirmation naming what is
    /// about to be deleted; scheduled runs report Busy meanwhile.
    /// </summary>
    public bool HoldsScheduledRuns { get; set; }

    private Reachability Reach(SyncProfile profile)
    {
        // A profile is reachable only when both endpoints locate to an existing directory. The
        // first endpoint that fails to locate, or that throws an IO, access or argument error,
        // marks the drive as missing.
        var locator = new FolderLocator(_fileSystem);
        // Reachable when both endpoints locate.
        foreach (var (path, volume) in new (string, VolumeIdentity?)[]
        {
            (profile.SourcePath, profile.SourceVolume),
            (profile.DestinationPath, profile.DestinationVolume),
        })
        {
            try
            {
                if (_fileSystem.IsDirectory(locator.Locate(path, volume).Path))
                {
                    continue;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException)
            {
            }
            return Reachability.DriveMissing;
        }
        return Reachability.Reachable;
    }

    /// <summary>
    /// A drive under the running work went away. Whatever is running against it is cancelled and the
    /// person told - or, for a scheduled run, the outcome carries the message instead.
    /// </summary>
    public void VolumeRemoved(string root)
    {
        // The removal is measured against the profile being worked on, falling back to the
        // selection when nothing has run. _activeProfileId is never cleared, so after a run it
        // still names the last profile that ran.
        var profile = _activeProfileId is { } id
            ? Profiles.FirstOrDefault(p => p.Id == id)
            : null;
        profile ??= SelectedProfile;
        if (profile is null)
        {
            return;
        }

        var paths = new List<string> { profile.SourcePath, profile.DestinationPath };
        if (Analysis?.Plan is { } plan)
        {
            // The plan's roots are checked as well, because analysis can re-locate the endpoints
            // to a different drive than the stored paths name.
            paths.AddRange(new[] { plan.SourceRoot, plan.DestinationRoot });
        }
        // Empty paths are skipped, since an unset endpoint must not match whatever root is given.
        if (!paths.Any(path => path.Length > 0 && IsOnRoot(path, root)))
        {
            return;
        }

        AppendActivity(string.Format(Strings.Model_DriveRemoved, root), ActivityKind.Error);
        // Only running work is cancelled and reported. When nothing is running, the removal is
        // logged and the plan dropped below.
        if (_transferring || IsAnalyzing)
        {
            if (_transferring)
            {
                _runCancel?.Cancel();
            }
            else
            {
                _analyzeCancel?.Cancel();
            }

            // A scheduled run reports the removal through its outcome; otherwise it is shown.
            var message = string.Format(Strings.Model_DriveRemovedText, root);
            if (_scheduledRunActive)
            {
                _driveRemovedMessage = message;
            }
            else
            {
                RaiseError(Strings.Model_DriveRemovedTitle, message);
            }
        }

        // The plan is dropped even when nothing was running, because it describes a drive that is
        // no longer present.
        Analysis = null;
        RaiseChanged();
    }

    /// <summary>
    /// Whether a path is on, or inside, a root - by whole segments, because a bare prefix test would
    /// count `F:\Backup-old` under a root of `F:\Backup`.
    /// </summary>
    public static bool IsOnRoot(string path, string root) =>
        PathRules.IsSameOrInside(path, root);

    public void ShowDestinationInExplorer()
    {
        if (SelectedProfile?.DestinationPath is not { Length: > 0 } path)
        {
            return;
        }
        if (!Directory.Exists(path))
        {
            RaiseError(Strings.Model_FolderMissingTitle, string.Format(Strings.Model_FolderMissingText, path));
            return;
        }
        // The folder is one argument of its own, quoted in case its path holds spaces.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"")
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Opens the log of the last run, or of the selected profile's last run when there is no result.
    /// </summary>
    public void OpenRunLog()
    {
        // LastResult is preferred, because it is cleared whenever the plan is cleared and so
        // belongs to the current run.
        if ((LastResult?.Id ?? SelectedProfile?.LastRunId) is not { } runId)
        {
            return;
        }

        // A missing log file is reported to the person; opening a file that does not exist is
        // never attempted.
        if (_logStore.FileToOpen(runId) is { } path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        else
        {
            RaiseError(Strings.Model_LogMissingTitle, Strings.Model_LogMissingText);
        }
    }

    /// <summary>The run log, for the windows that display its current and previous writes.</summary>
    public RunLogStore LogStore => _logStore;

    /// <summary>Plain text of the last run, for copying.</summary>
    public string CopyableSummary()
    {
        if (LastResult is not { } result)
        {
            return "";
        }

        var builder = new StringBuilder();
        builder.AppendLine($"AlneRio: {result.Outcome.DisplayName()}");
        builder.AppendLine(string.Format(Strings.Model_SummaryDuration, ByteFormatter.FormatElapsed(result.DurationSeconds)));
        builder.AppendLine(string.Format(Strings.Model_SummaryFiles, result.FilesCopied, result.FilesUpdated, result.FilesFailed));
        if (result.Errors.Count > 0)
        {
            builder.AppendLine().AppendLine(Strings.Model_SummaryErrors);
            foreach (var error in result.Errors)
            {
                builder.AppendLine($"  [{error.Code}] {error.RelativePath?.DisplayText ?? @"\"}: {error.Message}");
            }
        }
        if (result.Warnings.Count > 0)
        {
            builder.AppendLine().AppendLine(Strings.Model_SummaryWarnings);
            foreach (var warning in result.Warnings.Take(100))
            {
                builder.AppendLine($"  [{warning.Category}] {warning.RelativePath?.DisplayText ?? @"\"}: {warning.Message}");
            }
        }
        return builder.ToString();
    }

    private void AppendActivity(string message, ActivityKind kind)
    {
        ActivityLog.Add(new ActivityEntry(message, kind));
        // Trims from the front, so the newest 500 entries remain. For example, 503 entries become
        // 500 after dropping the oldest 3.
        if (ActivityLog.Count > 500)
        {
            ActivityLog.RemoveRange(0, ActivityLog.Count - 500);
        }
    }

    /// <summary>
    /// Posted at Background priority, which is below input and rendering, so a flood of progress
    /// ticks does not starve the window of redraws and clicks.
    /// </summary>
    private void Post(int generation, Action action) =>
        _dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs only if the run it came from is still the latest and has not been marked ended.
            // A run that was cancelled or superseded bumps _generation, and a run that finished
            // sets _endedGeneration, so a progress tick still queued behind the final result
            // cannot overwrite the finished state. For example, a transfer with generation 7 that
            // finishes sets _endedGeneration to 7, and a tick from generation 7 that runs later is
            // dropped.
            if (generation == _generation && generation != _endedGeneration)
            {
                action();
            }
        }), DispatcherPriority.Background);

    public void RaiseChanged() => Changed?.Invoke();

    public void RaiseError(string title, string message) => ErrorRaised?.Invoke(title, message);

    /// <summary>A one-line statement of why something failed, rather than an exception's type name.</summary>
    public static string Describe(Exception exception) => exception switch
    {
        SyncException sync => sync.Error.Message,
        DurabilityException durability => durability.Error.Message,
        AggregateException aggregate when aggregate.InnerException is { } inner => Describe(inner),
        _ => exception.Message,
    };

    /// <summary>The kind of an entry in the activity log.</summary>
    public enum ActivityKind
    {
        Info,
        Success,
        Warning,
        Error
    }

    public sealed record ActivityEntry(string Message, ActivityKind Kind)
    {
        public DateTime Time { get; } = DateTime.Now;
    }

    private enum Reachability
    {
        Reachable,
        DriveMissing,
    }

    /// <summary>
    /// What one unattended run concluded.
    /// </summary>
    public abstract record ScheduledRunOutcome
    {
        public sealed record Finished(SyncRunOutcome Outcome, string Headline) : ScheduledRunOutcome;
        /// Nothing has changed since the last run: the check ran and answered - not a failed run.
        public sealed record UpToDate : ScheduledRunOutcome;
        public sealed record Busy : ScheduledRunOutcome;
        /// A drive the profile needs is not connected: the run is postponed.
        public sealed record WaitingForDrive : ScheduledRunOutcome;
        /// The volume went away while the run was using it: stated as such, not as a failure.
        public sealed record DriveRemoved(string Reason) : ScheduledRunOutcome;
        /// The planner wants the person's judgement before any bytes move.
        public sealed record NeedsReview(string Concern) : ScheduledRunOutcome;
        /// The profile or the plan has a problem that an unattended run cannot get past.
        public sealed record Blocked(string Reason) : ScheduledRunOutcome;
        /// The run failed, with why.
        public sealed record Failed(string Reason) : ScheduledRunOutcome;
        public sealed record Cancelled : ScheduledRunOutcome;
    }
}
