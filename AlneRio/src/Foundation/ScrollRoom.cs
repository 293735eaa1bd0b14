/*
 * Adds room around scrollable content in WPF by registering class handlers for every ScrollViewer
 * and FrameworkElement. Loaded and scroll-changed events on a viewer call Update, which finds the
 * template's presenter and bars and asks Needed how far the content reaches under each visible
 * bar. The result is written as text-box padding or as a presenter margin. Bring-into-view
 * requests are caught, inflated by FocusRoom and raised again under a per-thread flag, so the
 * repeated request is not caught a second time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlneRio.Foundation;

/// <summary>
/// Keeps a gap between a ScrollViewer's content and its visible scrollbars: text boxes get it as
/// padding, every other viewer as a margin on its content presenter. Elements brought into view
/// also get a little room around them.
/// </summary>
internal static class ScrollRoom
{
    public const double Gap = 8;
    public const double FocusRoom = 4;

    /// <summary>
    /// Set on the first install, so repeated calls register no second handler.
    /// </summary>
    static bool _installed, _focusInstalled;
    /// <summary>
    /// True only while OnBringIntoView raises its inflated request again. It is per thread because
    /// each UI thread raises its own requests.
    /// </summary>
    [ThreadStatic] static bool t_bringing;

    public static void Install()
    {
        InstallScrollbarRoom();
        InstallFocusRoom();
    }

    internal static void InstallScrollbarRoom()
    {
        if (_installed) return; _installed = true;
        // The last argument is true, so the handler still runs for viewers whose scroll events
        // were already handled.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
            (ScrollChangedEventHandler)OnScrollChanged, true);
        // Loaded gives the first sizing, before any scroll change has been raised.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((sender, _) => Update((ScrollViewer)sender)), true);
    }

    internal static void InstallFocusRoom()
    {
        if (_focusInstalled) return; _focusInstalled = true;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.RequestBringIntoViewEvent,
            (RequestBringIntoViewEventHandler)OnBringIntoView);
    }

    /// <summary>
    /// Holds a text box's padding from before any bar room was added, so each Update builds on that
    /// base rather than on its own earlier result.
    /// </summary>
    static readonly DependencyProperty OriginalPaddingProperty =
        DependencyProperty.RegisterAttached("OriginalPadding", typeof(Thickness), typeof(ScrollRoom));

    static void OnBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Only requests an element raises for itself; viewers, presenters and windows are left alone.
        if (t_bringing || e.Handled || !ReferenceEquals(e.OriginalSource, sender) ||
            !ReferenceEquals(e.TargetObject, sender) ||
            sender is not FrameworkElement element || element is ScrollViewer or ScrollContentPresenter or Window)
            return;
        // An empty target rect means the whole element, so its render size is used instead.
        var target = e.TargetRect.IsEmpty ? new Rect(element.RenderSize) : e.TargetRect;
        if (target.IsEmpty || (target.Width <= 0 && target.Height <= 0)) return;
        // Room for the focus ring.
        target.Inflate(FocusRoom, FocusRoom);
        // Handled stops this request here; the inflated request raised below takes its place.
        e.Handled = true;
        t_bringing = true;
        try
        {
            // This raises a new request from the same element, and t_bringing makes
            // OnBringIntoView return at once for it instead of recursing.
            element.BringIntoView(target);
        }
        finally
        {
            t_bringing = false;
        }
    }

    static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Events from nested viewers bubble up, so each viewer handles only its own.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        // Only extent or viewport changes can show, hide or move the bars.
        if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0 ||
            e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0)
            Update((ScrollViewer)sender);
    }

    internal static void Update(ScrollViewer viewer)
    {
        ScrollContentPresenter? presenter = viewer.Template?.FindName("PART_ScrollContentPresenter", viewer)
            as ScrollContentPresenter;
        if (presenter is null) return;
        ScrollBar? vertical = viewer.Template!.FindName("PART_VerticalScrollBar", viewer) as ScrollBar;
        ScrollBar? horizontal = viewer.Template.FindName("PART_HorizontalScrollBar", viewer) as ScrollBar;

        if (viewer.TemplatedParent is TextBoxBase box)
        {
            if (box.ReadLocalValue(OriginalPaddingProperty) == DependencyProperty.UnsetValue)
                box.SetValue(OriginalPaddingProperty, box.Padding);
            var own = (Thickness)box.GetValue(OriginalPaddingProperty);
            // For a text box, end is the viewer's width less the original right padding. With
            // width 200, own right 2 and the bar at x 183, Needed gives ceil(198 − 183 + 8) = 23,
            // so Padding.Right becomes 25.
            var needRight = Needed(viewer, vertical, true, viewer.ActualWidth - own.Right, 0);
            var needBottom = Needed(viewer, horizontal, false, viewer.ActualHeight - own.Bottom, 0);
            var want = new Thickness(
                own.Left, own.Top,
                own.Right + needRight, own.Bottom + needBottom);
            if (!Same(box.Padding, want)) box.Padding = want;
        }
        else if (VisualTreeHelper.GetParent(presenter) is FrameworkElement parent &&
                 viewer.IsAncestorOf(parent))
        {
            Rect bounds;
            try
            {
                // Bounds of the presenter's parent in viewer coordinates; their right and bottom
                // edges are compared with the bars' positions.
                bounds = parent.TransformToAncestor(viewer).TransformBounds(
                    new Rect(0, 0, parent.ActualWidth, parent.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                // If the transform fails, the margin is left as it is.
                return;
            }
            // Reserve room beside the bars, less what the content's own margin already keeps.
            var own = viewer.Content is FrameworkElement e ? e.Margin : default;
            // Left and top keep their current values, while right and bottom are replaced rather
            // than added to. With bounds.Right 300, the bar at 290 and a content margin of 4, the
            // right margin is ceil(300 − 290 + 8 − 4) = 14.
            var want = new Thickness(
                presenter.Margin.Left, presenter.Margin.Top,
                Needed(viewer, vertical, true, bounds.Right, own.Right),
                Needed(viewer, horizontal, false, bounds.Bottom, own.Bottom));
            if (!Same(presenter.Margin, want)) presenter.Margin = want;
        }
    }

    /// <summary>
    /// A half-pixel tolerance avoids setting values that differ only by rounding, which would start
    /// another layout pass.
    /// </summary>
    static bool Same(Thickness a, Thickness b) =>
        Math.Abs(a.Right - b.Right) < 0.5 && Math.Abs(a.Bottom - b.Bottom) < 0.5 &&
        Math.Abs(a.Left - b.Left) < 0.5 && Math.Abs(a.Top - b.Top) < 0.5;

    // `end` is where the content's side ends; `own` is what the content already keeps.
    // A missing, hidden or not yet laid out bar asks for nothing.
    static double Needed(ScrollViewer viewer, ScrollBar? bar, bool vertical, double end, double own)
    {
        if (bar is null || bar.Visibility != Visibility.Visible || !viewer.IsAncestorOf(bar)) return 0;
        // How thick the bar is across the content: its width for the vertical bar, its height for
        // the horizontal one.
        var extent = vertical ? bar.ActualWidth : bar.ActualHeight;
        if (extent <= 0) return 0;
        double position;
        try
        {
            var origin = bar.TransformToAncestor(viewer).Transform(new Point());
            position = vertical ? origin.X : origin.Y;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
        // Overlap past the bar's near edge plus Gap, less what the content already keeps, rounded
        // up and never negative. With end 180 and the bar at 183, the result is ceil(5) = 5.
        return Math.Max(0, Math.Ceiling(end - position + Gap - own));
    }
}
