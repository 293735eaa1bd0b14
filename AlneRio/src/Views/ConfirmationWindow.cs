/*
 * Builds the modal confirmation shown before a synchronization that the analysis flags as risky.
 * It lists the decision's concerns as callouts, previews up to 500 items the plan will archive,
 * and when the decision demands it, keeps Synchronize disabled until the word ARCHIVE is typed.
 * Ask shows the window and reports the outcome: null for any dismissal, otherwise the phrase box's
 * text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Planning;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Views;

public sealed class ConfirmationWindow : Window
{
    private readonly TextBox _phrase = new() { Width = 240, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Returns null when the dialog closes without Synchronize, including on Escape or the close
    /// box. Otherwise it returns the phrase box text, which stays empty when no typed confirmation
    /// was asked for, because the box is then never shown.
    /// </summary>
    public static string? Ask(Window? owner, SyncCoordinator.AnalysisOutcome analysis)
    {
        var window = new ConfirmationWindow(owner, analysis);
        if (window.ShowDialog() != true) return null;
        return window._phrase.Text;
    }

    private ConfirmationWindow(Window? owner, SyncCoordinator.AnalysisOutcome analysis)
    {
        // A dynamic resource reference to the app's Window style lets the dialog follow theme
        // changes like other windows.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Confirm_WindowTitle;
        Width = 680;
        SizeToContent = SizeToContent.Height;
        // Capping the height 40 below the work area makes the ScrollViewer take over when many
        // callouts and rows would otherwise push the footer off screen.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The dialog is attached to the owner only while it is visible and not closing; otherwise
        // it stands alone, centred on the screen.
        if (owner is not null && owner.IsVisible && !WindowClosing.IsClosingOrClosed(owner))
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var decision = analysis.Decision;
        var content = new StackPanel { Margin = new(24, 20, 24, 16) };

        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(Ui.Icon(Ui.GlyphWarning, 26, "SystemFillColorCautionBrush"));
        var title = Ui.Title(Strings.Confirm_Heading, 22);
        title.Margin = new(12, 0, 0, 0);
        heading.Children.Add(title);
        content.Children.Add(heading);

        foreach (var concern in decision.Concerns)
        {
            content.Children.Add(Ui.Spacer(10));
            content.Children.Add(Ui.Callout(
                concern.Severity == SafetyGate.Severity.Error ? Ui.CalloutStyle.Error : Ui.CalloutStyle.Danger,
                concern.Title,
                concern.Detail));
        }

        // At most 500 rows are built so a huge plan does not create thousands of list items.
        var archived = analysis.Plan.DestructiveActions.Take(500).ToList();
        if (archived.Count > 0)
        {
            content.Children.Add(Ui.Header(Strings.Confirm_ArchiveHeading));
            content.Children.Add(Ui.Secondary(string.Format(Strings.Confirm_ArchiveExplanation, ".AlneRio-Archive"), 0, 0));

            var rows = new ListBox { Height = 180, Margin = new(0, 8, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
            foreach (var action in archived)
            {
                var row = new DockPanel();
                var size = Ui.Secondary(ByteFormatter.Format(action.DisplaySize));
                DockPanel.SetDock(size, Dock.Right);
                size.Margin = new(12, 0, 0, 0);
                row.Children.Add(size);
                row.Children.Add(Ui.PathText(action.RelativePath.DisplayText));
                var item = new ListBoxItem { Content = row };
                AutomationProperties.SetName(item, action.RelativePath.DisplayText);
                rows.Items.Add(item);
            }
            content.Children.Add(rows);
            var total = analysis.Plan.Summary.ItemsToArchive;
            // For example, 1200 items to archive show 500 rows and then a note built from 500 and
            // 1200.
            if (total > archived.Count)
                content.Children.Add(Ui.Secondary(string.Format(Strings.Confirm_ShowingFirst, archived.Count, total), 0, 2));
        }

        // Setting DialogResult to true closes the modal window and makes ShowDialog return true.
        var synchronize = Ui.Button(Strings.Main_Synchronize, () => DialogResult = true);
        // As the default button it fires on Enter, but only while enabled, so Enter cannot bypass
        // the typed phrase.
        synchronize.IsDefault = true;
        synchronize.MinWidth = 120;

        if (decision.RequiresTypedConfirmation)
        {
            content.Children.Add(Ui.Header(string.Format(Strings.Confirm_TypeToContinue, "ARCHIVE")));
            AutomationProperties.SetName(_phrase, string.Format(Strings.Confirm_TypeSpoken, "ARCHIVE"));
            content.Children.Add(_phrase);
            synchronize.IsEnabled = false;
            // The check trims and ignores case, so " archive " enables Synchronize while
            // "ARCHIVED" does not.
            _phrase.TextChanged += (_, _) => synchronize.IsEnabled = string.Equals(_phrase.Text.Trim(), "ARCHIVE", StringComparison.OrdinalIgnoreCase);
            Loaded += (_, _) => _phrase.Focus();
        }

        var cancel = Ui.Button(Strings.Common_Cancel, () => DialogResult = false, primary: false);
        // IsCancel lets Escape close the dialog with a false result.
        cancel.IsCancel = true;
        cancel.MinWidth = 100;

        var footer = Ui.Buttons(cancel, synchronize);
        footer.HorizontalAlignment = HorizontalAlignment.Right;

        var footerBand = new Border
        {
            Child = footer,
            Padding = new(24, 14, 24, 14),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
        };

        var dock = new DockPanel();
        // The footer band is added first and docked to the bottom, so the ScrollViewer added last
        // fills the remaining space and the buttons stay visible while the content scrolls.
        DockPanel.SetDock(footerBand, Dock.Bottom);
        dock.Children.Add(footerBand);
        dock.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        Content = dock;
    }
}
