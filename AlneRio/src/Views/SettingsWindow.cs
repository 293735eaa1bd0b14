using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Views;

/// <summary>The settings window. One instance per process wins.</summary>
public sealed class SettingsWindow : Window
{
    /// Opening size and size floor.
    public const double StartWidth = 880, StartHeight = 640, MinimumWidth = 720, MinimumHeight = 420;

    static SettingsWindow? s_shared;
    readonly SettingsPanel _panel;

    /// Opens one settings surface and focuses it — never a second icon.
    public static void ShowSingle(SettingsSection? section = null)
    {
        if (App.IsQuitting) return;

        // A window that is still closing can't be shown again: wait until it
        // has settled, then open anew.
        if (s_shared is { } fading && fading.IsClosingOrClosed())
        {
            // The window is reopened once the closing one has settled, not here.
            fading.WhenSettled(() =>
            {
                // Drop the reference only if the closing window still holds it.
                if (ReferenceEquals(s_shared, fading) && fading.IsClosingOrClosed())
                    s_shared = null;
                // With the slot cleared, this call builds a fresh window. If another window holds
                // the slot, that one is shown instead.
                ShowSingle(section);
            });
            return;
        }

        if (s_shared is null)
        {
            s_shared = new SettingsWindow();
            SettingsPlacement.Place(s_shared, MainWindow.IsOpen ? MainWindow.Shared : null);
        }
        // With no section given, a window that is already open keeps its current page.
        if (section is { } focus) s_shared.Select(focus);
        s_shared.Present();
        // Queued at Input priority, so focus is set after pending layout and render work.
        s_shared._panel.Dispatcher.BeginInvoke(s_shared._panel.FocusSections,
            System.Windows.Threading.DispatcherPriority.Input);
    }

    internal static SettingsWindow? Current => s_shared;

    /// <summary>
    /// This instance is never stored in s_shared, so Current and IsOpen ignore it.
    /// </summary>
    internal static SettingsWindow ForTests() => new();

    /// <summary>
    /// A window that is hidden or closing counts as not open, even while it is still referenced.
    /// </summary>
    public static bool IsOpen => s_shared is { } shared && shared.IsVisible && !shared.IsClosingOrClosed();

    SettingsWindow()
    {
        // A resource reference lets a theme swap restyle the window.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Settings_WindowTitle;
        Width = StartWidth;
        Height = StartHeight;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;

        _panel = SettingsPanelHost.CreatePanel(this);
        _panel.CloseRequested += () => this.CloseSafely();
        KeyboardNavigation.SetTabNavigation(_panel, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(_panel, KeyboardNavigationMode.Cycle);
        Content = _panel;
        InputBindings.Add(new KeyBinding(new Command(() => this.CloseSafely()), Key.W, ModifierKeys.Control));

        // A value typed without focus having left still counts.
        Closing += (_, _) => (Keyboard.FocusedElement as TextBox)
            ?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // A window that closes late must not clear a newer window from the slot.
        Closed += (_, _) => { if (ReferenceEquals(s_shared, this)) s_shared = null; };
        Select(SettingsSection.General);
    }

    internal void Select(SettingsSection section) => _panel.Select(section.ToString());
    internal SettingsPanel Panel => _panel;

    sealed class Command(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event is never raised and the accessors can be empty.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
