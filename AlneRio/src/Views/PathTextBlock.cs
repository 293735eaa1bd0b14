using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlneRio.Views;

/// <summary>
/// Shows a file path shortened at the middle — keeping the drive letter and the filename — to fit the
/// space it gets. The full path stays available here: as the tooltip and as the automation Name.
/// </summary>
internal sealed class PathTextBlock : Decorator
{
    private readonly TextBlock _text = new()
    {
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        FontSize = 13
    };

    private string _path = "";

    public PathTextBlock()
    {
        Child = _text;
    }

    public string Path
    {
        get => _path;
        set
        {
            _path = value ?? "";
            // An empty path gives no tooltip rather than an empty one.
            ToolTip = _path.Length > 0 ? _path : null;
            AutomationProperties.SetName(this, _path);
            _text.Text = _path;     // until a size says otherwise, show the whole of it
            InvalidateMeasure();
        }
    }

    // Shortens to what's available; measuring is when we know how much.
    protected override Size MeasureOverride(Size constraint)
    {
        var fitted = Fit(constraint.Width);
        // The Text is only set when it differs, so an unchanged result does not invalidate the
        // child's layout again.
        if (_text.Text != fitted)
            _text.Text = fitted;
        return base.MeasureOverride(constraint);
    }

    private string Fit(double width)
    {
        // Under an unbounded width, as in a horizontal StackPanel, the whole path is shown. Paths
        // under 8 characters are never shortened.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width)
            return _path;

        // The most that fits, by binary search — and what's kept is keep/3 from the start, the rest from the
        // end: on a path the most readable part is the drive letter and the filename.
        int lo = 0, hi = _path.Length - 1;
        while (lo < hi)
        {
            // Rounding up makes mid always greater than lo, so lo = mid always moves forward and
            // the loop ends.
            int mid = (lo + hi + 1) / 2;
            // This keeps the largest keep whose shortened form fits, assuming width grows with the
            // number of characters kept.
            if (WidthOf(Shortened(mid)) <= width) lo = mid; else hi = mid - 1;
        }
        // If nothing fits, lo stays 0 and only the ellipsis is shown.
        return Shortened(lo);
    }

    private string Shortened(int keep)
    {
        // For example, keep = 10 gives 3 characters from the start and 7 from the end.
        int head = keep / 3, tail = keep - head;
        return _path[..head] + "…" + _path[^tail..];
    }

    private double WidthOf(string text) => new FormattedText(
        text, CultureInfo.CurrentCulture, FlowDirection,
        new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
        _text.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        .WidthIncludingTrailingWhitespace;
}
