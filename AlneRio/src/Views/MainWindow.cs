/*
 * Runs the main sync window: a sidebar listing the model's profiles, a title-bar toolbar of
 * commands, and a detail panel for the selected profile. The model's Changed event, changes to its
 * Profiles collection and a one-minute timer all lead into Refresh or UpdateProfileList. These
 * compare what they would draw against cached renderings (_shownRows, _shownCommands,
 * _shownDetail) and rebuild only the parts that differ. ProgressChanged moves the counters of the
 * current progress panel in place. One instance lives in s_shared, created on first ask and
 * cleared when the window closes. Closing the window either hides it or hands off to App.Quit,
 * depending on preferences.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Views;

/// <summary>
/// The constructor is private, so the only instance comes through Shared or ShowSingle.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly AlneRio.Shell.AppModel _model;
    private readonly ListBox _profiles;
    private readonly ContentControl _detail;
    private readonly StackPanel _commands;
    /// <summary>
    /// True while UpdateProfileList runs, so the SelectionChanged handler ignores selection changes
    /// caused by the rebuild itself.
    /// </summary>
    private bool _rebuildingList;
    /// <summary>
    /// Starts as None, which Refresh never computes, so the first Refresh can never take the
    /// in-place progress path.
    /// </summary>
    private DetailState _shownState;
    private Guid? _shownProfile;
    /// <summary>
    /// The last detail fingerprint tuple, stored boxed and compared with Equals, so an identical
    /// model state skips rebuilding the detail panel.
    /// </summary>
    private object? _shownDetail;
    /// <summary>
    /// The flag key the toolbar was last built from; null until the first UpdateCommands.
    /// </summary>
    private string? _shownCommands;
    /// <summary>
    /// Maps each shown profile id to the text its row was last drawn from; cleared whenever the
    /// rows are recreated.
    /// </summary>
    private readonly Dictionary<Guid, string> _shownRows = [];
    /// <summary>
    /// The progress panel now in the detail view, or null when the view shows something else;
    /// OnProgress updates it directly.
    /// </summary>
    private ProgressPanels? _progress;

    internal CompactTitleBar TitleBar { get; }
    internal ListBox ProfileList => _profiles;

    /// <summary>Opens the Tools window.</summary>
    public static Action? OpenTools { get; set; }

    private static MainWindow? s_shared;

    /// <summary>
    /// The one main window, created on first ask. Opening it again just brings it forward.
    /// </summary>
    public static MainWindow Shared => s_shared ??= new MainWindow(AlneRio.Shell.AppModel.Shared);

    public static void ShowSingle() => ShowSingle(null);

    /// <summary>
    /// Does nothing during a quit. The optional callback runs with the window after it has been
    /// presented.
    /// </summary>
    public static void ShowSingle(Action<MainWindow>? then)
    {
        if (App.IsQuitting) return;
        // A shared window that is still closing finishes closing first; a fresh one opens after.
        if (s_shared is { } dying && WindowClosing.IsClosingOrClosed(dying))
        {
            WindowClosing.WhenSettled(dying, () =>
            {
                // The reference is cleared only if it still holds the same dying window, so a
                // newer window stored meanwhile is kept. The retry then finds s_shared null and
                // Shared builds a new window.
                if (s_shared == dying && WindowClosing.IsClosingOrClosed(dying)) s_shared = null;
                ShowSingle(then);
            });
            return;
        }
        var window = Shared;
        WindowHelpers.Present(window);
        then?.Invoke(window);
    }

    /// <summary>Whether the main window is open.</summary>
    public static bool IsOpen => s_shared is { } window && window.IsVisible && !WindowClosing.IsClosingOrClosed(window);

    private MainWindow(AlneRio.Shell.AppModel model)
    {
        _model = model;
        _profiles = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        _detail = new ContentControl { Focusable = false };
        _commands = new StackPanel { Orientation = Orientation.Horizontal };

        // Applies the implicit Window style by key, because WPF does not give a subclass of Window
        // the style keyed to its base type.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Sync";
        Width = 1100;
        Height = 760;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        // Row 0 holds the title bar across both columns. Row 1 holds the sidebar in column 0 (290
        // wide, at least 220) and the detail panel in column 1.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CompactTitleBar.BarHeight) });
        root.RowDefinitions.Add(new RowDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290), MinWidth = 220 });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // A layer under the sidebar and detail whose background the title bar sets.
        var under = new Border();
        // Added before the sidebar and the detail host, so it draws behind both.
        Grid.SetRow(under, 1);
        Grid.SetColumnSpan(under, 2);
        root.Children.Add(under);

        var sidebar = BuildSidebar();
        Grid.SetRow(sidebar, 1);
        root.Children.Add(sidebar);

        // The title bar hosts the _commands panel that UpdateCommands fills, and paints the
        // under-layer through this callback.
        TitleBar = new CompactTitleBar(this, _commands) { ContentBackground = brush => under.Background = brush };
        Grid.SetColumnSpan(TitleBar, 2);
        root.Children.Add(TitleBar);

        // Only the top-left corner is rounded and only the left and top edges have a border, where
        // the detail panel meets the sidebar and the title bar.
        var detailHost = new Border
        {
            Child = _detail,
            CornerRadius = new CornerRadius(8, 0, 0, 0),
            BorderThickness = new Thickness(1, 1, 0, 0),
        };
        detailHost.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        detailHost.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        Grid.SetRow(detailHost, 1);
        Grid.SetColumn(detailHost, 1);
        root.Children.Add(detailHost);

        Content = root;

        // AppModel.Shared outlives this window, so each handler added here is removed again in
        // Closed.
        _model.Changed += Refresh;
        _model.ProgressChanged += OnProgress;
        // The lambda is kept in a variable so that the same delegate instance can be unsubscribed
        // later.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler profilesChanged = (_, _) => Refresh();
        _model.Profiles.CollectionChanged += profilesChanged;

        // A schedule's label is model state that changes with the clock (DUE, running now, in a
        // minute) and no model notification says it happened - the list catches it up.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Only the list is refreshed on each tick, not the toolbar or the detail panel.
        clock.Tick += (_, _) => UpdateProfileList();
        clock.Start();

        // Quitting the app is App.Quit's job, never a close's side effect.
        Closing += OnClosing;

        Closed += (_, _) =>
        {
            clock.Stop();
            _model.Changed -= Refresh;
            _model.ProgressChanged -= OnProgress;
            _model.Profiles.CollectionChanged -= profilesChanged;
            // Whatever the route closed the window, the stored reference may only ever say
            // it is open as long as it is.
            s_shared = null;
        };
        // These bindings bypass the toolbar buttons' enabled state. NewProfile and EditProfile
        // check IsBusy themselves; the other bindings call the model directly.
        InputBindings.Add(new KeyBinding(new Command(NewProfile), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(EditProfile), Key.E, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => _model.Analyze()), Key.F5, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new Command(() => _model.Synchronize()), Key.Enter, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => OpenTools?.Invoke()), Key.T, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new Command(() => SettingsPanelHost.Show()), Key.OemComma, ModifierKeys.Control));
        // PreviewKeyDown tunnels from the window down, so Esc is seen here before the focused
        // control gets it. The key is marked handled only while a job runs.
        PreviewKeyDown += (_, e) =>
        {
            // Esc cancels a running job even when the detail view's cancel button is off-screen.
            if (e.Key == Key.Escape && _model.IsBusy)
            {
                _model.Cancel();
                e.Handled = true;
            }
        };
        // Fills the list, the toolbar and the detail panel before the window is first shown.
        Refresh();
    }

    /// <summary>
    /// The checks run in a fixed order: an app quit in progress, then the hide preference, then a
    /// confirmation while busy. Only a close that passes all three lets the window close and
    /// schedules App.Quit.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // App.Quit is already closing windows; vetoing here would stall the shutdown.
        if (App.IsQuitting) return;

        // Unless closing the last window quits, closing the window is "put it away", not exit.
        if (!Preferences.Shared.QuitsWithLastWindow)
        {
            // Cancelling the close keeps the same instance, so s_shared stays valid and the window
            // can be shown again later.
            e.Cancel = true;
            Hide();
            return;
        }

        if (_model.IsBusy)
        {
            // Cancel is the default answer, so dismissing the dialog keeps the window open.
            var answer = MessageDialog.Ask(null, Strings.Main_QuitWhileBusyTitle, Strings.Main_QuitWhileBusyText, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Main_QuitAndStop, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel));
            // A quit that began while the dialog was open wins over its answer.
            if (App.IsQuitting) return;
            if (answer != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Deliberate quit: stop the running job first.
            _model.Cancel();
        }

        // Queued rather than called here, so this close finishes before App.Quit starts closing
        // windows.
        Dispatcher.BeginInvoke((Action)App.Quit);
    }

    #region Sidebar

    /// <summary>
    /// In the DockPanel the header docks top and the build stamp docks bottom. The profile list is
    /// added last, so it fills the space left between them.
    /// </summary>
    private FrameworkElement BuildSidebar()
    {
        var panel = new DockPanel { Margin = new Thickness(8, 8, 8, 0) };

        var header = new DockPanel { Margin = new Thickness(8, 4, 4, 8) };

        var add = new Button { Content = Ui.GlyphAdd, ToolTip = Strings.Main_NewProfileTip };
        add.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(add, Strings.Main_NewProfile);
        add.Click += (_, _) => NewProfile();
        DockPanel.SetDock(add, Dock.Right);
        header.Children.Add(add);
        header.Children.Add(new TextBlock
        {
            Text = Strings.Main_Profiles,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        // The running build's stamp at the bottom of the sidebar, its summary in the tooltip.
        var stamp = Ui.Secondary(BuildInfo.Current.StampText, 0, 0);
        stamp.FontSize = 11;
        stamp.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        stamp.Margin = new Thickness(12, 8, 8, 10);
        stamp.TextTrimming = TextTrimming.CharacterEllipsis;
        stamp.ToolTip = BuildInfo.Current.SummaryText;
        AutomationProperties.SetName(stamp, string.Format(Strings.Main_BuildSpoken, BuildInfo.Current.SummaryText));
        DockPanel.SetDock(stamp, Dock.Bottom);
        panel.Children.Add(stamp);

        // With horizontal scrolling off, rows get the list's width, which lets their text trim
        // with an ellipsis instead of widening.
        ScrollViewer.SetHorizontalScrollBarVisibility(_profiles, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_profiles, Strings.Main_Profiles);
        _profiles.SelectionChanged += (_, _) =>
        {
            // Rebinding the list (UpdateProfileList) changes the selection transiently; writing
            // that back as the chosen profile would point the detail view and the toolbar at a
            // row the rebuild had not reached yet.
            if (_rebuildingList) return;
            // Each row's Tag holds its profile's Guid, set when UpdateProfileList creates the row.
            if (_profiles.SelectedItem is ListBoxItem item && item.Tag is Guid id)
                _model.SelectedProfileId = id;
        };
        _profiles.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement finds the row under the click. A double-click on empty list
            // space or the scrollbar finds none and does not open the editor.
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(_profiles, source) is ListBoxItem)
                EditProfile();
        };
        _profiles.KeyDown += (_, e) =>
        {
            // Both keys act on the model's selected profile, which the SelectionChanged handler
            // keeps in step with the focused row.
            if (e.Key == Key.Delete && _model.SelectedProfile is { } profile)
                DeleteProfile(profile);
            else if (e.Key == Key.F2 && _model.SelectedProfile is { } selected)
                RenameProfile(selected);
        };
        panel.Children.Add(_profiles);

        return panel;
    }

    /// <summary>
    /// Also called by the one-minute timer, so relative times and schedule labels in the rows stay
    /// current without any model event.
    /// </summary>
    private void UpdateProfileList()
    {
        _rebuildingList = true;
        try
        {
            // Rows are recreated only when the set or order of profiles changed; the selection
            // follows the model's SelectedProfileId.
            var items = _profiles.Items.Cast<ListBoxItem>().ToList();
            // Compares the shown row ids with the model's ids in order, so any add, removal or
            // reorder recreates every row. For example, shown [A, B] against model [B, A] is not
            // equal and triggers a full rebuild.
            var sameRows = _profiles.Items.Cast<ListBoxItem>().Select(item => (Guid)item.Tag!)
                .SequenceEqual(_model.Profiles.Select(profile => profile.Id));
            if (!sameRows)
            {
                // Focus is read before Clear, because removing the rows drops it. Focus is
                // restored at Loaded priority, once the new rows exist.
                var focused = _profiles.IsKeyboardFocusWithin;
                _profiles.Items.Clear();
                // Clearing the cache makes the loop below draw content for every new row.
                _shownRows.Clear();
                foreach (var profile in _model.Profiles)
                {
                    var item = new ListBoxItem { Tag = profile.Id, ContextMenu = ProfileMenu(profile.Id) };
                    item.SetResourceReference(StyleProperty, "NavItem");
                    _profiles.Items.Add(item);
                }
                items = _profiles.Items.Cast<ListBoxItem>().ToList();
                if (focused) Dispatcher.BeginInvoke(new Func<bool?>(() => _profiles.SelectedItem is ListBoxItem selected ? selected.Focus() : null), DispatcherPriority.Loaded);
            }

            // After the check above, items and _model.Profiles hold the same ids in the same
            // order, so index i pairs each row with its profile.
            for (var i = 0; i < items.Count; i++)
            {
                var profile = _model.Profiles[i];
                var item = items[i];
                var spoken = string.Format(Strings.Main_ProfileSpoken, profile.Name, SyncModeText.DisplayName(profile.Mode),
                    (profile.LastResult is { } outcome ? SyncRunOutcomeText.DisplayName(outcome) : null) ?? Strings.Main_NeverRunSpoken);
                // Joins everything the row displays, plus its spoken name, into one string. A
                // change in any part, such as a schedule time moving from "in 5 minutes" to "in 4
                // minutes", makes the row redraw.
                var rendering = string.Join("\n", profile.Name, profile.LastResult?.ToString() ?? "", Subtitle(profile), ScheduleLine(profile) ?? "", spoken);
                // An untouched row keeps its content and automation name.
                if (!_shownRows.TryGetValue(profile.Id, out var shown) || shown != rendering)
                {
                    item.Content = ProfileRow(profile);
                    AutomationProperties.SetName(item, spoken);
                    _shownRows[profile.Id] = rendering;
                }
                // Setting SelectedItem raises SelectionChanged, which the _rebuildingList flag
                // keeps from being written back to the model.
                if (profile.Id == _model.SelectedProfileId && !item.IsSelected) _profiles.SelectedItem = item;
            }
            if (_model.SelectedProfileId is null) _profiles.SelectedItem = null;
        }
        finally
        {
            // Reset in finally, so an exception during the rebuild does not leave selection
            // changes ignored for good.
            _rebuildingList = false;
        }
    }

    /// <summary>
    /// Two columns: the last result's status glyph, sized to its content, and a text stack with the
    /// name, the subtitle and an optional schedule line.
    /// </summary>
    private static FrameworkElement ProfileRow(SyncProfile profile)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var glyph = Ui.StatusGlyph(profile.LastResult, 14);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 2, 8, 0);
        grid.Children.Add(glyph);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = profile.Name, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 14 });
        var subtitle = Ui.Secondary(Subtitle(profile), 0, 1);
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.TextWrapping = TextWrapping.NoWrap;
        text.Children.Add(subtitle);
        if (ScheduleLine(profile) is { } schedule)
        {
            // The schedule line is the row's marking for an automated profile.
            var stamp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            var icon = Ui.Icon(Ui.GlyphClock, 11, "TextFillColorSecondaryBrush");
            icon.Margin = new Thickness(0, 0, 4, 0);
            stamp.Children.Add(icon);
            var scheduleText = Ui.Secondary(schedule, 0, 0);
            scheduleText.TextWrapping = TextWrapping.NoWrap;
            scheduleText.TextTrimming = TextTrimming.CharacterEllipsis;
            stamp.Children.Add(scheduleText);
            text.Children.Add(stamp);
        }

        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        return grid;
    }

    /// <summary>
    /// The missing-folders message takes priority over the mode and last-run text.
    /// </summary>
    private static string Subtitle(SyncProfile profile)
    {
        // A profile still missing its folders on this machine asks for them.
        if (profile.NeedsFoldersHere) return AlneRio.Core.Resources.Strings.SettingsSync_ChooseJobFolders;
        var mode = SyncModeText.DisplayName(profile.Mode);
        if (profile.LastSyncDate is not { } date) return string.Format(Strings.Main_SubtitleNever, mode);
        return string.Format(Strings.Main_SubtitleRan, mode, Relative(date));
    }

    /// <summary>The schedule's summary stamped into a row.</summary>
    private static string? ScheduleLine(SyncProfile profile)
    {
        // A profile without folders shows no schedule, matching the subtitle that asks for folders
        // instead.
        if (profile.NeedsFoldersHere) return null;
        switch (profile.Schedule.Kind)
        {
            case SyncSchedule.ScheduleKind.Off: return null;
            // An on-connect schedule has no time of its own to show.
            case SyncSchedule.ScheduleKind.OnDriveConnection: return Strings.Main_RunsWhenConnected;
        }
        // Returns null when there is no scheduler or it reports no next run. A due time already
        // passed shows the "soon" text instead of a past time.
        var next = AlneRio.Shell.Scheduler.Shared?.NextRun(profile);
        if (next is not { } at) return null;
        var when = at <= DateTimeOffset.Now ? Strings.Main_Soon : Relative(at);
        return string.Format(Strings.Main_NextRun, when);
    }

    /// <summary>A relative date: a moment, whole minutes, whole hours, yesterday or tomorrow,
    /// then a plain date (past) or date and time (future).</summary>
    public static string Relative(DateTimeOffset date)
    {
        // A span of exactly zero counts as past. Each tier truncates: 90 minutes ago gives age 1.5
        // hours, so the hours text shows 1. 30 seconds ahead gives the "in a moment" text.
        var span = date - DateTimeOffset.Now;
        var past = span <= TimeSpan.Zero;
        var age = past ? -span : span;
        if (age < TimeSpan.FromMinutes(1)) return past ? Strings.Time_JustNow : Strings.Time_InMoment;
        if (age < TimeSpan.FromHours(1)) return string.Format(past ? Strings.Time_MinutesAgo : Strings.Time_InMinutes, (int)age.TotalMinutes);
        if (age < TimeSpan.FromHours(24)) return string.Format(past ? Strings.Time_HoursAgo : Strings.Time_InHours, (int)age.TotalHours);
        // These two checks are reached only once the age is at least 24 hours, so a time 10 hours
        // ago on the previous calendar day shows hours, not "yesterday".
        if (past && date.Date == DateTime.Today.AddDays(-1)) return Strings.Time_Yesterday;
        if (!past && date.Date == DateTime.Today.AddDays(1)) return string.Format(Strings.Time_TomorrowAt, date.ToString("t", System.Globalization.CultureInfo.CurrentCulture));
        return date.ToString(past ? "d" : "g", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The menu captures only the id. At click time the profile is looked up again, so actions see
    /// the current object, and a menu left on a deleted profile does nothing.
    /// </summary>
    private ContextMenu ProfileMenu(Guid id)
    {
        void With(Action<SyncProfile> action)
        {
            if (_model.Profiles.FirstOrDefault(p => p.Id == id) is { } profile) action(profile);
        }
        // Edit first selects the profile, because the parameterless EditProfile reads
        // SelectedProfile.
        return ProfileMenu(() => With(profile => { _model.SelectedProfileId = profile.Id; EditProfile(); }),
            () => With(RenameProfile), () => With(_model.DuplicateProfile), () => With(DeleteProfile));
    }

    /// <summary>
    /// The profile row's menu: Edit, Rename, Duplicate and Delete.
    /// </summary>
    internal static ContextMenu ProfileMenu(Action edit, Action rename, Action duplicate, Action delete)
    {
        // The order is Edit, Rename, Duplicate, a separator, then Delete, keeping the destructive
        // entry apart.
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem(Strings.Main_Edit, edit, Ui.GlyphEdit));
        menu.Items.Add(MenuItem(Strings.Main_Rename, rename));
        menu.Items.Add(MenuItem(Strings.Main_Duplicate, duplicate, Ui.GlyphCopy));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Main_Delete, delete, Ui.GlyphDelete));
        return menu;
    }

    /// <summary>
    /// A disabled item still shows but cannot raise Click, so its action never runs.
    /// </summary>
    private static MenuItem MenuItem(string title, Action action, string? glyph = null, bool enabled = true)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        if (glyph is not null) item.Icon = Ui.Icon(glyph, 14);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Additional More-menu entries the host app registers.</summary>
    public static Func<IEnumerable<(string Title, Action Action)>>? ExtraMenuItems { get; set; }

    private void NewProfile()
    {
        // The profile is added to the model before the editor opens, so the list gains a row at
        // once. An abandoned empty profile is removed by EditProfile.
        if (_model.IsBusy) return;
        var profile = _model.AddProfile(null);
        EditProfile(profile, isNew: true);
    }

    private void EditProfile()
    {
        if (_model.SelectedProfile is { } profile) EditProfile(profile);
    }

    private void EditProfile(SyncProfile profile, bool isNew = false)
    {
        // Ctrl+E bypasses the toolbar's guard, so the running profile is refused here too.
        if (_model.IsBusy && _model.RunningProfile?.Id == profile.Id) return;
        // Shown modally with this window as owner; Result is read only when the dialog returns
        // true.
        var editor = new ProfileEditorWindow(profile, _model.ReadVolume, this);
        if (editor.ShowDialog() == true && editor.Result is { } edited)
        {
            _model.Update(edited);
            // A newly enabled schedule gets the scheduler's notice.
            if (editor.ScheduleWasEnabled) Shell.Scheduler.ScheduleWasEnabled(this);
        }
        else if (isNew && !profile.IsRunnable &&
            string.IsNullOrEmpty(profile.SourcePath) && string.IsNullOrEmpty(profile.DestinationPath))
        {
            _model.DeleteProfile(profile);
        }
    }

    /// <summary>
    /// A modal rename dialog: Enter triggers the default Rename button and Esc the Cancel button.
    /// On load the text is selected, so typing replaces the old name.
    /// </summary>
    private void RenameProfile(SyncProfile profile)
    {
        var box = new TextBox { Text = profile.Name, MinWidth = 320 };
        var dialog = new Window
        {
            Title = Strings.Main_RenameTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        dialog.SetResourceReference(StyleProperty, typeof(Window));
        var ok = Ui.Button(Strings.Main_Rename, () => dialog.DialogResult = true, primary: true);
        ok.IsDefault = true;
        var cancel = Ui.Button(Strings.Common_Cancel, () => dialog.DialogResult = false);
        cancel.IsCancel = true;
        var buttons = Ui.Buttons(cancel, ok);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 16, 0, 0);

        var content = new StackPanel { Margin = new Thickness(24) };
        content.Children.Add(new TextBlock { Text = Strings.Main_RenameLabel, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(box);
        content.Children.Add(buttons);
        dialog.Content = content;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        AutomationProperties.SetName(box, Strings.Main_RenameLabel);

        // A blank name is ignored.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(box.Text))
            _model.RenameProfile(profile, box.Text);
    }

    private void DeleteProfile(SyncProfile profile)
    {
        // The running profile is never deleted.
        if (_model.RunningProfile?.Id == profile.Id) return;
        // Cancel is the default answer, so the profile is removed only on an explicit Delete.
        var answer = MessageDialog.Ask(this, string.Format(Strings.Main_DeleteTitle, profile.Name), Strings.Main_DeleteText,
            MessageBoxImage.Warning, MessageBoxResult.Cancel, (Strings.Main_Delete, MessageBoxResult.Yes), (Strings.Common_Cancel, MessageBoxResult.Cancel));
        if (answer == MessageBoxResult.Yes) _model.DeleteProfile(profile);
    }

    #endregion

    #region Commands and detail

    /// <summary>
    /// Builds the toolbar from four flags. canRun enables Analyze, hasPlan enables Synchronize,
    /// enabled covers Edit, and busy swaps Analyze for Cancel.
    /// </summary>
    private void UpdateCommands()
    {
        var profile = _model.SelectedProfile;
        var busy = _model.IsBusy;
        var canRun = profile is { IsRunnable: true } && !_model.IsConfirming;
        // Synchronize needs both: an analysis on screen at all AND that it is this profile's.
        var hasPlan = !busy && !_model.IsConfirming && _model.AnalysisIsForSelection && _model.Analysis.Plan.Summary.HasWork &&
            !_model.Analysis.Decision.IsBlocked;
        // Edit is enabled for any selected profile except the one currently running.
        var enabled = profile is { } && (!busy || _model.RunningProfile?.Id != profile.Id);

        // The key folds every flag the buttons read; an unchanged set is not rebuilt.
        var key = $"{busy} {canRun} {hasPlan} {enabled}";
        if (key == _shownCommands) return;
        _shownCommands = key;
        // Read before clearing, because removing the buttons drops focus. Focus then moves to the
        // first enabled button of the new set.
        var atCommands = _commands.IsKeyboardFocusWithin;
        _commands.Children.Clear();

        if (busy)
        {
            _commands.Children.Add(CommandButton(Strings.Common_Cancel, Ui.GlyphCancel, _model.Cancel, true, Strings.Main_CancelTip));
        }
        else
        {
            _commands.Children.Add(CommandButton(Strings.Main_Analyze, Ui.GlyphSearch, () => _model.Analyze(), canRun, Strings.Main_AnalyzeTip, "F5"));
        }
        _commands.Children.Add(CommandButton(Strings.Main_Synchronize, Ui.GlyphSync, () => _model.Synchronize(), hasPlan, shortcut: "Ctrl+Enter"));
        _commands.Children.Add(CommandButton(Strings.Main_EditProfile, Ui.GlyphEdit, EditProfile, enabled, shortcut: "Ctrl+E"));
        _commands.Children.Add(CommandButton(Strings.Main_Tools, Ui.GlyphTools, () => OpenTools?.Invoke(), true, shortcut: "Ctrl+Shift+T"));

        var more = new Button { Content = Ui.GlyphMore, ToolTip = Strings.Main_More, Margin = new Thickness(4, 0, 0, 0) };
        more.SetResourceReference(StyleProperty, "GlyphButton");
        more.Height = CompactTitleBar.ItemHeight;
        AutomationProperties.SetName(more, Strings.Main_More);
        // The menu is rebuilt on every click, so its enabled states and optional rows reflect the
        // model at that moment.
        more.Click += (_, _) => MoreMenu(_model, more).IsOpen = true;
        _commands.Children.Add(more);

        if (atCommands)
            Dispatcher.BeginInvoke(new Func<bool?>(() => _commands.Children.OfType<Button>().FirstOrDefault(button => button.IsEnabled)?.Focus()), DispatcherPriority.Loaded);
    }

    /// <summary>The window's More menu.</summary>
    internal static ContextMenu MoreMenu(AlneRio.Shell.AppModel model, UIElement more)
    {
        var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Show Destination is enabled only when the selected profile has a non-empty destination
        // path, and Open Run Log only when the model has a log.
        menu.Items.Add(MenuItem(Strings.Main_ShowDestination, model.ShowDestinationInExplorer, Ui.GlyphFolder, model.SelectedProfile?.DestinationPath is { Length: > 0 }));
        menu.Items.Add(MenuItem(Strings.Main_OpenRunLog, model.OpenRunLog, Ui.GlyphDocument, model.HasRunLog));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Main_Settings, () => SettingsPanelHost.Show(), Ui.GlyphSettings));
        menu.Items.Add(MenuItem(Strings.Main_About, AboutWindow.ShowSingle, Ui.GlyphInfo));
        // Each optional row appears only while its delegate is set. The tuple it returns supplies
        // the title and action, and for Review also the enabled state.
        if (UpdateCommand?.Invoke() is { } updateRow)
            menu.Items.Add(MenuItem(updateRow.Title, updateRow.Action, Ui.GlyphDownload));
        if (ReviewCommand?.Invoke() is { } reviewRow)
            menu.Items.Add(MenuItem(reviewRow.Title, reviewRow.Action, Ui.GlyphReview, reviewRow.Enabled));
        if (IdeaCommand?.Invoke() is { } ideaRow)
            menu.Items.Add(MenuItem(ideaRow.Title, ideaRow.Action, "\uE82F"));
        foreach (var (title, action) in ExtraMenuItems?.Invoke() ?? [])
            menu.Items.Add(MenuItem(title, action));
        return menu;
    }

    /// <summary>The Review entry's row (title, action, enabled).</summary>
    public static Func<(string Title, Action Action, bool Enabled)>? ReviewCommand { get; set; }

    /// <summary>The Idea entry's row.</summary>
    public static Func<(string Title, Action Action)>? IdeaCommand { get; set; }

    /// <summary>The Update entry's row when a version is waiting.</summary>
    public static Func<(string Title, Action Action)>? UpdateCommand { get; set; }

    /// <summary>
    /// Disabled buttons are also dimmed to 0.45 opacity. With a shortcut, the tooltip becomes the
    /// tip (or the title if there is none) followed by the shortcut in parentheses.
    /// </summary>
    private static Button CommandButton(string title, string glyph, Action action, bool enabled = true, string? tip = null, string? shortcut = null)
    {
        var button = Ui.Button(title, action, glyph);
        button.IsEnabled = enabled;
        button.Opacity = enabled ? 1 : 0.45;
        button.Margin = new Thickness(0, 0, 6, 0);
        button.Padding = new Thickness(10, 5, 12, 6);
        button.Height = CompactTitleBar.ItemHeight;
        button.ToolTip = shortcut is null ? tip : (tip ?? title) + " (" + shortcut + ")";
        return button;
    }

    /// <summary>Rebuilds the profile list, the toolbar and - when what it shows changed - the
    /// detail panel.</summary>
    private void Refresh()
    {
        // Model changes may arrive off the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            // Queued back onto the UI thread, since the model's events may come from elsewhere.
            Dispatcher.BeginInvoke((Action)Refresh);
            return;
        }
        UpdateProfileList();
        UpdateCommands();

        var profile = _model.SelectedProfile;
        // The detail panel's state, computed once: it drives both the structural rebuild
        // decision and the in-place progress path.
        var running = profile is { } && _model.RunningProfile?.Id == profile.Id;
        // The checks are ordered: no selection is Empty, and the running profile's analysis or
        // transfer comes first. Next comes a last result for this profile, then an analysis for
        // the selection, then Idle. So a selected profile with both a result and an analysis shows
        // Result.
        var state = profile is null ? DetailState.Empty
            : running && _model.IsAnalyzing ? DetailState.Analyzing
            : running && _model.IsTransferring ? DetailState.Transferring
            : _model.LastResult is { } result && result.ProfileId == profile.Id ? DetailState.Result
            : _model.AnalysisIsForSelection ? DetailState.Plan
            : DetailState.Idle;

        // Progress shown for the same profile is refreshed in place.
        if (state is DetailState.Analyzing or DetailState.Transferring &&
            state == _shownState && _shownProfile == profile?.Id && _progress is { } progress)
        {
            progress.Update(_model);
            return;
        }

        // Identity and recorded run times are part of the fingerprint, so a finished run
        // whose only change is its stamp still redraws.
        var fingerprint = (state, profile, ModifiedAt: profile?.ModifiedAt, LastSyncDate: profile?.LastSyncDate,
            LastAnalysisDate: profile?.LastAnalysisDate, Analysis: _model.Analysis, LastResult: _model.LastResult,
            running: (_model.IsBusy, _model.RunningProfile?.Id, Activity: _model.ActivityLog.LastOrDefault()));
        if (Equals(fingerprint, _shownDetail)) return;
        _shownDetail = fingerprint;
        _shownState = state;
        _shownProfile = profile?.Id;
        // Cleared before rebuilding, so OnProgress never updates a panel that is no longer shown;
        // it is set again only in the progress states.
        _progress = null;

        if (profile is null)
        {
            _detail.Content = EmptyState();
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(28, 20, 28, 28) };
        panel.Children.Add(DetailViews.ProfileHeader(profile));
        panel.Children.Add(Ui.Spacer(20));

        switch (state)
        {
            case DetailState.Analyzing or DetailState.Transferring:
                // The panel is updated once right after creation, so it opens with the current
                // counters rather than empty ones.
                _progress = state == DetailState.Analyzing ? DetailViews.AnalysisProgress(_model) : DetailViews.TransferProgress(_model);
                panel.Children.Add(_progress.Root);
                _progress.Update(_model);
                break;
            case DetailState.Result:
                panel.Children.Add(DetailViews.Completion(_model, _model.LastResult!));
                break;
            case DetailState.Plan:
                panel.Children.Add(PlanReviewView.Build(_model, _model.Analysis, profile));
                break;
            default:
                panel.Children.Add(DetailViews.Idle(_model, profile));
                break;
        }

        // The scroll viewer is not focusable, so Tab moves straight into the detail controls.
        _detail.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    /// <summary>Progress pulses move the counters in place without rebuilding the detail panel.</summary>
    private void OnProgress()
    {
        // When no progress panel is shown but a job is running, this falls back to Refresh, which
        // builds the panel.
        if (_progress is { } progress) progress.Update(_model);
        // Only a busy update with no progress panel shown yet falls through to a rebuild.
        else if (_model.IsBusy) Refresh();
    }

    /// <summary>
    /// Shown when no profile is selected; its button runs the same NewProfile path as Ctrl+N.
    /// </summary>
    private FrameworkElement EmptyState()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420 };
        // What the app is about, not a generic click-here placard.
        panel.Children.Add(new Image { Source = AppIcons.Logo, Width = 96, Height = 96 });
        var heading = Ui.Title(Strings.Main_EmptyTitle, 20);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 16, 0, 4);
        panel.Children.Add(heading);
        var hint = Ui.Secondary(Strings.Main_EmptyText, 0, 2);
        hint.TextAlignment = TextAlignment.Center;
        hint.FontSize = 13;
        panel.Children.Add(hint);
        var create = Ui.Button(Strings.Main_NewProfile, NewProfile, Ui.GlyphAdd, primary: true);
        create.HorizontalAlignment = HorizontalAlignment.Center;
        create.Margin = new Thickness(0, 18, 0, 0);
        panel.Children.Add(create);
        return panel;
    }

    #endregion

    /// <summary>
    /// Wraps an action as a command for the key bindings. It can always execute, so
    /// CanExecuteChanged has nothing to raise and its accessors store nothing.
    /// </summary>
    private sealed class Command(Action action) : ICommand
    {
        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => action();
    }

    private enum DetailState
    {
        /// <summary>
        /// Never computed by Refresh; it exists only as the initial value of _shownState.
        /// </summary>
        None,
        Empty,
        Idle,
        Analyzing,
        Plan,
        Transferring,
        Result,
    }
}
