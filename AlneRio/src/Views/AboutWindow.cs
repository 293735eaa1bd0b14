using System.Windows;
using System.Windows.Controls;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Views;

/// <summary>The About panel in a window of its own. One instance per process.</summary>
public sealed class AboutWindow : Window
{
    static AboutWindow? s_shared;

    /// <summary>Opens the About window, or brings the open one forward.</summary>
    public static void ShowSingle()
    {
        if (App.IsQuitting) return;
        // A window that is still closing can't be shown again; once it has settled, the slot is
        // cleared unless a newer window holds it, and the call is made again.
        if (s_shared is { } fading && fading.IsClosingOrClosed())
        {
            fading.WhenSettled(() =>
            {
                if (ReferenceEquals(s_shared, fading) && fading.IsClosingOrClosed()) s_shared = null;
                ShowSingle();
            });
            return;
        }
        (s_shared ??= new AboutWindow()).Present();
    }

    AboutWindow()
    {
        // Implicit styles keyed on Window do not reach subclasses, so the app's style is looked up.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.About_WindowTitle;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        // Kept inside the work area; a shorter screen scrolls the panel instead.
        MaxHeight = SystemParameters.WorkArea.Height - 40;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new ScrollViewer { Content = new AboutView(compact: false), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        // A window that closes late must not clear a newer window from the slot.
        Closed += (_, _) => { if (ReferenceEquals(s_shared, this)) s_shared = null; };
    }
}
