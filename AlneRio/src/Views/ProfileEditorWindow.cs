/*
 * Shows a modal editor for a sync profile that works on a clone, _draft, and hands it back through
 * Result only when the user saves. Build regenerates the whole form from _draft. Controls write
 * their changes straight into _draft, and those that change which sections or summaries appear
 * call Rebuild, which queues Build on the dispatcher, clears _content and recreates every section.
 * Build records the scroll offset and the focused control beforehand and restores both after
 * layout. Validate runs after each rebuild and on text edits, and enables Save only when _draft
 * reports no validation problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using AlneRio.Core.Domain;
using AlneRio.Resources;

namespace AlneRio.Views;

public sealed class ProfileEditorWindow : Window
{
    /// <summary>
    /// Edits accumulate here; the profile passed to the constructor is read only for its initial
    /// values and its schedule flag.
    /// </summary>
    private readonly SyncProfile _draft;
    /// <summary>
    /// Returns the volume identity for a chosen folder path or null; ChooseFolder swallows IO and
    /// access exceptions from it.
    /// </summary>
    private readonly Func<string, VolumeIdentity?> _readVolume;
    /// <summary>
    /// Every Build clears and refills this panel; its parent ScrollViewer supplies the offset that
    /// Build preserves.
    /// </summary>
    private readonly StackPanel _content;
    private readonly Button _save;
    /// <summary>
    /// Created once and re-added at the end of every Build; Clear detaches it, so it can join the
    /// new child list without already having a parent.
    /// </summary>
    private readonly ContentControl _problems = new() { Focusable = false };
    /// <summary>
    /// Captured from the original profile, so ScheduleWasEnabled compares the saved schedule with
    /// the state before editing, not with intermediate edits.
    /// </summary>
    private readonly bool _wasScheduled;

    /// <summary>
    /// Stays null when the window is cancelled or closed; Save sets it to the draft just before
    /// closing, so ScheduleWasEnabled is false after a cancel.
    /// </summary>
    public SyncProfile? Result { get; private set; }

    // Set when the user enables a schedule that was off before.
    public bool ScheduleWasEnabled =>
        Result?.Schedule is { IsEnabled: true } && !_wasScheduled;

    public ProfileEditorWindow(SyncProfile profile, Func<string, VolumeIdentity?> readVolume, Window owner)
    {
        // Implicit styles are keyed by exact type, so this subclass asks explicitly for the style
        // registered for Window.
        SetResourceReference(StyleProperty, typeof(Window));
        _draft = profile.Clone();
        _readVolume = readVolume;
        _wasScheduled = profile.Schedule.IsEnabled;
        Title = string.Format(Strings.Editor_WindowTitle, profile.Name);
        Width = 760;
        Height = 820;
        MinWidth = 600;
        MinHeight = 480;
        ShowInTaskbar = false;
        // Centre over the owner only when it is visible.
        if (owner is { IsVisible: true })
        {
            // An owned window stays above its owner and is centred over it here; a hidden owner is
            // not used, and the editor centres on the screen instead.
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // IsDefault lets Enter trigger Save and IsCancel lets Escape close without a result; Save
        // itself still rejects a draft that is not runnable.
        _save = Ui.Button(Strings.Editor_Save, Save, primary: true);
        _save.IsDefault = true;
        _save.MinWidth = 100;
        var cancel = Ui.Button(Strings.Common_Cancel, Close);
        cancel.IsCancel = true;
        cancel.MinWidth = 100;

        _content = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        var scroll = new ScrollViewer
        {
            Content = _content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        };
        var footer = Ui.Buttons(cancel, _save);
        footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var bar = new Border
        {
            Child = footer,
            Padding = new Thickness(24, 14, 24, 14),
        };
        bar.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");

        // The footer bar is added first and docked to the bottom, so the scroll viewer, added
        // last, fills the remaining space and the buttons stay visible while the form scrolls.
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(scroll);
        Content = root;

        // Build must run after _content and _save exist, since it fills the former and Validate
        // toggles the latter.
        Build();
        // PreviewKeyDown tunnels down from the window, so Ctrl+S works even while a text box has
        // focus; the IsEnabled check applies the same validation gate as the button.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _save.IsEnabled)
            {
                Save();
                e.Handled = true;
            }
        };
    }

    private void Save()
    {
        // A draft that is not runnable leaves the dialog open with Result unset.
        if (!_draft.IsRunnable)
        {
            return;
        }
        _draft.Name = _draft.Name.Trim();
        Result = _draft;
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Build()
    {
        // rebuild against _draft; keep scroll position roughly
        var offset = (_content.Parent as ScrollViewer)?.VerticalOffset ?? 0;
        // Both are captured before Clear, because clearing removes the focused control and the old
        // content that the offset refers to.
        var focus = FocusedControl();
        _content.Children.Clear();

        _content.Children.Add(Ui.Title(Strings.Editor_Heading, 24));

        var name = new TextBox { Text = _draft.Name, MinWidth = 260 };
        AutomationProperties.SetName(name, Strings.Editor_Name);
        // Typing only updates _draft and revalidates; it does not rebuild, so the caret and focus
        // in this box stay put.
        name.TextChanged += (_, _) => { _draft.Name = name.Text; Validate(); };

        _content.Children.Add(Ui.Header(Strings.Editor_SectionName));
        _content.Children.Add(Ui.Card(Ui.Row(Strings.Editor_Name, controls: name)));

        // ---------- Folders ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionFolders));
        _content.Children.Add(Ui.Card(
            FolderRow(EndpointRole.Source),
            FolderRow(EndpointRole.Destination)));
        _content.Children.Add(Ui.Footer(Strings.Editor_FoldersFooter));

        // ---------- Mode ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionMode));
        // Choosing a mode rebuilds because the Mirror warning and the thresholds section both
        // depend on it.
        _content.Children.Add(Ui.Card(Ui.WideRow(Ui.Options(
            Enum.GetValues<SyncMode>().Select(m => (
                SyncModeText.DisplayName(m),
                SyncModeText.Summary(m),
                m)),
            _draft.Mode,
            (m) => { _draft.Mode = m; Rebuild(); }))));
        if (_draft.Mode == SyncMode.Mirror)
        {
            _content.Children.Add(Ui.Spacer(8));
            _content.Children.Add(Ui.Callout(
                Ui.CalloutStyle.Warning,
                Strings.Editor_MirrorCalloutTitle,
                Strings.Editor_MirrorCalloutText));
        }

        // ---------- Schedule ----------
        BuildSchedule();

        // ---------- Durability ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionDurability));
        // Each durability option's summary includes its expected impact; a change rebuilds so the
        // Maximum or Fast warning below matches the new value.
        _content.Children.Add(Ui.Card(Ui.WideRow(Ui.Options(
            Enum.GetValues<DurabilityMode>().Select(m => (
                DurabilityText.DisplayName(m),
                DurabilityText.Summary(m) + " " + string.Format(Strings.Editor_ExpectedImpact, DurabilityText.ExpectedImpact(m)),
                m)),
            _draft.Durability,
            (m) => { _draft.Durability = m; Rebuild(); }))));
        if (_draft.Durability == DurabilityMode.Maximum)
        {
            _content.Children.Add(Ui.Spacer(8));
            _content.Children.Add(Ui.Callout(
                Ui.CalloutStyle.Warning,
                Strings.Editor_MaximumCalloutTitle,
                Strings.Editor_MaximumCalloutText,
                Strings.Editor_MaximumCalloutMeasure));
        }
        else if (_draft.Durability == DurabilityMode.Fast)
        {
            _content.Children.Add(Ui.Spacer(8));
            _content.Children.Add(Ui.Callout(
                Ui.CalloutStyle.Warning,
                Strings.Editor_FastCalloutTitle,
                Strings.Editor_FastCalloutText));
        }

        // ---------- Verification ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionVerification));
        // Rebuilds on change so the summary next to the picker matches the new verification mode.
        var verification = Ui.Choice(
            Enum.GetValues<VerificationMode>().Select(m => (SyncModeText.DisplayName(m), m)),
            _draft.Verification,
            (m) => { _draft.Verification = m; Rebuild(); },
            width: 240);
        _content.Children.Add(Ui.Card(Ui.Row(
            Strings.Editor_AfterCopying,
            SyncModeText.Summary(_draft.Verification),
            verification)));

        // ---------- Online-only files ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionOnlineOnly));
        // No rebuild here: each option already shows its own summary, and nothing else on the form
        // depends on this policy.
        _content.Children.Add(Ui.Card(Ui.WideRow(Ui.Options(
            Enum.GetValues<OnlineOnlyPolicy>().Select(p => (
                OnlineOnlyPolicyText.DisplayName(p),
                OnlineOnlyPolicyText.Summary(p),
                p)),
            _draft.OnlineOnlyFiles,
            (p) => _draft.OnlineOnlyFiles = p))));
        _content.Children.Add(Ui.Footer(Strings.Editor_OnlineOnlyFooter));

        // ---------- Metadata ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionMetadata));
        // Metadata rebuilds to refresh its row summary; the hidden-file choice below only writes
        // to the draft because its row text is fixed.
        var metadata = Ui.Choice(
            Enum.GetValues<MetadataPolicy>().Select(p => (SyncModeText.DisplayName(p), p)),
            _draft.MetadataPolicy,
            (p) => { _draft.MetadataPolicy = p; Rebuild(); },
            width: 240);
        var hidden = Ui.Choice(
            Enum.GetValues<HiddenFilePolicy>().Select(p => (SyncModeText.DisplayName(p), p)),
            _draft.HiddenFilePolicy,
            (p) => _draft.HiddenFilePolicy = p,
            width: 240);
        _content.Children.Add(Ui.Card(
            Ui.Row(Strings.Editor_Keep, SyncModeText.Summary(_draft.MetadataPolicy), metadata),
            Ui.Row(Strings.Editor_HiddenFiles, Strings.Editor_HiddenFilesDescription, hidden)));

        // ---------- Exclusions ----------
        _content.Children.Add(Ui.Header(Strings.Editor_SectionExclusions));
        _content.Children.Add(BuildRules());
        _content.Children.Add(Ui.Footer(Strings.Editor_ExclusionsFooter));

        // ---------- Thresholds ----------
        if (_draft.Mode == SyncMode.Mirror)
        {
            // Safety thresholds are shown, and so editable, only in Mirror mode.
            BuildThresholds();
        }

        _content.Children.Add(Ui.Spacer(16));
        _content.Children.Add(_problems);
        // Rechecks after every rebuild, since mode, folder or rule changes can add or clear
        // problems.
        Validate();

        // restore scroll and focus once layout has happened
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            (_content.Parent as ScrollViewer)?.ScrollToVerticalOffset(offset);
            // Loaded priority runs after layout, so the rebuilt content has its extent when the
            // offset is restored. The focused control is found again by type, automation name and
            // position: index 1 among three same-named text boxes focuses the second new one, and
            // if fewer now exist, nothing is focused.
            if (focus is (var type, var automationName, var index))
            {
                Controls(_content)
                    .Where(c => c.GetType() == type && AutomationProperties.GetName(c) == automationName)
                    .ElementAtOrDefault(index)?.Focus();
            }
        });
    }

    // Identifies the keyboard-focused control by automation name + index among
    // same-named controls, so arrow-pressing a segmented control does not lose
    // its place when the editor rebuilds itself.
    private (Type Type, string AutomationName, int Index)? FocusedControl()
    {
        // Returns null when focus lies outside the form, for example on the Save or Cancel
        // buttons, so focus there is left alone.
        if (Keyboard.FocusedElement is not Control focused || !_content.IsAncestorOf(focused))
        {
            return null;
        }
        var name = AutomationProperties.GetName(focused);
        // Counts the same-type, same-name controls that come before the focused one in the tree
        // walk; that count is its index.
        var index = Controls(_content)
            .Where(c => c.GetType() == focused.GetType() && AutomationProperties.GetName(c) == name)
            .TakeWhile(c => !ReferenceEquals(c, focused))
            .Count();
        return (focused.GetType(), name, index);
    }

    private static IEnumerable<Control> Controls(DependencyObject root)
    {
        // Logical children can be plain objects such as string content, so only dependency objects
        // are walked. The walk is depth-first and yields a control before its nested controls,
        // giving the order that both FocusedControl and Build rely on.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is Control control)
            {
                yield return control;
            }
            foreach (var nested in Controls(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Deferred rather than run directly, so the event handler of the control that asked for it
    /// finishes before Build clears the tree containing that control.
    /// </summary>
    private void Rebuild() =>
        Dispatcher.BeginInvoke(new Action(Build));

    private FrameworkElement FolderRow(EndpointRole role)
    {
        var path = role == EndpointRole.Source ? _draft.SourcePath : _draft.DestinationPath;
        // Each role reads its own path and volume from the draft; the second line naming the drive
        // appears only when a volume with a non-empty name was read.
        var volume = role == EndpointRole.Source ? _draft.SourceVolume : _draft.DestinationVolume;
        var label = role == EndpointRole.Source ? Strings.Common_Source : Strings.Common_Destination;
        string? detail;
        // An empty path shows the not-chosen text whatever volume is stored.
        if (string.IsNullOrEmpty(path))
        {
            detail = Strings.Editor_NotChosen;
        }
        else
        {
            var driveLabel = volume?.VolumeName;
            detail = driveLabel is { Length: > 0 } ? $"{path}\n{string.Format(Strings.Editor_OnDrive, driveLabel)}" : path;
        }
        var button = Ui.Button(Strings.Editor_Choose, () => ChooseFolder(role));
        AutomationProperties.SetName(button, role == EndpointRole.Source ? Strings.Editor_ChooseSource : Strings.Editor_ChooseDestination);
        return Ui.Row(label, detail, button, role == EndpointRole.Source ? Ui.GlyphUpload : Ui.GlyphDownload);
    }

    private void ChooseFolder(EndpointRole role)
    {
        var currentPath = role == EndpointRole.Source ? _draft.SourcePath : _draft.DestinationPath;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = role == EndpointRole.Source ? Strings.Editor_PickSource : Strings.Editor_PickDestination,
            Multiselect = false,
        };
        // InitialDirectory is set only for a folder that still exists; Directory.Exists is also
        // false for an empty or null path.
        if (Directory.Exists(currentPath))
        {
            dialog.InitialDirectory = currentPath;
        }
        // Cancelling the dialog changes nothing and skips the rebuild.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var path = dialog.FolderName;
        VolumeIdentity? identity = null;
        // A volume that cannot be read for IO or access reasons leaves identity null, and the
        // chosen path is still accepted.
        try
        {
            identity = _readVolume(path);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }

        // Path and volume are stored together, so a row never pairs one folder with another
        // folder's volume.
        if (role == EndpointRole.Source)
        {
            _draft.SourcePath = path;
            _draft.SourceVolume = identity;
        }
        else
        {
            _draft.DestinationPath = path;
            _draft.DestinationVolume = identity;
        }
        // Only a blank name or the default new-profile name is replaced, so a name the user typed
        // survives. The source folder is preferred over the path just chosen: a source of
        // D:\Photos\ trims to D:\Photos and names the profile Photos, while a drive root such as
        // D:\ gives an empty file name, so the old name is kept.
        if (string.IsNullOrWhiteSpace(_draft.Name) || _draft.Name == Strings.Profile_NewName)
        {
            _draft.Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(_draft.SourcePath.Length > 0 ? _draft.SourcePath : path)) is { Length: > 0 } n
                ? n
                : _draft.Name;
        }
        // Rebuild refreshes the folder rows and reruns Validate.
        Rebuild();
    }

    private void BuildSchedule()
    {
        var schedule = _draft.Schedule;
        _content.Children.Add(Ui.Header(Strings.Editor_SectionSchedule));

        // Changing the kind rebuilds because the rows below depend on it; every schedule edit
        // replaces the record using with and then Restarted().
        var kind = Ui.Choice(
            Enum.GetValues<SyncSchedule.ScheduleKind>().Select(k => (SyncSchedule.DisplayName(k), k)),
            schedule.Kind,
            (k) => { _draft.Schedule = (_draft.Schedule with { Kind = k }).Restarted(); Rebuild(); },
            width: 240);
        var rows = new List<UIElement> { Ui.Row(Strings.Editor_Run, controls: kind) };

        // Interval, weekday and time edits only write the draft, since the visible rows stay the
        // same.
        switch (schedule.Kind)
        {
            case SyncSchedule.ScheduleKind.EveryHours:
                // Union adds a stored interval that is not a preset and drops it when it is one;
                // Order then sorts, so a stored 5 appears between 4 and 6 and stays selectable.
                var interval = Ui.Choice(
                    Enumerable.Union([1, 2, 3, 4, 6, 8, 12, 24], [schedule.IntervalHours]).Order()
                        .Select(h => (string.Format(Strings.Editor_EveryHours, h), h)),
                    schedule.IntervalHours,
                    (h) => _draft.Schedule = (_draft.Schedule with { IntervalHours = h }).Restarted(),
                    width: 200);
                rows.Add(Ui.Row(Strings.Editor_Interval, controls: interval));
                break;
            case SyncSchedule.ScheduleKind.EveryDay:
                rows.Add(Ui.Row(Strings.Editor_At, controls: TimeChoice(schedule)));
                break;
            case SyncSchedule.ScheduleKind.EveryWeek:
                var names = System.Globalization.DateTimeFormatInfo.CurrentInfo;
                // Days start from the culture's first day of the week: with Monday (1) first, (1 +
                // 6) % 7 gives Sunday last.
                var days = Ui.Choice(
                    Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)names.FirstDayOfWeek + i) % 7))
                        .Select(d => (names.GetDayName(d), d)),
                    schedule.Weekday,
                    (d) => _draft.Schedule = (_draft.Schedule with { Weekday = d }).Restarted(),
                    width: 200);
                rows.Add(Ui.Row(Strings.Editor_On, controls: days));
                rows.Add(Ui.Row(Strings.Editor_At, controls: TimeChoice(schedule)));
                break;
        }
        _content.Children.Add(Ui.Card(rows.ToArray()));
        // The footer note is shown only for an enabled schedule.
        if (schedule.IsEnabled)
        {
            _content.Children.Add(Ui.Footer(Strings.Editor_ScheduleFooter));
        }
    }

    private ComboBox TimeChoice(SyncSchedule schedule)
    {
        // Ninety-six quarter-hour slots cover the day, and i = 37 gives 9:15. A stored time off
        // that grid, such as 9:10, is added so the current value is selectable, and tuple ordering
        // places it between 9:00 and 9:15.
        var times = Enumerable.Range(0, 96).Select(i => (Hour: i / 4, Minute: i % 4 * 15)).ToList();
        if (!times.Contains((schedule.Hour, schedule.Minute)))
        {
            times.Add((schedule.Hour, schedule.Minute));
        }
        return Ui.Choice(
            times.Order().Select(t =>
            {
                // Today's date is used only to format the time in the culture's short time
                // pattern.
                var date = DateTime.Today.AddHours(t.Hour).AddMinutes(t.Minute);
                return (date.ToString("t", System.Globalization.CultureInfo.CurrentCulture), t);
            }),
            (schedule.Hour, schedule.Minute),
            (t) => _draft.Schedule = (_draft.Schedule with { Hour = t.Hour, Minute = t.Minute }).Restarted(),
            width: 160);
    }

    private Border BuildRules()
    {
        var rows = new List<UIElement>();
        // Iterates a copy because the remove handler changes the list; each handler captures its
        // own rule and edits it in place in the draft.
        foreach (var rule in _draft.ExclusionRules.ToList())
        {
            var grid = new Grid { Margin = new Thickness(12, 8, 12, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The switch and the match-case toggle only write to the rule; they do not revalidate.
            var enabled = Ui.Switch(rule.IsEnabled, (on) => rule.IsEnabled = on);
            enabled.Margin = new Thickness(0, 0, 12, 0);
            AutomationProperties.SetName(enabled, string.Format(Strings.Editor_RuleEnabled, rule.DisplayDescription));
            grid.Children.Add(enabled);

            // Kind and value changes revalidate without rebuilding, so typing in the value box
            // keeps its focus.
            var kind = Ui.Choice(
                Enum.GetValues<ExclusionRule.RuleKind>().Select(k => (RuleKindText.DisplayName(k), k)),
                rule.Kind,
                (k) => { rule.Kind = k; Validate(); },
                width: 160);
            AutomationProperties.SetName(kind, Strings.Editor_RuleKind);
            Grid.SetColumn(kind, 1);
            grid.Children.Add(kind);

            var value = new TextBox { Text = rule.Value, Margin = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(value, Strings.Editor_RuleValue);
            value.ToolTip = RuleKindText.Placeholder(rule.Kind);
            value.TextChanged += (_, _) => { rule.Value = value.Text; Validate(); };
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);

            var caseSensitive = new ToggleButton
            {
                Content = "Aa",
                IsChecked = rule.CaseSensitive,
                Width = 38,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = Strings.Editor_RuleMatchCase,
            };
            AutomationProperties.SetName(caseSensitive, Strings.Editor_RuleMatchCase);
            caseSensitive.Click += (_, _) => rule.CaseSensitive = caseSensitive.IsChecked == true;
            Grid.SetColumn(caseSensitive, 3);
            grid.Children.Add(caseSensitive);

            var remove = new Button { Content = Ui.GlyphDelete, ToolTip = Strings.Editor_RuleRemove };
            remove.SetResourceReference(StyleProperty, "GlyphButton");
            AutomationProperties.SetName(remove, Strings.Editor_RuleRemove);
            // Removal rebuilds, since the set of rows changes.
            remove.Click += (_, _) => { _draft.ExclusionRules.Remove(rule); Rebuild(); };
            Grid.SetColumn(remove, 4);
            grid.Children.Add(remove);

            rows.Add(grid);
        }

        // add new
        var addGrid = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        addGrid.ColumnDefinitions.Add(new ColumnDefinition());
        addGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The pending kind lives in this local, which Add and the kind picker capture, so changing
        // it needs no rebuild; it resets to FileExtension on every Build.
        var newKind = ExclusionRule.RuleKind.FileExtension;
        var newValue = new TextBox { Margin = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        newValue.ToolTip = RuleKindText.Placeholder(newKind);
        void Add()
        {
            // Input is trimmed, and blank input is ignored and leaves the box as it is.
            var value = newValue.Text.Trim();
            if (value.Length == 0)
            {
                return;
            }
            _draft.ExclusionRules.Add(new ExclusionRule(newKind, value));
            Rebuild();
        }
        var kindChoice = Ui.Choice(
            Enum.GetValues<ExclusionRule.RuleKind>().Select(k => (RuleKindText.DisplayName(k), k)),
            newKind,
            (k) => { newKind = k; newValue.ToolTip = RuleKindText.Placeholder(k); },
            width: 160);
        AutomationProperties.SetName(kindChoice, Strings.Editor_NewRuleKind);
        AutomationProperties.SetName(newValue, Strings.Editor_NewRuleValue);
        var add = Ui.Button(Strings.Editor_AddRule, () => { }, Ui.GlyphAdd);
        add.Click += (_, _) => Add();
        newValue.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Add(); e.Handled = true; } };
        addGrid.Children.Add(kindChoice);
        Grid.SetColumn(newValue, 1);
        addGrid.Children.Add(newValue);
        Grid.SetColumn(add, 2);
        addGrid.Children.Add(add);
        rows.Add(addGrid);

        var defaults = Ui.Button(Strings.Editor_AddDefaultRules, () =>
        {
            foreach (var rule in ExclusionRule.Defaults())
            {
                // A default is skipped when a rule of the same kind has the same value ignoring
                // case, so pressing the button twice adds nothing new.
                if (!_draft.ExclusionRules.Any(r => r.Kind == rule.Kind && string.Equals(r.Value, rule.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    _draft.ExclusionRules.Add(rule);
                }
            }
            Rebuild();
        });
        rows.Add(Ui.WideRow(defaults));

        return Ui.Card(rows.ToArray());
    }

    private void BuildThresholds()
    {
        var thresholds = _draft.SafetyThresholds;
        _content.Children.Add(Ui.Header(Strings.Editor_SectionThresholds));
        // Values are shown in display units and converted back on each valid edit. Items parse as
        // a double and are truncated, so an entry of 12.7 is stored as 12.
        var items = NumberBox(thresholds.MaxItemsBeforeWarning, 1, 10_000_000,
            (v) => _draft.SafetyThresholds = _draft.SafetyThresholds with { MaxItemsBeforeWarning = (int)v });
        // Fractions display as percentages rounded to one decimal: 0.05 shows as 5, and an entry
        // of 5 stores 0.05.
        var percent = NumberBox(Math.Round(thresholds.MaxFractionBeforeWarning * 100, 1), 0.1, 100,
            (v) => _draft.SafetyThresholds = _draft.SafetyThresholds with { MaxFractionBeforeWarning = v / 100 });
        // Bytes display as gibibytes: 10737418240 / 1073741824 shows as 10, and an entry of 2.5
        // stores 2684354560 bytes.
        var gigabytes = NumberBox(Math.Round(thresholds.MaxBytesBeforeWarning / (1024.0 * 1024 * 1024), 1), 0.1, 1_000_000,
            (v) => _draft.SafetyThresholds = _draft.SafetyThresholds with { MaxBytesBeforeWarning = (long)(v * 1024 * 1024 * 1024) });
        _content.Children.Add(Ui.Card(
            Ui.Row(Strings.Editor_ThresholdItems, controls: items),
            Ui.Row(Strings.Editor_ThresholdPercent, controls: percent),
            Ui.Row(Strings.Editor_ThresholdGigabytes, controls: gigabytes)));
        _content.Children.Add(Ui.Footer(string.Format(Strings.Editor_ThresholdsFooter, "ARCHIVE")));
    }

    private TextBox NumberBox(double value, double minimum, double maximum, Action<double> changed)
    {
        // Text is set before the handler is attached, so building the box does not call changed.
        var box = new TextBox { Text = value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture), Width = 110, TextAlignment = TextAlignment.Right };
        box.TextChanged += (_, _) =>
        {
            // Unparsable or out-of-range text marks the border and leaves the draft at its last
            // valid value, while a valid entry clears the mark and writes through. Parsing uses
            // the current culture, the same one used to format the initial text.
            if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var parsed)
                && parsed >= minimum && parsed <= maximum)
            {
                box.ClearValue(BorderBrushProperty);
                changed(parsed);
            }
            else
            {
                box.SetResourceReference(BorderBrushProperty, "SystemFillColorCriticalBrush");
            }
        };
        return box;
    }

    private void Validate()
    {
        var problems = _draft.ValidationProblems;
        // Save and Ctrl+S both follow this flag; the callout lists every problem and is removed
        // when there are none.
        _save.IsEnabled = problems.Count == 0;
        _problems.Content = problems.Count == 0
            ? null
            : Ui.Callout(Ui.CalloutStyle.Warning, Strings.Editor_FinishFirst, problems.ToArray());
    }
}
