using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace AlneRio.Foundation;

/// <summary>
/// Whether a window is closing or closed. WPF keeps both states in private fields only, and a
/// window that is closing throws when it is shown or closed again, so callers check first. The
/// closing check's <c>fields</c> scenario confirms the fields are still there under these names.
/// </summary>
public static class WindowClosing
{
    /// <summary>
    /// Null when a WPF version renames them; IsClosingOrClosed then reads false.
    /// </summary>
    static readonly FieldInfo? IsClosing = typeof(Window).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo? Disposed = typeof(Window).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance);

    public static bool Supported => IsClosing is not null && Disposed is not null;

    /// <summary>True from the start of Closing until a cancel, and for good once the window has closed.</summary>
    public static bool IsClosingOrClosed(this Window window) =>
        Supported && (IsClosing!.GetValue(window) is true || IsClosedField(window));

    /// <summary>
    /// Runs the action once the window is no longer in the middle of closing: it either closed or
    /// its close was cancelled. A window that is not closing runs it at once.
    /// </summary>
    public static void WhenSettled(this Window window, Action action)
    {
        if (!Settling(window))
        {
            action();
            return;
        }
        // Neither a cancelled close nor the end of one raises an event the caller could wait on
        // both ways, and a prompt inside Closing keeps the dispatcher running in a nested frame,
        // so the state is looked at again on a short timer.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            if (Settling(window)) return;
            timer.Stop();
            action();
        };
        timer.Start();
    }

    /// <summary>Closes the window unless it is already closing or closed, where Close would throw.</summary>
    public static void CloseSafely(this Window window)
    {
        if (!window.IsClosingOrClosed()) window.Close();
    }

    static bool IsClosedField(Window window) => Disposed!.GetValue(window) is true;

    static bool Settling(Window window) => window.IsClosingOrClosed() && !IsClosedField(window);
}
