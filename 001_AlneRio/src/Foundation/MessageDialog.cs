using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlneRio.Resources;

namespace AlneRio.Foundation;

/// <summary>
/// The app's message box: a heading, a text and a row of worded buttons, in the app's theme.
/// A question is a value first, so its wording can be checked without opening a window, and
/// <see cref="Show(Window?, MessageDialog, MessageBoxImage)"/> puts it on screen.
/// </summary>
public sealed record MessageDialog(string Title, string Text, MessageBoxImage Icon,
    // The result of the button Enter presses, and the result of Escape and of the title bar's close.
    MessageBoxResult DefaultResult, MessageBoxResult CancelResult,
    IReadOnlyList<(string Label, MessageBoxResult Result)> Buttons)
{
    /// <summary>
    /// When set, answers every dialog in place of the user, with the owner and the question: the
    /// closing check acts from inside a prompt this way.
    /// </summary>
    public static Func<Window?, MessageDialog, MessageBoxResult>? Answer { get; set; }

    public static MessageDialog Question(string title, string text, MessageBoxImage icon, MessageBoxResult defaultResult,
        MessageBoxResult cancelResult, (string Label, MessageBoxResult Result)[] buttons) =>
        new(title, text, icon, defaultResult, cancelResult, buttons);

    /// <summary>MessageBox.Show's shape, with the buttons worded in the app's language.</summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button,
        MessageBoxImage icon, MessageBoxResult defaultResult)
    {
        var ok = (Strings.Dialog_OK, MessageBoxResult.OK);
        var yes = (Strings.Dialog_Yes, MessageBoxResult.Yes);
        var no = (Strings.Dialog_No, MessageBoxResult.No);
        var cancel = (Strings.Dialog_Cancel, MessageBoxResult.Cancel);
        (string, MessageBoxResult)[] buttons = button switch
        {
            MessageBoxButton.OKCancel => [ok, cancel],
            MessageBoxButton.YesNo => [yes, no],
            MessageBoxButton.YesNoCancel => [yes, no, cancel],
            _ => [ok],
        };
        return Ask(owner, caption, text, icon, defaultResult, buttons);
    }

    /// <summary>Asks with the given buttons, in order. Escape gives Cancel or No where one is offered, else the last button.</summary>
    public static MessageBoxResult Ask(Window? owner, string title, string text, MessageBoxImage icon,
        MessageBoxResult defaultResult, params (string Label, MessageBoxResult Result)[] buttons)
    {
        var results = buttons.Select(b => b.Result).ToList();
        var cancel = results.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
            : results.Contains(MessageBoxResult.No) ? MessageBoxResult.No
            : results.LastOrDefault();
        return Show(owner, Question(title, text, icon, defaultResult, cancel, buttons), icon);
    }

    /// <summary>Shows the question modally, with the given icon, and returns the chosen button's result.</summary>
    public static MessageBoxResult Show(Window? owner, MessageDialog dialog, MessageBoxImage icon)
    {
        if (Answer is { } answer) return answer(owner, dialog);
        var prompt = new Prompt(dialog, icon);
        // A hidden, minimized or closing owner would hide or misplace the prompt, so it then
        // stands alone, on top and in the taskbar.
        if (owner is { IsVisible: true } && owner.WindowState != WindowState.Minimized && !owner.IsClosingOrClosed())
        {
            prompt.Owner = owner;
            prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            prompt.Topmost = true;
            prompt.ShowInTaskbar = true;
        }
        prompt.ShowDialog();
        return prompt.Result;
    }

    /// <summary>The window itself, laid out like the update notices.</summary>
    sealed class Prompt : Window
    {
        public MessageBoxResult Result { get; private set; }

        public Prompt(MessageDialog dialog, MessageBoxImage icon)
        {
            SetResourceReference(StyleProperty, typeof(Window));
            Title = "AlneRio";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Stays unless a button is clicked, so Escape and the title bar's close both cancel.
            Result = dialog.CancelResult;
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };

            var grid = new Grid { Margin = new Thickness(24, 22, 24, 22) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            if (Glyph(icon) is (var glyph, var brush))
            {
                var mark = new TextBlock { Text = glyph, FontSize = 28, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 18, 0) };
                mark.SetResourceReference(StyleProperty, "Icon");
                mark.SetResourceReference(TextBlock.ForegroundProperty, brush);
                grid.Children.Add(mark);
            }
            var message = new StackPanel { MaxWidth = 420, MinWidth = 280 };
            message.Children.Add(new TextBlock { Text = dialog.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (dialog.Text.Length > 0)
                message.Children.Add(new TextBlock { Text = dialog.Text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            Grid.SetColumn(message, 1);
            grid.Children.Add(message);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // With no button matching the default result, Enter presses the first.
            var preferred = dialog.Buttons.Any(b => b.Result == dialog.DefaultResult) ? dialog.DefaultResult : dialog.Buttons.FirstOrDefault().Result;
            foreach (var (label, result) in dialog.Buttons)
            {
                var button = new Button { Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsDefault = result == preferred };
                // The accent marks the suggested action, never the way out.
                if (result == preferred && result != dialog.CancelResult)
                    button.SetResourceReference(StyleProperty, "AccentButtonStyle");
                button.Click += (_, _) => { Result = result; Close(); };
                row.Children.Add(button);
            }
            var buttonBar = new Border
            {
                Child = row,
                Padding = new Thickness(24, 16, 24, 16),
                Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
            };

            var layout = new DockPanel();
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            layout.Children.Add(buttonBar);
            layout.Children.Add(grid);
            Content = layout;
        }

        static (string Glyph, string BrushKey)? Glyph(MessageBoxImage icon) => icon switch
        {
            MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
            MessageBoxImage.Error => ("\uEA39", "SystemFillColorCriticalBrush"),
            MessageBoxImage.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
            MessageBoxImage.Information => ("\uE946", "AccentTextFillColorPrimaryBrush"),
            _ => null,
        };
    }
}
