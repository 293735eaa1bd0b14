using System.Windows;
using System.Windows.Threading;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Shell;

/// <summary>
/// Autonomous schedule runner. Reconciles all timed profiles about once a minute and runs any that are
/// due, and records drive arrivals so removable-drive schedules run on arrival.
/// </summary>
public sealed class Scheduler
{
    public static Scheduler? Shared { get; private set; }

    private readonly AppModel _model;
    private readonly Notifier _notifier;
    private readonly DispatcherTimer _timer;
    private readonly HashSet<Guid> _connected = new();
    private bool _isRunning;

    private Scheduler(AppModel model, Notifier notifier)
    {
        _model = model;
        _notifier = notifier;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public static Scheduler Start(AppModel model, Notifier notifier)
    {
        Shared = new Scheduler(model, notifier);
        Shared._timer.Start();

        // After the machine wakes, give the network and removable drives a moment to reconnect before checking what is due.
        Microsoft.Win32.SystemEvents.PowerModeChanged += Shared.OnPowerModeChanged;

        // Check shortly after startup so "pending" and missed runs do not wait a full minute.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Stops itself before running so this one-shot check fires only once.
        first.Tick += async (_, _) => { first.Stop(); await Shared.TickAsync(); };
        first.Start();

        return Shared;
    }

    public void Stop()
    {
        _timer.Stop();
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;

        // PowerModeChanged is raised off the UI thread, so the check is marshalled to the
        // dispatcher where the run gate and the model live.
        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            await TickAsync();
        });
    }

    /// <summary>The last run for display: the later of the last completed run and the last automatic attempt,
    /// so a profile that ran unattended while the screen was closed shows when it ran.</summary>
    public DateTimeOffset? LastRun(SyncProfile profile)
    {
        // Attempts are keyed by the profile id's string form, the same key RecordScheduledAttempt
        // is expected to write.
        DateTimeOffset? attempted = Preferences.Shared.ScheduledAttempts.TryGetValue(profile.Id.ToString(), out var value) ? value : null;
        DateTimeOffset? completed = profile.LastSyncDate;
        // Takes whichever is later when both exist, otherwise whichever one exists; for example an
        // attempt at 09:00 and a completion at 08:00 gives 09:00, so the next interval is measured
        // from the unattended run.
        return attempted is { } a && completed is { } c ? (a > c ? a : c) : (attempted ?? completed);
    }

    public DateTimeOffset? NextRun(SyncProfile profile) => profile.Schedule.NextRun(LastRun(profile));

    /// <summary>The profile whose scheduled run comes soonest, or <c>null</c> when no profile has one.</summary>
    public (SyncProfile Profile, DateTimeOffset When)? Upcoming() => _model.Profiles
        .Select(profile => (profile, when: NextRun(profile)))
        .Where(item => item.when is not null)
        .OrderBy(item => item.when)
        .Select(item => ((SyncProfile, DateTimeOffset)?)(item.profile, item.when!.Value))
        .FirstOrDefault();

    /// <summary>One reconcile + check pass.</summary>
    public async Task TickAsync()
    {
        // Guards against a timer tick, the startup check, a resume and a drive arrival
        // overlapping; all of them reach here on the dispatcher thread, so a plain bool is enough
        // to let only one pass through at a time.
        if (_isRunning) return;

        // A drive from an earlier arrival may have become ready since then — try those first.
        await RunConnectedAsync();

        var now = DateTimeOffset.Now;
        // Iterates a snapshot because awaiting a run can let the profile list change underneath
        // the loop.
        foreach (var profile in _model.Profiles.ToList())
        {
            if (!profile.Schedule.IsTimed) continue;
            // Uses one "now" for the whole pass, so a long run early in the loop does not make
            // later profiles look due or not due by a different clock.
            if (profile.Schedule.IsDue(LastRun(profile), now)) await RunAsync(profile.Id);
        }
    }

    /// <summary>A removable drive appeared: record every drive-scheduled profile that syncs from or to it
    /// as connected, then run a check pass.</summary>
    public async Task VolumeArrivedAsync(string root)
    {
        // Give Explorer a moment to mount it before scanning or connecting.
        await Task.Delay(TimeSpan.FromSeconds(5));

        foreach (var profile in _model.Profiles)
        {
            // Only drive-triggered profiles are recorded; timed profiles on the same drive are
            // left to the normal due check.
            if (profile.Schedule.Kind != SyncSchedule.ScheduleKind.WhenDriveConnected) continue;
            if (AppModel.IsOnRoot(profile.DestinationPath, root) || AppModel.IsOnRoot(profile.SourcePath, root))
                _connected.Add(profile.Id);
        }

        await TickAsync();
    }

    private async Task RunConnectedAsync()
    {
        // Copies the set because entries are removed while iterating.
        foreach (var id in _connected.ToList())
        {
            var outcome = await RunAsync(id);
            // A null outcome means another run held the gate, and Busy means the model refused;
            // both keep the profile in the set so a later pass retries it instead of dropping a
            // drive that is still owed a run.
            if (outcome is null or AppModel.ScheduledRunOutcome.Busy)
            {
                continue; // still owed — retry on the next arrival or reconcile
            }
            _connected.Remove(id);
        }
    }

    /// <summary>Run a profile (already decided). Notifies and records the attempt.</summary>
    private async Task<AppModel.ScheduledRunOutcome?> RunAsync(Guid profileId)
    {
        // RunConnectedAsync is called while TickAsync holds no gate, so each run takes the gate
        // itself; a caller that finds it taken gets null rather than a queued run.
        if (_isRunning) return null;

        _isRunning = true;
        try
        {
            var result = await _model.RunScheduledAsync(profileId);

            // Only attempts that actually got underway count, and attempt time is when the run was accepted
            // rather than scheduled, so waiting on a drive does not erase the missed interval.
            if (result is not (AppModel.ScheduledRunOutcome.Busy or AppModel.ScheduledRunOutcome.WaitingForDrive or AppModel.ScheduledRunOutcome.DriveRemoved))
            {
                // Records the time the run was accepted, not its scheduled time, so the next
                // interval starts from here.
                Preferences.Shared.RecordScheduledAttempt(profileId, DateTimeOffset.Now);
            }

            var profile = _model.Profiles.FirstOrDefault(p => p.Id == profileId);
            // The profile may have been deleted during the run, in which case nothing is shown.
            if (profile is not null) Notify(result, profile);

            return result;
        }
        finally
        {
            // Cleared in finally so a run that throws does not leave every later tick returning
            // early for the rest of the session.
            _isRunning = false;
        }
    }

    private void Notify(AppModel.ScheduledRunOutcome outcome, SyncProfile profile)
    {
        string title;
        string text;

        switch (outcome)
        {
            case AppModel.ScheduledRunOutcome.Finished finished:
                // A fully synchronized run stays silent unless the user asked to hear about
                // successes; partial successes and problems always notify.
                if (finished.Outcome == SyncRunOutcome.FullySynchronized && !Preferences.Shared.NotifySuccessfulScheduledRuns)
                {
                    return;
                }

                title = string.Format(
                    SyncRunOutcomeText.IsSuccessful(finished.Outcome)
                        ? Strings.Schedule_NotifySynchronized
                        : Strings.Schedule_NotifyProblems,
                    profile.Name);
                text = finished.Headline;
                break;

            case AppModel.ScheduledRunOutcome.NeedsReview review:
                title = string.Format(Strings.Schedule_NotifyReview, profile.Name);
                // An empty concern falls back to the generic review text rather than formatting an
                // empty sentence.
                text = review.Concern.Length == 0
                    ? Strings.Schedule_NotifyReviewText
                    : string.Format(Strings.Schedule_NotifyReviewConcern, review.Concern);
                break;

            case AppModel.ScheduledRunOutcome.Blocked blocked:
                title = string.Format(Strings.Schedule_NotifyCouldNotRun, profile.Name);
                text = blocked.Reason;
                break;

            case AppModel.ScheduledRunOutcome.Failed failed:
                title = string.Format(Strings.Schedule_NotifyCouldNotRun, profile.Name);
                text = failed.Reason;
                break;

            case AppModel.ScheduledRunOutcome.DriveRemoved removed:
                title = string.Format(Strings.Schedule_NotifyCouldNotRun, profile.Name);
                text = removed.Reason;
                break;

            // Busy and WaitingForDrive, and any other outcome, raise no notification; they are
            // retried silently.
            default:
                return;
        }

        _notifier.Show(title, text, profile.Id);
    }

    /// <summary>Turning on a recurring schedule is how someone says they rely on it being unattended, so
    /// offer to keep the program running with the computer — always allowing the answer no.</summary>
    public static void ScheduleWasEnabled(Window? owner)
    {
        var preferences = Preferences.Shared;

        // Already in the notification area and starting with Windows has the program running whenever a
        // schedule can fire, so there is nothing to ask.
        if (preferences.ShowTrayIcon && preferences.KeepRunningInNotificationArea && Startup.IsEnabled)
        {
            return;
        }

        if (MessageDialog.Ask(owner,
                title: Strings.Schedule_KeepRunningTitle,
                text: Strings.Schedule_KeepRunningText,
                icon: MessageBoxImage.Question,
                defaultResult: MessageBoxResult.Yes,
                buttons:
                [
                    (Strings.Schedule_KeepRunning, MessageBoxResult.Yes),
                    (Strings.Schedule_NotNow, MessageBoxResult.No),
                ]) != MessageBoxResult.Yes)
        {
            return;
        }

        // These are set only after an explicit yes; a no or a closed dialog changes nothing.
        preferences.ShowTrayIcon = true;
        preferences.KeepRunningInNotificationArea = true;

        // Starting with Windows is what gets an unattended schedule back up after a sign-out or a restart.
        try
        {
            // Only writes the startup entry when it is missing, leaving an existing registration
            // untouched.
            if (!Startup.IsEnabled) Startup.Set(true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Not registered — the schedule still runs while the app is open.
        }
    }
}
