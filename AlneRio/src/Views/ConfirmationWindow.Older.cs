using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AlneRio.Core;
using AlneRio.Core.Planning;
using AlneRio.Resources;
using static AlneRio.Views.Ui;

namespace AlneRio.Views;

/// <summary>
/// Shown before a synchronisation that archives files: the concerns, the files that will be archived and,
/// when required, a typed phrase before the synchronise button is enabled.
/// <para>
/// The whole body is one <see cref="ScrollViewer"/> above a footer holding the buttons, so a long file list
/// scrolls inside instead of pushing the buttons out of the window.
/// </para></summary>
public sealed class ConfirmationWindow : Window
{
    private readonly TextBox _phrase = new() { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

    private ConfirmationWindow(Window? owner, SyncCoordinator.AnalysisOutcome analysis)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Confirm_WindowTitle;
        Width = 680;
        SizeToContent = SizeToContent.Height;
        // Keeps the footer's buttons on screen on short displays.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        ResizeMode = ResizeMode.NoResize;
        // Owned and centred on the owner when it is visible; otherwise centred on the screen.
        ShowInTaskbar = false;
        if (owner is { IsVisible: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var decision = analysis.Decision;
        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };

        var heading = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        heading.Children.Add(Ui.Icon(Ui.GlyphWarning, 26, "SystemFillColorCautionBrush"));
        var headingText = Ui.Title(Strings.Confirm_Heading);
        headingText.Margin = new Thickness(12, 0, 0, 0);
        heading.Children.Add(headingText);
        body.Children.Add(heading);

        foreach (var concern in decision.Concerns)
        {
            body.Children.Add(Spacer());
            body.Children.Add(Callout(
                concern.Severity == SafetyGate.Severity.Blocking ? Ui.CalloutStyle.Error : Ui.CalloutStyle.Warning,
                concern.Title, concern.Detail));
        }

        // At most 500 rows are built, so a huge plan cannot stall the dialog while the list fills.
        var files = analysis.Plan.DestructiveActions.Take(500).ToList();
        if (files.Count > 0)
        {
            body.Children.Add(Header(Strings.Confirm_ArchiveHeading));
            body.Children.Add(Secondary(string.Format(Strings.Confirm_ArchiveExplanation,
                ".AlneRio-Archive")));

            var list = new ListBox { Height = 180, Margin = new Thickness(0, 8, 0, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            foreach (var action in files)
            {
                var row = new DockPanel();
                var sizeText = Secondary(AlneRio.Core.Domain.ByteFormatter.Format(action.DisplaySize));
                DockPanel.SetDock(sizeText, Dock.Right);
                sizeText.Margin = new Thickness(12, 0, 0, 0);
                row.Children.Add(sizeText);
                row.Children.Add(PathText(action.RelativePath.DisplayText));
                var item = new ListBoxItem { Content = row };
                // Named by its path so a screen reader announces which file the item is.
                AutomationProperties.SetName(item, action.RelativePath.DisplayText);
                list.Items.Add(item);
            }
            body.Children.Add(list);
            // The count comes from the plan summary rather than the list, so the note appears only
            // when the rows were capped, e.g. "500 of 1,240".
            var total = analysis.Plan.Summary.ItemsToArchive;
            if (total > files.Count)
            {
                body.Children.Add(Secondary(string.Format(Strings.Confirm_ShowingFirst, files.Count, total),
                    0, 2));
            }
        }

        // The button the user came here for: disabled until the typed phrase matches, when one is required.
        var synchronize = Ui.Button(Strings.Main_Synchronize, () => DialogResult = true, null, true);
        // Enter triggers this button only while it is enabled, so Enter cannot bypass the phrase.
        synchronize.IsDefault = true;
        synchronize.MinWidth = 120;

        if (decision.RequiresTypedConfirmation)
        {
            body.Children.Add(Header(string.Format(Strings.Confirm_TypeToContinue, "ARCHIVE")));
            // Labelling the field itself recites the phrase inside it.
            AutomationProperties.SetName(_phrase, string.Format(Strings.Confirm_TypeSpoken, "ARCHIVE"));
            body.Children.Add(_phrase);
            // Disabled before the handler is attached, so the button starts off even though no
            // TextChanged has fired yet.
            synchronize.IsEnabled = false;
            // Surrounding spaces and letter case are ignored, so " archive " enables the button as
            // well as "ARCHIVE".
            _phrase.TextChanged += (_, _) => synchronize.IsEnabled =
                string.Equals(_phrase.Text.Trim(), "ARCHIVE",
                              StringComparison.OrdinalIgnoreCase);
            // Focus goes to the field once loaded, so keyboard input cannot land on a button instead.
            Loaded += (_, _) => _phrase.Focus();
        }

        var cancel = Ui.Button(Strings.Common_Cancel, () => DialogResult = false);
        // Escape closes the dialog with DialogResult false, which Ask turns into null.
        cancel.IsCancel = true;
        cancel.MinWidth = 100;

        // Footer docked at the bottom so the scroll body yields the height.
        var footer = Buttons(cancel, synchronize);
        footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var dock = new DockPanel();
        var footerBorder = new Border
        {
            Child = footer,
            Padding = new Thickness(24, 14, 24, 14),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
        };
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        dock.Children.Add(footerBorder);
        // Added last, so the DockPanel gives it all the height the footer leaves, and a long body
        // scrolls instead of hiding the buttons.
        dock.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        });
        Content = dock;
    }

    /// <summary>The typed phrase when the user confirmed, or <c>null</c> when they cancelled.</summary>
    public static string? Ask(Window? owner, SyncCoordinator.AnalysisOutcome analysis)
    {
        var window = new ConfirmationWindow(owner, analysis);
        // Returns the field's text whenever the user confirmed, including when no phrase was
        // required and the field was never shown.
        return window.ShowDialog() == true ? window._phrase.Text : null;
    }
}
