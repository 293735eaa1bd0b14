/*
 * Builds a custom title bar as a six-column Grid: a 12-unit gutter, the app icon, a 20-unit gap,
 * the caller's command element, a star filler, and a column held free for the caption buttons
 * Windows draws itself. The constructor installs a WindowChrome that spreads the glass frame over
 * the whole window and subscribes to window events. Once the window has a handle, FollowBackground
 * decides whether the backdrop stays visible, and FollowState measures the window through Win32
 * and DWM. FollowState adjusts the content margin, caption height and caption column width, and
 * runs again on every state, DPI, size or visibility change. Activation changes only the icon
 * opacity.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;

namespace AlneRio.Foundation;

public sealed class CompactTitleBar : Grid
{
    public const double BarHeight = 40;
    public const double ItemHeight = 32;
    public const double IconSize = 16;
    /// <summary>
    /// Width reserved for the caption buttons until a DWM measurement replaces it.
    /// </summary>
    const double CaptionButtonsFallback = 138;
    readonly Window _window;
    readonly Image _icon;
    readonly FrameworkElement _commands;
    readonly ColumnDefinition _captionColumn;
    const int DWMWA_CAPTION_BUTTON_BOUNDS = 5;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")]
    static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")]
    static extern bool ClientToScreen(IntPtr hwnd, ref POINT point);
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    /// <summary>
    /// Mirrors the Win32 RECT in device pixels; the field order matches the native layout that
    /// DwmGetWindowAttribute and MONITORINFO expect.
    /// </summary>
    internal struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Stays true unless FollowBackground finds a window background that is neither null nor fully
    /// transparent.
    /// </summary>
    internal bool UsesBackdrop { get; private set; } = true;

    public CompactTitleBar(Window window, FrameworkElement commands)
    {
        _window = window;
        _commands = commands;
        Height = BarHeight;
        Background = Brushes.Transparent;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconSize) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _captionColumn = new ColumnDefinition { Width = new GridLength(CaptionButtonsFallback) };
        ColumnDefinitions.Add(_captionColumn);
        _icon = AppIcons.TitleBarImage(IconSize);
        _icon.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(_icon, "AlneRio");
        SetColumn(_icon, 1);
        Children.Add(_icon);
        commands.VerticalAlignment = VerticalAlignment.Center;
        // Without this flag, clicks on the commands would fall inside the caption area and drag
        // the window instead of reaching the controls.
        WindowChrome.SetIsHitTestVisibleInChrome(commands, true);
        SetColumn(commands, 3);
        Children.Add(commands);
        // Thickness -1 extends the glass over the whole window so the backdrop can show through.
        // With aero caption buttons, DWM draws minimize, maximize and close over the last column,
        // so the bar places nothing there.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = BarHeight,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = new Thickness(-1),
            UseAeroCaptionButtons = true,
            CornerRadius = new CornerRadius(0),
            NonClientFrameEdges = NonClientFrameEdges.None
        });
        window.StateChanged += (_, _) => FollowState();
        window.DpiChanged += (_, _) => FollowState();
        window.SizeChanged += (_, _) => FollowState();
        window.IsVisibleChanged += (_, e) =>
        {
            // Deferred to Loaded priority so the measurements are taken after the newly shown
            // window has been laid out.
            if (e.NewValue is bool visible && visible)
                window.Dispatcher.BeginInvoke(new Action(FollowState), DispatcherPriority.Loaded);
        };
        window.SourceInitialized += (_, _) =>
        {
            FollowBackground();
            FollowState();
        };
        window.Activated           += (_, _) => Dim(false);
        window.Deactivated         += (_, _) => Dim(true);
        // Sets the starting opacity, since Activated or Deactivated may not fire before the bar is
        // first shown.
        Dim(!window.IsActive);
    }

    /// The window scene belongs to the mica/acrylic backdrop. A style or theme
    /// that donates one anyway gets the scene peeled off: the bar recolours,
    /// and the content behind it yields the same scene as its own grid.
    void FollowBackground()
    {
        // A gradient, an image or any colour with nonzero alpha counts as a donated scene; a
        // SolidColorBrush with alpha 0 does not.
        UsesBackdrop = _window.Background is null or SolidColorBrush { Color.A: 0 };
        if (UsesBackdrop) return;
        // The brush is handed over only if ContentBackground was set before SourceInitialized
        // fires.
        ContentBackground?.Invoke(_window.Background);
        _window.Background = Brushes.Transparent;
        var chrome = WindowChrome.GetWindowChrome(_window);
        // Narrows the glass to the bar strip, so only the bar still shows the backdrop.
        if (chrome is not null)
            chrome.GlassFrameThickness = new Thickness(0, BarHeight, 0, 0);
    }    /// Cover of the acrylic the bar let go, laid behind the window content.
    public Action<System.Windows.Media.Brush>? ContentBackground { get; set; }

    internal Image Icon => _icon;
    internal FrameworkElement Commands => _commands;
    internal double CaptionButtonsWidth => _captionColumn.Width.Value;

    /// Three corrections follow the window's own state: a maximized window
    /// extends past the work area by the resize border; the chrome's client
    /// area is as tall as the caption height, so it grows by the inset; and
    /// the reserved caption buttons are held to what Windows actually draws.
    /// All keyed on unchanged values, so the resulting SizeChanged settles.
    void FollowState()
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        // The handle is zero before SourceInitialized; events that arrive earlier do nothing.
        if (hwnd == IntPtr.Zero) return;
        // The horizontal DPI scale converts all device-pixel values to DIPs, including vertical
        // ones.
        double scale = VisualTreeHelper.GetDpi(_window).DpiScaleX;
        GetClientRect(hwnd, out var clientRect);
        var origin = new POINT();
        // ClientToScreen moves the zero origin to the client's top-left in screen pixels, giving
        // the client rectangle in the same coordinates as the monitor work area.
        ClientToScreen(hwnd, ref origin);
        var client = new RECT
        {
            Left = origin.X, Top = origin.Y,
            Right = origin.X + clientRect.Right, Bottom = origin.Y + clientRect.Bottom
        };

        var inset = new Thickness();
        if (_window.WindowState == WindowState.Maximized)
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
                inset = MaximizedInset(info.rcWork, client, scale);
        }
        // Margin and caption height are written only when they differ, so the SizeChanged they
        // trigger does not loop.
        if (_window.Content is FrameworkElement content && content.Margin != inset)
            content.Margin = inset;
        var chrome = WindowChrome.GetWindowChrome(_window);
        // When maximized, the top of the client is hidden by inset.Top, so the drag area grows by
        // the same amount to still cover the visible 40-unit bar.
        if (chrome is not null && chrome.CaptionHeight != BarHeight + inset.Top)
            chrome.CaptionHeight = BarHeight + inset.Top;

        if (DwmGetWindowAttribute(hwnd, DWMWA_CAPTION_BUTTON_BOUNDS, out var bounds, Marshal.SizeOf<RECT>()) == 0
            && bounds.Right > bounds.Left)
        {
            GetWindowRect(hwnd, out var window);
            // The DWM bounds are relative to the window rectangle, so client.Right - window.Left
            // puts the client edge in the same frame. Example: window.Left 100, client.Right 1100,
            // bounds.Left 862, no inset, scale 1.5 gives ceil(138 / 1.5) = 92.
            double width = Math.Ceiling((client.Right - window.Left - inset.Right * scale - bounds.Left) / scale);
            if (width > 0 && width != _captionColumn.Width.Value)
                _captionColumn.Width = new GridLength(width);
        }
    }

    /// <summary>
    /// Measures how far the client sticks out past each edge of the work area, in DIPs. Example:
    /// work 0..1920, client -12..1932, scale 1.5 gives 8 on both sides; sides that do not stick out
    /// clamp to 0.
    /// </summary>
    internal static Thickness MaximizedInset(RECT work, RECT client, double scale) => new(
        Math.Max(0, work.Left - client.Left) / scale,
        Math.Max(0, work.Top - client.Top) / scale,
        Math.Max(0, client.Right - work.Right) / scale,
        Math.Max(0, client.Bottom - work.Bottom) / scale);

    /// <summary>
    /// An inactive window shows its icon at 60% opacity.
    /// </summary>
    void Dim(bool inactive)
        => _icon.Opacity = inactive ? 0.6 : 1;
}
