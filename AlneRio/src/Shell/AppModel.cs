using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Diagnostics;

using System.IO;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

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

using AnalysisOutcome = AlneRio.Core.SyncCoordinator.AnalysisOutcome;



namespace AlneRio.Shell;



/// <summary>The process-wide state everything presents: the profiles, the selection, and

/// where the synchronisation stands.</summary>

/// <remarks>

/// <para>One of these, owned by the application and shared with the windows. There is

/// exactly one current run, and the scheduler asks this for it.</para>

///

/// <para>Changes are announced on the dispatcher rather than delivered into the windows,

/// because the engine reports progress from a worker thread. Reading the fields anywhere

/// on the UI thread is then always safe.</para>

/// </remarks>

public sealed class AppModel

{

    private readonly Dispatcher _dispatcher;

    private readonly IProfileStore _profileStore;

    private readonly SyncCoordinator _coordinator;

    private readonly RunLogStore _logStore;

    private readonly IFileSystem _fileSystem;



    private Guid? _selectedProfileId;

    private CancellationTokenSource? _analyzeCancel;

    private CancellationTokenSource? _runCancel;

    private string? _lastTransferFailure;

    private bool _transferring;

    private bool _scheduledRunActive;

    private string? _driveRemovedMessage;

    /// <summary>
    /// Bumped for every analysis, every transfer and every analysis cancel. Each callback carries
    /// the value current when it was posted.
    /// </summary>
    private int _generation;

    /// <summary>
    /// The generation whose outcome has already been applied, so late progress from it cannot
    /// overwrite the final state.
    /// </summary>
    private int _endedGeneration = -1;

    private Guid? _activeProfileId;

    private (Guid Id, SyncedProfile? Entry)? _syncedProfileWaiting;



    public static AppModel? Shared { get; private set; }

    public static bool IsUiTesting { get; private set; }



    public ObservableCollection<SyncProfile> Profiles { get; } = new();



    public SyncProfile? SelectedProfile =>

        Profiles.FirstOrDefault(p => p.Id == SelectedProfileId);



    /// <summary>The profile still being processed, while one is — it can differ from the

    /// selection once the user has moved on.</summary>

    public SyncProfile? RunningProfile

    {

        get

        {

            // A profile whose run has ended is no longer reported, even though its id stays
            // recorded.
            if (!IsBusy) return null;

            return _activeProfileId is not { } current ? null : Profiles.FirstOrDefault(p => p.Id == current);

        }

    }



    public Guid? SelectedProfileId

    {

        get => _selectedProfileId;

        set

        {

            if (_selectedProfileId == value) return;

            _selectedProfileId = value;

            RaiseChanged();

        }

    }



    /// <summary>What the engine is doing, always from its own vocabulary.</summary>

    public SyncPhase Phase { get; private set; }



    /// <summary>The live progress of the scan while an analysis runs.</summary>

    public ScanProgress? ScanProgress { get; private set; }



    /// <summary>Analysing, waiting on nothing but the engine, or transferring.</summary>

    public bool IsBusy => !(Phase is SyncPhase.Idle or SyncPhase.Confirming or

        SyncPhase.Completed or SyncPhase.Cancelled or SyncPhase.Failed);



    public bool IsAnalyzing => Phase is

        SyncPhase.CollectingSource or SyncPhase.CollectingDestination or

        SyncPhase.Comparing or SyncPhase.SafetyCheck;



    /// <summary>Transferring a file, creating a folder, or writing the result.</summary>

    public bool IsTransferring => IsTransferPhase(Phase);



    /// <summary>Waiting for the person to confirm a synchronisation — a dialog, or the

    /// unattended equivalent, is open.</summary>

    public bool IsConfirming => Phase == SyncPhase.Confirming;



    private static bool IsTransferPhase(SyncPhase phase) => phase is

        SyncPhase.Preparing or SyncPhase.CreatingFolders or SyncPhase.TransferringFiles or

        SyncPhase.FinalizingFiles or SyncPhase.WritingLog;



    /// <summary>Whether the analysis held describes the profile currently selected.</summary>

    public bool AnalysisIsForSelection =>

        Analysis is { } analysis && analysis.Plan.ProfileId == SelectedProfileId;



    public AnalysisOutcome? Analysis { get; private set; }



    /// <summary>The result of the last synchronisation run — kept after the run has

    /// finished, until the analysis is cleared.</summary>

    public SyncRunResult? LastResult { get; private set; }



    /// <summary>The partial files found for a profile by its last analysis, together with

    /// the profile they were counted for.</summary>

    public PartialFileSummary PartialFiles { get; internal set; } = PartialFileSummary.Empty;

    public Guid? PartialFilesProfileId { get; internal set; }



    /// <summary>The per-run tag of the transfer going on now, so the recovery tools leave

    /// its partials alone. Cleared the moment the run ends.</summary>

    public string? ActiveRunTag { get; private set; }



    /// <summary>Set while a destructive tool operation is running, so the profile collection

    /// and the selection cannot change out from under it.</summary>

    public bool IsDestructiveToolOperationRunning { get; internal set; }



    /// <summary>Set while a validation run is going on, to hold off starting a new

    /// synchronisation.</summary>

    public bool IsValidating { get; internal set; }



    /// <summary>A validation run or a tool operation holds off starting a synchronisation just

    /// as a running one would.</summary>

    public bool IsOccupied => IsBusy || IsConfirming || IsDestructiveToolOperationRunning || IsValidating;



    /// <summary>Set while the startup queue still holds its scheduled runs, so a scheduled run

    /// does not start ahead of them.</summary>

    public bool HoldsScheduledRuns { get; set; }



    /// <summary>The live progress of the synchronisation going on now. New instance per run.</summary>

    public TransferProgress TransferProgress { get; private set; } = new();



    /// <summary>What the activity log shows — one entry per line, there rather than in a

    /// file, since it is only of interest while it happens.</summary>

    public List<ActivityEntry> ActivityLog { get; } = new();



    /// <summary>Changes of state — any property changed.</summary>

    public event Action? Changed;



    /// <summary>Only progress — the counters and the current file. Kept apart from

    /// <see cref="Changed"/> because progress is published per file, and re-reading every

    /// field and re-laying-out every window for it would cost more than the copying.</summary>

    public event Action? ProgressChanged;



    /// <summary>An error for the shell to show.</summary>

    public event Action<string, string>? ErrorRaised;



    /// <summary>Reports whether a finished synchronisation run succeeded.</summary>

    public event Action<bool>? RunEnded;



    public AppModel(Dispatcher dispatcher, IProfileStore profileStore, SyncCoordinator coordinator,

                    RunLogStore logStore, IFileSystem fileSystem)

    {

        _dispatcher = dispatcher;

        _profileStore = profileStore;

        _coordinator = coordinator;

        _logStore = logStore;

        _fileSystem = fileSystem;

        // The most recently constructed model is the one Shared returns.
        Shared = this;

    }



    public static AppModel CreateDefault(Dispatcher dispatcher, bool uiTesting,

                                         string? uiTestingRoot = null)

    {

        var settings = AppInfo.SettingsFolder;

        var logs = AppInfo.LogsFolder;

        var staging = AppInfo.StagingFolder;

        IsUiTesting = uiTesting;



        if (uiTesting)

        {

            // The process id keeps separate test processes out of each other's folders.
            var root = uiTestingRoot

                ?? Path.Combine(Path.GetTempPath(), $"alnerio-uitest-{Environment.ProcessId}");

            settings = Path.Combine(root, "settings");

            logs = Path.Combine(root, "logs");

            staging = Path.Combine(root, "staging");

            // The preferences as well, so a test run neither reads nor changes this user's own.
            Preferences.UseFolder(settings);

        }



        var fileSystem = new RealFileSystem();

        var logStore = new RunLogStore(logs);

        var coordinator = new SyncCoordinator(fileSystem, logStore, staging: staging);



        return new AppModel(dispatcher,

            new JsonProfileStore(Path.Combine(settings, "profiles.json")),

            coordinator, logStore, fileSystem);

    }



    /// <summary>Load the saved profiles, selecting the first.</summary>

    public void LoadProfiles()

    {

        try

        {

            foreach (var profile in _profileStore.LoadAll())

                Profiles.Add(profile);

            SelectedProfileId = Profiles.FirstOrDefault()?.Id;

        }

        catch (Exception exception)

        {

            RaiseError(Strings.Model_ProfilesNotLoaded, Describe(exception));

        }

    }



    private void Persist()

    {

        try

        {

            _profileStore.Save(Profiles.ToArray());

        }

        catch (Exception exception)

        {

            RaiseError(Strings.Model_ProfilesNotSaved, Describe(exception));

        }

    }



    public SyncProfile AddProfile(string? name = null)

    {

        var profile = Preferences.Shared.NewProfile(name ?? Strings.Profile_NewName);



        Profiles.Add(profile);

        SelectedProfileId = profile.Id;



        Persist();

        RaiseChanged();  // 'Add' must show its result even if the id is what was selected



        return profile;

    }



    /// <summary>Store an edited copy, keeping its place in the list.</summary>

    public void Update(SyncProfile profile)

    {

        var index = IndexOf(profile.Id);

        // An id that is not in the list is ignored, and nothing is saved.
        if (index < 0) return;



        // A profile that was waiting for its folders and now has them gets its schedule restarted.
        profile.ModifiedAt = DateTimeOffset.Now;

        if (profile.AwaitsLocalFolders && !profile.NeedsFoldersHere)

        {

            profile.AwaitsLocalFolders = false;

            // Restarted along with clearing the flag, so scheduling starts over for a profile that
            // can now run.
            profile.Schedule = profile.Schedule.Restarted();

        }



        Profiles[index] = profile;



        // A stored analysis describes a profile; once the profile changes, the analysis

        // no longer matches it and has to be thrown away.

        if (Analysis?.Plan.ProfileId == profile.Id) ClearAnalysis();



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

        if (index < 0) return;



        Profiles.RemoveAt(index);



        // The analysis is discarded only when the deleted profile was the selected one.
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

        // The edit is made on a copy, so the stored instance changes only through Update.
        var renamed = profile.Clone();

        renamed.Name = name.Trim();

        Update(renamed);

    }



    /// <summary>The identity of a folder's drive.</summary>

    public VolumeIdentity ReadVolume(string path) =>

        _fileSystem.VolumeInfo(path).Identity;



    private int IndexOf(Guid id)

    {

        for (var i = 0; i < Profiles.Count; i++)

            if (Profiles[i].Id == id) return i;

        return -1;

    }



    /// <summary>The profile a running synchronisation has in use, if it has one.</summary>

    private Guid? ProfileInUse =>

        IsBusy || IsConfirming || _scheduledRunActive ? _activeProfileId : null;



    /// <summary>What synchronising would write, with a synced change still waiting for the

    /// running profile applied in place of the profile itself.</summary>

    public IReadOnlyList<SyncProfile> ProfilesToSync()

    {

        // With nothing waiting, the list is written as it stands.
        if (_syncedProfileWaiting is not { } waiting) return Profiles.ToArray();



        var merged = new List<SyncProfile>(Profiles.Count);

        foreach (var current in Profiles)

        {

            // A waiting deletion leaves the running profile out entirely, and a waiting change
            // writes the applied copy in its place.
            if (current.Id != waiting.Id) merged.Add(current);

            else if (waiting.Entry is { } replacement)

                merged.Add(replacement.AppliedTo(current, DateTimeOffset.Now));

        }

        return merged;

    }



    /// <summary>Merge synced profiles into this list: new ones are added, existing ones are

    /// replaced by their synced copy, deleted ones are removed. A change to the profile still

    /// in use is held back until its run has ended. Returns whether this list holds profiles

    /// the synced list never mentioned.</summary>

    public bool ApplySyncedProfiles(IReadOnlyList<SyncedProfile> synced,

                                    Func<List<ExclusionRule>>? newProfileRules = null)

    {

        var now = DateTimeOffset.Now;

        // Captured before the list is rebuilt. Only this profile has its synced change held back.
        var running = ProfileInUse;

        // Any change held from an earlier merge is replaced by what this merge finds.
        _syncedProfileWaiting = default;

        var merged = new List<SyncProfile>(Profiles.Count + synced.Count);

        var handled = new HashSet<Guid>();



        foreach (var entry in synced)

        {

            // Only the first entry for an id counts.
            if (!handled.Add(entry.Id)) continue;  // bad file with a duplicate id

            var index = IndexOf(entry.Id);

            var current = index >= 0 ? Profiles[index] : null;

            if (current is not null && current.Id == running)

            {

                merged.Add(current);

                if (entry.IsDeleted)

                {

                    _syncedProfileWaiting = (current.Id, null);

                }

                else if (!ReferenceEquals(entry.AppliedTo(current, now), current))

                    _syncedProfileWaiting = (current.Id, entry);

                continue;

            }



            // Deleted entries are dropped. Exclusion rules are supplied only for profiles this
            // list did not have yet.
            if (!entry.IsDeleted)

                merged.Add(entry.AppliedTo(current, now, current is null ? newProfileRules?.Invoke() : null));

        }



        // Profiles this list has that the synced one never mentioned.

        var locallyAdded = false;

        // Local-only profiles are appended after all synced ones, keeping their relative order.
        foreach (var current in Profiles)

            if (!handled.Contains(current.Id))

            {

                merged.Add(current);

                locallyAdded = true;

            }



        Replace(merged);

        return locallyAdded;

    }



    /// <summary>Add, without ever overwriting the ones already here.</summary>

    public void AddSyncedProfiles(IReadOnlyList<SyncedProfile> synced,

                                  Func<List<ExclusionRule>>? newProfileRules = null)

    {

        var now = DateTimeOffset.Now;

        var merged = Profiles.ToList();

        foreach (var entry in synced)

        {

            if (entry.IsDeleted) continue;

            // The check runs against the growing list, so a synced file with a repeated id also
            // adds it only once.
            if (merged.Any(p => p.Id == entry.Id)) continue;

            merged.Add(entry.AppliedTo(null, now, newProfileRules?.Invoke()));

        }

        Replace(merged);

    }



    private void ApplyWaitingSyncedProfile()

    {

        if (_syncedProfileWaiting is not { } waiting) return;

        // Still in use, so it keeps waiting. Every RaiseChanged tries again.
        if (ProfileInUse == waiting.Id) return;



        // Cleared before Replace, because Replace raises Changed through RaiseChanged, which would
        // otherwise try to apply the same change again.
        _syncedProfileWaiting = default;



        var index = IndexOf(waiting.Id);

        // The profile vanished while its change was waiting, so the change is dropped with it.
        if (index < 0) return;

        var merged = Profiles.ToList();

        if (waiting.Entry is { } replacement) merged[index] = replacement.AppliedTo(merged[index], DateTimeOffset.Now);

        else merged.RemoveAt(index);

        Replace(merged);

    }



    /// <summary>Swap the collection's contents for a new arrangement, re-using items

    /// in place rather than rebuilding, so a row is only touched when it changed.</summary>

    private void Replace(List<SyncProfile> list)

    {

        // Replacing with an identical list would only signal a change that is not one.

        if (list.Count == Profiles.Count && list.Select((profile, i) => ReferenceEquals(profile, Profiles[i])).All(same => same)) return;



        // Ids must be unique in Profiles, because ToDictionary throws on a duplicate key.
        var before = Profiles.ToDictionary(profile => profile.Id);



        for (var i = 0; i < list.Count; i++)

        {

            // Positions are walked in order, and each slot is made to match the new list. For
            // example, Profiles [A, B, C] and list [B, A, C]: at i = 0, B is found at 1 and moved
            // to 0, giving [B, A, C]. A and C are then already in place.
            if (i < Profiles.Count && ReferenceEquals(Profiles[i], list[i])) continue;



            // Same id with a new instance is a Replace in place, so the row is updated rather than
            // removed and re-added.
            if (i < Profiles.Count && Profiles[i].Id == list[i].Id) { Profiles[i] = list[i]; continue; }



            var existing = -1;

            for (var j = i + 1; j < Profiles.Count; j++)

                if (Profiles[j].Id == list[i].Id) { existing = j; break; }



            // Only later positions are searched, since earlier ones are already settled.
            if (existing > i)

            {

                // Moved rather than removed and re-inserted, so a view sees one Move.
                Profiles.Move(existing, i);

                if (!ReferenceEquals(Profiles[i], list[i])) Profiles[i] = list[i];

            }

            else Profiles.Insert(i, list[i]);

        }

        while (Profiles.Count > list.Count) Profiles.RemoveAt(Profiles.Count - 1);



        // The selected profile was removed, so the selection falls back to the first profile, or
        // null when the list is empty.
        if (SelectedProfileId is { } selected && IndexOf(selected) < 0)

        {

            SelectedProfileId = Profiles.FirstOrDefault()?.Id;

            // During a run the analysis is kept, since the run is acting on it.
            if (!IsBusy) ClearAnalysis();

        }



        // An analysis computed for a profile that was replaced or removed no longer describes

        // what would happen; the profile still in use keeps its own.

        if (Analysis?.Plan.ProfileId is { } analysed && analysed != ProfileInUse

            && (!before.TryGetValue(analysed, out var previous)

                || Profiles.FirstOrDefault(p => p.Id == analysed) is not { } now

                || !ReferenceEquals(previous, now)))

            ClearAnalysis();



        Persist();

        RaiseChanged();

    }



    /// <summary>Save the profiles again where they were loaded from a file without ids.</summary>

    public void KeepProfileIds()

    {

        // Only a store that loaded entries lacking ids is re-saved, so the ids it assigned stay
        // the same across restarts.
        if (_profileStore is JsonProfileStore store && store.LoadedProfilesWithoutIds)

            Persist();

    }



    public void Analyze()

    {

        var profile = SelectedProfile;

        if (profile is null || !profile.IsRunnable || IsBusy || IsConfirming) return;



        ClearAnalysis();

        Phase = SyncPhase.CollectingSource;

        // A new generation, so callbacks from any earlier analysis or run are dropped.
        var generation = ++_generation;

        _activeProfileId = profile.Id;

        _analyzeCancel = new CancellationTokenSource();

        var token = _analyzeCancel.Token;



        AppendActivity(string.Format(Strings.Model_AnalysisStarted, profile.Name), ActivityKind.Info);

        RaiseChanged();



        // Not awaited. RunAnalysisAsync handles every exception itself when the run is attended.
        _ = RunAnalysisAsync(profile, generation, token, unattended: false);

    }



    /// <summary>Run the analysis off the dispatcher and apply its outcome. Returns null when

    /// it was cancelled, failed or superseded; an unattended run passes a missing drive on to

    /// its caller.</summary>

    private async Task<AnalysisOutcome?> RunAnalysisAsync(SyncProfile profile, int generation,

                                                          CancellationToken token, bool unattended)

    {

        try

        {

            // Passing the token to Task.Run means a cancel before the work starts surfaces as
            // OperationCanceledException too, and the first catch handles it.
            var outcome = await Task.Run(() => _coordinator.AnalyzeAsync(

                profile,

                progress: progress => Post(generation, () =>

                {

                    ScanProgress = progress;

                    ProgressChanged?.Invoke();

                }),

                phase: phase => Post(generation, () =>

                {

                    Phase = phase;

                    RaiseChanged();

                }),

                token: token), token);



            // After the await this continues on the dispatcher when the analysis was started from
            // the UI thread, so state is only changed there.
            if (generation != _generation) return null;

            // Marks this generation as ended, so queued progress and phase callbacks for it are
            // dropped.
            _endedGeneration = generation;

            _analyzeCancel = null;

            FinishAnalysis(outcome, profile);

            return outcome;

        }

        catch (OperationCanceledException)

        {

            if (generation != _generation) return null;

            _endedGeneration = generation;

            _analyzeCancel = null;

            Phase = SyncPhase.Idle;

            ScanProgress = null;

            AppendActivity(Strings.Model_AnalysisCancelled, ActivityKind.Warning);

            RaiseChanged();

            return null;

        }

        catch (Exception exception)

        {

            if (generation != _generation) return null;

            _endedGeneration = generation;

            _analyzeCancel = null;

            ScanProgress = null;



            // An unattended run with a drive missing is not an error to show: the caller gets

            // the exception itself so the scheduled run can wait for the drive.

            var unattendedAbort = unattended && exception is SyncException { Error:

                SyncError.VolumeNotMounted or

                SyncError.VolumeDisappeared or

                SyncError.EndpointNotFound };



            // Only unattended runs rethrow. The attended path has no caller waiting on the task,
            // since Analyze discards it.
            if (unattendedAbort) throw;



            FailAnalysis(exception, unattended);

            return null;

        }

    }



    private void FinishAnalysis(AnalysisOutcome outcome, SyncProfile profile)

    {

        Analysis = outcome;

        Phase = SyncPhase.Idle;

        ScanProgress = null;



        // Confirmed paths, volumes and the analysis stamp belong to the stored profile the

        // analysis ran for, not to whatever is selected now.

        var index = IndexOf(profile.Id);

        if (index >= 0)

        {

            var current = Profiles[index];

            current.LastAnalysisDate = DateTimeOffset.Now;

            if (outcome.RefreshedSourcePath is { } sourcePath) current.SourcePath = sourcePath;

            if (outcome.RefreshedDestinationPath is { } destinationPath) current.DestinationPath = destinationPath;

            current.SourceVolume = Confirmed(current.SourceVolume, outcome.SourceVolume);

            current.DestinationVolume = Confirmed(current.DestinationVolume, outcome.DestinationVolume);

            Persist();

        }



        // While a transfer is running, the partial files recorded for it stay as they are.

        if (ActiveRunTag is null)

        {

            // Counted for the analysed profile, which may differ from the selection by now.
            PartialFiles = outcome.PartialFiles;

            PartialFilesProfileId = profile.Id;

        }



        var summary = outcome.Plan.Summary;

        AppendActivity(

            string.Format(Strings.Model_AnalysisComplete, summary.FilesToCopy,

                          summary.FilesToUpdate, summary.ItemsToArchive,

                          ByteFormatter.Format(summary.BytesToTransfer)),

            ActivityKind.Info);



        // At most 50 warnings go to the activity log, which itself keeps only 500 entries.
        foreach (var warning in outcome.Plan.Warnings.Take(50))

            AppendActivity(warning.Message, ActivityKind.Warning);



        RaiseChanged();

    }



    private static VolumeIdentity? Confirmed(VolumeIdentity? stored, VolumeIdentity? live)

    {

        // The remembered identity is kept unless the drive found now matches it exactly. It is
        // replaced only when nothing was stored yet or the two are identical.
        return stored is not null && stored.Compare(live!) is not VolumeIdentity.MatchResult.Identical

            ? stored : live;

    }



    private void FailAnalysis(Exception exception, bool unattended)

    {

        Phase = SyncPhase.Failed;

        var message = Describe(exception);

        if (!unattended) RaiseError(Strings.Model_AnalysisFailed, message);

        AppendActivity(message, ActivityKind.Error);

        RaiseChanged();

    }



    public void CancelAnalysis()

    {

        // No analysis cancel during a transfer, because the transfer owns the generation now.
        if (_analyzeCancel is null || _transferring) return;



        _analyzeCancel.Cancel();

        _analyzeCancel = null;

        // Bumping the generation makes the analysis's own catch see a mismatch and return null
        // without touching state. The phase and progress are reset here instead.
        ++_generation;

        Phase = SyncPhase.Idle;

        ScanProgress = null;

        RaiseChanged();

    }



    /// <summary>Discard the analysed plan, the last result and the activity log, but keep

    /// the selection. Called on edits and deletes, so a stale plan is never acted on.</summary>

    public void ClearAnalysis()

    {

        Analysis = null;

        LastResult = null;

        TransferProgress = new TransferProgress();

        // The activity log goes with the analysis, so a new analysis starts it empty.
        ActivityLog.Clear();

        // A finished run's phase goes back to idle along with its result.

        if (SyncPhaseText.IsTerminal(Phase)) Phase = SyncPhase.Idle;

        RaiseChanged();

    }



    /// <summary>Set by the main window to show the destructive-operation warning — the model

    /// cannot show a dialog, and tests must be able to answer it.</summary>

    public Func<AnalysisOutcome, string?>? Confirm { get; set; }



    public void Synchronize()

    {

        if (Analysis is not { } analysis || SelectedProfile is not { } profile

            || IsBusy || IsConfirming) return;



        // A different profile's analysis must never be run against the selection.

        if (analysis.Plan.ProfileId != profile.Id) return;



        if (IsDestructiveToolOperationRunning)

        {

            RaiseError(Strings.Model_CleanupRunningTitle, Strings.Model_CleanupRunningText);

            return;

        }



        if (analysis.Decision.Blockers.FirstOrDefault() is { } blocker)

        {

            RaiseError(Strings.Model_CannotStart, blocker.Message);

            return;

        }



        var confirmation = SyncCoordinator.Confirmation.None;



        if (analysis.Decision.RequiresConfirmation)

        {

            // Confirming is not counted as busy, but Analyze and Synchronize both refuse while it
            // is set.
            Phase = SyncPhase.Confirming;

            RaiseChanged();



            string? reason;

            try

            {

                // With no handler set, reason is null and the run does not start.
                reason = Confirm?.Invoke(analysis);

            }

            finally

            {

                // Cancel on the confirmation dialog (or any other exit) must not leave

                // 'Confirming' stuck.

                if (Phase == SyncPhase.Confirming) Phase = SyncPhase.Idle;

                RaiseChanged();

            }



            if (reason is null) return;



            // The state may have changed while the dialog was open: what was confirmed then

            // no longer describes what would happen now.

            if (!ReferenceEquals(Analysis, analysis) || IsBusy) return;

            if (IsDestructiveToolOperationRunning)

            {

                RaiseError(Strings.Model_CleanupRunningTitle, Strings.Model_CleanupRunningText);

                return;

            }



            // Every concern the analysis raised is acknowledged together with the one reason
            // given.
            confirmation = new SyncCoordinator.Confirmation(analysis.Decision.Concerns

                .Select(concern => concern.Id).ToHashSet(), reason);



            // If the acknowledged set does not satisfy the decision, nothing starts.
            if (!confirmation.IsSatisfying(analysis.Decision)) return;

        }



        _ = TransferAsync(profile, analysis, confirmation, unattended: false);

    }



    private async Task<SyncRunResult?> TransferAsync(SyncProfile profile, AnalysisOutcome analysis,

        SyncCoordinator.Confirmation confirmation, bool unattended)

    {

        // Set first, so CancelAnalysis, which checks this flag, cannot act on the transfer while
        // it is being set up.
        _transferring = true;

        Phase = SyncPhase.Preparing;

        // A fresh instance, so views holding the previous one do not see it reset mid-display.
        TransferProgress = new TransferProgress();

        LastResult = null;

        _lastTransferFailure = null;



        // The run's identity is made here, so its partial files can be told apart from the

        // ones earlier runs left behind.

        var runId = Guid.NewGuid();

        ActiveRunTag = PartialFileNaming.RunTag(runId);

        // The transfer gets a generation of its own, so callbacks from the completed

        // analysis are ignored.

        var generation = ++_generation;

        // Kept after the run ends. RunningProfile and ProfileInUse decide from the phase whether
        // it still counts.
        _activeProfileId = profile.Id;

        _runCancel = new CancellationTokenSource();

        var token = _runCancel.Token;



        AppendActivity(Strings.Model_SyncStarted, ActivityKind.Info);

        RaiseChanged();



        try

        {

            var result = await Task.Run(() => _coordinator.ExecuteAsync(analysis, profile,

                confirmation, runId,

                progress: progress => Post(generation, () =>

                {

                    TransferProgress = progress;

                    // Only transfer phases are taken from progress. Changed is raised only when
                    // the phase actually changes, while ProgressChanged fires on every report.
                    if (IsTransferPhase(progress.Phase) && Phase != progress.Phase)

                    {

                        Phase = progress.Phase;

                        RaiseChanged();

                    }

                    ProgressChanged?.Invoke();

                }),

                token: token));



            // Another run has taken over. Its own path owns the state, so nothing is applied here.
            if (generation != _generation) return null;

            

            _endedGeneration = generation;

            _transferring = false;

            FinishRun(result, profile);

            return result;

        }

        catch (Exception exception)

        {

            if (generation != _generation) return null;

            

            _endedGeneration = generation;

            _transferring = false;

            var message = Describe(exception);

            // Cleared so the recovery tools treat this run's partial files like any other run's.
            ActiveRunTag = null;  // no longer in progress

            Phase = SyncPhase.Failed;

            // An unattended run reports its failure through its own outcome.

            _lastTransferFailure = message;

            if (!unattended) RaiseError(Strings.Model_SyncFailed, message);

            AppendActivity(message, ActivityKind.Error);

            RaiseChanged();

            return null;

        }

        finally

        {

          // However the run ended, the profile is no longer flagged as transferring.

          _transferring = false;

        }

    }



    private void FinishRun(SyncRunResult result, SyncProfile profile)

    {

        // Listeners run before ActiveRunTag, LastResult and Phase are updated, so they see the
        // state as it was during the run.
        RunEnded?.Invoke(SyncRunOutcomeText.IsSuccessful(result.Outcome));

        ActiveRunTag = null;

        LastResult = result;

        

        // Both successful outcomes show as Completed. Anything other than those and Cancelled
        // shows as Failed.
        Phase = result.Outcome switch

        {

            SyncRunOutcome.Succeeded or SyncRunOutcome.SucceededWithWarnings => SyncPhase.Completed,

            SyncRunOutcome.Cancelled => SyncPhase.Cancelled,

            _ => SyncPhase.Failed,   // failed or partial

        };



        var saveIndex = IndexOf(profile.Id);

        if (saveIndex >= 0)

        {

            var current = Profiles[saveIndex];

            current.LastSyncDate = result.FinishedAt;

            current.LastResult = result.Outcome;

            current.LastBytesTransferred = result.BytesTransferred;

            current.LastFilesTransferred = result.TotalFilesTransferred;

            current.LastRunId = result.Id;

            // The same instance is written back, but the collection indexer still raises a
            // Replace. That makes rows showing the last-run fields refresh.
            Profiles[saveIndex] = current;

            Persist();

        }



        AppendActivity(result.Headline, SyncRunOutcomeText.IsSuccessful(result.Outcome)

            ? ActivityKind.Success : ActivityKind.Error);

        foreach (var recorded in result.Errors.Take(100))

            AppendActivity(recorded.Message, ActivityKind.Error);



        // The plan has been consumed. Another run needs a new analysis first.
        Analysis = null;

        RaiseChanged();

    }



    public void CancelRun()

    {

        // Only one cancel request per run is acted on. A repeat after the token is already
        // cancelled does nothing.
        if (!_transferring

            || _runCancel is not { IsCancellationRequested: false } cancel) return;



        AppendActivity(Strings.Model_Cancelling, ActivityKind.Warning);

        cancel.Cancel();

        RaiseChanged();

    }



    public void Cancel()

    {

        if (_transferring) CancelRun();

        else CancelAnalysis();

    }



    // ---- Scheduled runs ----------------------------------------------------



    /// <summary>How a scheduled synchronisation ended, for the caller to record.</summary>

    public abstract record ScheduledRunOutcome

    {

        /// <summary>
        /// Cancelled runs are reported as Cancelled, not as Finished.
        /// </summary>
        public sealed record Finished(SyncRunOutcome Outcome, string Headline) : ScheduledRunOutcome;

        public sealed record UpToDate() : ScheduledRunOutcome;

        public sealed record Busy() : ScheduledRunOutcome;



        /// <summary>The source or destination drive is not mounted yet. The synchronisation

        /// has not begun because the storage is absent, not because its time has passed.</summary>

        public sealed record WaitingForDrive() : ScheduledRunOutcome;



        /// <summary>The profile's folders are not on this computer yet. Not a failure: the

        /// next activation looks again.</summary>

        public sealed record NeedsFolders() : ScheduledRunOutcome;



        /// <summary>A drive the run uses was removed while it ran. Distinct from

        /// <see cref="WaitingForDrive"/> (drive missing at the start) and

        /// <see cref="Failed"/> (analysis/transfer error).</summary>

        public sealed record DriveRemoved(string Reason) : ScheduledRunOutcome;



        public sealed record NeedsReview(string Concern) : ScheduledRunOutcome;

        public sealed record Blocked(string Reason) : ScheduledRunOutcome;

        public sealed record Failed(string Reason) : ScheduledRunOutcome;



        /// <summary>The run was cancelled — recorded as such rather than counted as a

        /// failure.</summary>

        public sealed record Cancelled() : ScheduledRunOutcome;

    }



    /// <summary>Analyze and, if that yields nothing blocking and nothing that needs a person's

    /// confirmation, synchronise — without anyone at the window.</summary>

    public async Task<ScheduledRunOutcome> RunScheduledAsync(Guid profileId)

    {

        if (IsOccupied || HoldsScheduledRuns) return new ScheduledRunOutcome.Busy();

        var profile = Profiles.FirstOrDefault(p => p.Id == profileId);

        // The profile no longer exists, so there is no validation message to give.
        if (profile is null) return new ScheduledRunOutcome.Blocked("");

        if (profile.NeedsFoldersHere) return new ScheduledRunOutcome.NeedsFolders();

        if (!profile.IsRunnable)

            return new ScheduledRunOutcome.Blocked(

                profile.ValidationProblems.FirstOrDefault() ?? Strings.Model_ProfileIncomplete);



        // One reachability check for both ends, off the dispatcher.

        if (await Task.Run(() => Reach(profile)) == Reachability.DriveMissing)

            return new ScheduledRunOutcome.WaitingForDrive();



        // The check ran off the dispatcher, so the state may have changed in the meantime.

        if (IsOccupied || HoldsScheduledRuns) return new ScheduledRunOutcome.Busy();



        // The profile is looked up again after the await, because the instance read before it may
        // have been replaced or removed in the meantime.
        var current = Profiles.FirstOrDefault(p => p.Id == profileId);

        if (current is null) return new ScheduledRunOutcome.Blocked("");

        profile = current;

        if (profile.NeedsFoldersHere) return new ScheduledRunOutcome.NeedsFolders();

        if (!profile.IsRunnable)

            return new ScheduledRunOutcome.Blocked(

                profile.ValidationProblems.FirstOrDefault() ?? Strings.Model_ProfileIncomplete);



        // Set before the try so the finally always clears it. While it is set, ProfileInUse keeps
        // naming this profile, including the gap between analysis and transfer when no phase is
        // busy. Synced changes to it are therefore held back for the whole run.
        _scheduledRunActive = true;

        _activeProfileId = profile.Id;

        _driveRemovedMessage = null;

        try

        {

        // An unattended run takes over the selection, so Synchronize's profile check and
        // VolumeRemoved's fallback both point at the profile being run.
        SelectedProfileId = profile.Id;

        ClearAnalysis();

        Phase = SyncPhase.CollectingSource;

        var generation = ++_generation;

        _activeProfileId = profile.Id;

        _analyzeCancel = new CancellationTokenSource();

        var token = _analyzeCancel.Token;



        AppendActivity(string.Format(Strings.Model_ScheduledStarted, profile.Name),

            ActivityKind.Info);

        RaiseChanged();



        AnalysisOutcome? analysis;

        try

        {

            analysis = await RunAnalysisAsync(profile, generation, token, unattended: true);

        }

        catch (SyncException ex)

        {

            // A missing drive means waiting for it, not a missed run.

            Phase = SyncPhase.Idle;

            AppendActivity(string.Format(Strings.Model_ScheduledWaits, ex.Error.Message), ActivityKind.Warning);

            RaiseChanged();

            return new ScheduledRunOutcome.WaitingForDrive();

        }



        // A drive removed during the analysis has already been reported by VolumeRemoved.

        if (_driveRemovedMessage is { } removed)

        {

            return new ScheduledRunOutcome.DriveRemoved(removed);

        }



        // A mismatch here means CancelAnalysis ran while the analysis was in flight.
        if (generation != _generation) return new ScheduledRunOutcome.Cancelled();

        // A cancelled or failed analysis returns null rather than throwing.

        if (analysis is null)

            return Phase == SyncPhase.Failed

                ? new ScheduledRunOutcome.Failed(

                      ActivityLog.LastOrDefault(e => e.Kind == ActivityKind.Error)?.Message

                      ?? "")

                : new ScheduledRunOutcome.Cancelled();



        if (analysis.Decision.Blockers.FirstOrDefault() is { } blocker)

            return new ScheduledRunOutcome.Blocked(blocker.Message);

        if (analysis.Decision.RequiresConfirmation)

        {

            AppendActivity(Strings.Model_ScheduledNeedsReview, ActivityKind.Warning);

            RaiseChanged();

            return new ScheduledRunOutcome.NeedsReview(

                analysis.Decision.Concerns.FirstOrDefault()?.Title ?? "");

        }

        // Nothing to copy, update or archive, so no transfer is started and no log is written.
        if (analysis.Plan.Summary.ExecutableActionCount == 0) return new ScheduledRunOutcome.UpToDate();



        // Re-checked after the analysis await, since a tool operation may have started during it.
        if (IsDestructiveToolOperationRunning) return new ScheduledRunOutcome.Busy();



        var result = await TransferAsync(profile, analysis,

            SyncCoordinator.Confirmation.None, unattended: true);



        if (_driveRemovedMessage is { } removedMessage)

            return new ScheduledRunOutcome.DriveRemoved(removedMessage);

        // A null result means the transfer threw or was superseded. On a throw,
        // _lastTransferFailure holds the message the catch recorded.
        if (result is null)

            return Phase == SyncPhase.Cancelled

                ? new ScheduledRunOutcome.Cancelled()

                : new ScheduledRunOutcome.Failed(_lastTransferFailure ?? "");

        if (result.Outcome == SyncRunOutcome.Cancelled) return new ScheduledRunOutcome.Cancelled();



        return new ScheduledRunOutcome.Finished(result.Outcome, result.Headline);

        }

        finally

        {

            _scheduledRunActive = false;

            // The profile is no longer running, so a synced change held back for it can be

            // applied now.

            if (_syncedProfileWaiting is not null) ApplyWaitingSyncedProfile();

        }

    }



    private Reachability Reach(SyncProfile profile)

    {

        var locator = new FolderLocator(_fileSystem);

        // Both ends must be reachable. The first one that is not ends the check.
        foreach (var (path, identity) in new[]

        {

            (profile.SourcePath, profile.SourceVolume),

            (profile.DestinationPath, profile.DestinationVolume),

        })

        {

            try

            {

                var located = locator.Locate(path, identity);

                // A reachable directory moves on to the other end. A missing directory or an I/O,
                // access or argument error falls through to DriveMissing.
                if (_fileSystem.IsDirectory(located.Path)) continue;

            }

            catch (Exception exception) when (

                exception is IOException or UnauthorizedAccessException or ArgumentException)

            {

            }



            return Reachability.DriveMissing;

        }



        return Reachability.Reachable;

    }



    private enum Reachability { Reachable, DriveMissing }



    /// <summary>Called when a drive is removed: a run or analysis that uses it is cancelled,

    /// and the analysis held is dropped.</summary>

    public void VolumeRemoved(string root)

    {

        // The profile being run comes first; the selection may have moved on since.

        SyncProfile? profile = _activeProfileId is { } active

            ? Profiles.FirstOrDefault(p => p.Id == active) : null;

        // With no active profile, or when that profile has gone, the selection is checked instead.
        profile ??= SelectedProfile;

        if (profile is null) return;



        // The analysed roots as well as the profile's own paths.

        var paths = new List<string> { profile.SourcePath, profile.DestinationPath };

        if (Analysis?.Plan is { } analysed)

            paths.AddRange(new[] { analysed.SourceRoot, analysed.DestinationRoot });



        // Empty paths are skipped, so an unset folder never counts as lying on the removed drive.
        if (!paths.Any(path => path.Length > 0 && IsOnRoot(path, root))) return;



        AppendActivity(string.Format(Strings.Model_DriveRemoved, root), ActivityKind.Error);



        if (_transferring || IsAnalyzing)

        {

            // The generation is not bumped here, so the run's own completion path still records
            // how it ended.
            if (_transferring) _runCancel?.Cancel();

            else _analyzeCancel?.Cancel();



            var message = string.Format(Strings.Model_DriveRemovedText, root);

            // An unattended run records the message for its caller instead of showing it.

            if (_scheduledRunActive) _driveRemovedMessage = message;

            else RaiseError(Strings.Model_DriveRemovedTitle, message);

        }



        // The analysis being held describes a path on a drive that no longer exists; acting

        // on it would just fail again, and a later Synchronize must not see a plan when it

        // should see none.

        Analysis = null;

        RaiseChanged();

    }



    /// <summary>Reconnect matching uses the full root-with-separator prefix rule

    /// — a drive that merely shares a leading character must not fire this.</summary>

    public static bool IsOnRoot(string path, string root) =>

        PathRules.IsSameOrInside(path, root);



    /// <summary>Opens the destination folder in Explorer. Does nothing if there is no

    /// destination, and reports a folder that has vanished.</summary>

    public void ShowDestinationInExplorer()

    {

        if (SelectedProfile?.DestinationPath is not { Length: > 0 } path) return;

        // The path is quoted so that a folder name with spaces reaches Explorer as one argument.
        if (Directory.Exists(path))

            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });

        else

            RaiseError(Strings.Model_FolderMissingTitle,

                string.Format(Strings.Model_FolderMissingText, path));

    }



    /// <summary>Opens the last run's log; says that there is none if there is none.</summary>

    public void OpenRunLog()

    {

        // The result of this session's run comes first, then the one the profile remembers.
        var id = LastResult?.Id ?? SelectedProfile?.LastRunId;

        if (id is not { } runId) return;



        if (_logStore.FileToOpen(runId) is { } file)

            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });

        else

            RaiseError(Strings.Model_LogMissingTitle, Strings.Model_LogMissingText);

    }



    /// <summary>Whether the run OpenRunLog would open has a log to open.</summary>

    public bool HasRunLog =>

        (LastResult?.Id ?? SelectedProfile?.LastRunId) is { } runId && _logStore.FileToOpen(runId) is not null;



    public RunLogStore LogStore => _logStore;

    /// <summary>The engine, for the tools that work on a profile's folders beside the runs.</summary>
    public SyncCoordinator Coordinator => _coordinator;



    /// <summary>What can be copied: the result, errors and warnings of the last run, exactly

    /// as shown — not a restatement, because what the person saw is what to send.</summary>

    public string CopyableSummary()

    {

        // Without a result there is nothing to copy, and the text is empty.
        if (LastResult is not { } result) return "";



        var builder = new System.Text.StringBuilder();

        builder.AppendLine($"AlneRio: {SyncRunOutcomeText.DisplayName(result.Outcome)}");

        builder.AppendLine(string.Format(Strings.Model_SummaryDuration,

            ByteFormatter.FormatElapsed(result.DurationSeconds)));

        builder.AppendLine(string.Format(Strings.Model_SummaryFiles,

            result.FilesCopied, result.FilesUpdated, result.FilesFailed));



        if (result.Errors.Count > 0)

        {

            builder.AppendLine().AppendLine(Strings.Model_SummaryErrors);

            foreach (var error in result.Errors)

                builder.AppendLine($"  [{error.Code}] {error.RelativePath?.DisplayText ?? "\\"}: {error.Message}");

        }



        if (result.Warnings.Count > 0)

        {

            builder.AppendLine().AppendLine(Strings.Model_SummaryWarnings);

            // All errors are copied, but only the first 100 warnings.
            foreach (var warning in result.Warnings.Take(100))

                builder.AppendLine($"  [{warning.Category}] {warning.RelativePath?.DisplayText ?? "\\"}: {warning.Message}");

        }



        return builder.ToString();

    }



    private void AppendActivity(string message, ActivityKind kind)

    {

        ActivityLog.Add(new ActivityEntry(message, kind));

        // Only the latest 500 entries are kept. The 501st entry drops the oldest.
        if (ActivityLog.Count > 500) ActivityLog.RemoveRange(0, ActivityLog.Count - 500);

    }



    /// <summary>Drops anything from a run that is no longer current — cancelled, superseded,

    /// or already ended.</summary>

    private void Post(int generation, Action action) =>

        _dispatcher.BeginInvoke(new Action(() =>

        {

            // A callback runs only while its run is still the current one and has not yet ended.
            // For example, if generation 4 finishes and sets _endedGeneration to 4, progress for 4
            // still queued behind it is dropped. If a cancel bumps _generation to 5, everything
            // tagged 4 is dropped as well.
            if (generation == _generation && generation != _endedGeneration) action();

        }), DispatcherPriority.Background);



    public void RaiseChanged()

    {

        // Every change notification gives a held-back synced change the chance to apply once its
        // run is over.
        if (_syncedProfileWaiting is not null) ApplyWaitingSyncedProfile();

        Changed?.Invoke();

    }



    public void RaiseError(string title, string message) => ErrorRaised?.Invoke(title, message);



    /// <summary>A readable message for an exception, unwrapping the engine's own errors.</summary>

    public static string Describe(Exception exception) => exception switch

    {

        SyncException { Error: var error } => error.Message,

        DurabilityException { Error: var error } => error.Message,

        AggregateException { InnerException: { } inner } => Describe(inner),

        _ => exception.Message

    };





    public enum ActivityKind { Info, Success, Warning, Error }



    public sealed record ActivityEntry(string Message, ActivityKind Kind)

    {

        /// <summary>
        /// Taken once, when the entry is created.
        /// </summary>
        public DateTime Time { get; } = DateTime.Now;

    }

}
