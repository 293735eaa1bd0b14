/*
 * Builds the detail pane's WPF element trees in code: a profile header, a resting view, scanning
 * and transfer progress views, a completion report, and shared activity and message lists. The
 * progress views return a ProgressPanels that pairs the root element with an update callback. That
 * callback closes over controls created once and rewrites their text, values and automation names
 * from the model on each call, so the tree is never rebuilt while work runs. TransferProgress
 * embeds an ActivityList and forwards every update to it, while Completion builds its own
 * ActivityList from the current model. Colours are theme brush keys bound with
 * SetResourceReference, so they resolve dynamically rather than being fixed brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AlneRio.Core.Domain;
using AlneRio.Core.Metrics;
using AlneRio.Resources;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>The three panels of the detail pane — the profile's resting view, and the views it shows while busy and after a run.</summary>
internal static class DetailViews {
    /// <summary>The profile's name, a badge stating how it runs, and its two endpoints.</summary>
    public static FrameworkElement ProfileHeader(SyncProfile profile) {
        var stack = new StackPanel();

        var title = new DockPanel();
        // The badge is added and docked right before the title is added. A DockPanel's last child
        // fills the space left over, so the title takes whatever width the badge does not.
        var badge = Ui.ModeBadge(profile.Mode);
        DockPanel.SetDock(badge, Dock.Right);
        title.Children.Add(badge);
        title.Children.Add(Ui.Title(profile.Name, 28));
        stack.Children.Add(title);

        // Endpoint reads the volume with a null-conditional, so a missing volume only drops the
        // drive line under the path.
        stack.Children.Add(Endpoint(Strings.Common_Source, Ui.GlyphUpload, profile.SourcePath, profile.SourceVolume!, Strings.Detail_NoSource));
        stack.Children.Add(Endpoint(Strings.Common_Destination, Ui.GlyphDownload, profile.DestinationPath, profile.DestinationVolume!, Strings.Detail_NoDestination));

        var facts = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        facts.Children.Add(Ui.Chip(Strings.Detail_Durability, DurabilityText.DisplayName(profile.Durability)));
        // Any verification mode other than Off is shown with the same SHA-256 label.
        facts.Children.Add(Ui.Chip(Strings.Detail_Verification, profile.Verification == VerificationMode.Off ? Strings.Detail_Off : "SHA-256"));
        // Only Basic and Extended are tested, so any other policy value falls through to the
        // Strict wording.
        facts.Children.Add(Ui.Chip(Strings.Detail_Metadata,
            profile.MetadataPolicy == MetadataPolicy.Basic ? Strings.Detail_MetadataBasic
            : profile.MetadataPolicy == MetadataPolicy.Extended ? Strings.Detail_MetadataExtended
            : Strings.Detail_MetadataStrict));
        // Any policy other than Include is reported as skipped.
        facts.Children.Add(Ui.Chip(Strings.Detail_HiddenFiles,
            profile.HiddenFilePolicy == HiddenFilePolicy.Include ? Strings.Detail_Included : Strings.Detail_Skipped));

        // Only enabled rules are counted. For example, three rules with one disabled give 2, which
        // selects the formatted plural string with 2 filled in.
        var rules = profile.ExclusionRules.Count(rule => rule.IsEnabled);
        facts.Children.Add(Ui.Chip(Strings.Detail_Exclusions,
            rules == 0 ? Strings.Detail_None : rules == 1 ? Strings.Detail_RuleOne : string.Format(Strings.Detail_Rules, rules)));

        // The schedule chip appears only for an enabled schedule, so a disabled one leaves no
        // trace in the header.
        if (profile.Schedule.IsEnabled) {
            facts.Children.Add(Ui.Chip(Strings.Detail_Schedule, SyncSchedule.DisplayName(profile.Schedule.Kind)));
        }

        stack.Children.Add(facts);
        return stack;
    }

    /// <summary>
    /// Lays out one endpoint as a two-column grid, with the icon in an auto-width column and the
    /// text in a star column that takes the rest. A null or empty path shows the italic placeholder
    /// passed in as empty; otherwise it shows the path and, when the volume has a name, a drive
    /// line.
    /// </summary>
    private static FrameworkElement Endpoint(string role, string glyph, string path, VolumeIdentity volume, string empty) {
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var icon = Ui.Icon(glyph, 16, "TextFillColorSecondaryBrush");
        // Top alignment keeps the icon beside the role label rather than centred against the
        // taller stack of lines.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 12, 0);
        grid.Children.Add(icon);

        var stack = new StackPanel();
        var name = Ui.Secondary(role);
        name.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(name);

        if (string.IsNullOrEmpty(path)) {
            var none = Ui.Secondary(empty, top: 1);
            none.FontStyle = FontStyles.Italic;
            none.FontSize = 13;
            stack.Children.Add(none);
        } else {
            stack.Children.Add(Ui.PathText(path));
            var volumeName = volume?.VolumeName;
            if (!string.IsNullOrEmpty(volumeName)) {
                stack.Children.Add(Ui.Secondary(string.Format(Strings.Editor_OnDrive, volumeName), top: 1));
            }
        }

        // The icon stays in the default column 0, so only the text stack needs an explicit column.
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // The whole row gets one spoken name, the role plus the path or the placeholder, so a
        // screen reader announces it as a single item.
        AutomationProperties.SetName(grid, role + ": " + (string.IsNullOrEmpty(path) ? empty : path));
        return grid;
    }

    /// <summary>The resting view: what the next run will do, when it last ran, and how to start — or why it can't.</summary>
    public static FrameworkElement Idle(AppModel model, SyncProfile profile) {
        var stack = new StackPanel();

        if (!profile.IsRunnable) {
            stack.Children.Add(Ui.Callout(Ui.CalloutStyle.Warning, Strings.Detail_NotReady, profile.ValidationProblems.ToArray()));
            stack.Children.Add(Ui.Spacer(16));
        }

        // The last-run box needs both a date and a result. A profile with either one missing shows
        // no last-run box.
        if (profile.LastSyncDate is { } when && profile.LastResult is { } result) {
            var glyph = Ui.StatusGlyph(result, 14);
            var label = new TextBlock { Text = SyncRunOutcomeText.DisplayName(result), FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 8, 0) };

            var status = new StackPanel { Orientation = Orientation.Horizontal };
            status.Children.Add(glyph);
            status.Children.Add(label);
            // The "g" format gives the short date and short time in the user's culture.
            status.Children.Add(Ui.Secondary(when.ToString("g", System.Globalization.CultureInfo.CurrentCulture)));

            var block = new StackPanel();
            block.Children.Add(Ui.Secondary(Strings.Detail_LastRun));
            block.Children.Add(status);
            // The files-and-bytes line is added only when both counts are present.
            if (profile.LastFilesTransferred is { } files && profile.LastBytesTransferred is { } bytes) {
                block.Children.Add(Ui.Secondary(string.Format(Strings.Detail_LastRunFiles, files, ByteFormatter.Format(bytes)), top: 4));
            }
            stack.Children.Add(Ui.Box(block));
            stack.Children.Add(Ui.Spacer(16));
        }

        var analyze = Ui.Button(Strings.Main_Analyze, model.Analyze, Ui.GlyphSearch, primary: true);
        // Analyze is disabled while any run is busy, not only one for this profile, as well as
        // when the profile is not runnable.
        analyze.IsEnabled = profile.IsRunnable && !model.IsBusy;
        analyze.HorizontalAlignment = HorizontalAlignment.Left;
        analyze.MinWidth = 140;
        analyze.Padding = new Thickness(16, 8, 16, 8);
        analyze.ToolTip = Strings.Main_AnalyzeTip;
        stack.Children.Add(analyze);

        stack.Children.Add(Ui.Secondary(Strings.Detail_AnalyzeOnlyReads, top: 10));

        // The callout names the busy profile only when its Id differs from the one on screen, so a
        // profile's own run never triggers it.
        if (model.IsBusy && model.RunningProfile is { } other && other.Id != profile.Id) {
            stack.Children.Add(Ui.Spacer(12));
            stack.Children.Add(Ui.Callout(Ui.CalloutStyle.Info, string.Format(Strings.Detail_OtherProfileRunning, other.Name)));
        }

        return stack;
    }

    /// <summary>The scanning view: the current phase, what has been found so far, and where the walk is.</summary>
    public static ProgressPanels AnalysisProgress(AppModel model) {
        var stack = new StackPanel();

        var phase = Ui.Title("", 20);
        stack.Children.Add(phase);

        // The bar is indeterminate and nothing in the callback sets its value, so it only signals
        // that work is under way.
        var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 14) };
        stack.Children.Add(bar);

        // Both counters start at "0" so the grid has content before the first update arrives.
        var items = Ui.Metric(Strings.Detail_SourceItems, "0");
        var folders = Ui.Metric(Strings.Detail_FoldersScanned, "0");
        stack.Children.Add(Ui.MetricGrid(3, items, folders));

        var path = Ui.Secondary("", top: 2);
        // A comma-separated WPF font family acts as a fallback list: Consolas is used when
        // Cascadia Mono is not installed.
        path.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        // Long paths are cut with an ellipsis on one line rather than wrapping and changing the
        // panel's height as the walk moves on.
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        path.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(path);

        var cancel = Ui.Button(Strings.Common_Cancel, model.CancelAnalysis);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(cancel);

        return new ProgressPanels(stack, model => {
            phase.Text = SyncPhaseText.DisplayName(model.Phase);
            // The bar has no value to read out, so its spoken name carries the current phase
            // instead.
            AutomationProperties.SetName(bar, string.Format(Strings.Detail_ScanSpoken, SyncPhaseText.DisplayName(model.Phase)));

            if (model.ScanProgress is { } progress) {
                // The first counter's title switches with the endpoint being walked, so the same
                // control reports source items and later destination items.
                SetMetric(items, progress.Role == EndpointRole.Source ? Strings.Detail_SourceItems : Strings.Detail_DestinationItems, progress.ItemsFound.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
                SetMetric(folders, Strings.Detail_FoldersScanned, progress.DirectoriesScanned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
                // A null current path clears the line rather than leaving the previous folder
                // visible.
                path.Text = progress.CurrentRelativePath?.DisplayText ?? "";
            }
        });
    }

    /// <summary>
    /// Expects a panel built by Ui.Metric, with the title TextBlock at child index 0 and the value
    /// TextBlock at index 1. Any other shape makes the casts throw. It also resets the panel's
    /// spoken name to "title: value" so assistive tools read both parts together.
    /// </summary>
    private static void SetMetric(StackPanel metric, string title, string value) {
        ((TextBlock)metric.Children[0]).Text = title;
        ((TextBlock)metric.Children[1]).Text = value;
        AutomationProperties.SetName(metric, title + ": " + value);
    }

    /// <summary>The running view: where the whole synchronization stands, what is being copied right now, and the activity log.</summary>
    public static ProgressPanels TransferProgress(AppModel model) {
        var stack = new StackPanel();

        var header = new DockPanel();
        var percent = Ui.Title("0%", 24);
        DockPanel.SetDock(percent, Dock.Right);
        // Tabular numerals give every digit the same width, so the percentage does not shift
        // sideways as it counts up.
        percent.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        header.Children.Add(percent);
        var operation = Ui.Title("", 24);
        header.Children.Add(operation);
        stack.Children.Add(header);

        // With Maximum set to 1, a fraction between 0 and 1 can be assigned to Value directly.
        var bar = new ProgressBar { Maximum = 1, Height = 6, Margin = new Thickness(0, 10, 0, 6) };
        AutomationProperties.SetName(bar, Strings.Detail_OverallProgress);
        stack.Children.Add(bar);

        var footer = new DockPanel();
        var remaining = Ui.Secondary("");
        DockPanel.SetDock(remaining, Dock.Right);
        footer.Children.Add(remaining);
        var done = Ui.Secondary("");
        footer.Children.Add(done);
        stack.Children.Add(footer);

        stack.Children.Add(Ui.Spacer(18));

        var speed = Ui.Metric(Strings.Detail_CurrentSpeed, "");
        var average = Ui.Metric(Strings.Detail_AverageSpeed, "");
        var peak = Ui.Metric(Strings.Detail_PeakSpeed, "");
        var elapsed = Ui.Metric(Strings.Detail_Elapsed, "");
        var filesDone = Ui.Metric(Strings.Detail_FilesDone, "");
        var filesLeft = Ui.Metric(Strings.Detail_FilesLeft, "");
        var skipped = Ui.Metric(Strings.Detail_Skipped, "");
        var failed = Ui.Metric(Strings.Detail_Failed, "");
        var dataLeft = Ui.Metric(Strings.Detail_DataLeft, "");
        var foldersMade = Ui.Metric(Strings.Detail_FoldersMade, "");
        var archived = Ui.Metric(Strings.Detail_Archived, "");
        var active = Ui.Metric(Strings.Detail_ActiveCopies, "");
        stack.Children.Add(Ui.MetricGrid(columns: 4, speed, average, peak, elapsed,
                                         filesDone, filesLeft, skipped, failed,
                                         dataLeft, foldersMade, archived, active));

        stack.Children.Add(Ui.Spacer(6));

        var fileLabel = Ui.Secondary(Strings.Detail_CurrentFile);
        fileLabel.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(fileLabel);

        var current = Ui.PathText("");
        current.Margin = new Thickness(0, 2, 0, 4);
        stack.Children.Add(current);

        var fileBar = new ProgressBar { Maximum = 1, Height = 4 };
        AutomationProperties.SetName(fileBar, Strings.Detail_CurrentFileProgress);
        stack.Children.Add(fileBar);

        var fileAmount = Ui.Secondary("", top: 4);
        stack.Children.Add(fileAmount);

        var cancel = Ui.Button(Strings.Common_Cancel, model.CancelRun);
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Margin = new Thickness(0, 18, 0, 0);
        cancel.ToolTip = Strings.Detail_CancelSafely;
        stack.Children.Add(cancel);

        var activity = ActivityList(model);
        // The activity panel is created here so the callback below can push each update to it
        // along with the rest of the view.
        stack.Children.Add(Ui.Expander(Strings.Detail_Activity, activity.Root, expanded: false));

        return new ProgressPanels(stack, m => {
            var progress = m.TransferProgress;
            // When the model gives no current operation, the phase name is used as the title
            // instead.
            operation.Text = progress.CurrentOperation ?? SyncPhaseText.DisplayName(progress.Phase);

            // Math.Round rounds halves to even. So 0.4567 becomes 45.67 and shows "46%", while
            // 0.125 becomes exactly 12.5 and shows "12%".
            percent.Text = ((int)Math.Round(progress.FractionComplete * 100)).ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";
            bar.Value = progress.FractionComplete;
            // The bar keeps its fixed spoken name and carries the model's full description as help
            // text.
            AutomationProperties.SetHelpText(bar, progress.AccessibilityDescription);

            done.Text = string.Format(Strings.Detail_BytesOf, ByteFormatter.Format(progress.BytesTransferred), ByteFormatter.Format(progress.TotalBytesPlanned));
            // A null estimate shows the calculating text rather than a guessed duration.
            remaining.Text = progress.EstimatedSecondsRemaining is { } estimate
                ? string.Format(Strings.Detail_Remaining, ByteFormatter.FormatDuration(estimate))
                : Strings.Detail_Calculating;

            SetMetric(speed, Strings.Detail_CurrentSpeed, ByteFormatter.FormatRate(progress.SmoothedBytesPerSecond));
            SetMetric(average, Strings.Detail_AverageSpeed, ByteFormatter.FormatRate(progress.AverageBytesPerSecond));
            SetMetric(peak, Strings.Detail_PeakSpeed, ByteFormatter.FormatRate(progress.PeakBytesPerSecond));
            SetMetric(elapsed, Strings.Detail_Elapsed, ByteFormatter.FormatElapsed(progress.ElapsedSeconds));
            SetMetric(filesDone, Strings.Detail_FilesDone, Fmt(progress.FilesCompleted));
            SetMetric(filesLeft, Strings.Detail_FilesLeft, Fmt(progress.RemainingFiles));
            SetMetric(skipped, Strings.Detail_Skipped, Fmt(progress.FilesSkipped));
            SetMetric(failed, Strings.Detail_Failed, Fmt(progress.FilesFailed));
            // The failed value is switched to the critical brush once at least one file has
            // failed. Nothing in this callback sets it back.
            if (progress.FilesFailed > 0) {
                ((TextBlock)failed.Children[1]).SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            }
            SetMetric(dataLeft, Strings.Detail_DataLeft, ByteFormatter.Format(progress.RemainingBytes));
            SetMetric(foldersMade, Strings.Detail_FoldersMade, Fmt(progress.DirectoriesCreated));
            SetMetric(archived, Strings.Detail_Archived, Fmt(progress.ItemsArchived));
            SetMetric(active, Strings.Detail_ActiveCopies, Fmt(progress.ActiveCopyCount));

            // The path matches the rest of the app: backslashes, as Explorer shows them.
            current.Path = progress.CurrentRelativePath?.Replace('/', '\\') ?? "";
            // Both current-file controls collapse when the current size is zero or less, so an
            // empty or absent file shows no bar and no "0 of 0" line.
            fileAmount.Visibility = fileBar.Visibility = progress.CurrentFileSize > 0 ? Visibility.Visible : Visibility.Collapsed;
            fileBar.Value = progress.CurrentFileFraction;
            fileAmount.Text = string.Format(Strings.Detail_BytesOf, ByteFormatter.Format(progress.CurrentFileBytesTransferred), ByteFormatter.Format(progress.CurrentFileSize));

            // The log is refreshed on the same tick so it stays in step with the counters above
            // it.
            activity.Update(m);
        });
    }

    /// <summary>The activity log as a card — last thing that happened appears at the bottom, after the list has been kept current.</summary>
    public static ProgressPanels ActivityList(AppModel model) {
        var list = new StackPanel { Margin = new Thickness(8) };
        var shown = 0;
        // The fixed height keeps the card the same size however long the log grows; the scroll bar
        // appears only once rows overflow.
        var scroller = new ScrollViewer { Content = list, Height = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var root = new Border {
            Child = scroller,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        root.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
        root.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

        void Rebuild(AppModel m) {
            // A log shorter than the rows already drawn means it was reset. In that case the list
            // is cleared and redrawn from the first entry instead of skipping past entries that no
            // longer exist.
            if (m.ActivityLog.Count < shown) {
                list.Children.Clear();
                shown = 0;
            }

            // Skip(shown) visits only new entries. For example, with 5 rows drawn and 8 entries in
            // the log, 3 rows are appended; the next call then has nothing to add.
            foreach (var entry in m.ActivityLog.Skip(shown)) {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

                // Unlisted kinds fall back to the info glyph and secondary text brush.
                var (glyph, brush) = entry.Kind switch {
                    AppModel.ActivityKind.Success => (Ui.GlyphSuccess, "SystemFillColorSuccessBrush"),
                    AppModel.ActivityKind.Warning => (Ui.GlyphWarning, "SystemFillColorCautionBrush"),
                    AppModel.ActivityKind.Error => (Ui.GlyphError, "SystemFillColorCriticalBrush"),
                    _ => (Ui.GlyphInfo, "TextFillColorSecondaryBrush"),
                };
                var icon = Ui.Icon(glyph, 11, brush);
                icon.VerticalAlignment = VerticalAlignment.Top;
                icon.Margin = new Thickness(0, 2, 6, 0);
                row.Children.Add(icon);

                row.Children.Add(Ui.Text(entry.Message, 12));
                list.Children.Add(row);
            }

            // The list scrolls to the end only when the count changed, so a refresh with no new
            // entries leaves any position the user scrolled to alone.
            if (m.ActivityLog.Count != shown) {
                scroller.ScrollToEnd();
            }

            // The counter is updated last, after the comparison above has used its old value.
            shown = m.ActivityLog.Count;
        }

        // The first Rebuild runs immediately, so entries logged before the panel existed show
        // without waiting for an update.
        Rebuild(model);
        return new ProgressPanels(root, Rebuild);
    }

    /// <summary>What a finished run comes to, and what to do with it.</summary>
    public static FrameworkElement Completion(AppModel model, SyncRunResult result) {
        string N(int value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

        var stack = new StackPanel();

        var banner = new StackPanel { Orientation = Orientation.Horizontal };
        banner.Children.Add(Ui.StatusGlyph(result.Outcome, 24));
        var wording = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        wording.Children.Add(Ui.Title(SyncRunOutcomeText.DisplayName(result.Outcome), 22));
        wording.Children.Add(Ui.Secondary(result.Headline));
        banner.Children.Add(wording);
        // The banner's spoken name joins the outcome and the headline, so assistive tools read
        // both parts as one sentence.
        AutomationProperties.SetName(banner, SyncRunOutcomeText.DisplayName(result.Outcome) + ". " + result.Headline);
        stack.Children.Add(banner);

        stack.Children.Add(Ui.Spacer(18));

        // The "T" format shows the long time with no date.
        stack.Children.Add(Ui.MetricGrid(4,
            Ui.Metric(Strings.Detail_Started, result.StartedAt.ToString("T", System.Globalization.CultureInfo.CurrentCulture)),
            Ui.Metric(Strings.Detail_Finished, result.FinishedAt.ToString("T", System.Globalization.CultureInfo.CurrentCulture)),
            Ui.Metric(Strings.Detail_Duration, ByteFormatter.FormatElapsed(result.DurationSeconds)),
            Ui.Metric(Strings.Detail_Transferred, ByteFormatter.Format(result.BytesTransferred)),
            Ui.Metric(Strings.Detail_FilesCopied, N(result.FilesCopied)),
            Ui.Metric(Strings.Detail_FilesUpdated, N(result.FilesUpdated)),
            Ui.Metric(Strings.Detail_FilesSkipped, N(result.FilesSkipped)),
            Ui.Metric(Strings.Detail_FilesFailed, N(result.FilesFailed), result.FilesFailed > 0 ? "SystemFillColorCriticalBrush" : null),
            Ui.Metric(Strings.Detail_FoldersCreated, N(result.DirectoriesCreated)),
            Ui.Metric(Strings.Detail_ItemsArchived, N(result.ItemsArchived)),
            Ui.Metric(Strings.Detail_AverageSpeed, ByteFormatter.FormatRate(result.AverageBytesPerSecond)),
            Ui.Metric(Strings.Detail_PeakSpeed, ByteFormatter.FormatRate(result.PeakBytesPerSecond))));

        var durability = result.Durability;

        var durabilityFacts = new StackPanel();
        durabilityFacts.Children.Add(Ui.MetricGrid(columns: 4,
            Ui.Metric(Strings.Detail_DurabilityMode, DurabilityText.DisplayName(durability.Mode)),
            Ui.Metric(Strings.Detail_Flushed, N(durability.FilesDurablyCommitted)),
            Ui.Metric(Strings.Detail_FastWrites, N(durability.FilesWrittenFastMode)),
            Ui.Metric(Strings.Detail_Uncertain, N(durability.FilesUncertainDurability), durability.FilesUncertainDurability > 0 ? "SystemFillColorCautionBrush" : null),
            Ui.Metric(Strings.Detail_FileFlushFailures, N(durability.FileFlushFailures), durability.FileFlushFailures > 0 ? "SystemFillColorCriticalBrush" : null),
            Ui.Metric(Strings.Detail_FolderFlushFailures, N(durability.DirectoryFlushFailures), durability.DirectoryFlushFailures > 0 ? "SystemFillColorCautionBrush" : null),
            durability.FlushCount > 0
                ? Ui.Metric(Strings.Detail_AverageFlush, string.Format(Strings.Detail_Milliseconds, (durability.AverageFlushSeconds * 1000.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)))
                : (UIElement)new Border()));

        // The checks run in order. Fast mode wins first, then a run that committed no files, and
        // only then the fully durable test, with partial durability as the last case.
        var plain = durability.Mode == DurabilityMode.Fast
            ? Strings.Detail_DurabilityFast
            : durability.CommittedFileCount == 0
                ? Strings.Detail_DurabilityNothing
                : durability.IsFullyDurable
                    ? Strings.Detail_DurabilityAll
                    : Strings.Detail_DurabilitySome;

        var durabilitySummary = Ui.Text(plain, 12, true);
        // The brush follows the same order as the text above: secondary for fast or empty runs,
        // success when fully durable, caution otherwise.
        durabilitySummary.SetResourceReference(TextBlock.ForegroundProperty,
            durability.Mode == DurabilityMode.Fast ? "TextFillColorSecondaryBrush"
            : durability.CommittedFileCount == 0 ? "TextFillColorSecondaryBrush"
            : durability.IsFullyDurable ? "SystemFillColorSuccessBrush"
            : "SystemFillColorCautionBrush");
        durabilityFacts.Children.Add(durabilitySummary);

        // The unsupported-flush note is added only when at least one such case was counted.
        if (durability.FlushUnsupportedCount > 0) {
            durabilityFacts.Children.Add(Ui.Secondary(string.Format(Strings.Detail_FlushUnsupported, durability.FlushUnsupportedCount), top: 2));
        }

        stack.Children.Add(Ui.Header(Strings.Detail_Durability));
        stack.Children.Add(Ui.Box(durabilityFacts));

        // The verification counts appear only when verification ran.
        var verification = new StackPanel { Orientation = Orientation.Horizontal };
        verification.Children.Add(new TextBlock { Text = SyncModeText.DisplayName(result.Verification), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) });
        if (result.Verification != VerificationMode.Off) {
            verification.Children.Add(Ui.Metric(Strings.Detail_FilesVerified, N(result.FilesVerified)));
            // A zero mismatch count is drawn with the success brush, so a clean verification reads
            // as a positive result rather than a neutral zero.
            verification.Children.Add(Ui.Metric(Strings.Detail_Mismatches, N(result.VerificationFailures), result.VerificationFailures > 0 ? "SystemFillColorCriticalBrush" : "SystemFillColorSuccessBrush"));
        }
        stack.Children.Add(Ui.Header(Strings.Detail_Verification));
        stack.Children.Add(Ui.Box(verification));

        // The header uses a singular string for exactly one error and a count string otherwise. An
        // error without a path gets an empty path line.
        if (result.Errors.Count > 0) {
            stack.Children.Add(Ui.Expander(
                result.Errors.Count == 1 ? Strings.Detail_ErrorOne : string.Format(Strings.Detail_ErrorsCount, result.Errors.Count),
                MessageList(result.Errors.Select(e => (e.RelativePath?.DisplayText ?? "", e.Message)).ToList(), "SystemFillColorCriticalBrush"),
                expanded: false,
                brushKey: "SystemFillColorCriticalBrush"));
        }

        // A warning without a path shows its category name in that line instead.
        if (result.Warnings.Count > 0) {
            stack.Children.Add(Ui.Expander(
                result.Warnings.Count == 1 ? Strings.Detail_WarningOne : string.Format(Strings.Detail_WarningsCount, result.Warnings.Count),
                MessageList(result.Warnings.Select(w => (w.RelativePath?.DisplayText ?? SyncWarning.CategoryName(w.Category), w.Message)).ToList(), "SystemFillColorCautionBrush"),
                expanded: false,
                brushKey: "SystemFillColorCautionBrush"));
        }

        // Run again clears the current analysis before calling Analyze, so the new scan starts
        // from an empty analysis.
        var actions = Ui.Buttons(
            Ui.Button(Strings.Main_ShowDestination, model.ShowDestinationInExplorer, Ui.GlyphFolder),
            Ui.Button(Strings.Detail_OpenLog, model.OpenRunLog, Ui.GlyphDocument),
            Ui.Button(Strings.Detail_CopySummary, () => {
                try { System.Windows.Clipboard.SetText(model.CopyableSummary()); }
                catch (System.Runtime.InteropServices.COMException) { /* the clipboard is briefly unavailable */ }
            }, Ui.GlyphCopy),
            Ui.Button(Strings.Detail_RunAgain, () => { model.ClearAnalysis(); model.Analyze(); }, Ui.GlyphRefresh, primary: true));
        actions.Margin = new Thickness(0, 20, 0, 0);
        stack.Children.Add(actions);

        stack.Children.Add(Ui.Spacer(8));
        // This log is a separate instance from the one in the transfer view and is filled from the
        // model's current entries when it is built.
        stack.Children.Add(Ui.Expander(Strings.Detail_Activity, ActivityList(model).Root, expanded: false));

        return stack;
    }

    /// <summary>Paths with the message that went with each one.</summary>
    public static FrameworkElement MessageList(IReadOnlyList<(string path, string message)> items, string brushKey) {
        var list = new StackPanel { Margin = new Thickness(8) };
        foreach (var (path, message) in items.Take(300)) {
            var p = new TextBox { Text = path, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12, Padding = new Thickness(0), MinHeight = 0 };
            p.SetResourceReference(TextBox.ForegroundProperty, brushKey);
            list.Children.Add(p);

            var m = new TextBox { Text = message, IsReadOnly = true, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, TextWrapping = TextWrapping.Wrap, FontSize = 12, Padding = new Thickness(0), MinHeight = 0, Margin = new Thickness(0, 0, 0, 6) };
            m.SetResourceReference(TextBox.ForegroundProperty, "TextFillColorSecondaryBrush");
            list.Children.Add(m);
        }
        if (items.Count > 300) {
            list.Children.Add(Ui.Secondary(string.Format(Strings.Detail_AndMore, items.Count - 300), top: 2));
        }
        // The height cap keeps a long list from pushing the rest of the report off screen; it
        // scrolls inside its expander instead.
        return new ScrollViewer { Content = list, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// "N0" adds group separators and no decimals in the user's culture; for example, 12345 shows
    /// as "12,345" under en-US.
    /// </summary>
    internal static string Fmt(int value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
