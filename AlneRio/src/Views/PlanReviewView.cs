using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Planning;
using AlneRio.Resources;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>
/// The plan pane, shown while an analysis is held: what a run would do, the room it needs, what
/// stands in its way, the actions, and every item of the plan in the change preview below.
/// Nothing here writes anything; only Synchronize starts the run, through its confirmation.
/// </summary>
internal static class PlanReviewView
{
    /// <summary>How many warnings are named in the pane; the rest are counted, and all are in the log.</summary>
    private const int WarningsShown = 3;

    public static UIElement Build(AppModel model, SyncCoordinator.AnalysisOutcome analysis, SyncProfile profile)
    {
        var plan = analysis.Plan;
        var summary = plan.Summary;
        var decision = analysis.Decision;
        var stack = new StackPanel();

        stack.Children.Add(Ui.Title(Strings.Plan_Heading, 20));
        if (!summary.HasWork)
        {
            stack.Children.Add(Ui.Spacer(10));
            stack.Children.Add(Ui.Callout(Ui.CalloutStyle.Success, Strings.Plan_NothingToDo));
        }
        stack.Children.Add(Ui.Spacer(16));

        // Items that could not be read are counted beside the totals, since the run leaves them
        // alone; the Problems category of the list below names them.
        var errors = plan.Actions.Count(action => action.Type == SyncActionType.Error);
        stack.Children.Add(Ui.MetricGrid(3,
            Ui.Metric(Strings.Plan_Copy, DetailViews.Fmt(summary.FilesToCopy)),
            Ui.Metric(Strings.Plan_Update, DetailViews.Fmt(summary.FilesToUpdate)),
            Ui.Metric(Strings.Plan_ToArchive, DetailViews.Fmt(summary.ItemsToArchive), summary.ItemsToArchive > 0 ? "SystemFillColorCautionBrush" : null),
            Ui.Metric(Strings.Plan_NewFolders, DetailViews.Fmt(summary.FoldersToCreate)),
            Ui.Metric(Strings.Plan_TotalToTransfer, ByteFormatter.Format(summary.BytesToTransfer)),
            Ui.Metric(Strings.Plan_Errors, DetailViews.Fmt(errors), errors > 0 ? "SystemFillColorCriticalBrush" : null)));

        // What stops the run comes first, then what its confirmation will ask about, so a
        // Synchronize button that stays off is never left unexplained.
        if (decision.IsBlocked || decision.RequiresConfirmation)
        {
            stack.Children.Add(Ui.Header(Strings.Plan_BeforeYouStart));
            foreach (var blocker in decision.Blockers)
                Note(stack, Ui.Callout(Ui.CalloutStyle.Error, blocker.Message));
            foreach (var concern in decision.Concerns)
                Note(stack, Ui.Callout(concern.Severity == SafetyGate.Severity.Error ? Ui.CalloutStyle.Error : Ui.CalloutStyle.Warning, concern.Title, concern.Detail));
        }

        // The room the run needs on the destination's drive, and whether that drive is the one
        // stored with the profile.
        var space = new StackPanel();
        space.Children.Add(Ui.MetricGrid(3,
            Ui.Metric(Strings.Plan_SpaceNeeded, ByteFormatter.Format(summary.BytesToTransfer)),
            Ui.Metric(Strings.Plan_FreeOnDestination, ByteFormatter.Format(plan.DestinationFreeBytes)),
            Ui.Metric(Strings.Plan_TemporarySpace, ByteFormatter.Format(summary.TemporaryBytes)),
            Ui.Metric(Strings.Plan_ArchiveSpace, ByteFormatter.Format(summary.BytesToArchive)),
            Ui.Metric(Strings.Plan_DriveIdentity,
                plan.DestinationConfirmed ? Strings.Plan_DriveConfirmed : Strings.Plan_DriveNotConfirmed,
                plan.DestinationConfirmed ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush")));
        // The engine stages in its own folder only when that folder lies on the destination's
        // drive; otherwise each partial file is written beside the file it becomes.
        space.Children.Add(Ui.Secondary(plan.StagingFolder is { } staging
            ? string.Format(Strings.Plan_StagedOutside, staging)
            : Strings.Plan_StagedBeside));
        if (profile.Verification != VerificationMode.Off)
            space.Children.Add(Ui.Secondary(Strings.Plan_VerifyEvery, top: 4));
        stack.Children.Add(Ui.Spacer(8));
        stack.Children.Add(Ui.Box(space));

        stack.Children.Add(Ui.Spacer(4));
        if (summary.FilesToDownload > 0)
            Note(stack, Ui.Callout(Ui.CalloutStyle.Info, string.Format(Strings.Plan_ToDownload, DetailViews.Fmt(summary.FilesToDownload), ByteFormatter.Format(summary.BytesToDownload))));
        if (profile.Durability == DurabilityMode.Fast)
            Note(stack, Ui.Callout(Ui.CalloutStyle.Warning, Strings.Plan_FastNoteTitle, Strings.Plan_FastNote));
        // Leftovers of runs cut short; the Tools window finds and removes them.
        if (analysis.PartialFiles.Count > 0)
            Note(stack, Ui.Callout(Ui.CalloutStyle.Info, string.Format(Strings.Plan_PartialsHint, DetailViews.Fmt(analysis.PartialFiles.Count), ByteFormatter.Format(analysis.PartialFiles.Bytes))));
        if (plan.Warnings.Count > 0)
        {
            // Callout drops null lines, so the "more" line appears only past the first few.
            var lines = plan.Warnings.Take(WarningsShown)
                .Select(warning => (warning.RelativePath?.DisplayText ?? SyncWarning.CategoryName(warning.Category)) + ": " + warning.Message)
                .Append(plan.Warnings.Count > WarningsShown ? string.Format(Strings.Plan_MoreWarnings, DetailViews.Fmt(plan.Warnings.Count - WarningsShown)) : null)
                .ToArray();
            Note(stack, Ui.Callout(Ui.CalloutStyle.Warning, string.Format(Strings.Plan_WarningsCount, DetailViews.Fmt(plan.Warnings.Count)), lines!));
        }

        // The same conditions as the window's own Synchronize command; the model checks them again.
        var synchronize = Ui.Button(Strings.Main_Synchronize, model.Synchronize, Ui.GlyphSync, primary: true);
        synchronize.IsEnabled = summary.HasWork && !decision.IsBlocked && !model.IsBusy && !model.IsConfirming;
        synchronize.ToolTip = summary.ItemsToArchive > 0
            ? string.Format(Strings.Plan_SynchronizeArchiveTip, DetailViews.Fmt(summary.ItemsToArchive))
            : Strings.Plan_SynchronizeTip;
        // Analyze clears the plan itself before it starts again.
        var again = Ui.Button(Strings.Plan_AnalyzeAgain, model.Analyze, Ui.GlyphRefresh);
        again.IsEnabled = profile.IsRunnable && !model.IsBusy;
        // Clearing also resets the progress and the log, which a busy run of another profile uses.
        var discard = Ui.Button(Strings.Plan_Discard, model.ClearAnalysis, Ui.GlyphCancel);
        discard.IsEnabled = !model.IsBusy;
        var actions = Ui.Buttons(synchronize, again, discard);
        actions.Margin = new Thickness(0, 12, 0, 12);
        stack.Children.Add(actions);

        stack.Children.Add(new ChangePreview(plan));
        return stack;
    }

    /// <summary>Adds a callout with room below it.</summary>
    private static void Note(StackPanel stack, FrameworkElement callout)
    {
        callout.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(callout);
    }
}
