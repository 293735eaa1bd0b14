using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Views;

namespace AlneRio.Licensing;

/// <summary>
/// The Installation section: the counting choice, this PC's ID and the web review.
///
/// The choice is a switch bound two-way to the preferences. The note under the ID follows the switch;
/// copying the ID and opening its review need no tick first. The web review is addressed by the bare ID.
/// </summary>
internal sealed class InstallationSection : StackPanel
{
	/// <summary>
	/// Texts that end in this stop take the next sentence without a space.
	/// </summary>
	private const char IdeographicFullStop = '。';

	private readonly Action<string> _copy;
	private readonly Action<Uri> _open;
	private readonly TextBlock _copyText;
	private readonly TextBlock _copiedText;
	private readonly DispatcherTimer _copied;

	internal InstallationSection(Preferences preferences, Func<string?> machine,
		Action<Uri> open, Action<string>? copy = null)
	{
		_copyText = new TextBlock { Text = Strings.Common_Copy, HorizontalAlignment = HorizontalAlignment.Center };
		_copiedText = new TextBlock { Text = Strings.Common_Copied, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
		_open = open;
		// The copy action can be swapped, e.g. in tests; by default it goes to the system
		// clipboard.
		_copy = copy ?? CopyToClipboard;
		// Null when the machine identity cannot be read; copy and review then stay disabled.
		Id = Read(preferences, machine);

		CountSwitch = new CheckBox();
		CountSwitch.SetResourceReference(StyleProperty, "ToggleSwitch");
		// Two-way, so flipping the switch writes the preference and a change to the preference
		// moves the switch.
		CountSwitch.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Preferences.CountInstallation))
		{
			Source = preferences,
			Mode = BindingMode.TwoWay
		});
		// Both events refresh the note, since the note adds a sentence only while counting is off.
		CountSwitch.Checked += (_, _) => ShowNote();
		CountSwitch.Unchecked += (_, _) => ShowNote();

		IdBox = new TextBox
		{
			Text = Id ?? "",
			IsReadOnly = true,
			IsReadOnlyCaretVisible = false,
			TextWrapping = TextWrapping.NoWrap,
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 13,
			BorderThickness = new Thickness(0),
			Background = Brushes.Transparent,
			Padding = new Thickness(0),
			MinHeight = 0,
			VerticalAlignment = VerticalAlignment.Center,
			Template = Frameless()
		};
		IdBox.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
		AutomationProperties.SetName(IdBox, Strings.Settings_InstallationId);

		var copyContent = new Grid();
		copyContent.Children.Add(_copyText);
		copyContent.Children.Add(_copiedText);
		CopyButton = new Button { Content = copyContent, MinWidth = 80, IsEnabled = Id != null };
		AutomationProperties.SetName(CopyButton, Strings.Common_Copy);
		CopyButton.Click += (_, _) => Copy();

		_copied = new DispatcherTimer(priority: DispatcherPriority.Normal, dispatcher: Dispatcher)
		{
			Interval = CopiedFor
		};
		_copied.Tick += (_, _) => ShowCopied(false);

		ReviewButton = Ui.Button(Strings.Settings_WebReview, OpenReview);
		ReviewButton.HorizontalAlignment = HorizontalAlignment.Left;
		ReviewButton.IsEnabled = Id != null;

		Note = Ui.Footer(""); // its text is set by ShowNote
		ShowNote();

		Children.Add(Ui.Spacer(20));
		Children.Add(Ui.Card(
			Ui.Row(Strings.Settings_CountInstallation, null, CountSwitch)));
		Children.Add(Ui.Footer(Strings.Settings_CountInstallationNote));

		Children.Add(Ui.Spacer(16));
		Children.Add(Ui.Card(
			Ui.Row(Strings.Settings_InstallationId, null, Ui.Buttons(IdBox, CopyButton)),
			Ui.WideRow(ReviewButton)));
		Children.Add(Note);
	}

	internal string? Id { get; }

	internal CheckBox CountSwitch { get; }
	internal TextBox IdBox { get; }
	internal Button CopyButton { get; }
	internal Button ReviewButton { get; }
	internal TextBlock Note { get; }

	/// <summary>The label in force: "Copied" for a moment after copying, "Copy" otherwise.</summary>
	internal string CopyLabel => _copiedText.Visibility == Visibility.Visible
		? _copiedText.Text
		: _copyText.Text;

	/// <summary>How long "Copied" holds before the label switches back.</summary>
	internal static TimeSpan CopiedFor { get; set; } = TimeSpan.FromSeconds(1.5);

	internal void Copy()
	{
		// With no ID the label stays "Copy".
		if (Id is not { } id) return;
		_copy(id);
		ShowCopied(true);
		// Stop and restart so a second copy within the hold time extends the "Copied" label
		// instead of ending it early.
		_copied.Stop();
		// Re-read each time because CopiedFor is settable at any time.
		_copied.Interval = CopiedFor;
		_copied.Start();
	}

	internal void OpenReview()
	{
		if (Id is { } id)
			_open(WebReview.Address(WebReview.Page, AppLanguage.Code, id));
	}

	private void ShowCopied(bool copied)
	{
		// Stopping here keeps the timer from ticking again after the label has switched back.
		if (!copied) _copied.Stop();
		_copyText.Visibility = copied ? Visibility.Collapsed : Visibility.Visible;
		_copiedText.Visibility = copied ? Visibility.Visible : Visibility.Collapsed;
	}

	private void ShowNote()
	{
		var note = Strings.Settings_InstallationIdNote;
		if (CountSwitch.IsChecked != true)
			note += (note.EndsWith(IdeographicFullStop) ? "" : " ") + Strings.Settings_InstallationIdNeedsCount;
		Note.Text = note;
	}

	/// <summary>The ID is a read-out; a machine the identity cannot be read on ships no installation ID.</summary>
	private static string? Read(Preferences preferences, Func<string?> machine)
	{
		try
		{
			// Any failure from reading the identity leaves the section without an ID rather than
			// failing the settings window.
			return Installation.IdFor("sync", machine, new InstallCountSettings(preferences));
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static void CopyToClipboard(string text)
	{
		// The clipboard can be held open by another program; the copy is then dropped, though the
		// label still shows "Copied".
		try { Clipboard.SetText(text); }
		catch (ExternalException) { /* the clipboard stays with another application */ }
	}

	/// <summary>
	/// The box as a bare field: the card is its frame, so its template is the bare border a TextBox uses
	/// and the default one's border, ring and padding stay behind.
	/// </summary>
	private static ControlTemplate Frameless()
	{
		// The name PART_ContentHost is where TextBox puts its text; without it the box shows
		// nothing.
		var host = new FrameworkElementFactory(typeof(Border), "PART_ContentHost");
		host.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		host.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
		return new ControlTemplate(typeof(TextBox)) { VisualTree = host };
	}
}
