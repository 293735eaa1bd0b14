/*
 * Builds the app's settings pages and hands them to Foundation's SettingsPanel. Show routes
 * through SettingsWindow.ShowSingle, and the window's constructor calls CreatePanel with itself as
 * owner. CreatePanel makes one page per SettingsSection value, each carrying a delegate that calls
 * Build only when the panel first selects that page. Build picks the section's page builder inside
 * the settings look, then Space evens out the gaps between blocks. The static delegate properties
 * are shared state set from outside; the section builders and seams are read when a page is built,
 * so a value set later only affects pages built afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Core.Domain;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>Builds Sync's settings sections as Foundation's shared settings panel.</summary>
public static class SettingsPanelHost
{
    /// <summary>The one settings surface for this process, focused on `section`.</summary>
    public static void Show(SettingsSection? section = null)
    {
        // While the app is quitting nothing opens and Opening is not raised either.
        if (App.IsQuitting) return;
        // Runs before ShowSingle, so whatever it prepares is in place before the window is created
        // or brought forward.
        Opening?.Invoke();
        SettingsWindow.ShowSingle(section);
    }

    /// <summary>Runs before the settings window opens.</summary>
    public static Action? Opening { get; set; }
    /// <summary>Sync section builder supplied by main window.</summary>
    public static Func<Window, FrameworkElement>? SyncSection { get; set; }
    /// <summary>Updates section builder; returns null when the updater isn't built in.</summary>
    public static Func<FrameworkElement?>? UpdatesSection { get; set; }
    /// <summary>Installation section builder.</summary>
    public static Func<FrameworkElement>? InstallationSection { get; set; }
    /// <summary>Review Controller section builder supplied by main window.</summary>
    public static Func<FrameworkElement>? ReviewSection { get; set; }

    /// <summary>
    /// Any value without its own case, About included, falls through to the About title.
    /// </summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => Strings.Settings_General,
        SettingsSection.NewProfiles => Strings.Settings_NewProfiles,
        SettingsSection.RunLogs => Strings.Settings_RunLogs,
        _ => Strings.Settings_About,
    };

    /// <summary>
    /// Same fallback as SectionTitle, so a section's title and glyph always come from the same
    /// case.
    /// </summary>
    static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => Ui.GlyphSettings,
        SettingsSection.NewProfiles => "\uE8F4", // FolderOpen
        SettingsSection.RunLogs => Ui.GlyphDocument,
        _ => Ui.GlyphInfo,
    };

    internal static SettingsPanel CreatePanel(Window owner)
    {
        // Enum order becomes sidebar order, and the page id is the enum name, the same string
        // SettingsWindow.Select passes to the panel. Build is captured in a lambda, so a section's
        // content is made only on its first selection.
        var pages = Enum.GetValues<SettingsSection>()
            .Select(section => new SettingsPage(section.ToString(), SectionTitle(section), Glyph(section),
                () => Build(section, owner)))
            .ToList();

        // The panel's mark is the app's logo in the shell's own theme.
        ImageSource? icon = null;
        // If the logo can't be loaded, icon stays null and the panel shows the name and version
        // without an image; other exception types still propagate.
        try { icon = AppIcons.LogoSource(WindowHelpers.IsDarkTheme, 16, 32); }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException) { }

        // String-path bindings further down, such as IntegerBox's and the ShowTrayIcon binding,
        // resolve against Preferences.Shared through this inherited DataContext.
        var panel = new SettingsPanel(pages, Strings.Common_Close, new CoffeeLink(), icon,
            "Sync", AppInfo.Version)
        {
            DataContext = Preferences.Shared,
        };
        // This handler is added here, before SettingsWindow subscribes its own close handler, so
        // the pending text is pushed before the window starts closing. IntegerBox commits only on
        // focus loss or Enter, so without this a typed value would be dropped.
        panel.CloseRequested += () =>
        {
            // A value typed without focus having left still counts.
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        };
        return panel;
    }

    /// <summary>A section's card content in Sync's settings look.</summary>
    static FrameworkElement Build(SettingsSection section, Window owner)
    {
        // The look is disposed when Build returns, so it covers both the page builder and Space.
        using var settingsLook = Ui.InSettingsLook();
        var page = section switch
        {
            SettingsSection.General => GeneralPage(owner),
            SettingsSection.NewProfiles => NewProfilesPage(),
            SettingsSection.RunLogs => RunLogsPage(),
            _ => AboutPage(),
        };
        Space(page);
        return page;
    }

    /// Every block after the first sits 18 px under the one before, except one right under a 13 px text line.
    static void Space(Panel page)
    {
        // Starts at 1 so the first block keeps its margin. Example: for children Card, Header,
        // Card, Footer, the second Card sits under the Header and gets a top margin of 18, as long
        // as that Header is not a 13 px TextBlock.
        for (var i = 1; i < page.Children.Count; i++)
        {
            if (page.Children[i] is not Border block) continue;
            // A block that already set its own top margin keeps it.
            if (block.Margin.Top != 0) continue;
            if (page.Children[i - 1] is TextBlock { FontSize: 13 }) continue; // the Footer under a Header
            // This replaces the whole Thickness, so any left, right or bottom margin on the block
            // becomes 0.
            block.Margin = new Thickness(0, 18, 0, 0);
        }
    }

    // ── Sections ────────────────────────────────────────────────────────

    static StackPanel GeneralPage(Window owner)
    {
        var prefs = Preferences.Shared;

        // Only access and security failures are caught and shown as a warning owned by the
        // settings window; any other exception from Startup.Set propagates.
        var switcher = Ui.Switch(Startup.IsEnabled, on =>
        {
            try { Startup.Set(on); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
            { MessageDialog.Show(owner, ex.Message, "Sync", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); }
        });
        // What the window was applied with. A running app applies a language
        // exactly once: switching away from this needs a restart, switching
        // back here doesn't.
        var startedWith = prefs.Language ?? "";

        // The empty code stands for following Windows and is saved as null, as the choice handler
        // below shows.
        var languageSelection = new List<(string, string)> { (Strings.Settings_LanguageWindows, "") };
        languageSelection.AddRange(AppLanguage.Languages.Select(l => (l.NativeName, l.Code)));
        var restart = Ui.Row(Strings.Settings_LanguageRestartNote, null,
            SettingsParts.Button(Strings.Settings_LanguageRestart, () => Restart(owner)));
        // Hidden at first because the selection starts out equal to startedWith.
        restart.Visibility = Visibility.Collapsed;
        var language = Ui.Choice(languageSelection, startedWith, chosen =>
        {
            // Example: with no saved language, startedWith is "". Picking another language saves
            // its code and shows the restart row; picking the Windows entry again saves null and
            // hides the row.
            prefs.Language = chosen.Length > 0 ? chosen : null;
            // The note is about this window, not what was last saved.
            restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
        }, 200);

        var keepRunning = Ui.Switch("KeepRunningInNotificationArea");
        // Keep running can only be toggled while the tray icon setting is on, because this binding
        // reads ShowTrayIcon from the shared preferences.
        keepRunning.SetBinding(UIElement.IsEnabledProperty, new Binding("ShowTrayIcon"));

        // Argument order is display order, and Space adjusts the gaps afterwards. The four
        // trailing builders are read now, so any of them set after this page is built does not
        // appear until a new window builds it.
        return SettingsParts.Page(
            Ui.Card(
                Ui.Row(Strings.Settings_StartAtSignIn, Strings.Settings_StartAtSignInDescription, switcher),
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
            SyncSection?.Invoke(owner),
            UpdatesSection?.Invoke(),
            InstallationSection?.Invoke(),
            ReviewSection?.Invoke());
    }

    static StackPanel NewProfilesPage()
    {
        // The footnote sits inside a card, not directly on the page, so Space's 13 px check does
        // not apply to it.
        var atomicity = Ui.Text(Strings.About_AtomicityText, 13, inset: true);
        // A muted label for this footnote.
        atomicity.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);
        atomicity.Margin = new Thickness(0, 12, 0, 12);

        // Each choice and box binds by path to a New* preference. Restore defaults calls
        // ResetNewProfileDefaults on the shared preferences rather than touching these controls.
        return SettingsParts.Page(
            Ui.Card(
                Ui.Row(Strings.Settings_NewMode, null,
                    Ui.Choice("NewProfileMode", Enum.GetValues<SyncMode>()
                        .Select(m => (SyncModeText.DisplayName(m), m)), 200)),
                Ui.Row(Strings.Settings_NewDurability, null,
                    Ui.Choice("NewProfileDurability", Enum.GetValues<DurabilityMode>()
                        .Select(m => (DurabilityText.DisplayName(m), m)), 200)),
                Ui.Row(Strings.Settings_NewVerification, null,
                    Ui.Choice("NewProfileVerification", Enum.GetValues<VerificationMode>()
                        .Select(m => (SyncModeText.DisplayName(m), m)), 240)),
                Ui.Row(Strings.Settings_NewHiddenFiles, null,
                    Ui.Choice("NewProfileHiddenFiles", Enum.GetValues<HiddenFilePolicy>()
                        .Select(m => (SyncModeText.DisplayName(m), m)), 200)),
                Ui.Row(Strings.Settings_NewOnlineOnly, null,
                    Ui.Choice("NewProfileOnlineOnlyFiles", Enum.GetValues<OnlineOnlyPolicy>()
                        .Select(m => (OnlineOnlyPolicyText.DisplayName(m), m)), 200)),
                Ui.Row(Strings.Settings_NewExcludeClutter, Strings.Settings_NewExcludeClutterDescription,
                    Ui.Switch("NewProfileExcludesClutter"))),
            Ui.Footer(Strings.Settings_NewProfilesFooter),
            Ui.Header(Strings.Settings_NewThresholds),
            Ui.Card(
                Ui.Row(Strings.Settings_NewWarnItems, null, IntegerBox("NewProfileWarnItems")),
                Ui.Row(Strings.Settings_NewWarnPercent, null, IntegerBox("NewProfileWarnPercent")),
                Ui.Row(Strings.Settings_NewWarnGigabytes, null, IntegerBox("NewProfileWarnGigabytes"))),
            Ui.Card(Ui.WideRow(LeftButton(SettingsParts.Button(Strings.Settings_RestoreDefaults,
                () => Preferences.Shared.ResetNewProfileDefaults())))),
            Ui.Header(Strings.About_AtomicityTitle),
            Ui.Card(atomicity));
    }

    /// <summary>
    /// Keeps the restore button from stretching across the wide row.
    /// </summary>
    static FrameworkElement LeftButton(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    static StackPanel RunLogsPage()
    {
        // Read once per build, so the row text and the button both use the same path.
        var folder = LogsFolder();
        var explorer = SettingsParts.Button(Strings.Common_ShowInExplorer, () =>
        {
            // Creates the folder first so Explorer opens it even before any log has been written;
            // the call does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            // The path is quoted so a folder with spaces reaches Explorer as a single argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        });
        return SettingsParts.Page(
            Ui.Card(Ui.Row(Strings.Settings_LogsFolder, folder, explorer)),
            Ui.Footer(Strings.Settings_RunLogsFooter));
    }

    static StackPanel AboutPage()
    {
        var language = System.Globalization.CultureInfo.CurrentUICulture;
        var whatsNew = new Uri("https://belsarel.com/sync/whats-new");
        // The support address depends on the current UI culture, read when the page is built.
        var support = Licensing.BelsarelSite.SupportUrl(language);

        // Each link goes through Open at click time, so it uses whatever OpenLink holds at that
        // moment.
        var rows = new List<UIElement>
        {
            SettingsParts.LinkLine("belsarel.com", () => Open(Website.Home), Website.Home.AbsoluteUri),
            SettingsParts.LinkLine(Strings.Settings_WhatsNew, () => Open(whatsNew), whatsNew.AbsoluteUri),
            SettingsParts.LinkLine(Strings.About_Support, () => Open(support), support.AbsoluteUri),
        };
        // The review line joins only when it is linked.
        if (ReviewLink() is { Linked: true } review)
            rows.Add(SettingsParts.LinkLine(review.Title, review.Open, hand: false));
        // The coffee line always comes last, after the optional review line.
        rows.Add(SettingsParts.LinkLine(Strings.Settings_BuyCoffee,
            () => Open(new Uri(CoffeeLink.Address)), CoffeeLink.Address));

        var privacy = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        privacy.Children.Add(new TextBlock { Text = Strings.Settings_PrivacyHeadline, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var privacyText = SettingsParts.Sub(Strings.About_PrivacyText);
        privacyText.Margin = new Thickness(0, 4, 0, 8);
        privacy.Children.Add(privacyText);
        var policy = Website.Page("privacy");
        privacy.Children.Add(SettingsParts.Link(Strings.About_PrivacyPolicy, () => Open(policy), policy.AbsoluteUri));

        var copyright = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var line in new[] { AppInfo.Copyright, Strings.About_MadeIn, BuildInfo.Current.SummaryText }
                     .Where(l => l.Length > 0))
        {
            var paragraph = SettingsParts.Sub(line);
            paragraph.FontSize = 12;
            paragraph.Margin = new Thickness(2, 1, 0, 1);
            copyright.Children.Add(paragraph);
        }

        ImageSource? icon = null;
        // As in CreatePanel, a failed logo load gives an About page without an image.
        try { icon = AppIcons.Logo; }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException) { }
        return SettingsParts.About(
            icon,
            "Sync",
            string.Format(Strings.About_Version, BuildInfo.Current.Version),
            Strings.About_Tagline,
            SettingsParts.Group(Strings.Settings_Links, rows.ToArray()),
            SettingsParts.Group(Strings.About_PrivacyTitle, privacy),
            copyright);
    }

    /// <summary>Restart the app straight away, asking first when a sync or verification is running.</summary>
    static void Restart(Window owner)
    {
        var shell = AppModel.Shared;
        // The dialog appears only while the shell reports busy. Any answer but Yes, including
        // Cancel, returns without restarting. With no shell, or a shell that is not busy, the
        // restart happens straight away.
        if (shell is { IsBusy: true } && MessageDialog.Ask(owner,
                Strings.Settings_RestartWhileBusyTitle, Strings.Main_QuitWhileBusyText,
                MessageBoxImage.Warning, MessageBoxResult.Cancel,
                new[] { (Strings.Settings_RestartAndStop, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel) }) != MessageBoxResult.Yes)
            return;
        App.Restart();
    }

    static TextBox IntegerBox(string path)
    {
        var box = new TextBox { Width = 110, TextAlignment = TextAlignment.Right };
        // The two-way binding writes the text back to the preference named by path.
        box.SetBinding(TextBox.TextProperty, new Binding(path)
        {
            // Commit on focus loss; Enter commits as well.
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
        });
        box.KeyDown += (_, e) =>
        {
            // Enter pushes the text at once, without waiting for focus to leave the box.
            if (e.Key == System.Windows.Input.Key.Enter)
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        };
        return box;
    }

    // ── Seams the window tests substitute: the real effects (launching
    //    the browser, reading the user's disk) are replaced before the
    //    objects under test run. ───────────────────────────────────────

    /// <summary>Site URLs must open in the browser, never inside the app.</summary>
    internal static Action<Uri> OpenLink { get; set; } = Licensing.ThisPC.Open;
    /// <summary>Optional review-controller "Leave a rating" action supplied by the shell layer.</summary>
    internal static Func<(string Title, Action Open, bool Linked)?> ReviewLink { get; set; } =
        () => MainWindow.ReviewCommand?.Invoke();
    /// <summary>The logs folder the Run Logs section lists.</summary>
    internal static Func<string> LogsFolder { get; set; } = () => AppInfo.LogsFolder;

    /// <summary>
    /// Every link on the About page goes through here, so replacing OpenLink redirects all of them
    /// at once.
    /// </summary>
    internal static void Open(Uri address) => OpenLink(address);
}
