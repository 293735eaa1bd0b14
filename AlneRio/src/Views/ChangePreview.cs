/*
 * Shows a sync plan's actions as a grid that can be filtered by category and searched, loading
 * only a limited number of rows at a time. The constructor builds a toolbar (category choice,
 * search box, match count), a four-column grid, an empty-state message and a "show more" strip,
 * then fills them once. Changing the category or the search text resets the limit to the first
 * page and rebuilds. The "show more" button raises the limit and rebuilds. Each rebuild re-scans
 * every action in the plan, counts all matches, and creates rows only up to the current limit.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using AlneRio.Core.Domain;
using AlneRio.Resources;

namespace AlneRio.Views;

/// <summary>
/// The readable plan view: a toolbar with a category choice, search and match count above a
/// virtualizing result grid, and a hard cap with an explicit "show more" so a large plan can
/// never leave the UI unresponsive while it loads.
/// </summary>
internal sealed class ChangePreview : StackPanel
{
    /// <summary>
    /// The first page shows 200 rows, and each press of "show more" adds 500, so the limit goes
    /// 200, 700, 1,200 and so on.
    /// </summary>
    private const int ResultLimit = 200;
    private const int ResultLimitStep = 500;

    private readonly SyncPlan _plan;
    private readonly ListView _list = new() { Height = 340 };
    private readonly TextBlock _count;
    private readonly TextBlock _empty;
    private readonly StackPanel _more = new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
    private readonly TextBox _search = new() { MinWidth = 260 };

    private Filter _filter;
    /// <summary>
    /// The current row cap. Only the "show more" button raises it, and any change of category or
    /// search text puts it back to ResultLimit.
    /// </summary>
    private int _limit = ResultLimit;

    public ChangePreview(SyncPlan plan)
    {
        _plan = plan;
        // A plan with work opens on Changes; everything else on Unchanged.
        _filter = plan.Summary.HasWork ? Filter.Changes : Filter.Unchanged;

        Margin = new(0, 8, 0, 0);

        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        // The choices follow the enum's declaration order, starting on _filter. Picking one also
        // resets the limit, so a new category opens on its first page.
        ComboBox category = Ui.Choice(
            Enum.GetValues<Filter>().Select(f => (Title(f), f)), _filter, f => { _filter = f; _limit = ResultLimit; Refill(); },
            170);
        AutomationProperties.SetName(category, Strings.Plan_Filter);
        toolbar.Children.Add(category);
        AutomationProperties.SetName(_search, Strings.Plan_Search);
        _search.ToolTip = Strings.Plan_Search;
        _search.Margin = new(8, 0, 8, 0);
        // Every keystroke triggers a full rebuild and resets the limit.
        _search.TextChanged += (_, _) => { _limit = ResultLimit; Refill(); };
        toolbar.Children.Add(_search);
        _count = Ui.Secondary("");
        _count.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Children.Add(_count);
        Children.Add(toolbar);

        GridView grid = new();
        // Only the Action column gets a foreground binding, so each row's Tint colours just that
        // cell.
        grid.Columns.Add(Column(Strings.Plan_ColumnAction, 140, nameof(Row.Action), nameof(Row.Tint)));
        grid.Columns.Add(Column(Strings.Plan_ColumnPath, 360, nameof(Row.Path), monospace: true));
        grid.Columns.Add(Column(Strings.Plan_ColumnSize, 90, nameof(Row.Size)));
        grid.Columns.Add(Column(Strings.Plan_ColumnReason, 300, nameof(Row.Reason)));
        _list.View = grid;
        // Recycling virtualization creates containers only for visible rows and reuses them while
        // scrolling, which keeps even a 1,200-row page light.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
        AutomationProperties.SetName(_list, Strings.Plan_RowsSpoken);
        Children.Add(_list);

        _empty = Ui.Secondary(string.Empty, 0, 12);
        Children.Add(_empty);
        Children.Add(_more);
        Refill();
    }

    /// <summary>
    /// Builds a TextBlock cell whose text and tooltip are bound to the same row property. Text cut
    /// off by the ellipsis can still be read in full on hover.
    /// </summary>
    private static GridViewColumn Column(string header, double width, string path, string? tintPath = null, bool monospace = false)
    {
        FrameworkElementFactory cell = new(typeof(TextBlock));
        cell.SetBinding(TextBlock.TextProperty, new Binding(path));
        cell.SetBinding(FrameworkElement.ToolTipProperty, new Binding(path));
        cell.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        if (monospace) { cell.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Cascadia Mono, Consolas")); }
        if (tintPath is not null) { cell.SetBinding(TextBlock.ForegroundProperty, new Binding(tintPath)); }
        return new GridViewColumn { Header = header, Width = width, CellTemplate = new DataTemplate { VisualTree = cell } };
    }

    private void Refill()
    {
        // An empty needle after trimming disables the search. Forward slashes in the needle become
        // backslashes before the case-insensitive ordinal Contains on the display path.
        string needle = _search.Text.Trim();
        IEnumerable<SyncAction> all = _plan.Actions.Where(action =>
            Matches(_filter, action.Type)
            && (needle.Length == 0 || action.RelativePath.DisplayText.Contains(needle.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)));

        // Every match is counted, but rows are built only while under the limit. For example,
        // 1,000 matches with a limit of 200 give 200 rows and a total of 1,000, which brings up
        // the "show more" strip.
        int total = 0;
        List<Row> rows = [];
        foreach (SyncAction action in all)
        {
            if (total < _limit) { rows.Add(new(action)); }
            total++;
        }
        // A fresh list is assigned on every rebuild, replacing the previous items rather than
        // changing them in place.
        _list.ItemsSource = rows;
        _count.Text = string.Format(Strings.Plan_Matching, total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
        // With no rows, the grid collapses and the message shows instead. The message names the
        // category, plus the search text when there is one.
        _list.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        _empty.Text = needle.Length == 0
            ? string.Format(Strings.Plan_EmptyCategory, Title(_filter))
            : string.Format(Strings.Plan_EmptySearch, Title(_filter), needle);

        // The strip is emptied on each rebuild so an old button never lingers. It is refilled only
        // while some matches are still hidden.
        _more.Children.Clear();
        if (total > rows.Count)
        {
            _more.Children.Add(Ui.Secondary(string.Format(
                Strings.Plan_Showing,
                rows.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                total.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))));
            Button more = Ui.Button(Strings.Plan_ShowMore, () => { _limit += ResultLimitStep; Refill(); });
            more.Margin = new(12, 0, 0, 0);
            _more.Children.Add(more);
        }
    }

    /// <summary>
    /// How a category matches an action. Changes means the actions a sync would carry out.
    /// </summary>
    private static bool Matches(Filter filter, SyncActionType type) => filter switch
    {
        Filter.Changes => type.IsExecutable(),
        Filter.New => type is SyncActionType.AddSession or SyncActionType.AddFolder,
        Filter.Changed => type is SyncActionType.UpdateSession or SyncActionType.UpdateFolder,
        Filter.Unchanged => type is SyncActionType.Unchanged,
        Filter.Folders => type is SyncActionType.CreateFolder,
        Filter.Archive => type is SyncActionType.ArchiveSession,
        Filter.Excluded => type is SyncActionType.Exclude,
        Filter.Skipped => type is SyncActionType.TooLarge or SyncActionType.Skipped,
        _ => type is SyncActionType.Warning or SyncActionType.Error,
    };

    private static string Title(Filter filter) => filter switch
    {
        Filter.Changes => Strings.Plan_FilterChanges,
        Filter.New => Strings.Plan_FilterNew,
        Filter.Changed => Strings.Plan_FilterChanged,
        Filter.Unchanged => Strings.Plan_Unchanged,
        Filter.Folders => Strings.Plan_FilterFolders,
        Filter.Archive => Strings.Plan_Archive,
        Filter.Excluded => Strings.Plan_Excluded,
        Filter.Skipped => Strings.Plan_Skipped,
        _ => Strings.Plan_FilterProblems,
    };

    /// <summary>One row in the grid, carrying already-translated display text.</summary>
    private sealed class Row
    {
        public Row(SyncAction action)
        {
            Action = action.Type.DisplayName();
            Path = action.RelativePath.DisplayText;
            // An action with a DisplaySize of zero or below leaves the Size cell blank.
            Size = action.DisplaySize > 0 ? ByteFormatter.Format(action.DisplaySize) : string.Empty;
            Reason = action.Reason.DisplayText;
            // Errors use the critical brush, warnings and archives the caution brush, and the
            // quiet kinds the secondary text brush. Every other type falls through to the primary
            // text brush.
            string resource = action.Type switch
            {
                SyncActionType.Error => "SystemFillColorCriticalBrush",
                SyncActionType.Warning or SyncActionType.ArchiveSession => "SystemFillColorCautionBrush",
                SyncActionType.Skipped or SyncActionType.Exclude or SyncActionType.TooLarge or SyncActionType.Unchanged
                    => "TextFillColorSecondaryBrush",
                _ => "TextFillColorPrimaryBrush",
            };
            // TryFindResource yields null when the key is not found, so Tint can be null.
            Tint = (Brush?)System.Windows.Application.Current.TryFindResource(resource);
        }

        public string Action { get; }
        public string Path { get; }
        public string Size { get; }
        public string Reason { get; }
        public Brush? Tint { get; }
    }

    /// <summary>Category choices, in showing order.</summary>
    private enum Filter
    {
        /// <summary>
        /// Problems has no explicit arm in Matches or Title and relies on their default arms. Any
        /// member added to this enum would therefore also show warnings and errors under the
        /// problems title.
        /// </summary>
        Changes,
        New,
        Changed,
        Unchanged,
        Folders,
        Archive,
        Excluded,
        Skipped,
        Problems,
    }
}
