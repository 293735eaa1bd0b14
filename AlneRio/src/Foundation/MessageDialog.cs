using System.Windows;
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

    /// <summary>
    /// Shows the question modally as the app's notice (<see cref="Licensing.AlertDialog"/>), which
    /// carries the app's mark in place of the icon, and returns the chosen button's result.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, MessageDialog dialog, MessageBoxImage icon)
    {
        if (Answer is { } answer) return answer(owner, dialog);
        var results = dialog.Buttons.Select(b => b.Result).ToList();
        var prompt = new Licensing.AlertDialog(dialog.Title, dialog.Text, dialog.Buttons.Select(b => b.Label).ToList(),
            results.IndexOf(dialog.CancelResult), Math.Max(0, results.IndexOf(dialog.DefaultResult)));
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
        // The title bar's close reports the cancel index, or -1 where the cancel result has no button.
        return prompt.Choice.Result is var index && index >= 0 ? results[index] : dialog.CancelResult;
    }
}
