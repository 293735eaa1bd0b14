using System.Windows;
using System.Windows.Media;

namespace AlneRio.Foundation;

/// <summary>Where the settings window opens: beside the main window, so both stay in view.</summary>
public static class SettingsPlacement
{
    const double Gap = 12;

    /// <summary>
    /// Puts <paramref name="settings"/> to the right of the open main window, or to its left, when
    /// it fits on that screen; otherwise it opens centred.
    /// </summary>
    public static void Place(Window settings, Window? main)
    {
        if (main is not { IsVisible: true, WindowState: WindowState.Normal })
        {
            settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        // The screen's working area comes in device pixels, the window's position in WPF units.
        var scale = VisualTreeHelper.GetDpi(main);
        var pixels = System.Windows.Forms.Screen.FromHandle(WindowHelpers.Handle(main)).WorkingArea;
        var area = new Rect(pixels.Left / scale.DpiScaleX, pixels.Top / scale.DpiScaleY,
            pixels.Width / scale.DpiScaleX, pixels.Height / scale.DpiScaleY);

        var right = main.Left + main.ActualWidth + Gap;
        var left = main.Left - Gap - settings.Width;
        double? x = right + settings.Width <= area.Right ? right : left >= area.Left ? left : null;
        if (x is null || settings.Height > area.Height)
        {
            // Centred on the main window's screen rather than wherever the pointer is.
            settings.WindowStartupLocation = WindowStartupLocation.Manual;
            settings.Left = area.Left + (area.Width - settings.Width) / 2;
            settings.Top = area.Top + Math.Max(0, (area.Height - settings.Height) / 2);
            return;
        }
        settings.WindowStartupLocation = WindowStartupLocation.Manual;
        settings.Left = x.Value;
        // Level with the main window, moved up as far as needed to keep its bottom on screen.
        settings.Top = Math.Clamp(main.Top, area.Top, area.Bottom - settings.Height);
    }
}
