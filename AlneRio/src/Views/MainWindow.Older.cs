using System;
using System.ComponentModel;
using System.Linq;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Shell;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlneRio.Views;

/// <summary>The single main window: profile sidebar, detail pane, command bar.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Cleared when the window closes, so the next access to Shared builds a fresh window instead
    /// of returning a closed one.
    /// </summary>
    private static MainWindow? s_shared;

    /// <summary>Opens the tools surface; supplied by the shell.</summary>
    public static Action? OpenTools { get; set; }

    /// <summary>The one window, created on the first call.</summary>
    public static MainWindow Shared => s_shared ??= new MainWindow(AppModel.Shared);

    /// <summary>Brings the single main window forward, creating it first if it does not exist yet.</summary>
    public static void ShowSingle() => WindowHelpers.Present(Shared);

    public static bool IsOpen => s_shared is { IsVisible: true };

    // Profiles live in a selectable list; the detail swaps as a whole between views of its state:
    // an idle snapshot, the analysis progress, the transfer progress, or the result.
    private enum DetailState { None, Empty, Idle, Analyzing, Plan, Transferring, Result }

    /// <summary>Shell-supplied entries appended to the window's overflow menu. The shell owns the
    /// services behind them, so the dependency points from the shell into the view, not the reverse.</summary>
    public static Func<System.Collections.Generic.IEnumerable<(string Title, Action Action)>>? ExtraMenuItems { get; set; }

    public static Func<(string Title, Action Action, bool Enabled)>? ReviewCommand { get; set; }

    /// <summary>The window's entry in the update flow: its title and what it runs. <c>null</c>
    /// when there is nothing to offer — there is no stub behind it to fall through to.</summary>
    public static Func<(string Title, Action Action)>? UpdateCommand { get; set; }

    private readonly AppModel _model;
    private readonly ListBox _profiles = new() { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
    private readonly ContentControl _detail = new() { Focusable = false };
    private readonly StackPanel _commands = new() { Orientation = Orientation.Horizontal };
    private bool _rebuildingList;

    // What the detail pane is currently showing, so a refresh can skip or patch in place instead of
    // tearing the pane down: a plan re-rendered on every file event would reset the scroll position
    // and take focus away.
    private DetailState _shownState;
    private Guid? _shownProfile;
    private object? _shownDetail;

    // Same idea one level up: the command bar is regenerated only when its inputs change, and the
    // profile rows each compare per-row text and swap nothing when nothing changed.
    private string? _shownCommands;
    private readonly System.Collections.Generic.Dictionary<Guid, string> _shownRows = new();

    /// <summary>The running phase's own controls, kept so the progress tick can update numbers,
    /// bar values and labels in place instead of replacing the whole card.</summary>
    private ProgressPanels? _progress;

    private MainWindow(AppModel model)
    {
        _model = model;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "AlneRio";
        Width = 1100; Height = 760; MinWidth = 860; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290), MinWidth = 220 });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        root.Children.Add(BuildSidebar());

        var detailHost = new DockPanel();
        var commandBar = new Border
        {
            Child = _commands, Padding = new Thickness(16, 8, 16, 8),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        commandBar.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        DockPanel.SetDock(commandBar, Dock.Top);
        detailHost.Children.Add(commandBar);
        detailHost.Children.Add(_detail);
        var detailBox = new Border
        {
            Child = detailHost,
            CornerRadius = new CornerRadius(8, 0, 0, 0),
            BorderThickness = new Thickness(1, 1, 0, 0),
        };
        detailBox.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        detailBox.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        Grid.SetColumn(detailBox, 1);
        root.Children.Add(detailBox);

        Content = root;

        _model.Changed += Refresh;
        _model.ProgressChanged += OnProgress;
        // Collection changes raise a refresh on their own, so adding or removing a profile updates
        // the list even without a Changed event.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler profilesChanged = (_, _) => Refresh();
        _model.Profiles.CollectionChanged += profilesChanged;

        // A minute-resolution clock: profile rows carry relative dates and schedule summaries,
        // which must advance on screen even when nothing on disk changes.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // The tick only updates the list, not the detail pane, and unchanged rows skip their
        // rebuild through the text comparison.
        clock.Tick += (_, _) => UpdateProfileList();
        clock.Start();
        // The clock and the model subscriptions would otherwise keep this closed window alive and
        // keep refreshing it.
        Closed += (_, _) =>
        {
            clock.Stop();
            _model.Changed -= Refresh;
            _model.ProgressChanged -= OnProgress;
            _model.Profiles.CollectionChanged -= profilesChanged;
            s_shared = null;
        };
        // The window's visibility is not the app's lifetime: depending on the preference the close
        // button hides to the tray or exits.
        Closing += OnClosing;

        InputBindings.Add(new KeyBinding(new Command(NewProfile), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(EditProfile), Key.E, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(model.Analyze), Key.F5, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new Command(model.Synchronize), Key.Enter, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => OpenTools?.Invoke()), Key.T, ModifierKeys.Control | ModifierKeys.Shift));
        // Ctrl+, opens Settings, as in other apps.
        InputBindings.Add(new KeyBinding(new Command(() => SettingsWindow.ShowSingle()), Key.OemComma, ModifierKeys.Control));
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown catches Escape before a focused control can consume it; when idle
            // Escape passes through unhandled.
            if (e.Key == Key.Escape && _model.IsBusy) { _model.Cancel(); e.Handled = true; }
        };

        Refresh();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Quit paths bypass this.
        if (App.IsQuitting) return;
        if (!Preferences.Shared.QuitsWithLastWindow)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Quitting ends the process the tray icon lives in, which stops scheduled runs too —
        // so ask before discarding work; say nothing when idle, and only for real quits.
        if (_model.IsBusy)
        {
            if (MessageDialog.Ask(this, Strings.Main_QuitWhileBusyTitle,
                Strings.Main_QuitWhileBusyText, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Main_QuitAndStop, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel))
                != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Cancel is requested only after the user confirmed quitting; Cancel in the dialog
            // keeps the window and the run.
            _model.Cancel();
        }
        App.Quit();
    }

    /// <summary>
    /// The left column: a header with the profiles title and the "+" button (Ctrl+N), the build
    /// stamp at the bottom, and the profile list filling the height in between.
    /// </summary>
    private FrameworkElement BuildSidebar()
    {
        var sidebar = new DockPanel { Margin = new Thickness(8, 8, 8, 0) };

        var header = new DockPanel { Margin = new Thickness(8, 4, 4, 8) };
        var addProfile = new Button
        {
            Content = Ui.GlyphAdd,
            ToolTip = Strings.Main_NewProfileTip,      // the Ctrl+N teaching label kept
        };
        addProfile.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(addProfile, Strings.Main_NewProfile);   // nameless glyph, same spoken words as the titled menu item
        addProfile.Click += (_, _) => NewProfile();
        DockPanel.SetDock(addProfile, Dock.Right);
        header.Children.Add(addProfile);
        // A section title over the list, so the glyph-only add button reads as a header action.
        header.Children.Add(new TextBlock
        {
            Text = Strings.Main_Profiles, FontSize = 14, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(header, Dock.Top);
        sidebar.Children.Add(header);

        var version = Ui.Secondary(BuildInfo.Current.StampText, 0, 0);
        version.FontSize = 11;
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        version.Margin = new Thickness(12, 8, 8, 10);
        version.TextTrimming = TextTrimming.CharacterEllipsis;
        // The full stamp is readable on hover and, crucially, to a screen reader
        // (which has no tooltip to offer).
        version.ToolTip = BuildInfo.Current.SummaryText;
        AutomationProperties.SetName(version, string.Format(Strings.Main_BuildSpoken, BuildInfo.Current.SummaryText));
        DockPanel.SetDock(version, Dock.Bottom);
        sidebar.Children.Add(version);

        ScrollViewer.SetHorizontalScrollBarVisibility(_profiles, ScrollBarVisibility.Disabled);

        AutomationProperties.SetName(_profiles, Strings.Main_Profiles);
        // A rebuild of the list must not write its own selection back to the model.
        _profiles.SelectionChanged += (_, _) =>
        {
            if (_rebuildingList) return;
            if (_profiles.SelectedItem is ListBoxItem { Tag: Guid id })
                _model.SelectedProfileId = id;
        };
        _profiles.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(_profiles, source) is ListBoxItem)
                EditProfile();
        };
        _profiles.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete && _model.SelectedProfile is { } profile) DeleteProfile(profile);
            if (e.Key == Key.F2 && _model.SelectedProfile is { } renameProfile) RenameProfile(renameProfile);
        };
        sidebar.Children.Add(_profiles);
        return sidebar;
    }

    private void UpdateProfileList()
    {
        // Set for the whole rebuild, including the selection restore, so the SelectionChanged
        // handler ignores the list's own changes; the finally clears it even if building a row
        // throws.
        _rebuildingList = true;
        try
        {
            var rows = _profiles.Items.Cast<ListBoxItem>().ToList();
            // Rows are rebuilt only when the order of ids differs from the model's; a rename or a
            // new result keeps the controls and falls through to the per-row text comparison
            // below.
            if (!rows.Select(item => (Guid)item.Tag!).SequenceEqual(_model.Profiles.Select(profile => profile.Id)))
            {
                // The row controls are rebuilt (profiles added, removed, reordered), which drops
                // keyboard focus; re-assert it on the selected row afterwards.
                var hadFocus = _profiles.IsKeyboardFocusWithin;
                _profiles.Items.Clear();
                // The cached row texts describe the controls just removed; keeping them would let
                // the new, empty rows skip their first render.
                _shownRows.Clear();           // the controls are new; every row must be applied again
                foreach (var profile in _model.Profiles)
                {
                    var row = new ListBoxItem
                    {
                        Tag = profile.Id,
                        ContextMenu = ProfileMenu(profile.Id),
                    };
                    row.SetResourceReference(FrameworkElement.StyleProperty, "NavItem");
                    _profiles.Items.Add(row);
                }
                rows = _profiles.Items.Cast<ListBoxItem>().ToList();
                // Posted at Input priority so the focus moves after the new rows are laid out;
                // focusing a row that is not yet realised would not take.
                if (hadFocus) Dispatcher.BeginInvoke(() => (_profiles.SelectedItem as ListBoxItem)?.Focus(), DispatcherPriority.Input);
            }

            for (var index = 0; index < rows.Count; index++)
            {
                // Indexing by position relies on rows matching the model's profiles one to one,
                // which the id comparison above guarantees.
                var profile = _model.Profiles[index];
                var row = rows[index];
                // One spoken summary on the item, so screen readers read a complete row in one
                // announcement. The candidate text lets an unchanged row skip its rebuild.
                var spoken = string.Format(Strings.Main_ProfileSpoken, profile.Name, SyncModeText.DisplayName(profile.Mode),
                    profile.LastResult is { } spokenResult ? SyncRunOutcomeText.DisplayName(spokenResult) : Strings.Main_NeverRunSpoken);
                // The candidate joins every text the row shows plus its spoken name, so a row is
                // rebuilt only when something visible or audible changed.
                var candidate = string.Join("\n", profile.Name, profile.LastResult?.ToString() ?? "", Subtitle(profile), ScheduleLine(profile) ?? "", spoken);
                if (!_shownRows.TryGetValue(profile.Id, out var shown) || shown != candidate)
                {
                    row.Content = ProfileRow(profile);
                    AutomationProperties.SetName(row, spoken);
                    _shownRows[profile.Id] = candidate;
                }
                // Restore the model's selection if a rebuild dropped it.
                if (profile.Id == _model.SelectedProfileId && !row.IsSelected)
                    _profiles.SelectedItem = row;
            }
            // With no model selection the list is cleared too; the loop above only sets a
            // selection, it never removes one.
            if (_model.SelectedProfileId is null) _profiles.SelectedItem = null;
        }
        finally { _rebuildingList = false; }
    }

    /// <summary>A profile row: a state mark beside the name, the mode with its last run, and the
    /// schedule line when one applies.</summary>
    private static FrameworkElement ProfileRow(SyncProfile profile)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The row's state at a glance.
        var mark = Ui.StatusGlyph(profile.LastResult);
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 8, 0);
        grid.Children.Add(mark);

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = profile.Name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 14,
        });
        // Once a profile has run, "last run" is one glance away; wrapping keeps it whole.
        var subtitle = Ui.Secondary(Subtitle(profile), 0, 1);
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(subtitle);
        var next = ScheduleLine(profile);
        if (next is not null)
        {
            // The schedule line with its clock glyph.
            var scheduleLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            var clock = Ui.Icon(Ui.GlyphClock, 11, "TextFillColorSecondaryBrush");
            clock.Margin = new Thickness(0, 0, 4, 0);
            scheduleLine.Children.Add(clock);
            var scheduleText = Ui.Secondary(next, 0, 0);
            scheduleText.TextWrapping = TextWrapping.Wrap;
            scheduleText.TextTrimming = TextTrimming.CharacterEllipsis;
            scheduleLine.Children.Add(scheduleText);
            text.Children.Add(scheduleLine);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        return grid;
    }

    /// <summary>The mode and, once the profile has run, how long ago that was.</summary>
    private static string Subtitle(SyncProfile profile) => profile.LastSyncDate is { } ran ? string.Format(Strings.Main_SubtitleRan, SyncModeText.DisplayName(profile.Mode), Relative(ran)) : string.Format(Strings.Main_SubtitleNever, SyncModeText.DisplayName(profile.Mode));


    /// <summary>The profile-list row's answer to "when will this run next"; <c>null</c> for
    /// manual profiles and when no next run is known.</summary>
    private static string? ScheduleLine(SyncProfile profile) => profile.Schedule.Kind switch
    {
        SyncSchedule.ScheduleKind.Manual => null,
        SyncSchedule.ScheduleKind.WhenConnected => Strings.Main_RunsWhenConnected,
        _ => Scheduler.Shared?.NextRun(profile) is { } next ? string.Format(Strings.Main_NextRun, next <= DateTimeOffset.Now ? Strings.Main_Soon : Relative(next)) : null,
    };

    public static string Relative(DateTimeOffset date)
    {
        var span = date - DateTimeOffset.Now;
        var future = span > TimeSpan.Zero;
        // Duration makes the span positive, so past and future share the thresholds below; the
        // future flag chooses the wording.
        span = span.Duration();
        // Thresholds step from under a minute, to minutes, to hours under a day. For example 90
        // minutes ago gives one hour, because the cast truncates 1.5 hours to 1.
        if (span < TimeSpan.FromMinutes(1)) return future ? Strings.Time_InMoment : Strings.Time_JustNow;
        if (span < TimeSpan.FromHours(1)) return string.Format(future ? Strings.Time_InMinutes : Strings.Time_MinutesAgo, (int)span.TotalMinutes);
        if (span < TimeSpan.FromHours(24)) return string.Format(future ? Strings.Time_InHours : Strings.Time_HoursAgo, (int)span.TotalHours);
        // Yesterday and tomorrow are only checked past the 24-hour mark, so "tomorrow at" applies
        // to a run more than a day away that still lands on tomorrow's date.
        if (!future && date.Date == DateTime.Today.AddDays(-1)) return Strings.Time_Yesterday;
        if (future && date.Date == DateTime.Today.AddDays(1)) return string.Format(Strings.Time_TomorrowAt, date.ToString("t", System.Globalization.CultureInfo.CurrentCulture));
        // Anything further out shows a date; a future run keeps its time ("g"), a past one shows
        // the date only ("d").
        return date.ToString(future ? "g" : "d", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each action looks the profile up by id when clicked, because the menu is built with the row
    /// and may outlive the profile it was made for; a profile deleted since then makes the item do
    /// nothing.
    /// </summary>
    private ContextMenu ProfileMenu(Guid id) => ProfileMenu(
        () => { var profile = _model.Profiles.FirstOrDefault(p => p.Id == id); if (profile is not null) { _model.SelectedProfileId = profile.Id; EditProfile(); } },
        () => { var profile = _model.Profiles.FirstOrDefault(p => p.Id == id); if (profile is not null) RenameProfile(profile); },
        () => { var profile = _model.Profiles.FirstOrDefault(p => p.Id == id); if (profile is not null) _model.DuplicateProfile(profile); },
        () => { var profile = _model.Profiles.FirstOrDefault(p => p.Id == id); if (profile is not null) DeleteProfile(profile); });

    internal static ContextMenu ProfileMenu(Action edit, Action rename, Action duplicate, Action delete) => new()
    {
        Items =
        {
            MenuItem(Strings.Main_Edit, edit, glyph: Ui.GlyphEdit),
            MenuItem(Strings.Main_Rename, rename),
            MenuItem(Strings.Main_Duplicate, duplicate, glyph: Ui.GlyphCopy),
            new Separator(),
            MenuItem(Strings.Main_Delete, delete, glyph: Ui.GlyphDelete),
        },
    };

    private static MenuItem MenuItem(string title, Action action, string? glyph = null, bool enabled = true)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        if (glyph is not null)
            item.Icon = Ui.Icon(glyph);
        item.Click += (_, _) => action();
        return item;
    }

    private void NewProfile()
    {
        // A new profile is not added while a phase runs.
        if (_model.IsBusy) return;
        var profile = _model.AddProfile();
        EditProfile(profile, isNew: true);
    }

    private void EditProfile()
    {
        if (_model.SelectedProfile is { } profile) EditProfile(profile);
    }

    private void EditProfile(SyncProfile profile, bool isNew = false)
    {
        // The profile being run cannot be edited while it runs; other profiles stay editable
        // during a run.
        if (_model.IsBusy && _model.RunningProfile?.Id == profile.Id) return;
        var editor = new ProfileEditorWindow(profile, _model.ReadVolume, this);
        if (editor.ShowDialog() == true && editor.Result is { } updated)
        {
            _model.Update(updated);
            if (editor.ScheduleWasEnabled) Shell.Scheduler.ScheduleWasEnabled(this);
        }
        else if (isNew && !profile.IsRunnable &&
            string.IsNullOrEmpty(profile.SourcePath) && string.IsNullOrEmpty(profile.DestinationPath))
        {
            _model.DeleteProfile(profile);            // cancelled a profile that never got configured
        }
    }

    // Renaming from the sidebar: the profile's context menu and F2 on the list.
    private void RenameProfile(SyncProfile profile)
    {
        var box = new TextBox { Text = profile.Name, MinWidth = 320 };
        var dialog = new Window
        {
            Title = Strings.Main_RenameTitle, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        var rename = Ui.Button(Strings.Main_Rename, () => dialog.DialogResult = true, null, true);
        rename.IsDefault = true;
        var cancel = Ui.Button(Strings.Common_Cancel, () => dialog.DialogResult = false, null, false);
        cancel.IsCancel = true;
        var buttons = Ui.Buttons(cancel, rename);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 16, 0, 0);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = Strings.Main_RenameLabel, Margin = new Thickness(0, 0, 0, 8) },
                box, buttons,
            },
        };
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        AutomationProperties.SetName(box, Strings.Main_RenameLabel);
        // An emptied-out box reads as "cancel".
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(box.Text))
            _model.RenameProfile(profile, box.Text);
    }

    private void DeleteProfile(SyncProfile profile)
    {
        // The profile that owns the running phase cannot be deleted, with or without confirmation.
        if (_model.RunningProfile?.Id == profile.Id) return;
        if (MessageDialog.Ask(this,
            string.Format(Strings.Main_DeleteTitle, profile.Name),
            Strings.Main_DeleteText,
            MessageBoxImage.Warning, MessageBoxResult.Cancel, (Strings.Main_Delete, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.Yes)
            _model.DeleteProfile(profile);
    }

    /// <summary>The command bar adapts to the model, one place that every refresh runs through.</summary>
    private void UpdateCommands()
    {
        var profile = _model.SelectedProfile;
        var busy = _model.IsBusy;
        var canRun = profile is { IsRunnable: true } && !_model.IsConfirming;
        // Synchronize needs an idle model, no pending confirmation, an analysis that belongs to
        // the selected profile, a plan with work to do, and a decision that is not blocked.
        var canSync = !busy && !_model.IsConfirming && _model.AnalysisIsForSelection && _model.Analysis.Plan.Summary.HasWork && !_model.Analysis.Decision.IsBlocked;
        // Edit stays enabled during a run unless the selection is the profile being run, matching
        // the guard in EditProfile.
        var canEdit = profile is not null && (!busy || _model.RunningProfile?.Id != profile.Id);

        // Every input that decides what the bar shows, including the action flags; the bar is
        // rebuilt only when one of them changed.
        var shown = $"{busy} {canRun} {canSync} {canEdit}";
        if (shown == _shownCommands) return;
        _shownCommands = shown;

        // Checked before the children are cleared, since clearing removes the focused button and
        // with it the focus.
        var hadFocus = _commands.IsKeyboardFocusWithin;
        _commands.Children.Clear();
        if (busy)
        {
            _commands.Children.Add(CommandButton(Strings.Common_Cancel, Ui.GlyphCancel, _model.Cancel, true, Strings.Main_CancelTip));
        }
        else
        {
            _commands.Children.Add(CommandButton(Strings.Main_Analyze, Ui.GlyphSearch, _model.Analyze, canRun, Strings.Main_AnalyzeTip, "F5"));
        }
        _commands.Children.Add(CommandButton(Strings.Main_Synchronize, Ui.GlyphSync, _model.Synchronize, canSync, null, "Ctrl+Enter"));
        _commands.Children.Add(CommandButton(Strings.Main_EditProfile, Ui.GlyphEdit, EditProfile, canEdit, null, "Ctrl+E"));
        _commands.Children.Add(CommandButton(Strings.Main_Tools, Ui.GlyphTools, () => OpenTools?.Invoke(), true, null, "Ctrl+Shift+T"));

        // The Main_More string is the tooltip and the accessible name of the glyph button.
        var more = new Button
        {
            Content = Ui.GlyphMore,
            ToolTip = Strings.Main_More,
            Margin = new Thickness(4, 0, 0, 0),
        };
        more.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(more, Strings.Main_More);   // nameless glyph, tooltip text
        more.Click += (_, _) => MoreMenu(_model, more).IsOpen = true;
        _commands.Children.Add(more);

        if (hadFocus)
            Dispatcher.BeginInvoke(() => _commands.Children.OfType<Button>().FirstOrDefault(button => button.IsEnabled)?.Focus(), DispatcherPriority.Input);
    }

    // One menu, two doors: the main window's overflow button and the tray's right-click.
    internal static ContextMenu MoreMenu(AppModel model, UIElement more)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Items =
            {
                MenuItem(Strings.Main_ShowDestination, model.ShowDestinationInExplorer, glyph: Ui.GlyphFolder, enabled: model.SelectedProfile?.DestinationPath?.Length > 0),
                MenuItem(Strings.Main_OpenRunLog, model.OpenRunLog, glyph: Ui.GlyphDocument, enabled: model.HasRunLog),
                new Separator(),
                MenuItem(Strings.Main_Settings, () => SettingsWindow.ShowSingle(), glyph: Ui.GlyphSettings),
                MenuItem(Strings.Main_About, AboutWindow.ShowSingle, glyph: Ui.GlyphInfo),
            },
        };
        // These providers are read each time a menu opens, so the entries reflect the current
        // state, and an absent provider or a null result adds nothing.
        if (UpdateCommand?.Invoke() is { } update)
            menu.Items.Add(MenuItem(update.Title, update.Action, glyph: Ui.GlyphDownload));
        if (ReviewCommand?.Invoke() is { } review)
            menu.Items.Add(MenuItem(review.Title, review.Action, glyph: Ui.GlyphReview, enabled: review.Enabled));
        // Shell contributions, appended at the end: the tray menu gets the same entries.
        foreach (var item in ExtraMenuItems?.Invoke() ?? Array.Empty<(string Title, Action Action)>())
            menu.Items.Add(MenuItem(item.Title, item.Action));
        return menu;
    }

    private static Button CommandButton(string title, string glyph, Action action, bool enabled = true, string? tip = null, string? shortcut = null)
    {
        var button = Ui.Button(title, action, glyph, false);
        button.IsEnabled = enabled;
        // Dimmed by hand as well as disabled.
        button.Opacity = enabled ? 1 : 0.45;
        button.Margin = new Thickness(0, 0, 6, 0);
        button.Padding = new Thickness(10, 5, 12, 6);
        // The tooltip teaches the key the button stands for.
        button.ToolTip = shortcut is null ? tip : (tip ?? title) + " (" + shortcut + ")";
        return button;
    }

    private void Refresh()
    {
        // Model events can arrive from worker threads; the whole refresh is re-posted to the UI
        // thread because every step below touches controls.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Refresh); return; }
        UpdateProfileList();
        UpdateCommands();
        var profile = _model.SelectedProfile;
        Title = profile is null ? "AlneRio" : profile.Name + " - AlneRio";

        // A result on screen must be the selected profile's, and a progress view exists only for
        // the profile that owns the running phase.
        var showingProgress = profile is not null && _model.RunningProfile?.Id == profile.Id;
        var detail = profile is null ? DetailState.Empty
            : showingProgress && _model.IsAnalyzing ? DetailState.Analyzing
            : showingProgress && _model.IsTransferring ? DetailState.Transferring
            : _model.LastResult is { } result && result.ProfileId == profile.Id ? DetailState.Result
            : _model.AnalysisIsForSelection ? DetailState.Plan
            : DetailState.Idle;

        // While the same running phase stays on screen for the same profile, its progress view
        // updates its own controls in place instead of being rebuilt.
        if (detail is DetailState.Analyzing or DetailState.Transferring
            && detail == _shownState && _shownProfile == profile?.Id && _progress is not null)
        {
            _progress.Update(_model);
            return;
        }

        // The detail pane's whole output is a projection of these inputs, so its rebuild
        // skips when they are unchanged.
        object marker = (
                detail,
                profile,
                profile?.ModifiedAt,
                profile?.LastSyncDate,
                profile?.LastAnalysisDate,
                _model.Analysis,
                _model.LastResult,
                (
                    _model.IsBusy,
                    _model.RunningProfile?.Id,
                    // The newest activity entry rides the marker too, so a finished or blocked
                    // analysis shows without waiting for another change.
                    _model.ActivityLog.LastOrDefault()
                ));
        // The tuple compares field by field, so any changed input (a new Analysis or LastResult
        // object, a newer timestamp, a new last activity entry) forces a rebuild; equal inputs
        // leave the pane, its scroll position and its focus untouched.
        if (object.Equals(marker, _shownDetail)) return;
        _shownDetail = marker;

        _shownState = detail;
        _shownProfile = profile?.Id;
        // Dropped before the rebuild, so OnProgress never patches controls that are no longer on
        // screen; only the progress case below assigns it again.
        _progress = null;
        if (profile is null) { _detail.Content = EmptyState(); return; }

        var panel = new StackPanel { Margin = new Thickness(28, 20, 28, 28) };
        panel.Children.Add(DetailViews.ProfileHeader(profile));
        panel.Children.Add(Ui.Spacer(20));

        switch (detail)
        {
            case DetailState.Analyzing or DetailState.Transferring:
                _progress = detail == DetailState.Analyzing
                    ? DetailViews.AnalysisProgress(_model)
                    : DetailViews.TransferProgress(_model);
                panel.Children.Add(_progress.Root);
                _progress.Update(_model);
                break;
            case DetailState.Result:
                panel.Children.Add(DetailViews.Completion(_model, _model.LastResult!));
                break;
            case DetailState.Plan:
                panel.Children.Add(PlanReviewView.Build(_model, _model.Analysis!, profile));
                break;
            default:
                panel.Children.Add(DetailViews.Idle(_model, profile));
                break;
        }

        _detail.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    // The file-event path: progress patches its own controls instead of rebuilding the pane.
    private void OnProgress()
    {
        // With a progress view built, a file event patches numbers only; without one, a busy model
        // still gets a full Refresh, so the view appears even if the phase started before the pane
        // was built.
        if (_progress is not null) _progress.Update(_model);
        else if (_model.IsBusy) Refresh();   // a running phase whose view was never built
    }

    private FrameworkElement EmptyState()
    {
        // An actionable first run rather than a dead end: the app's own mark, what the
        // window is for, and one button that makes the first profile.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420 };
        stack.Children.Add(new Image { Source = AppIcons.Logo, Width = 96, Height = 96 });
        var title = Ui.Title(Strings.Main_EmptyTitle, 20);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 16, 0, 4);
        stack.Children.Add(title);
        var hint = Ui.Secondary(Strings.Main_EmptyText, 0, 2);
        hint.TextAlignment = TextAlignment.Center; hint.FontSize = 13;
        stack.Children.Add(hint);
        var create = Ui.Button(Strings.Main_NewProfile, NewProfile, Ui.GlyphAdd, true);
        create.HorizontalAlignment = HorizontalAlignment.Center;
        create.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(create);
        return stack;
    }

    /// <summary>An always-enabled command for the window's key bindings.</summary>
    private sealed class Command : ICommand
    {
        private readonly Action _action;

        public Command(Action action) => _action = action;

        /// <summary>
        /// Never raised, because CanExecute is always true; the actions do their own checks.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _action();
    }
}
