/*
 * Shows one Tools window for the profile selected in the shared AppModel, in four sections:
 * partial files left by earlier runs, the runs in the destination's archive, the run logs, and a
 * self-test. Build makes fresh section panels and starts each section's loader. The async loaders
 * capture the panel they began with, so a result that lands after a rebuild fills a panel that is
 * no longer shown. Removals and deletions run on the thread pool and read the model's ActiveRunTag
 * or IsOccupied, so a running sync keeps its files. Afterwards they reload their section only if
 * the same profile is still on screen. The self-test runs in a child process that writes its
 * report to a temporary file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlneRio.Core;
using AlneRio.Core.Containers;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Recovery;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>
/// The tools for the selected profile: the partial files earlier runs left, the runs in the
/// destination's archive, the run logs, and the validation run. One window per process.
/// </summary>
public sealed class ToolsWindow : Window
{
    /// <summary>Archive runs older than this many days are the old ones Select old picks.</summary>
    const int OldAfterDays = 30;

    /// <summary>The newest logs listed; the logs folder holds them all.</summary>
    const int LogsShown = 100;

    /// <summary>
    /// The open Tools window, if any. The Closed handler clears it, and so does ShowSingle when it
    /// finds a window still closing.
    /// </summary>
    static ToolsWindow? s_shared;

    readonly AppModel _model;
    readonly IFileSystem _fileSystem = new RealFileSystem();
    readonly SyncCoordinator _coordinator;
    readonly ArchiveRuns _archiveRuns;
    StackPanel _partials = new(), _archives = new(), _logs = new(), _validation = new();
    /// <summary>Stops a look for partial files when the window closes or shows another profile.</summary>
    CancellationTokenSource _cancel = new();
    /// <summary>
    /// The profile the sections were last built for; OnChanged compares the selection against it to
    /// decide on a rebuild.
    /// </summary>
    Guid? _profileId;
    /// <summary>
    /// Text of the last self-test report, kept across rebuilds. It is null until a test has run,
    /// and empty when the child left no report file.
    /// </summary>
    string? _report;
    /// <summary>
    /// The last self-test's exit code, or -1 when the process could not be started or its report
    /// could not be read; 0 shows as success.
    /// </summary>
    int _exitCode;

    /// <summary>Opens the one Tools window, or brings it forward.</summary>
    public static void ShowSingle()
    {
        // Nothing opens while the app is quitting or before a shared model exists.
        if (App.IsQuitting || AppModel.Shared is not { } model) return;
        // A window that is closing can't be shown again. The reference is cleared once it settles,
        // and the call is repeated so that a fresh window opens.
        if (s_shared is { } fading && fading.IsClosingOrClosed())
        {
            fading.WhenSettled(() =>
            {
                if (ReferenceEquals(s_shared, fading)) s_shared = null;
                ShowSingle();
            });
            return;
        }
        // Reuses the open window, so a second request only brings it forward.
        s_shared ??= new ToolsWindow(model);
        s_shared.Present();
    }

    ToolsWindow(AppModel model)
    {
        _model = model;
        _coordinator = model.Coordinator;
        _archiveRuns = new ArchiveRuns(_fileSystem);
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Tools_WindowTitle;
        Width = 760;
        Height = 720;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        // The subscription is removed in Closed; otherwise the model's Changed event would keep
        // calling into a closed window.
        model.Changed += OnChanged;
        Closed += (_, _) =>
        {
            model.Changed -= OnChanged;
            // Cancels a search for partial files still running, so its result is never written
            // into the closed window.
            _cancel.Cancel();
            if (ReferenceEquals(s_shared, this)) s_shared = null;
        };
        Build();
    }

    /// <summary>Another profile selected gets the sections anew; the validation's report stays.</summary>
    void OnChanged()
    {
        // Changes that keep the same profile, such as validation starting, leave the built
        // sections alone; the handlers refresh their own section.
        if (_model.SelectedProfileId != _profileId) Build();
    }

    void Build()
    {
        // Cancels the previous profile's search before the new token replaces it; the new panels
        // below then leave any late result of the old loaders detached.
        _cancel.Cancel();
        _cancel = new CancellationTokenSource();
        (_partials, _archives, _logs, _validation) = (new(), new(), new(), new());
        var profile = _model.SelectedProfile;
        _profileId = profile?.Id;
        // With no profile selected, only the run logs and validation sections are built, since the
        // others need a destination and a profile.
        Content = Ui.Page(profile is null ? Strings.Tools_NoProfile : string.Format(Strings.Tools_ForProfile, profile.Name),
            profile is null ? null : Section(Strings.Tools_PartialFiles, Strings.Tools_PartialExplanation, _partials),
            profile is null ? null : Section(Strings.Tools_Archives, Strings.Tools_ArchivesExplanation, _archives),
            Section(Strings.Tools_RunLogs, Strings.Tools_RunLogsExplanation, _logs),
            Section(Strings.Tools_Validation, Strings.Tools_ValidationExplanation, _validation));
        if (profile is not null)
        {
            LookForPartials(profile);
            ReadArchives(profile);
        }
        ShowLogs();
        ShowValidation();
    }

    /// <summary>
    /// Sets the body's top margin, so content sits 10 below the explanation whatever Fill puts in
    /// it.
    /// </summary>
    static StackPanel Section(string header, string explanation, StackPanel body)
    {
        var section = new StackPanel();
        section.Children.Add(Ui.Header(header));
        section.Children.Add(Ui.Secondary(explanation, 2, 0));
        body.Margin = new Thickness(0, 10, 0, 0);
        section.Children.Add(body);
        return section;
    }

    /// <summary>Puts <paramref name="parts"/> in a section's body, a null part left out.</summary>
    static void Fill(StackPanel body, params UIElement?[] parts)
    {
        // Clears first, so every call replaces the section's content instead of adding to it.
        body.Children.Clear();
        foreach (var part in parts.OfType<UIElement>())
        {
            // Every part after the first gets a top margin of 10; the first keeps its own.
            if (body.Children.Count > 0 && part is FrameworkElement element) element.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(part);
        }
    }

    /// <summary>A selectable line of a list: what it is, and its details below.</summary>
    static CheckBox Choice(string title, string detail, bool enabled = true)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(Ui.Secondary(detail));
        // A disabled choice can't be ticked, so the removal lists never pick up its item.
        return new CheckBox { Content = text, IsEnabled = enabled };
    }

    /// <summary>
    /// Each row is wrapped by Ui.WideRow before all of them go into one card.
    /// </summary>
    static Border List(IEnumerable<UIElement> rows) => Ui.Card(rows.Select(row => (UIElement)Ui.WideRow(row)).ToArray());

    // Partial files

    async void LookForPartials(SyncProfile profile)
    {
        // Captured before the await, so the result fills the panel this build made even if Build
        // has replaced _partials meanwhile.
        var body = _partials;
        Fill(body, Ui.Secondary(Strings.Tools_LookingForPartials));
        try
        {
            // The current token is read here; a later rebuild or the window closing cancels it and
            // lands in the empty catch below.
            var found = await _coordinator.FindPartialFilesAsync(profile, _cancel.Token);
            // The model counts what was found, as after an analysis; a transfer keeps its own count.
            if (_model.ActiveRunTag is null)
            {
                _model.PartialFiles = found;
                _model.PartialFilesProfileId = profile.Id;
                _model.RaiseChanged();
            }
            // Shows the files found even when a running transfer kept the model's count unchanged.
            ShowPartials(body, profile, found.Files);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is SyncException or IOException or UnauthorizedAccessException)
        {
            // The error callout keeps a Refresh button, so the search can be tried again without
            // reopening the window.
            Fill(body, Ui.Callout(Ui.CalloutStyle.Warning, Strings.Tools_FoldersUnavailable, Strings.Tools_FoldersUnavailableText, AppModel.Describe(exception)),
                Ui.Button(Strings.Tools_Refresh, () => LookForPartials(profile), Ui.GlyphRefresh));
        }
    }

    void ShowPartials(StackPanel body, SyncProfile profile, IReadOnlyList<PartialFile> files)
    {
        var refresh = Ui.Button(Strings.Tools_Refresh, () => LookForPartials(profile), Ui.GlyphRefresh);
        if (files.Count == 0)
        {
            Fill(body, Ui.Callout(Ui.CalloutStyle.Success, Strings.Tools_NoLeftovers, Strings.Tools_NoLeftoversText), refresh);
            return;
        }
        // While no run is active, ActiveRunTag is null and IsFromRun receives null, so every file
        // can be ticked.
        var running = _model.ActiveRunTag;
        // The running run's files are shown, and can't be selected.
        var rows = files.Select(file => (File: file, Box: Choice(string.Format(Strings.Tools_WasWriting, file.WasWriting),
            string.Join("  ·  ", new[] { ByteFormatter.Format(file.Size), File.Exists(file.WasWriting) ? null : Strings.Tools_NoExistingFile, file.Path }.OfType<string>()),
            enabled: !file.IsFromRun(running)))).ToList();
        Fill(body,
            files.Any(file => file.IsFromRun(running)) ? Ui.Callout(Ui.CalloutStyle.Info, Strings.Tools_RunInProgress, Strings.Tools_RunInProgressText) : null,
            List(rows.Select(row => row.Box)),
            Ui.Secondary(string.Format(Strings.Tools_TotalSize, ByteFormatter.Format(files.Sum(file => file.Size))), 2, 0),
            Ui.Buttons(refresh, Ui.Button(Strings.Tools_RemoveSelected,
                () => RemovePartials(profile, rows.Where(row => row.Box.IsChecked == true).Select(row => row.File).ToList()), Ui.GlyphDelete)));
    }

    async void RemovePartials(SyncProfile profile, IReadOnlyList<PartialFile> files)
    {
        if (files.Count == 0) return;
        // The count and the summed size of the ticked files go into the warning, e.g. 3 files
        // totalling 12 MB.
        var text = string.Format(Strings.Tools_RemoveText, files.Count, ByteFormatter.Format(files.Sum(file => file.Size))) + "\n\n" + Strings.Tools_CannotUndo;
        if (MessageDialog.Ask(this, Strings.Tools_RemoveTitle, text, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Tools_Remove, MessageBoxResult.Yes), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.Yes) return;
        // Read after the question: a run that started meanwhile keeps its files.
        var running = _model.ActiveRunTag;
        // Removal runs off the UI thread and returns the files it kept, which include those of the
        // run read just above.
        var kept = await Task.Run(() => _coordinator.RemovePartialFiles(files, running));
        if (kept.Count > 0)
            MessageDialog.Show(this, string.Format(Strings.Tools_SomeKeptText, kept.Count), Strings.Tools_SomeKept,
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        // Reloads only if this window still shows the same profile; otherwise the rebuild has
        // already loaded the other profile's files.
        if (_profileId == profile.Id) LookForPartials(profile);
    }

    // Archive runs

    async void ReadArchives(SyncProfile profile)
    {
        var body = _archives;
        var refresh = Ui.Button(Strings.Tools_Refresh, () => ReadArchives(profile), Ui.GlyphRefresh);
        Fill(body, Ui.Secondary(Strings.Tools_ReadingArchives));
        var destination = profile.DestinationPath;
        try
        {
            // Both the listing and the volume query run on the thread pool. A destination that
            // isn't a folder yields null rather than an exception.
            var read = await Task.Run<(IReadOnlyList<ArchiveRun> Runs, VolumeInfo Volume)?>(() => _fileSystem.IsDirectory(destination)
                ? (_archiveRuns.List(destination), _fileSystem.VolumeInfo(destination)) : null);
            if (read is { } found)
                ShowArchives(body, profile, found.Runs, found.Volume, refresh);
            else
                Fill(body, Ui.Callout(Ui.CalloutStyle.Warning, Strings.Tools_FoldersUnavailable, Strings.Tools_FoldersUnavailableText), refresh);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The exception's message is shown with the warning; other exception types propagate.
            Fill(body, Ui.Callout(Ui.CalloutStyle.Warning, Strings.Tools_ArchivesUnreadable, Strings.Tools_ArchivesUnreadableText, exception.Message), refresh);
        }
    }

    void ShowArchives(StackPanel body, SyncProfile profile, IReadOnlyList<ArchiveRun> runs, VolumeInfo volume, Button refresh)
    {
        var free = string.Format(Strings.Tools_FreeOnDrive, ByteFormatter.Format(volume.FreeBytes));
        if (runs.Count == 0)
        {
            Fill(body, Ui.Callout(Ui.CalloutStyle.Success, Strings.Tools_NoArchives, Strings.Tools_NoArchivesText), Ui.Secondary(free, 2, 0), refresh);
            return;
        }
        // A run without a date shows the no-date text in place of a date; the detail line is the
        // item count, the size and the run folder's name.
        var rows = runs.Select(run => (Run: run, Box: Choice(run.Date?.ToString("g") ?? Strings.Tools_NoDate,
            string.Join("  ·  ", string.Format(Strings.Tools_Items, run.Items), ByteFormatter.Format(run.Bytes), Path.GetFileName(run.Folder))))).ToList();
        var bytes = runs.Sum(run => run.Bytes);
        var dates = runs.Select(run => run.Date).OfType<DateTime>().ToList();
        // Null entries are dropped by OfType below: the share of drive is omitted when the
        // capacity is 0, which also prevents dividing by zero. Oldest and newest are omitted when
        // no run has a date. Example: 5 GB of archive runs on a 500 GB drive shows "1.0%".
        var summary = new[]
        {
            string.Format(Strings.Tools_TotalSize, ByteFormatter.Format(bytes)),
            volume.Identity.Capacity > 0 ? string.Format(Strings.Tools_ShareOfDrive, ((double)bytes / volume.Identity.Capacity).ToString("P1")) : null,
            free,
            dates.Count > 0 ? string.Format(Strings.Tools_Oldest, dates.Min().ToString("g")) : null,
            dates.Count > 0 ? string.Format(Strings.Tools_Newest, dates.Max().ToString("g")) : null,
        };
        Fill(body, List(rows.Select(row => row.Box)),
            Ui.Secondary(string.Join("  ·  ", summary.OfType<string>()), 2, 0),
            Ui.Buttons(refresh,
                Ui.Button(Strings.Tools_SelectOld, () =>
                {
                    // Sets every box, so newer runs are unticked. A run without a date compares as
                    // false and stays unticked: with OldAfterDays 30, only runs dated more than 30
                    // days before now are ticked.
                    foreach (var (run, box) in rows) box.IsChecked = run.Date < DateTime.Now.AddDays(-OldAfterDays);
                }),
                Ui.Button(Strings.Tools_DeleteRuns, () => DeleteArchives(profile, rows.Where(row => row.Box.IsChecked == true).Select(row => row.Run).ToList()), Ui.GlyphDelete)));
    }

    async void DeleteArchives(SyncProfile profile, IReadOnlyList<ArchiveRun> runs)
    {
        // Busy is asked both before the question and after it, because a run may start while the
        // dialog waits for an answer.
        if (runs.Count == 0) return;
        // A run writes into the archive; the deletion waits until none goes on.
        bool Busy()
        {
            if (!_model.IsOccupied) return false;
            MessageDialog.Show(this, Strings.Tools_ArchivesBusyText, Strings.Tools_DeleteTitle, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            return true;
        }
        if (Busy()) return;
        var text = string.Format(Strings.Tools_DeleteCount, runs.Count, ByteFormatter.Format(runs.Sum(run => run.Bytes)))
            + "\n\n" + Strings.Tools_DeleteAdvice + "\n\n" + Strings.Tools_CannotUndo;
        if (MessageDialog.Ask(this, Strings.Tools_DeleteTitle, text, MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (Strings.Tools_DeleteRuns, MessageBoxResult.Yes), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.Yes || Busy()) return;

        // The flag is raised for the whole deletion and lowered in finally, so even a failed
        // deletion does not leave it set.
        _model.IsDestructiveToolOperationRunning = true;
        _model.RaiseChanged();
        IReadOnlyList<ArchiveRunNotDeleted> notDeleted;
        try
        {
            notDeleted = await Task.Run(() => _archiveRuns.Delete(runs));
        }
        finally
        {
            _model.IsDestructiveToolOperationRunning = false;
            _model.RaiseChanged();
        }
        // Each run that was not deleted gets a line giving its folder name and the reason, worded
        // differently when part of it was already removed.
        if (notDeleted.Count > 0)
            MessageDialog.Show(this, string.Join("\n", notDeleted.Select(run => string.Format(
                    run.PartlyDeleted ? Strings.Tools_ArchivePartlyDeleted : Strings.Tools_ArchiveNotDeleted, Path.GetFileName(run.Run.Folder), run.Reason))),
                Strings.Tools_SomeKept, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        // Reloads only if the same profile is still shown, as RemovePartials does.
        if (_profileId == profile.Id) ReadArchives(profile);
    }

    // Run logs

    void ShowLogs()
    {
        IReadOnlyList<RunLog> logs;
        try
        {
            // A log folder that can't be read is shown as having no logs.
            logs = _model.LogStore.List();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logs = [];
        }
        var buttons = Ui.Buttons(Ui.Button(Strings.Tools_Refresh, ShowLogs, Ui.GlyphRefresh),
            Ui.Button(Strings.Tools_ShowLogsFolder, () =>
            {
                var folder = _model.LogStore.Folder;
                // Made first, so Explorer opens it before any run has written there.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            }, Ui.GlyphFolder));
        if (logs.Count == 0)
        {
            Fill(_logs, Ui.Secondary(Strings.Tools_NoLogs, 2, 0), buttons);
            return;
        }
        var running = _model.ActiveRunTag;
        // Only the first LogsShown entries of the list are shown. A log without an end reads as in
        // progress if its run tag matches the active run's, and as cut short otherwise.
        Fill(_logs, Ui.Card(logs.Take(LogsShown).Select(log => (UIElement)Ui.Row(log.StartedAt.ToString("g"),
                log.HasEnd ? null : PartialFileNaming.RunTag(log.RunId) == running ? Strings.Tools_RunInProgress : Strings.Tools_RunCutShort,
                Ui.Button(Strings.Detail_OpenLog, () => Process.Start(new ProcessStartInfo(log.File) { UseShellExecute = true }), Ui.GlyphDocument),
                Ui.GlyphDocument)).ToArray()),
            buttons);
    }

    // Validation

    void ShowValidation()
    {
        // The Run validation button is disabled while a test runs, so RunValidation's own guard is
        // a second check.
        var run = Ui.Button(Strings.Tools_RunValidation, RunValidation, Ui.GlyphShield, primary: true);
        run.IsEnabled = !_model.IsValidating;
        // While a test runs, only the starting note shows; the result callout and the report
        // appear once it is over. The report box appears only if the report text is non-empty.
        Fill(_validation,
            Ui.Callout(Ui.CalloutStyle.Info, Strings.Tools_GeneratedDataOnly, Strings.Tools_GeneratedDataText, Strings.Tools_WhatWillBeCreated),
            Ui.Buttons(run),
            _model.IsValidating ? Ui.Secondary(Strings.Tools_Starting, 2, 0) : null,
            _report is null || _model.IsValidating ? null
                : Ui.Callout(_exitCode == 0 ? Ui.CalloutStyle.Success : Ui.CalloutStyle.Error, _exitCode == 0 ? Strings.Tools_Complete : Strings.Tools_ValidationFailed),
            _report is not { Length: > 0 } || _model.IsValidating ? null : Report(_report));
    }

    UIElement Report(string report)
    {
        // The text box is read-only and fixed-width, capped at 320 high, so a long report scrolls
        // inside it.
        var text = new TextBox
        {
            Text = report,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        System.Windows.Automation.AutomationProperties.SetName(text, Strings.Tools_Report);
        var panel = new StackPanel();
        panel.Children.Add(text);
        // Both buttons act on the report captured when this panel was built, not on the current
        // _report.
        var buttons = Ui.Buttons(Ui.Button(Strings.Tools_SaveReport, () => SaveReport(report), Ui.GlyphDownload),
            Ui.Button(Strings.Tools_CopyReport, () =>
            {
                try { Clipboard.SetText(report); }
                catch (System.Runtime.InteropServices.COMException) { /* the clipboard is briefly unavailable */ }
            }, Ui.GlyphCopy));
        buttons.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(buttons);
        return panel;
    }

    /// <summary>
    /// Runs the self-test as <c>--selftest</c> does, in a process of its own: a second model in
    /// this one would take <see cref="AppModel.Shared"/>.
    /// </summary>
    async void RunValidation()
    {
        // Does nothing while a test is already running, or when the executable's path is unknown.
        if (_model.IsValidating || Environment.ProcessPath is not { } app) return;
        // A new GUID in the file name keeps runs from clashing with each other or with an earlier
        // leftover report.
        var path = Path.Combine(Path.GetTempPath(), $"alnerio-validation-{Guid.NewGuid():N}.txt");
        // The flag is set and ShowValidation called before the process starts, so the button is
        // disabled and the starting note shows at once.
        _model.IsValidating = true;
        _model.RaiseChanged();
        ShowValidation();
        try
        {
            // UseShellExecute is off so that ArgumentList passes the path as a single argument,
            // even when it contains spaces.
            using var process = Process.Start(new ProcessStartInfo(app) { ArgumentList = { "--selftest", path }, UseShellExecute = false })!;
            await process.WaitForExitAsync();
            _exitCode = process.ExitCode;
            // Exit code 2: the report could not be written.
            _report = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
            // The temp report is deleted once read; the text now lives in _report.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            (_exitCode, _report) = (-1, exception.Message);
        }
        finally
        {
            _model.IsValidating = false;
            _model.RaiseChanged();
        }
        // Shown after the flag is lowered, since ShowValidation hides the result while
        // IsValidating is set.
        ShowValidation();
    }

    void SaveReport(string report)
    {
        // Only .txt files are offered, with a default file name.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Strings.Tools_TextFiles + "|*.txt", FileName = "AlneRio validation.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, report);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed save is reported in a dialog; the report itself stays on screen.
            MessageDialog.Show(this, exception.Message, Strings.Tools_SaveReport, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }
    }
}
