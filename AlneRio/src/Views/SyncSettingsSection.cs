using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using AlneRio.Core;
using AlneRio.Foundation;
using AlneRio.Core.Resources;
using AlneRio.Shell;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace AlneRio.Views;

/// <summary>
/// The switch that keeps settings in step between computers through a chosen folder, together with
/// that folder, the last outcome and a way to sync now.
///
/// Flipping it on asks for a folder when none is chosen yet, and a folder that already holds
/// settings asks how the two are brought together before anything is written.
///
/// The status wears its meaning in the icon: green when this computer last settled with the folder,
/// grey while it waits to be picked up, amber when it cannot read what is there.
/// </summary>
internal sealed class SyncSettingsSection : StackPanel
{
    private readonly SettingsSyncEngine _engine;
    private readonly Preferences _preferences;
    private readonly SyncedSettings _settings;
    private readonly Func<Window> _owner;
    private readonly Func<Window, string, string?> _pickFolder;
    private readonly Func<Window, bool?> _ask;
    private readonly Func<DateTimeOffset> _now;
    private readonly ContentControl _folder = new() { Focusable = false, Margin = new Thickness(0, 2, 0, 0) };
    private readonly TextBlock _statusIcon = Ui.Icon(Ui.GlyphSuccess, 12);
    private readonly TextBlock _statusText = Ui.Secondary("");
    // What the folder row showed last - its content is rebuilt only when that changes. Sentinel,
    // never a path, so null can be "nothing chosen" and any real first state still draws.
    private string? _shownFolder = SentinelPath;
    private const string SentinelPath = "\0";

    public CheckBox KeepSwitch { get; }
    public Button ChooseButton { get; }
    public Button SyncNowButton { get; }
    public FrameworkElement StatusLine { get; }
    /// <summary>What the status line is saying now - empty when it is hidden.</summary>
    public string StatusTextShown => _statusText.Text;
    /// <summary>What the folder line is showing - the path, or the no-folder text until one is chosen.</summary>
    public string FolderShown => _folder.Content is PathTextBlock path ? path.Path
        : _folder.Content is TextBlock text ? text.Text : "";

    public SyncSettingsSection(SettingsSyncEngine engine, Preferences preferences, SyncedSettings settings,
        Func<Window> owner, Func<Window, string, string?>? pickFolder = null, Func<Window, bool?>? ask = null,
        Func<DateTimeOffset>? now = null)
    {
        _engine = engine;
        _preferences = preferences;
        _settings = settings;
        _owner = owner;
        _pickFolder = pickFolder ?? PickFolder;
        _ask = ask ?? Ask;
        _now = now ?? (() => DateTimeOffset.Now);

        KeepSwitch = Ui.Switch(preferences.SettingsSyncEnabled, Toggled);
        AutomationProperties.SetName(KeepSwitch, Strings.SettingsSync_Keep);
        ChooseButton = Ui.Button(Strings.SettingsSync_Choose, ChooseFolder);
        AutomationProperties.SetName(ChooseButton, $"{Strings.SettingsSync_Folder}: {Strings.SettingsSync_Choose}");
        SyncNowButton = Ui.Button(Strings.SettingsSync_SyncNow, () => _engine.SyncNow(), Ui.GlyphSync);
        SyncNowButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        SyncNowButton.Margin = new Thickness(0, 10, 0, 0);

        var folder = Ui.Row(Strings.SettingsSync_Folder, null, ChooseButton, Ui.GlyphFolder);
        // The path hangs under its title, the way a preference's explanation does - so the row's own
        // label column has to be reachable. Ui.Row keeps it as the body panel's first child; nothing
        // else is added here, so that is settled rather than guessed.
        var folderBody = (StackPanel)folder.Children[0];
        _folder.Margin = new Thickness(Ui.SettingsLook ? 0 : 28, 2, 0, 0);
        folderBody.Children.Add(_folder);

        _statusIcon.Margin = new Thickness(0, 1, 6, 0);
        _statusIcon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _statusText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        StatusLine = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(2, 12, 0, 0),
            Children =
            {
                _statusIcon,
                _statusText,
            }
        };
        Children.Add(Ui.Header(Strings.SettingsSync_Section));
        Children.Add(Ui.Card([
            Ui.Row(Strings.SettingsSync_Keep, null, KeepSwitch),
            folder,
        ]));
        Children.Add(Ui.Footer(Strings.SettingsSync_Note));
        Children.Add(StatusLine);
        Children.Add(SyncNowButton);

        Refresh();
        // Subscribed only while loaded, so an unloaded section holds no handlers. The Refresh here
        // catches changes made while it was unloaded. Loaded can fire again after Unloaded, which
        // is why unsubscribing is paired with it.
        Loaded += (_, _) =>
        {
            _engine.StatusChanged += OnStatusChanged;
            // Folder and "last synced" can move without the engine saying anything, and either
            // changes the status's meaning. Refresh is idempotent, so there is no feedback.
            _preferences.PropertyChanged += OnPreferenceChanged;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            _engine.StatusChanged -= OnStatusChanged;
            _preferences.PropertyChanged -= OnPreferenceChanged;
        };
    }

    // Off the UI thread the refresh is posted: it runs after the current pass and a burst of updates
    // coalesces into one refresh. Refresh is safe to repeat, which is why waiting it out loses nothing.
    private void OnStatusChanged()
    {
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke((Action)Refresh);
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Preferences.SettingsSyncEnabled)
            or nameof(Preferences.SettingsSyncFolder) or nameof(Preferences.SettingsSyncLastSynced))
        {
            OnStatusChanged();
        }
    }

    public void Refresh()
    {
        var on = _preferences.SettingsSyncEnabled;
        // Written only when it differs, so Refresh never assigns the switch the same value it
        // already shows.
        if (KeepSwitch.IsChecked != on) KeepSwitch.IsChecked = on;

        // An empty stored path counts as no folder, so null and "" both show the no-folder text.
        var folder = _preferences.SettingsSyncFolder is { Length: > 0 } chosen ? chosen : null;
        if (folder != _shownFolder)
        {
            _shownFolder = folder;
            if (folder == null)
            {
                var text = Ui.Secondary(Strings.SettingsSync_NoFolder);
                text.FontStyle = FontStyles.Italic;
                _folder.Content = text;
            }
            else
            {
                // The folder in the app's own path text, in the secondary colour.
                var path = Ui.PathText(folder);
                path.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
                _folder.Content = path;
            }
        }

        var (icon, brush, words) = Status(_engine.Status, _preferences.SettingsSyncLastSynced, _now());
        // Hidden while off, and whenever Status has no words. For example, Synced with no
        // last-synced time falls to the default arm with "".
        StatusLine.Visibility = on && words.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _statusIcon.Text = icon;
        // Colour is never the only thing saying which outcome it is.
        _statusIcon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        _statusText.Text = words;
        AutomationProperties.SetName(StatusLine, words);
        SyncNowButton.IsEnabled = on;
    }

    /// <summary>
    /// The arms are checked in order. Synced without a time is not reported as synced at all.
    /// </summary>
    public static (string Icon, string Foreground, string Words) Status(SettingsSyncStatus status,
        DateTimeOffset? lastSynced, DateTimeOffset now) => status switch
        {
            SettingsSyncStatus.Synced when lastSynced is { } synced =>
                (Ui.GlyphSuccess, "SystemFillColorSuccessBrush", LastSynced(synced, now)),
            SettingsSyncStatus.Waiting =>
                (Ui.GlyphClock, "TextFillColorSecondaryBrush", Strings.SettingsSync_Waiting),
            SettingsSyncStatus.Unreadable =>
                (Ui.GlyphWarning, "SystemFillColorCautionBrush", Strings.SettingsSync_CannotRead),
            _ => (Ui.GlyphSuccess, "TextFillColorSecondaryBrush", ""),
        };

    public static string LastSynced(DateTimeOffset when, DateTimeOffset now)
    {
        var local = when.ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        // Dates are compared in local time. A sync at 23:50 viewed at 00:10 the next day uses the
        // form with a date, not "today".
        return local.Date == now.ToLocalTime().Date
            ? string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedToday, time)
            : string.Format(CultureInfo.CurrentCulture, Strings.SettingsSync_LastSyncedOn,
                local.ToString("d", CultureInfo.CurrentCulture), time);
    }

    /// <summary>
    /// Refresh runs even when TurnOn backs out: the preferences are then unchanged, so Refresh puts
    /// the switch back to off instead of leaving it showing on.
    /// </summary>
    private void Toggled(bool on)
    {
        if (on) TurnOn(_preferences.SettingsSyncFolder);
        else _engine.Disable();
        Refresh();
    }

    private void TurnOn(string? folder)
    {
        // A folder is asked for only when none is stored, and the assignment inside the condition
        // replaces the stored value with the pick. A cancelled picker returns null and nothing is
        // enabled.
        if (folder is not { Length: > 0 } && (folder = _pickFolder(_owner(), SuggestedFolder())) is null)
        {
            // Backing out of the first choice leaves the switch off - it does not pretend.
            return;
        }

        // A folder that already holds settings is questioned rather than assumed:
        // what is there may be the same person's, or someone else's.
        var merge = true;
        if (Directory.Exists(folder) && _engine.FolderHasSettings(folder))
        {
            if (_ask(_owner()) is not { } answer) return; // backed out - nothing changed
            merge = answer;
        }

        _settings.Enable(_engine, folder, merge);
    }

    private void ChooseFolder()
    {
        var current = _preferences.SettingsSyncFolder;
        // The picker starts at the current folder only while it still exists. Otherwise it starts
        // at the suggestion, which may be null.
        var chosen = _pickFolder(_owner(),
            current is { Length: > 0 } && Directory.Exists(current) ? current : SuggestedFolder());
        if (chosen is null) return;

        // With sync off, a choice is only remembered. Nothing is read or written until the switch
        // is turned on.
        if (!_preferences.SettingsSyncEnabled)
        {
            _preferences.SettingsSyncFolder = chosen;
        }
        else if (current is not null
                 && string.Equals(Path.GetFullPath(chosen), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
        {
            _engine.SyncNow(); // asked for, so caught up now rather than on the next departure
        }
        else
        {
            // A different folder goes through TurnOn, so one that already holds settings is
            // questioned again before anything is written.
            TurnOn(chosen);
        }
        Refresh();
    }

    /// <summary>
    /// Where a cloud service's folder usually sits, or nothing when none is there: the picker opens
    /// somewhere useful rather than wherever the last one was closed.
    /// </summary>
    public static string? SuggestedFolder()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Order matters: the first existing candidate wins, so the OneDrive variables come before
        // iCloudDrive and Dropbox.
        return new[]
        {
            Environment.GetEnvironmentVariable("OneDrive"), Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDriveCommercial"),
            home.Length > 0 ? Path.Combine(home, "iCloudDrive") : null,
            home.Length > 0 ? Path.Combine(home, "Dropbox") : null,
        }.FirstOrDefault(folder => folder is { Length: > 0 } && Directory.Exists(folder));
    }

    private static string? PickFolder(Window? owner, string? start)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Strings.SettingsSync_ChooseFolderTitle,
            Multiselect = false,
        };
        if (start is { Length: > 0 } && Directory.Exists(start)) picker.InitialDirectory = start;

        // Owned only by a window that is showing and not closing; otherwise unowned, with Windows
        // deciding where it lands.
        var ok = owner is { IsVisible: true } && !WindowClosing.IsClosingOrClosed(owner)
            ? picker.ShowDialog(owner)
            : picker.ShowDialog();
        // FolderName is read only on a confirmed dialog; any other result is null.
        return ok == true ? picker.FolderName : null;
    }

    /// <summary>
    /// Closing the dialog or cancelling gives a result other than Yes or No, which AnswerOf turns
    /// into null, meaning "leave everything as it was".
    /// </summary>
    private static bool? Ask(Window? owner) => AnswerOf(MessageDialog.Show(owner, Question(), MessageBoxImage.Question));

    /// <summary>The question on its own, so the messages can be checked without opening a window.</summary>
    internal static MessageDialog Question() => MessageDialog.Question(
        string.Format(Strings.SettingsSync_AskTitle, "AlneRio"),
        "", MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxResult.Cancel,
        new (string, MessageBoxResult)[]
        {
            (Strings.SettingsSync_UseFolder, MessageBoxResult.Yes),
            (Strings.SettingsSync_UseThis, MessageBoxResult.No),
        });

    /// <summary>Using the folder merges, using these adopts, nothing keeps the setting where it was.</summary>
    internal static bool? AnswerOf(MessageBoxResult result) => result switch
    {
        MessageBoxResult.Yes => true,
        MessageBoxResult.No => false,
        _ => null,
    };
}
