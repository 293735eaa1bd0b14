using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using AlneRio.Foundation;
using AlneRio.Shell;
using AlneRio.Views;
using Application = System.Windows.Application;

namespace AlneRio.Licensing;

/// <summary>
/// The licensing layer's entry points into the app, attached when the app starts: the update checks,
/// the install count, the review and their menu entries and settings sections.
/// </summary>
public static class LicenseApp
{
	/// <summary>Whether <see cref="Start(AlneRio.Shell.AppModel, bool)"/> has attached the licensing layer.</summary>
	public static bool Started { get; private set; }

	/// <summary>
	/// Attaches the update checks, the settings sections and the menu entries.
	/// </summary>
	public static void Start(AppModel model, bool installUpdateNow = false)
	{
		// Set first so Started is true even if building the parts below throws.
		Started = true;

		if (AppModel.IsUiTesting)
		{
			// UI tests get their own registry area and no machine identity, and never send the install
			// count. The root has to change before the instances below are built.
			RegistryRoot = "Software\\AlneRio (UI testing)";
			// A machine function that yields null means no installation ID is formed in UI tests.
			Machine = () => null;
		}
		// The notifier is given the busy state so it can tell whether the app is occupied.
		Updates = new UpdateNotifier(new UpdateChecker(http), () => model.IsOccupied) { InstallsAtOnce = installUpdateNow };
		Installs = new InstallCounter(countClient, new InstallCountSettings(), machine: Machine);
		Reviews = new Reviewer(
			new ReviewSender(ReviewSender.CreateClient()),
			new ReviewSettings(),
			client: "sync",
			machine: Machine);

		SettingsPanelHost.UpdatesSection = Updates.SettingsSection;
		// A factory, so each settings window builds a fresh section that reads the current
		// preferences.
		SettingsPanelHost.InstallationSection = () => new InstallationSection(
			Preferences.Shared, Machine, ThisPC.Open);
		SettingsPanelHost.ReviewSection = ReviewWindow.SettingsSection;
		// Assigned as a method, so the menus ask again each time and see an update that turns up
		// later.
		TrayIcon.ExtraItems = MenuItems;
		MainWindow.ExtraMenuItems = MenuItems;
		TrayIcon.ReviewCommand = ReviewWindow.MenuCommand;
		MainWindow.ReviewCommand = ReviewWindow.MenuCommand;
		TrayIcon.UpdateCommand = UpdateCommand;
		MainWindow.UpdateCommand = UpdateCommand;

		Updates.Start(Stopping.Token);
		// Checked again here as well as in the block above, so tests never start the count loop.
		if (CountsInstallations && !AppModel.IsUiTesting)
			CountInstallationDaily();
	}

	/// <summary>
	/// Cancels the update checks and the count loop together, since both share this token.
	/// </summary>
	public static void Stop() => Stopping.Cancel();

	public static IEnumerable<(string Label, Action Run)> MenuItems()
	{
		// Empty until an update is known; the menus then show no extra entry.
		if (Updates.Available != null)
			yield return (LicenseStrings.Menu_UpdateAvailable, Updates.Show);
	}

	/// <summary>Checks for an update on request and reports the result in the notifier.</summary>
	public static (string Label, Action Run) UpdateCommand() =>
		(LicenseStrings.Menu_CheckForUpdates, Updates.CheckFromMenu);

	/// <summary>
	/// Sends the install count when it is due: first a minute after start, then checked every hour until
	/// the app stops.
	/// </summary>
	private static async void CountInstallationDaily()
	{
		try
		{
			// Cancelling during this wait ends the loop at once through the outer catch.
			await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
			while (!Stopping.IsCancellationRequested)
			{
				// A failed send is ignored and retried an hour later; only cancellation leaves the
				// loop.
				try { await Installs.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion, Stopping.Token); }
				catch (Exception e) when (e is not OperationCanceledException) { }
				// Checked hourly; whether a send is due is decided by the counter, not by this
				// loop.
				await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
			}
		}
		catch (OperationCanceledException) { }
	}

	public static UpdateNotifier? Updates { get; private set; }

	/// <summary>Counts this installation whenever the count is due.</summary>
	public static InstallCounter? Installs { get; private set; }

	/// <summary>The in-app review, sent under the install ID.</summary>
	public static Reviewer? Reviews { get; private set; }

	/// <summary>
	/// The registry area the app's state lives under; UI testing uses its own.
	/// </summary>
	public static string RegistryRoot { get; internal set; } = @"Software\AlneRio";

	/// <summary>How the app identifies this machine; UI testing reads none.</summary>
	public static Func<string?> Machine { get; private set; } = Installation.MachineId;

	/// <summary>
	/// Whether the install count is sent at all.
	/// </summary>
	static readonly bool CountsInstallations = true;

	/// <summary>
	/// At most 20 seconds and 1 MiB per response for the update checks.
	/// </summary>
	static readonly HttpClient http = new()
	{
		Timeout = TimeSpan.FromSeconds(20),
		MaxResponseContentBufferSize = 1 * 1024 * 1024
	};

	static readonly HttpClient countClient = InstallCounter.CreateClient();
	static readonly CancellationTokenSource Stopping = new();
}

/// <summary>The install count's storage in the app's preferences.</summary>
internal sealed class InstallCountSettings(Preferences? preferences = null) : IInstallCountSettings, IInstallIdSettings
{
	/// <summary>
	/// With no preferences given, every read goes to the shared preferences at the time of the
	/// read.
	/// </summary>
	private Preferences Settings => preferences ?? Preferences.Shared;

	public bool Enabled => Settings.CountInstallation;

	public string? Install
	{
		get => Settings.InstallId;
		set => Settings.InstallId = value;
	}

	public string? LastSentDay
	{
		get => Settings.LastInstallCount;
		set => Settings.LastInstallCount = value;
	}
}

/// <summary>The review store in the app's preferences: the install ID, the sent flag and the draft.</summary>
internal sealed class ReviewSettings(Preferences? preferences = null) : IReviewSettings, IInstallIdSettings
{
	private Preferences Settings => preferences ?? Preferences.Shared;

	public string? Install
	{
		get => Settings.InstallId;
		set => Settings.InstallId = value;
	}

	public bool ReviewSent
	{
		get => Settings.ReviewSent;
		set => Settings.ReviewSent = value;
	}

	public ReviewDraft? Draft
	{
		get => Settings.ReviewDraft;
		set => Settings.ReviewDraft = value;
	}
}
