using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AlneRio.Core.Domain;
using AlneRio.Resources;

namespace AlneRio.Views;

/// <summary>
/// Small factory helpers for the WinUI-style panels. Everything leans on the theme's
/// <c>Card</c>, <c>Icon</c> and button styles so the views themselves stay declarative.
/// </summary>
internal static class Ui
{
    // Segoe Fluent Icons code points used across the app.
    public const string GlyphAdd = "\uE710";
    public const string GlyphEdit = "\uE70F";
    public const string GlyphSearch = "\uE721";
    public const string GlyphSync = "\uE895";
    public const string GlyphCancel = "\uE711";
    public const string GlyphFolder = "\uE8B7";
    public const string GlyphDocument = "\uE8A5";
    public const string GlyphTools = "\uE90F";
    public const string GlyphSettings = "\uE713";
    public const string GlyphInfo = "\uE946";
    public const string GlyphWarning = "\uE7BA";
    public const string GlyphError = "\uEA39";
    public const string GlyphSuccess = "\uE73E";
    public const string GlyphMore = "\uE712";
    public const string GlyphArchive = "\uE7B8";
    public const string GlyphCopy = "\uE8C8";
    public const string GlyphRefresh = "\uE72C";
    public const string GlyphDelete = "\uE74D";
    public const string GlyphClock = "\uE823";
    public const string GlyphDrive = "\uEDA2";
    public const string GlyphReview = "\uE734";
    public const string GlyphUpload = "\uE898";
    public const string GlyphDownload = "\uE896";
    public const string GlyphCloud = "\uE753";

    public const string GlyphShield = "\uEA18";
    public const string GlyphGauge = "\uEC4A";
    public const string GlyphStop = "\uE71A";
    public const string GlyphCircle = "\uEA3A";

    /// <summary>
    /// Set while a settings page is built (<see cref="InSettingsLook"/>): rows there carry no
    /// glyph, as the settings panel's own rows don't.
    /// </summary>
    [ThreadStatic] private static bool _settingsLook;
    public static bool SettingsLook => _settingsLook;

    /// <summary>The settings look until the returned scope is disposed.</summary>
    public static IDisposable InSettingsLook()
    {
        var before = _settingsLook;
        _settingsLook = true;
        return new Scope(() => _settingsLook = before);
    }

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }

    /// <summary>Wraps content in a scrollable page with a large title, the common top-level layout.</summary>
    public static ScrollViewer Page(string title, params UIElement[] content)
    {
        var stack = new StackPanel { Margin = new Thickness(32, 20, 32, 32) };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16),
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var c in content)
        {
            // Null entries are dropped, so callers can pass a conditional element inline.
            if (c != null) stack.Children.Add(c);
        }

        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false
        };
    }

    /// <summary>A card title used inside settings-like pages.</summary>
    public static TextBlock Title(string text, double size = 20) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>A small section header above a card.</summary>
    public static TextBlock Header(string text) =>
        new()
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 20, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>A settings-style card: rows separated by hairline dividers.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        // Only non-null rows become last. A divider therefore appears only between two real rows,
        // never before the first and never in place of a skipped null.
        UIElement last = null;
        foreach (var row in rows)
        {
            if (row == null) continue;
            if (last != null)
            {
                var divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");

                // The divider follows its two neighbours: once either of them is hidden,
                // it collapses too.
                var before = last;
                // This local function is built once per divider and handles IsVisibleChanged for
                // both neighbours, so hiding either the row above or the row below collapses the
                // divider between them. It recomputes from both Visibility values each time, and
                // showing both again restores it. Until either neighbour raises the event, the
                // divider keeps its default visibility.
                void Sync(object _, DependencyPropertyChangedEventArgs __) =>
                    divider.Visibility = before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                before.IsVisibleChanged += Sync;
                row.IsVisibleChanged += Sync;

                stack.Children.Add(divider);
            }

            stack.Children.Add(row);
            last = row;
        }

        var border = new Border { Child = stack };
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return border;
    }

    /// <summary>Wraps a single piece of content in the themed card.</summary>
    public static Border Box(UIElement content, double padding = 16)
    {
        var border = new Border { Child = content, Padding = new Thickness(padding) };
        border.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return border;
    }

    /// <summary>One line in an aligned settings list: a title (and optional description) on the left, a control on the right.</summary>
    public static Grid Row(string title, string description = null, UIElement controls = null, string glyph = null)
    {
        // MinHeight keeps rows the same height even when the title is a single short line and
        // there is no control.
        var grid = new Grid { MinHeight = 48 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 10, 16, 10) };
        var titleBlock = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        if (glyph != null && !SettingsLook)
        {
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The fixed 28-pixel icon width keeps titles aligned whatever the glyph's drawn width.
            titleRow.Children.Add(Icon(glyph, 16, null, 28));
            titleRow.Children.Add(titleBlock);
            text.Children.Add(titleRow);
        }
        else
        {
            text.Children.Add(titleBlock);
        }

        if (description != null)
        {
            // A glyph in the title takes a 28-pixel column in front of the title,
            // so the description indents to that same column.
            text.Children.Add(Secondary(description, glyph == null || SettingsLook ? 0 : 28, 2));
        }

        grid.Children.Add(text);

        if (controls != null)
        {
            if (controls is FrameworkElement element)
            {
                // The control's own margin is overwritten so that every row's control lines up 16
                // pixels from the right edge.
                element.Margin = new Thickness(0, 8, 16, 8);
                element.VerticalAlignment = VerticalAlignment.Center;

                // An unnamed control takes the row's title as its spoken name, since the label
                // that says what it is for is drawn outside the element. An explicit name is left untouched.
                if (string.IsNullOrEmpty(AutomationProperties.GetName(element)))
                {
                    AutomationProperties.SetName(element, title);
                }
            }

            Grid.SetColumn(controls, 1);
            grid.Children.Add(controls);
        }

        return grid;
    }

    /// <summary>A full-width row: an arbitrary element inside the card, for rows the two-column <see cref="Row"/> cannot hold.</summary>
    public static FrameworkElement WideRow(UIElement content) =>
        new Border { Child = content, Padding = new Thickness(16, 12, 16, 12) };

    /// <summary>
    /// A toggle switch with an initial value and a change callback.
    ///
    /// The handler lives only as long as the control that holds it. For state that changes from
    /// elsewhere, <see cref="Switch(string)"/> binds to the view-model instead.
    /// </summary>
    public static CheckBox Switch(bool isOn, Action<bool> changed)
    {
        var box = new CheckBox { IsChecked = isOn };
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        // Click rather than Checked/Unchecked means only user toggling, by mouse or keyboard,
        // reaches changed. Setting IsChecked from code does not call it.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>
    /// A toggle switch two-way bound to a view-model property, for state that can change on its own.
    /// </summary>
    public static CheckBox Switch(string path)
    {
        var box = new CheckBox();
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        // TwoWay pushes user toggles back to the source and picks up source changes, which needs
        // the DataContext to expose the path.
        box.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// A dropdown of values. The value, not the display text, is what's carried, so matching
    /// never depends on how a label is worded.
    ///
    /// One-shot, like <see cref="Switch(bool, Action{bool})"/>: the handler is created and disposed
    /// with the control that holds it.
    /// </summary>
    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T selected, Action<T> changed, double width = 200)
    {
        var box = new ComboBox { MinWidth = width };
        foreach (var (label, value) in items)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            box.Items.Add(item);
            // If several items equal selected, the last one wins. If none match, the dropdown
            // starts with nothing selected.
            if (EqualityComparer<T>.Default.Equals(value, selected))
            {
                box.SelectedItem = item;
            }
        }

        // The handler is attached only after the initial selection, so building the box never
        // calls changed.
        box.SelectionChanged += (_, _) =>
        {
            // The Tag: T pattern does not match a null Tag, so a null value for a reference-type T
            // is never passed to changed.
            if (box.SelectedItem is ComboBoxItem { Tag: T value })
            {
                changed(value);
            }
        };
        return box;
    }

    /// <summary>
    /// A dropdown two-way bound to a view-model property, for the same reason as <see cref="Switch(string)"/>:
    /// the selected value is matched against each item's <c>Tag</c>.
    /// </summary>
    public static ComboBox Choice<T>(string path, IEnumerable<(string Label, T Value)> items, double minWidth = 200)
    {
        // SelectedValuePath makes the bound value compare against each item's Tag rather than its
        // label. A bound value that equals no Tag leaves nothing selected.
        var box = new ComboBox { MinWidth = minWidth, SelectedValuePath = "Tag" };
        foreach (var (label, value) in items)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }

        // The path resolves against the inherited DataContext, so the box must sit under an
        // element whose DataContext has this property.
        box.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// A mutually-exclusive set of options rendered as radio buttons. Each option is a tuple
    /// of its header, an optional description and the value it selects.
    /// </summary>
    public static StackPanel Options<T>(IEnumerable<(string Header, string Description, T Value)> items, T selected, Action<T> changed)
    {
        // Each call gets a fresh group name, so two option sets on the same page never uncheck
        // each other. The "N" format gives 32 hex digits with no dashes.
        var group = Guid.NewGuid().ToString("N");
        var panel = new StackPanel();
        foreach (var (header, description, value) in items)
        {
            var labelStack = new StackPanel();
            labelStack.Children.Add(new TextBlock { Text = header, TextWrapping = TextWrapping.Wrap });
            if (description != null)
            {
                labelStack.Children.Add(Secondary(description, 0, 2));
            }

            // IsChecked is set in the initializer, before the Checked handler is attached, so the
            // initial selection does not invoke changed. Only a later check reports a value.
            var radio = new RadioButton
            {
                GroupName = group,
                Content = labelStack,
                Margin = new Thickness(0, 4, 0, 4),
                IsChecked = EqualityComparer<T>.Default.Equals(value, selected)
            };

            // The spoken name is the heading alone; the description follows in the same reading order.
            AutomationProperties.SetName(radio, header);
            // Each handler captures its own value from the tuple, so checking an option reports
            // exactly the value it was built with.
            radio.Checked += (_, _) => changed(value);
            panel.Children.Add(radio);
        }

        return panel;
    }

    /// <summary>A card's explanatory line — SettingsCard's description.</summary>
    public static TextBlock Footer(string text) => Secondary(text, 2, 6);

    /// <summary>De-emphasized supporting text: status lines, helper copy, footer detail.</summary>
    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(left, top, 0, 0)
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>Body text that wraps to the available width.</summary>
    /// <param name="inset">Indents the text as far as a card's rows, for text standing alone in a card.</param>
    public static TextBlock Text(string text, double size = 14, bool wrap = true, bool inset = false) =>
        new() { Text = text, FontSize = size, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, Padding = inset ? new Thickness(16, 0, 16, 0) : new Thickness() };

    /// <summary>A single glyph from Segoe Fluent Icons. Null brush key leaves the theme default.</summary>
    public static TextBlock Icon(string glyph, double size = 16, string brushKey = null, double width = double.NaN)
    {
        // A NaN width means the glyph sizes to its content unless a caller asks for a fixed
        // column.
        var icon = new TextBlock { Text = glyph, FontSize = size, Width = width };
        // A resource reference, unlike a one-off lookup, keeps following the style if the theme
        // resources are swapped at runtime.
        icon.SetResourceReference(FrameworkElement.StyleProperty, "Icon");
        if (brushKey != null)
        {
            icon.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        return icon;
    }

    /// <summary>A themed button; non-primary and optionally hosting a leading glyph.</summary>
    public static Button Button(string title, Action click, string glyph = null, bool primary = false)
    {
        var button = new Button { MinWidth = 80 };
        if (glyph == null)
        {
            button.Content = title;
        }
        else
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(Icon(glyph, 14));
            content.Children.Add(new TextBlock { Text = title, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            button.Content = content;
            // With a glyph the content is a panel, which gives no plain text to read, so the title
            // is set as the spoken name explicitly. Plain string content is read directly.
            AutomationProperties.SetName(button, title);
        }

        if (primary)
        {
            // Without accent the button keeps whatever implicit button style the theme supplies.
            button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        }

        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A horizontal action bar with consistent button spacing.</summary>
    public static StackPanel Buttons(params UIElement[] buttons)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
        {
            // Null entries are skipped, and they do not count toward the first-element check.
            if (b == null) continue;
            // The first element keeps its own margin. Every later one has its margin replaced
            // outright with an 8-pixel left gap, so any margin set by the caller is lost.
            if (stack.Children.Count > 0 && b is FrameworkElement fe)
            {
                fe.Margin = new Thickness(8, 0, 0, 0);
            }

            stack.Children.Add(b);
        }

        return stack;
    }

    /// <summary>Vertical breathing room.</summary>
    public static FrameworkElement Spacer(double height = 20) => new Border { Height = height };

    public enum CalloutStyle { Info, Warning, Danger, Success, Error }

    /// <summary>
    /// A tinted callout: severity tint, severity glyph, bold title and secondary supporting
    /// lines. The tints come from the theme's own fill brushes so they track light/dark like
    /// the rest of the chrome.
    /// </summary>
    public static Border Callout(CalloutStyle style, string title, params string[] lines)
    {
        var (glyph, iconBrush) = CalloutLook(style);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var icon = Icon(glyph, 16, iconBrush);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 12, 0);
        grid.Children.Add(icon);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // Null or whitespace-only lines are not drawn.
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var body = Secondary(line, 0, 4);
            // This raises the size from Secondary's 12 to 13 so callout detail reads slightly
            // larger than footer text.
            body.FontSize = 13;
            text.Children.Add(body);
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var border = new Border
        {
            Child = grid,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        // Info and any other value fall through to the attention tint, matching the default branch
        // of CalloutLook.
        var tint = style switch
        {
            CalloutStyle.Danger or CalloutStyle.Error => "SystemFillColorCriticalBackgroundBrush",
            CalloutStyle.Warning => "SystemFillColorCautionBackgroundBrush",
            CalloutStyle.Success => "SystemFillColorSuccessBackgroundBrush",
            _ => "SystemFillColorAttentionBackgroundBrush"
        };
        border.SetResourceReference(Border.BackgroundProperty, tint);
        border.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // The callout's spoken name is its title followed by its lines.
        AutomationProperties.SetName(border, string.Join(". ", new[] { title }.Concat(lines)));
        return border;
    }

    // The glyph and its tint for each callout severity.
    public static (string Glyph, string BrushKey) CalloutLook(CalloutStyle style) =>
        style switch
        {
            CalloutStyle.Danger or CalloutStyle.Error => (GlyphError, "SystemFillColorCriticalBrush"),
            CalloutStyle.Warning => (GlyphWarning, "SystemFillColorCautionBrush"),
            CalloutStyle.Success => (GlyphSuccess, "SystemFillColorSuccessBrush"),
            _ => (GlyphInfo, "AccentTextFillColorPrimaryBrush")
        };

    /// <summary>A themed status icon for a recorded outcome, or a neutral circle when there is none yet.</summary>
    public static TextBlock StatusGlyph(SyncRunOutcome? outcome, double size = 14)
    {
        // A null outcome, or any value not listed, gets the neutral circle in the tertiary text
        // colour.
        var (glyph, brush) = outcome switch
        {
            SyncRunOutcome.Succeeded => ("\uEC61", "SystemFillColorSuccessBrush"),
            SyncRunOutcome.SucceededWithWarnings => (GlyphWarning, "SystemFillColorCautionBrush"),
            SyncRunOutcome.Cancelled => (GlyphStop, "TextFillColorSecondaryBrush"),
            SyncRunOutcome.Failed => ("\uEB90", "SystemFillColorCriticalBrush"),
            _ => (GlyphCircle, "TextFillColorTertiaryBrush")
        };
        var icon = Icon(glyph, size, brush);
        // The width is fixed slightly wider than the glyph, for example 14 becomes 18, so text
        // after the icon starts at the same place for every outcome.
        icon.Width = size + 4;
        return icon;
    }

    /// <summary>A compact metric tile: small secondary title over a semibold numeric value.</summary>
    public static StackPanel Metric(string title, string value, string brushKey = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 24, 12), MinWidth = 120 };
        stack.Children.Add(Secondary(title, 0, 0));
        var val = new TextBlock
        {
            Text = value,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0)
        };
        if (brushKey != null)
        {
            val.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        // Tabular figures keep the values lined up when they are compared column to column.
        val.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        stack.Children.Add(val);
        // The label and value are joined into one spoken name so the tile reads as a single item,
        // for example "Files: 12".
        AutomationProperties.SetName(stack, title + ": " + value);
        return stack;
    }

    /// <summary>A grid of metrics with the given number of columns, filled left to right.</summary>
    public static UniformGrid MetricGrid(int columns, params UIElement[] metrics)
    {
        // The rows follow from the item count, for example 5 metrics in 2 columns gives 3 rows. A
        // Columns value of 0 lets UniformGrid pick the column count itself.
        var grid = new UniformGrid { Columns = columns };
        foreach (var m in metrics)
        {
            // Unlike Card and Buttons, this does not filter nulls, and UIElementCollection rejects
            // a null child.
            grid.Children.Add(m);
        }

        return grid;
    }

    /// <summary>
    /// The sync mode as a tinted badge: a glyph and the mode's name, with its summary as
    /// tooltip and in the spoken name.
    /// </summary>
    public static Border ModeBadge(SyncMode mode)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // Working gets the add glyph and attention tint. Every other mode gets the sync glyph and
        // caution tint.
        stack.Children.Add(Icon(mode == SyncMode.Working ? GlyphAdd : GlyphSync, 12));
        stack.Children.Add(new TextBlock
        {
            Text = SyncModeText.DisplayName(mode),
            Margin = new Thickness(6, 0, 0, 0),
            FontWeight = FontWeights.SemiBold
        });

        var badge = new Border
        {
            Child = stack,
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.SetResourceReference(Border.BackgroundProperty,
            mode == SyncMode.Working
                ? "SystemFillColorAttentionBackgroundBrush"
                : "SystemFillColorCautionBackgroundBrush");
        // The format string takes the display name as its first argument and the summary as its
        // second.
        AutomationProperties.SetName(badge, string.Format(Strings.Mode_BadgeSpoken,
            SyncModeText.DisplayName(mode), SyncModeText.Summary(mode)));
        badge.ToolTip = SyncModeText.Summary(mode);
        return badge;
    }

    /// <summary>A compact label-above-value pair for the run summary header row.</summary>
    public static StackPanel Chip(string label, string value)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 28, 0) };
        var caption = Secondary(label, 0, 0);
        // 11 points makes the caption smaller than Secondary's default of 12.
        caption.FontSize = 11;
        stack.Children.Add(caption);
        stack.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold });
        // The same label-colon-value spoken form as Metric.
        AutomationProperties.SetName(stack, label + ": " + value);
        return stack;
    }

    /// <summary>An expander with a semibold themed header and optional severity tint.</summary>
    public static Expander Expander(string header, UIElement content, bool expanded = false, string brushKey = null)
    {
        var headerBlock = new TextBlock { Text = header, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        if (brushKey != null)
        {
            headerBlock.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        return new Expander { Header = headerBlock, Content = content, IsExpanded = expanded, Margin = new Thickness(0, 4, 0, 4) };
    }

    /// <summary>A single-line path with character ellipsis and full text on hover.</summary>
    public static PathTextBlock PathText(string path) =>
        new() { Path = path };
}
