using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using AlneRio.Foundation;
using AlneRio.Shell;
using AlneRio.Views;

namespace AlneRio.Licensing;

/// <summary>
/// Installs an update in this running copy: downloads the installer, proves it with the built-in
/// key, waits for the app to fall quiet, starts the installer and quits so it can replace the app.
/// </summary>
internal sealed class SelfUpdate
{
	/// <summary>The one install this process runs; a second request brings its window up.</summary>
	public static SelfUpdate Shared { get; } = new();

	/// <summary>How often the wait for a quiet app looks again.</summary>
	private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

	/// <summary>
	/// No overall timeout: an installer may take long on a slow line, and the downloader gives up on
	/// its own once no byte has come for a minute.
	/// </summary>
	private static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

	private IUpdateProgress? _progress;

	/// <summary>Installs <paramref name="update"/>, whose installer the notifier has checked is described.</summary>
	public async void Install(UpdateInfo update)
	{
		// Nothing opens while the app quits.
		if (App.IsQuitting) return;
		if (_progress is { } running)
		{
			running.BringToFront();
			return;
		}
		var stop = new CancellationTokenSource();
		var version = UpdateManifest.Format(update.Version);
		var progress = _progress = new UpdateProgressWindow(stop.Cancel, version);
		progress.Closed += (_, _) => _progress = null;
		progress.Present();
		try
		{
			// No key is passed: the download is proven with the key built into the library.
			var installer = await new UpdateDownloader(http).DownloadAsync(update.Installer!,
				Path.Combine(AppInfo.StagingFolder, "Update"), new Progress<double>(progress.ShowDownloading), stop.Token);
			await WaitForQuietAsync(progress, stop.Token);
			progress.ShowInstalling();
			// A copy the person isn't looking at, started at sign-in or kept in the notification
			// area, is updated in the background and comes back the same way.
			var background = !MainWindow.IsOpen;
			Process.Start(new ProcessStartInfo(installer, UpdateInstall.Arguments(background)) { UseShellExecute = true })?.Dispose();
			App.Quit();
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested)
		{
			// Cancelled by the person or by a quit: nothing to report.
			progress.CloseQuietly();
		}
		catch (Exception ex)
		{
			ErrorLog.Write(ex);
			progress.CloseQuietly();
			// The reason and the page the update can be taken from by hand.
			var text = string.Format(CultureInfo.CurrentCulture, LicenseStrings.Update_FailedText, ex.Message.TrimEnd('.'), update.Download.AbsoluteUri);
			var choice = await new AlertDialog(LicenseStrings.Update_FailedTitle, text,
				[LicenseStrings.Update_Restart, LicenseStrings.Update_OK], 1, 1).Present(AlertDialog.ActiveWindow());
			if (choice == 0) App.Restart();
		}
	}

	/// <summary>
	/// Holds the install while the app is occupied. A run ends by itself; anything else (a plan
	/// waiting for confirmation, a tool, a validation) is the person's to finish, or to leave by
	/// quitting now.
	/// </summary>
	private static async Task WaitForQuietAsync(IUpdateProgress progress, CancellationToken stop)
	{
		var quitNow = false;
		while (!quitNow && AppModel.Shared is { IsOccupied: true } model)
		{
			if (model.IsBusy) progress.ShowWaitingForRun();
			else progress.ShowWaitingToQuit(() => quitNow = true);
			await Task.Delay(Poll, stop);
		}
	}
}
