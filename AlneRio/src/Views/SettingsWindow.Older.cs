/*
 * Builds one shared settings window: a sidebar lists every settings section, and a content area
 * holds a page that is rebuilt each time a section is selected. ShowSingle creates the window on
 * demand and keeps it in a static field until the Closed handler clears it. Selecting a sidebar
 * item raises SelectionChanged, which calls ShowPage to build that section's page and retitle the
 * window. Bindings by property path, such as the tray switch's, resolve against Preferences.Shared
 * through the window's DataContext. After the window loads, the sidebar width is measured from the
 * section titles and the window is widened about its centre.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>The single Settings window, with its settings and About sections grouped in one sidebar.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Holds the open window. It is null before the first ShowSingle and again after Closed, so the
    /// next call builds a new window.
    /// </summary>
    static SettingsWindow? s_shared;

    /// <summary>Opens the one Settings window, bringing an already-open one forward; a section, when given, is the one shown.</summary>
    public static void ShowSingle(SettingsSection? section = null)
    {
        if (s_shared is null) { s_shared = new SettingsWindow(); }
        // If the chosen section is already selected, SelectionChanged is not raised, so the
        // current page is kept rather than rebuilt.
        if (section is { } chosen) { s_shared.Select(chosen); }
        WindowHelpers.Present(s_shared);
    }

    /// <summary>
    /// Each item's Tag holds its SettingsSection, and both Select and the SelectionChanged handler
    /// depend on that.
    /// </summary>
    readonly ListBox _sections = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ContentControl _page = new() { Focusable = false };
    readonly ColumnDefinition _sidebarColumn = new();
    /// <summary>
    /// Sets the page column's share of the window width when the window is sized on load.
    /// </summary>
    const double PageWidth = 660;

    SettingsWindow()
    {
        // Applies the implicit Window style from resources, since WPF would otherwise look up a
        // style keyed by this derived type.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Settings_WindowTitle;
        Height = 640;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DataContext = Preferences.Shared;
        // A closed WPF window cannot be shown again, so dropping the reference makes ShowSingle
        // create a fresh one.
        Closed += (_, _) => s_shared = null;
        Closing += (_, _) =>
        {
            // A setting being edited in a text box applies at once, not only on the way to the next control.
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        };

        var body = new Grid();
        body.ColumnDefinitions.Add(_sidebarColumn);
        body.ColumnDefinitions.Add(new ColumnDefinition());

        // The app's name and version sit at the foot of the same sidebar.
        var sideText = new DockPanel { Margin = new Thickness(8, 8, 8, 0) };
        // The footer is added first and docked to the bottom, so the list added last fills the
        // rest of the DockPanel.
        FrameworkElement footer = SidebarFooter();
        DockPanel.SetDock(footer, Dock.Bottom);
        sideText.Children.Add(footer);
        // One item per enum value, in declaration order, so the enum's order sets the sidebar
        // order.
        foreach (SettingsSection section in Enum.GetValues<SettingsSection>()) {
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(Ui.Icon(Glyph(section), 16));
            ((TextBlock)label.Children[0]).Margin = new Thickness(0, 0, 12, 0);
            label.Children.Add(new TextBlock { Text = SectionTitle(section), FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            var item = new ListBoxItem
            {
                Content = label, Tag = section,
            };
            // The style is a resource reference, so it resolves at run time and follows resource
            // changes.
            item.SetResourceReference(StyleProperty, "NavItem");
            // The item's content is a panel, not text, so screen readers get the plain section
            // title here.
            AutomationProperties.SetName(item, SectionTitle(section));
            _sections.Items.Add(item);
        }
        _sections.SelectionChanged += (_, _) =>
        {
            // The pattern ignores a cleared selection and any item whose Tag is not a section.
            if (_sections.SelectedItem is ListBoxItem { Tag: SettingsSection section }) { ShowPage(section); }
        };
        // With horizontal scrolling off, items are held to the list's width instead of widening
        // it.
        ScrollViewer.SetHorizontalScrollBarVisibility(_sections, ScrollBarVisibility.Disabled);
        sideText.Children.Add(_sections);
        body.Children.Add(sideText);

        // The second column keeps the default star width, so the page takes whatever width the
        // sidebar leaves.
        Grid.SetColumn(_page, 1);
        body.Children.Add(_page);
        Content = body;

        // The window is sized for the pages it holds.
        Loaded += (_, _) =>
        {
            // Each title is measured with unlimited space to get its natural one-line width, read
            // from the TextBlock added second in each item's panel.
            double widest = _sections.Items.Cast<ListBoxItem>().Max(item =>
            {
                var label = (TextBlock)((StackPanel)item.Content).Children[1];
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return label.DesiredSize.Width;
            });
            // The sidebar is the widest title plus 76 for icon, margins and padding, with a floor
            // of 200. For example, widest 90 gives 166, which is raised to 200. Widest 150 gives
            // 226.
            double sidebar = Math.Max(200, Math.Ceiling(44 + widest + 16 + 16));
            _sidebarColumn.Width = new GridLength(sidebar);
            // A 200 sidebar gives a minimum width of 680 and a target width of 860.
            MinWidth = sidebar + 480;
            // The window keeps its centre as it takes its new width.
            double before = ActualWidth;
            Width = sidebar + PageWidth;
            // If the window was 800 wide and becomes 860, Left moves by −30, so the centre stays
            // put. A width of 0 means no layout has happened yet, so nothing is shifted.
            if (before > 0) { Left += (before - Width) / 2; }
        };
        // This raises SelectionChanged, which builds the General page and replaces the title set
        // above with the section title.
        Select(SettingsSection.General);
    }

    void Select(SettingsSection section)
    {
        // First throws if no item carries the section. The constructor adds an item for every
        // defined enum value, so any defined value is found.
        _sections.SelectedItem = _sections.Items.Cast<ListBoxItem>().First(item => (SettingsSection)item.Tag! == section);
    }

    void ShowPage(SettingsSection section)
    {
        // A new page is built on every selection, so values read while building it, such as the
        // startup state and the current language, are fresh each time.
        _page.Content = section switch
        {
            SettingsSection.General => GeneralPage(),
            SettingsSection.NewProfiles => NewProfilesPage(),
            SettingsSection.RunLogs => RunLogsPage(),
            // The About page scrolls on its own, as its content can outgrow a short window.
            _ => new ScrollViewer { Content = new AboutView(true), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false },
        };
        // The window title always names the section being shown.
        Title = SectionTitle(section);
    }

    /// <summary>
    /// Any value not listed, About included, falls to the About title.
    /// </summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_General,
        SettingsSection.NewProfiles => Strings.Settings_NewProfiles,
        SettingsSection.RunLogs => Strings.Settings_RunLogs,
        _ => Strings.Settings_About,
    };

    /// <summary>
    /// As with titles, any unlisted value gets the info glyph.
    /// </summary>
    static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => Ui.GlyphSettings,
        SettingsSection.NewProfiles => "\uE8F4",
        SettingsSection.RunLogs => Ui.GlyphDocument,
        _ => Ui.GlyphInfo,
    };

    /// <summary>The app's name and version at the foot of the sidebar.</summary>
    static FrameworkElement SidebarFooter()
    {
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(18, 12, 12, 12),
        };
        footer.Children.Add(new Image
        {
            Source = AppIcons.Logo, Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0),
        });
        TextBlock name = Ui.Secondary("AlneRio", 0, 0);
        name.Margin = new Thickness(0, 0, 6, 0);
        TextBlock version = Ui.Secondary(AppInfo.Version, 0, 0);
        // The tertiary brush is a resource reference, so the version text follows theme changes.
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        footer.Children.Add(name);
        footer.Children.Add(version);
        // Screen readers get the name and version as one label.
        AutomationProperties.SetName(footer, "AlneRio " + AppInfo.Version);
        return footer;
    }

    // ───────────────────────────────────────────────────────────────────────
    // General
    // ───────────────────────────────────────────────────────────────────────

    /// <summary>The General page's Updates group, when one is supplied.</summary>
    public static Func<FrameworkElement>? UpdatesSection { get; set; }
    /// <summary>The General page's Installation group, when one is supplied.</summary>
    public static Func<FrameworkElement>? InstallationSection { get; set; }
    /// <summary>The General page's Review group, when one is supplied.</summary>
    public static Func<FrameworkElement>? ReviewSection { get; set; }

    FrameworkElement GeneralPage()
    {
        Preferences preferences = Preferences.Shared;
        // The switch starts from the current startup state. Access-denied and security failures
        // show their message as a warning, and other exceptions are not caught here.
        var startAtSignIn = Ui.Switch(Startup.IsEnabled, on =>
        {
            try { Startup.Set(on); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
            {
                MessageDialog.Show(this, exception.Message, "AlneRio", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            }
        });
        // The Language row's options: the system language, then the languages this build ships.
        string startedWith = preferences.Language ?? "";
        var choices = new List<(string Label, string Code)> { (Strings.Settings_LanguageWindows, "") };
        choices.AddRange(AppLanguage.Languages.Select(l => (l.NativeName, l.Code)));
        var restart = Ui.Row(Strings.Settings_LanguageRestartNote, null, Ui.Button(Strings.Settings_LanguageRestart, Restart));
        restart.Visibility = Visibility.Collapsed;
        var language = Ui.Choice(choices, startedWith, chosen =>
        {
            // Choosing the system option stores null instead of an empty code.
            preferences.Language = chosen.Length > 0 ? chosen : null;
            // The restart row shows only while the choice differs from the language the page
            // opened with, so picking the original again hides it. The page is rebuilt on each
            // visit, so reopening it compares against the newly saved value.
            restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
        }, 200);
        // It only means anything while the icon is around to keep the app in the area.
        var keepRunning = Ui.Switch("KeepRunningInNotificationArea");
        // This binding resolves through the DataContext, so the switch is enabled only while
        // ShowTrayIcon is true.
        keepRunning.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("ShowTrayIcon"));

        // The three optional groups come last; each is null when its factory has not been set.
        return Ui.Page(Strings.Settings_General,
            Ui.Card(
                Ui.Row(Strings.Settings_StartAtSignIn, Strings.Settings_StartAtSignInDescription, startAtSignIn),
                Ui.Row(Strings.Settings_PlaySounds, null, Ui.Switch("PlaySounds")),
                Ui.Row(Strings.Settings_Language, null, language),
                restart),
            Ui.Header(Strings.Settings_NotificationArea),
            Ui.Card(
                Ui.Row(Strings.Settings_ShowTrayIcon, null, Ui.Switch("ShowTrayIcon")),
                Ui.Row(Strings.Settings_KeepRunning, null, keepRunning)),
            Ui.Footer(Strings.Settings_NotificationAreaFooter),
            Ui.Header(Strings.Settings_ScheduledRuns),
            Ui.Card(Ui.Row(Strings.Settings_NotifySuccess, null, Ui.Switch("NotifySuccessfulScheduledRuns"))),
            Ui.Footer(Strings.Settings_ScheduledRunsFooter),
            UpdatesSection?.Invoke(),
            InstallationSection?.Invoke(),
            ReviewSection?.Invoke());
    }

    // ───────────────────────────────────────────────────────────────────────
    // New Profiles
    // ───────────────────────────────────────────────────────────────────────

    static FrameworkElement NewProfilesPage() => Ui.Page(Strings.Settings_NewProfiles,
        Ui.Card(
            Ui.Row(Strings.Settings_NewMode, null,
                Ui.Choice("NewProfileMode", Enum.GetValues<Core.Domain.SyncMode>().Select(m => (Core.Domain.SyncModeText.DisplayName(m), m)), 200)),
            Ui.Row(Strings.Settings_NewDurability, null,
                Ui.Choice("NewProfileDurability", Enum.GetValues<Core.Domain.DurabilityMode>().Select(m => (Core.Domain.DurabilityText.DisplayName(m), m)), 200)),
            Ui.Row(Strings.Settings_NewVerification, null,
                Ui.Choice("NewProfileVerification", Enum.GetValues<Core.Domain.VerificationMode>().Select(m => (Core.Domain.SyncModeText.DisplayName(m), m)), 240)),
            Ui.Row(Strings.Settings_NewHiddenFiles, null,
                Ui.Choice("NewProfileHiddenFiles", Enum.GetValues<Core.Domain.HiddenFilePolicy>().Select(m => (Core.Domain.SyncModeText.DisplayName(m), m)), 200)),
            Ui.Row(Strings.Settings_NewOnlineOnly, null,
                Ui.Choice("NewProfileOnlineOnlyFiles", Enum.GetValues<Core.Domain.OnlineOnlyPolicy>().Select(m => (Core.Domain.OnlineOnlyPolicyText.DisplayName(m), m)), 200)),
            Ui.Row(Strings.Settings_NewExcludeClutter, Strings.Settings_NewExcludeClutterDescription,
                Ui.Switch("NewProfileExcludesClutter"))),
        Ui.Footer(Strings.Settings_NewProfilesFooter),
        Ui.Header(Strings.Settings_NewThresholds),
        Ui.Card(
            Ui.Row(Strings.Settings_NewWarnItems, null, IntegerBox("NewProfileWarnItems")),
            Ui.Row(Strings.Settings_NewWarnPercent, null, IntegerBox("NewProfileWarnPercent")),
            Ui.Row(Strings.Settings_NewWarnGigabytes, null, IntegerBox("NewProfileWarnGigabytes"))),
        Ui.Spacer(16),
        Ui.Button(Strings.Settings_RestoreDefaults, () => Preferences.Shared.ResetNewProfileDefaults()));

    /// <summary>Quits and reopens AlneRio for a change that only a fresh start applies; a sync in flight is asked about first.</summary>
    void Restart()
    {
        AppModel? model = AppModel.Shared;
        // The dialog appears only when a model exists and is busy. Any answer other than Yes,
        // including dismissing the dialog, cancels the restart.
        if (model is { IsBusy: true } && MessageDialog.Ask(this, Strings.Settings_RestartWhileBusyTitle,
                Strings.Main_QuitWhileBusyText, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Settings_RestartAndStop, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.Yes)
        {
            return;
        }
        App.Restart();
    }

    /// <summary>A compact whole-number box, committed on leaving it or on Return.</summary>
    static TextBox IntegerBox(string path)
    {
        // The text is converted to and from the bound property by the binding.
        var box = new TextBox { Width = 110, TextAlignment = TextAlignment.Right };
        box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path)
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
        });
        // Return commits the value without moving focus, which would otherwise commit only on
        // losing focus.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource(); } };
        return box;
    }

    // ───────────────────────────────────────────────────────────────────────
    // Run Logs
    // ───────────────────────────────────────────────────────────────────────

    static FrameworkElement RunLogsPage()
    {
        // The folder's name can outgrow the page, so it trims and shows whole in its tooltip.
        TextBlock folder = Ui.Secondary(AppInfo.LogsFolder, 0, 2);
            folder.TextTrimming = TextTrimming.CharacterEllipsis;
            folder.TextWrapping = TextWrapping.NoWrap;
            folder.ToolTip = AppInfo.LogsFolder;
            return Ui.Page(Strings.Settings_RunLogs,
            Ui.Card(Ui.Row(Strings.Settings_LogsFolder, AppInfo.LogsFolder,
                Ui.Button(Strings.Common_ShowInExplorer, () =>
                {
                    // Creating the folder first lets Explorer open it even before any log has been
                    // written. This does nothing if the folder already exists.
                    Directory.CreateDirectory(AppInfo.LogsFolder);
                    // The path is quoted so that spaces in it are not split into separate
                    // arguments.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppInfo.LogsFolder}\"") { UseShellExecute = true });
                }))),
            Ui.Footer(Strings.Settings_RunLogsFooter));
    }
}
