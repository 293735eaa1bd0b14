using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Shell;
using AlneRio.Views;

namespace AlneRio.Licensing;

/// <summary>
/// The window an update is seen through while it is downloaded, held for the app to fall quiet and
/// handed to the installer: a heading, the state in words with a bar, and a row of buttons.
/// </summary>
internal sealed class UpdateProgressWindow : Window, IUpdateProgress
{
	private readonly Action _cancel;
	private readonly string _version;
	private readonly TextBlock _state = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
	private readonly ProgressBar _bar = new() { Height = 4, Margin = new Thickness(0, 14, 0, 0), Maximum = 1, IsIndeterminate = true };
	private readonly Button _cancelButton;
	private readonly Button _quitButton;
	private Action? _retry;
	private bool _installing;
	/// <summary>Set when the host closes the window itself, so closing is not taken as the person cancelling.</summary>
	private bool _quiet;

	/// <param name="cancel">Run when the person cancels or closes the window before the installer starts.</param>
	/// <param name="version">The version being installed, as the downloading and installing lines name it.</param>
	public UpdateProgressWindow(Action cancel, string version = "")
	{
		_cancel = cancel;
		_version = version;
		// A resource reference, not a fixed style, so a theme swap restyles the open window.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = LicenseStrings.Update_ProgressTitle;
		SizeToContent = SizeToContent.WidthAndHeight;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var body = new StackPanel { Width = 420, Margin = new Thickness(24, 20, 24, 24) };
		body.Children.Add(Ui.Title(LicenseStrings.Update_ProgressTitle, 18));
		body.Children.Add(_state);
		body.Children.Add(_bar);
		// The quit button stands only while the update waits for the person to quit.
		_quitButton = Ui.Button(Strings.Tray_Quit, () => _retry?.Invoke());
		_cancelButton = Ui.Button(Strings.Common_Cancel, Close);
		_cancelButton.IsCancel = true;
		var buttons = Ui.Buttons(_quitButton, _cancelButton);
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		buttons.Margin = new Thickness(0, 20, 0, 0);
		body.Children.Add(buttons);
		Content = body;
		ShowState(LicenseStrings.Update_Preparing, null);
	}

	/// <summary>Shows the window in front, off screen under the closing check.</summary>
	public void Present() => WindowHelpers.Present(this);

	public void ShowDownloading(double fraction) => ShowState(Text(LicenseStrings.Update_Downloading, _version), fraction);

	/// <summary>Names the profile whose run the update waits for.</summary>
	public void ShowWaitingForRun() =>
		ShowState(Text(LicenseStrings.Update_WaitingForRun, AppModel.Shared?.RunningProfile?.Name ?? ""), null);

	public void ShowWaitingToQuit(Action retry)
	{
		_retry = retry;
		ShowState(LicenseStrings.Update_WaitingToQuit, null);
		_quitButton.Visibility = Visibility.Visible;
	}

	/// <summary>From here on the installer runs: the window no longer cancels, and only a quit closes it.</summary>
	public void ShowInstalling()
	{
		_installing = true;
		_cancelButton.IsEnabled = false;
		ShowState(Text(LicenseStrings.Update_Installing, _version), null);
	}

	public void BringToFront() => WindowHelpers.Present(this);

	/// <summary>Closes the window without taking it as a cancel; safe once it has closed already.</summary>
	public void CloseQuietly()
	{
		_quiet = true;
		this.CloseSafely();
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// While the installer starts the person cannot stop it, so their close is refused; a quit
		// must still end the app, so it is never refused while the app quits.
		if (_installing && !_quiet && !App.IsQuitting)
			e.Cancel = true;
		base.OnClosing(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		// Closing before the installer runs, by the button, Escape, the title bar or a quit, stops
		// the download or the wait.
		if (!_quiet && !_installing)
			_cancel();
		base.OnClosed(e);
	}

	/// <summary>A known share draws the bar; none leaves it running without one.</summary>
	private void ShowState(string text, double? fraction)
	{
		_state.Text = text;
		_bar.IsIndeterminate = fraction is null;
		_bar.Value = fraction ?? 0;
		_quitButton.Visibility = Visibility.Collapsed;
	}

	/// <summary>Uses the user's culture, as the update notices do.</summary>
	private static string Text(string format, params object[] values) => string.Format(CultureInfo.CurrentCulture, format, values);
}
