using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using AlneRio.Core;
using AlneRio.Core.Containers;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Shell;

/// <summary>Runs timed syncs while the application is running, and the ones that have been waiting for their drive.</summary>
public sealed class Scheduler
{
    public static Scheduler? Shared { get; private set; }

    private readonly AppModel _model;
    private readonly Notifier _notifier;
    private readonly DispatcherTimer _timer;
    /// <summary>The profiles that were waiting for their destination, and whose drive has arrived since.</summary>
    private readonly HashSet<Guid> _connected = new();
    /// <summary>The profiles that have already been told a run could not start because they have no folders in this version.</summary>
    private readonly HashSet<Guid> _toldNeedsFolders = new();
    /// <summary>
    /// Only one run at a time is allowed. The minute timer, the first timer, resume and drive
    /// arrival can all start a tick while a run is still being awaited.
    /// </summary>
    private bool _isRunning;

    private Scheduler(AppModel model, Notifier notifier)
    {
        _model = model;
        _notifier = notifier;
        // Runs once a minute. A profile whose attempt was not recorded stays due and is tried
        // again on the next tick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += async (_, __) => await TickAsync();
    }

    public static Scheduler Start(AppModel model, Notifier notifier)
    {
        Shared = new Scheduler(model, notifier);
        Shared._timer.Start();
        // PowerModeChanged is a static event, so Stop has to remove this handler again.
        SystemEvents.PowerModeChanged += Shared.OnPowerModeChanged;
        // A little after start-up, so that a run that was due while the application was closed is not missed.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        first.Tick += async (_, __) => { first.Stop(); await Shared.TickAsync(); };
        first.Start();
        return Shared;
    }

    public void Stop()
    {
        _timer.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
            return;
        // A drive is slow to spin up again after sleep, so the timer would fire too early.
        Application.Current?.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            await TickAsync();
        }));
    }

    /// <summary>When the profile last ran: the later of its last scheduled attempt and its last sync.</summary>
    public DateTimeOffset? LastRun(SyncProfile profile)
    {
        var attempts = Preferences.Shared.ScheduledAttempts;
        DateTimeOffset? attempt = attempts.TryGetValue(profile.Id.ToString(), out var recorded) ? recorded : null;
        // A sync started from the window counts too, so that it is not run twice.
        DateTimeOffset? completed = profile.LastSyncDate;
        // When both are known, the later one wins; otherwise whichever is known, else null. For
        // example, an attempt at 09:00 and a sync at 11:30 give 11:30.
        return attempt is { } a && completed is { } c ? (a > c ? a : c) : attempt ?? completed;
    }

    /// <summary>When a profile would next become due; <see langword="null"/> while it has no folders here.</summary>
    public DateTimeOffset? NextRun(SyncProfile profile) =>
        profile.NeedsFoldersHere ? null : profile.Schedule.NextRun(LastRun(profile));

    /// <summary>The sync, among those whose next run is known, that is due first.</summary>
    public (SyncProfile Profile, DateTimeOffset When)? Upcoming() => _model.Profiles
        .Select(profile => (profile, next: NextRun(profile)))
        .Where(item => item.next is not null)
        .OrderBy(item => item.next)
        .Select(item => ((SyncProfile Profile, DateTimeOffset When)?)(item.profile, item.next!.Value))
        .FirstOrDefault();

    /// <summary>
    /// A tick that arrives while a run is going is dropped, not queued. Drive arrivals are handled
    /// before timed profiles.
    /// </summary>
    public async Task TickAsync()
    {
        if (_isRunning)
            return;
        await RunConnectedAsync();
        // Taken once, so every profile is compared against the same moment.
        var now = DateTimeOffset.Now;
        // A copy, because a run can change the profile list.
        foreach (var profile in _model.Profiles.ToList())
            if (profile.Schedule.IsTimed && profile.Schedule.IsDue(LastRun(profile), now))
                await RunAsync(profile.Id);
    }

    public async Task VolumeArrivedAsync(string root)
    {
        // The volume may be mounted before the file system on it is usable, and the folders may be on it too.
        await Task.Delay(TimeSpan.FromSeconds(5));
        // A profile qualifies when either its destination or its source is on the arrived volume.
        foreach (var profile in _model.Profiles)
            if (profile.Schedule.Kind == SyncSchedule.ScheduleKind.OnDriveConnection
                && (AppModel.IsOnRoot(profile.DestinationPath, root) || AppModel.IsOnRoot(profile.SourcePath, root)))
                _connected.Add(profile.Id);
        await TickAsync();
    }

    private async Task RunConnectedAsync()
    {
        // A copy, because ids are removed while looping. An id stays when its run did not happen
        // (null or Busy), so the next tick tries it again.
        foreach (var id in _connected.ToList())
        {
            var outcome = await RunAsync(id);
            if (outcome is not (null or AppModel.ScheduledRunOutcome.Busy))
                _connected.Remove(id);
        }
    }

    /// <returns>What happened, or <see langword="null"/> when a sync is already running.</returns>
    private async Task<AppModel.ScheduledRunOutcome?> RunAsync(Guid profileId)
    {
        if (_isRunning)
            return null;
        _isRunning = true;
        try
        {
            var outcome = await _model.RunScheduledAsync(profileId);
            // The volume may not be mounted yet, or ready, or a file may be in use, and a retry is wanted: the interval is measured from a try that could run.
            if (outcome is not (AppModel.ScheduledRunOutcome.Busy or AppModel.ScheduledRunOutcome.WaitingForDrive or AppModel.ScheduledRunOutcome.DriveRemoved or AppModel.ScheduledRunOutcome.NeedsFolders))
                Preferences.Shared.RecordScheduledAttempt(profileId, DateTimeOffset.Now);
            // A profile deleted during the run gets no notification.
            if (_model.Profiles.FirstOrDefault(p => p.Id == profileId) is { } profile)
                Notify(outcome, profile);
            return outcome;
        }
        finally
        {
            // Cleared in finally, so a run that throws does not block every later one.
            _isRunning = false;
        }
    }

    /// <summary>Tells the person what happened, per the choices they have made.</summary>
    private void Notify(AppModel.ScheduledRunOutcome outcome, SyncProfile profile)
    {
        // Busy and WaitingForDrive show nothing.
        switch (outcome)
        {
            case AppModel.ScheduledRunOutcome.Finished finished:
                // Only a plain Succeeded is kept quiet without the person's choice. Every other
                // finished outcome is shown, including ones that count as successful.
                if (finished.Outcome == SyncRunOutcome.Succeeded && !Preferences.Shared.NotifySuccessfulScheduledRuns)
                    return;
                _notifier.Show(
                    string.Format(SyncRunOutcomeText.IsSuccessful(finished.Outcome) ? Strings.Schedule_NotifySynchronized : Strings.Schedule_NotifyProblems, profile.Name),
                    finished.Headline, profile.Id);
                return;

            case AppModel.ScheduledRunOutcome.NeedsReview review:
                _notifier.Show(
                    string.Format(Strings.Schedule_NotifyReview, profile.Name),
                    review.Concern.Length == 0 ? Strings.Schedule_NotifyReviewText : string.Format(Strings.Schedule_NotifyReviewConcern, review.Concern),
                    profile.Id);
                return;

            case AppModel.ScheduledRunOutcome.Blocked or AppModel.ScheduledRunOutcome.Failed or AppModel.ScheduledRunOutcome.DriveRemoved:
                _notifier.Show(
                    string.Format(Strings.Schedule_NotifyCouldNotRun, profile.Name),
                    (outcome as AppModel.ScheduledRunOutcome.Blocked)?.Reason ?? (outcome as AppModel.ScheduledRunOutcome.Failed)?.Reason ?? (outcome as AppModel.ScheduledRunOutcome.DriveRemoved)?.Reason, profile.Id);
                return;

            case AppModel.ScheduledRunOutcome.NeedsFolders:
                // A profile that no version of this application has ever recorded folders for can never run on its own here, so a timed profile synced from another device says so instead of doing nothing, and says so once.
                if (!_toldNeedsFolders.Add(profile.Id))
                    return;
                _notifier.Show(string.Format(Strings.Schedule_NotifyCouldNotRun, profile.Name), AlneRio.Core.Resources.Strings.SettingsSync_ChooseJobFolders, profile.Id);
                return;
        }
    }

    /// <summary>When a schedule is turned on, offer to keep the application running in the notification area, without deciding silently.</summary>
    public static void ScheduleWasEnabled(Window? owner)
    {
        var preferences = Preferences.Shared;
        // Already kept running, and already open at sign-in, so there is nothing to offer.
        if (preferences.ShowTrayIcon && preferences.KeepRunningInNotificationArea && Startup.IsEnabled)
            return;
        // Any answer other than Yes leaves every setting unchanged.
        if (MessageDialog.Ask(owner, Strings.Schedule_KeepRunningTitle, Strings.Schedule_KeepRunningText, MessageBoxImage.Question, MessageBoxResult.Yes,
                (Strings.Schedule_KeepRunning, MessageBoxResult.Yes), (Strings.Schedule_NotNow, MessageBoxResult.No)) != MessageBoxResult.Yes)
            return;
        preferences.ShowTrayIcon = true;
        preferences.KeepRunningInNotificationArea = true;
        // Only access failures are caught, and the notification area choice stays either way.
        // Other exceptions propagate.
        try
        {
            // Only when it is not already open at sign-in.
            if (!Startup.IsEnabled)
                Startup.Set(true);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The notification area choice is already made; opening at sign-in is the extra part, and can be turned on in the settings.
        }
    }
}
