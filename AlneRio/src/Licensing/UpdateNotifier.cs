using AlneRio.Foundation;
using AlneRio.Views;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace AlneRio.Licensing;

/// <summary>
/// Looks for new releases in the background and offers them to the user.
///
/// <para>Checks run off a timer. An update that shows up is either installed
/// at once, when this copy is set to, or announced once per version. The
/// announcement waits while the app is busy or the screen takes no notices.
/// The menu and Settings can check on the spot.</para>
/// </summary>
public sealed class UpdateNotifier
{
	/// <summary>The version of this copy, normalized for comparison with offers:
	/// the product version when it parses, else the assembly's. Read once, so
	/// every comparison settles on the same number.</summary>
	public static Version CurrentVersion { get; } =
		UpdateManifest.Normalize(
			UpdateManifest.ParseVersion(AppInfo.Version) ?? typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));

	/// <summary>How often an already-running copy wakes to see whether a check
	/// is due.</summary>
	public static readonly TimeSpan Wake = TimeSpan.FromMinutes(10);

	private readonly UpdateChecker _checker;
	private readonly Func<bool> _isBusy;
	internal Func<DateTimeOffset> Now { get; init; }
	internal Func<bool> AcceptsNotices { get; init; }
	internal Action<UpdateInfo>? Present { get; init; }
	internal SelfUpdate Updater { get; init; }
	internal TimeSpan BusyPoll { get; init; }
	private AlertDialog? _dialog;
	private DateTimeOffset? _lastAttempt;
	private bool _checkedSinceLaunch;
	private bool _menuCheck;

	/// <summary>Whether this copy installs a ready update the moment it
	/// finds one, rather than asking first. Set once at construction.</summary>
	public bool InstallsAtOnce { get; init; }

	/// <summary>A check asked for from the menu: it always answers, with the
	/// update's notice or a dialog saying why there is none. A second click while
	/// one is still running does nothing.</summary>
	public async void CheckFromMenu()
	{
		// The flag is set and cleared on the calling thread with no lock, so it only guards
		// against re-entry from the same thread, as menu clicks on the UI thread are.
		if (_menuCheck)
			return;
		_menuCheck = true;
		try
		{
			UpdateCheck check;
			try { check = await CheckAsync(announce: false); }
			catch (Exception ex)
			{
				// Any failure is reported as a server error rather than lost: an async void method
				// has no caller to throw to.
				ErrorLog.Write(ex);
				check = new UpdateCheck(UpdateStatus.Failed);
			}
			// Show reads the offer from UpdatePreferences, which CheckAsync has just written, so
			// the notice shows the version this check found.
			if (check.Status == UpdateStatus.Available)
			{
				Show();
				return;
			}
			var (title, message) = check.Status switch
			{
				UpdateStatus.UpToDate => (LicenseStrings.Update_UpToDateTitle, Text(LicenseStrings.Update_UpToDateText, UpdateManifest.Format(CurrentVersion))),
				UpdateStatus.Offline => (LicenseStrings.Update_CheckFailedTitle, LicenseStrings.Update_ErrorOffline),
				_ => (LicenseStrings.Update_CheckFailedTitle, LicenseStrings.Update_ErrorServer),
			};
			await new AlertDialog(title, message, [LicenseStrings.Update_OK], 0, 0).Present(AlertDialog.ActiveWindow());
		}
		finally
		{
			_menuCheck = false;
		}
	}
	/// <summary>Asks the shell whether notifications may be shown now.</summary>
	[DllImport("shell32.dll")]
	private static extern int SHQueryUserNotificationState(out int state);
	// Only QUNS_ACCEPTS_NOTIFICATIONS lets a notice stand up; when the shell
	// can't be asked, notices are allowed.
	static bool UserAcceptsNotices()
	{
		// A nonzero HRESULT means the shell could not say, and the notice is allowed; on success
		// only state 5 lets it through.
		try { return SHQueryUserNotificationState(out int state) != 0 || state == /*QUNS_ACCEPTS_NOTIFICATIONS*/5; }
		catch (Exception) { return true; }
	}

	public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
	{
		_checker = checker;
		_isBusy = isBusy;
		// One clock for this instance: the daily gate, the critical notice's
		// timing and the tests' fakes must all agree what time it is.
		Now = () => DateTimeOffset.UtcNow;
		// May a notice stand up at all? A full-screen game or presentation
		// leaves no room for one.
		AcceptsNotices = UserAcceptsNotices;
		// Only the running copy's session is its to install.
		Updater = SelfUpdate.Shared;
		// How often a notice waiting on a busy moment looks again.
		BusyPoll = TimeSpan.FromSeconds(30);
	}

	/// <summary>What UpdatePreferences last saw on offer. Remembered between checks
	/// on purpose: a check that gets no answer must not be able to take it away.</summary>
	public UpdateInfo? Available => UpdatePreferences.Available?.Restore(CurrentVersion);

	/// <summary>Starts shortly after launch, then runs on an interval until
	/// stopped. Each pass can install a ready update immediately or announce
	/// one once the moment is quiet.</summary>
	public async void Start(CancellationToken stop)
	{
		try
		{
			// Not at the stroke of launch — let the window settle first.
			await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
			// Whether a check is due is judged on every wake, not once per
			// process: a copy left running overnight must be able to find
			// what yesterday's check did not.
			while (!stop.IsCancellationRequested)
			{
				try
				{
					// Re-read on every wake, so turning the switch off in Settings stops the
					// checks without a restart; a copy set to install at once checks regardless.
					if (UpdatePreferences.CheckAutomatically || InstallsAtOnce)
						await TickAsync(stop);
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					ErrorLog.Write(ex);
				}
				// Sits outside the inner try, so cancellation here ends the loop through the outer
				// catch.
				await Task.Delay(Wake, stop);
			}
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>One pass of the background loop: check when due, otherwise keep
	/// a critical offer announced.</summary>
	internal async Task TickAsync(CancellationToken stop = default)
	{
		var now = Now();
		// The gate weighs answered checks (LastCheck) and this run's own attempts (_lastAttempt),
		// so a server that never answers is not asked again on every wake.
		if (UpdateManifest.IsCheckDue(
			_checkedSinceLaunch, UpdatePreferences.LastCheck, _lastAttempt, now))
		{
			// Stamp the attempt before asking.
			_lastAttempt = now;
			// The attempt stamp was taken before the call, so a check that throws still counts and
			// the next one waits for the gate.
			await CheckAsync(true, stop);
			return;
		}
		// Only a critical offer is announced again between checks; an ordinary one waits for the
		// next check that finds it.
		if (Available is { Critical: true } pending && ShouldAnnounce(pending, false))
			await AnnounceAsync(pending, stop);
	}

	/// <returns>The outcome, so callers can report it themselves.</returns>
	public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
	{
		var check = await _checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
		// Only a real answer touches LastCheck or the stored offer: offline or a bad release keeps
		// yesterday's offer and leaves the check due.
		if (check.Status is not (UpdateStatus.Available or UpdateStatus.UpToDate))
			return check;                                // a non-answer leaves the offer as it stood
		UpdatePreferences.LastCheck = Now();
		// “Since launch” counts checks that reached an answer, whoever asked.
		bool firstCheckSinceLaunch = !_checkedSinceLaunch;
		_checkedSinceLaunch = true;
		// An Available status without an Update falls to the else branch and clears the
		// stored offer.
		if (check is { Status: UpdateStatus.Available, Update: { } update })
		{
			UpdatePreferences.Available = StoredUpdate.From(update);
			// Without a verified installer, a copy set to install at once falls through to the
			// normal notice instead.
			if (InstallsAtOnce && update.Installer is not null)
			{
				// Set to install at once: no question is asked.
				Updater.Install(update);
				return check;
			}
			if (announce && ShouldAnnounce(update, firstCheckSinceLaunch))
				await AnnounceAsync(update, stop);
		}
		else
			UpdatePreferences.Available = null;
		return check;
	}

	/// <summary>Whether <paramref name="update"/> should be announced now, judged
	/// against what has already been shown to this user.</summary>
	bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch) =>
		UpdateAnnouncement.ShouldAnnounce(
			UpdateManifest.Format(update.Version), update.Critical,
			UpdatePreferences.Announced, UpdatePreferences.CriticalAlert,
			firstCheckSinceLaunch, Now());

	/// <summary>Waits out a busy app or a screen that takes no notices, then puts
	/// the version on screen — unless it was shown meanwhile or is no longer on offer.</summary>
	/// <param name="stop">Fires at shutdown, so a notice waiting out a busy moment
	/// doesn't keep the process alive on a poll nobody is watching.</param>
	async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
	{
		var decided = Now();   // when this announcement started waiting
		// The check for a quiet moment runs before the first delay, so a quiet app with a screen
		// that takes notices sees it at once; cancellation throws out of the loop.
		while (_isBusy() || !AcceptsNotices())
			await Task.Delay(BusyPoll, stop);   // shutdown lands as stop firing
		var version = UpdateManifest.Format(update.Version);
		// A critical notice counts as shown only if it stood up after this one
		// started waiting.
		bool alreadyShown = update.Critical
			? UpdatePreferences.CriticalAlert is ({ } shown, { } shownAt) && shown == version && shownAt >= decided
			: UpdatePreferences.Announced == version;
		// Re-read the switch and the offer too: either may have changed while
		// this notice waited.
		if (!alreadyShown
			&& (UpdatePreferences.CheckAutomatically || InstallsAtOnce)
			&& Available?.Version == update.Version)
			Show();
	}

	/// <summary>Marks the offered version as shown and puts its notice up.</summary>
	public void Show()
	{
		var offered = Available;
		if (offered is null)
			return;
		// Mark it shown, so no later pass asks again on its own.
		UpdatePreferences.Announced = UpdateManifest.Format(offered.Version);
		// A critical one also records when its notice stood up.
		if (offered.Critical) UpdatePreferences.CriticalAlert = (UpdateManifest.Format(offered.Version), Now());
		if (Present is { } present)   // a replacement presenter, as tests use
		{
			present(offered);
			return;
		}
		ShowDialog(offered);
	}

	async void ShowDialog(UpdateInfo update)
	{
		// One dialog at a time: repeat Show calls from the menu, Settings and the background loop
		// share it.
		if (_dialog is not null)   // still on screen: bring it up rather than standing a second one
		{
			_dialog.BringToFront();
			return;
		}
		var (title, message, buttons) = Notice(update);
		// Cancel answer 2, Later, for Escape and the title bar's close, so cancelling never installs;
		// Enter answers the default, 0, Install.
		var dialog = _dialog = new AlertDialog(title, message, buttons, 2, 0);
		var choice = await dialog.Present(AlertDialog.ActiveWindow());
		// Cleared before acting on the choice, so a Show raised by the install can stand a new
		// dialog.
		_dialog = null;
		if (choice == 0) Install(update);
		else if (choice == 1) ThisPC.Open(update.Notes);
		// Later or dismissed: the version is already marked shown, so only the
		// menu and Settings offer it again.
	}

	/// <summary>The words and the answers the notice offers — kept apart from the dialog
	/// so the wording for the installer and the download fallback is testable
	/// without standing either up.</summary>
	internal static (string Title, string Message, string[] Buttons) Notice(UpdateInfo update)
	{
		var available = UpdateManifest.Format(update.Version);
		var running = UpdateManifest.Format(CurrentVersion);
		// The download notice keeps one title and text whether critical or not; only the installer
		// wording differs.
		if (update.Installer is null)
			// No verified installer: open the download. Install would do exactly that,
			// and offering a button that restates the other is no choice at all.
			return (LicenseStrings.Update_Title,
				Text(LicenseStrings.Update_Text, available, running),
				new[] { LicenseStrings.Update_Download, LicenseStrings.Update_WhatsNew, LicenseStrings.Update_Later });
		if (!update.Critical)
			return (Text(LicenseStrings.Update_InstallTitle, available),
				Text(LicenseStrings.Update_InstallText, running),
				new[] { LicenseStrings.Update_Install, LicenseStrings.Update_WhatsNew, LicenseStrings.Update_Later });
		return (Text(LicenseStrings.Update_CriticalTitle, available),
			Text(LicenseStrings.Update_CriticalText, running),
			new[] { LicenseStrings.Update_Install, LicenseStrings.Update_WhatsNew, LicenseStrings.Update_Later });
	}

	void Install(UpdateInfo update)
	{
		if (update.Installer is null)   // no verified installer: download it, as ever
		{
			ThisPC.Open(update.Download);
			return;
		}
		Updater.Install(update);
	}

	/// <summary>The Settings section — status line, live controls.</summary>
	public FrameworkElement SettingsSection()
	{
		var status = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		// Polite live setting makes screen readers announce the status changes that CheckNow
		// writes.
		System.Windows.Automation.AutomationProperties.SetLiveSetting(status, System.Windows.Automation.AutomationLiveSetting.Polite);
		status.Text = Available is { } u
			? Text(LicenseStrings.Update_Available, UpdateManifest.Format(u.Version))
			: "AlneRio " + UpdateManifest.Format(CurrentVersion);

		var working = new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Width = 48, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
		// Declared before assignment so the Check Now handler can reach the Update Now button
		// created after it.
		System.Windows.Controls.Button? checkNow = null, updateNow = null;
		checkNow = Ui.Button(LicenseStrings.Update_CheckNow, () => CheckNow(checkNow!, updateNow!, working, status));
		checkNow.Margin = new Thickness(12, 0, 0, 0);
		checkNow.VerticalAlignment = VerticalAlignment.Center;
		// Reads the offer when clicked, not when built, so the button installs whatever is on
		// offer at that moment.
		updateNow = Ui.Button(LicenseStrings.Update_Now, () => { if (Available is { } u) Install(u); }, primary: true);
		updateNow.Margin = new Thickness(8, 0, 0, 0);
		updateNow.VerticalAlignment = VerticalAlignment.Center;
		updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;

		var row = new System.Windows.Controls.Grid();
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(status);
		System.Windows.Controls.Grid.SetColumn(working, 1); row.Children.Add(working);
		System.Windows.Controls.Grid.SetColumn(checkNow, 2); row.Children.Add(checkNow);
		System.Windows.Controls.Grid.SetColumn(updateNow, 3); row.Children.Add(updateNow);

		var stack = new System.Windows.Controls.StackPanel();
		stack.Children.Add(Ui.Header(LicenseStrings.Update_Section));
		stack.Children.Add(Ui.Card(
			Ui.Row(LicenseStrings.Update_CheckAutomatically, null, Ui.Switch(UpdatePreferences.CheckAutomatically, on => UpdatePreferences.CheckAutomatically = on)),
			Ui.WideRow(row)));
		stack.Children.Add(Ui.Footer(LicenseStrings.Update_Note));
		return stack;
	}

	async void CheckNow(System.Windows.Controls.Button checkNow, System.Windows.Controls.Button updateNow, System.Windows.Controls.ProgressBar working, System.Windows.Controls.TextBlock status)
	{
		checkNow.IsEnabled = false;
		working.Visibility = Visibility.Visible;
		status.Text = LicenseStrings.Update_Checking;
		UpdateCheck check;
		// With announce false, CheckAsync raises no notice; the Show at the end puts it up once
		// the status line is written.
		try { check = await CheckAsync(announce: false); }   // its answer is the status line
		catch (Exception ex)   // CheckAsync never throws; this keeps the button honest anyway
		{
			ErrorLog.Write(ex);
			check = new UpdateCheck(UpdateStatus.Failed);
		}
		finally
		{
			working.Visibility = Visibility.Collapsed;
			// Runs even when the check throws, so the button is never left disabled.
			checkNow.IsEnabled = true;
		}
		status.Text = check.Status switch
		{
			UpdateStatus.Available when check.Update is { } found => Text(LicenseStrings.Update_Available, UpdateManifest.Format(found.Version)),
			UpdateStatus.UpToDate => Text(LicenseStrings.Update_UpToDate, UpdateManifest.Format(CurrentVersion)),
			UpdateStatus.Offline => LicenseStrings.Update_ErrorOffline,
			_ => LicenseStrings.Update_ErrorServer,
		};
		// Follows the stored offer rather than this result, so a failed check keeps an earlier
		// offer's button.
		updateNow.Visibility = Available is null ? Visibility.Collapsed : Visibility.Visible;
		if (check.Status == UpdateStatus.Available) Show();
	}

	/// <summary>
	/// Uses the user's culture, so numbers in the messages read as the UI language expects.
	/// </summary>
	static string Text(string format, params object[] values) => string.Format(CultureInfo.CurrentCulture, format, values);
}
