using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Licensing;

/// <summary>
/// A notice with a heading, a text and a row of buttons. <see cref="Present"/> returns the clicked button's
/// index, so callers keep the rest of their worded logic. The window style comes from the theme resources.
/// </summary>
public sealed class AlertDialog : Window
{
	/// <summary>
	/// Starts as the cancel index, so closing by the title bar or Escape reports cancel; a click
	/// overwrites it before closing.
	/// </summary>
	private int _result;
	/// <summary>
	/// Continuations run asynchronously so an awaiting caller does not resume inside the Closed
	/// handler.
	/// </summary>
	private readonly TaskCompletionSource<int> _choice = new(
		TaskCreationOptions.RunContinuationsAsynchronously);

	public AlertDialog(string heading, string text, IReadOnlyList<string> buttons, int cancel, int defaultButton = 0)
	{
		// A resource reference, not a fixed style, so a theme swap restyles an open notice.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = "AlneRio";
		SizeToContent = SizeToContent.WidthAndHeight;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		_result = cancel;

		var grid = new Grid { Margin = new Thickness(24, 22, 24, 22) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		grid.Children.Add(new System.Windows.Controls.Image
		{
			Source = AppIcons.Logo,
			Width = 52, Height = 52,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(0, 2, 18, 0)
		});
		var message = new StackPanel { MaxWidth = 420, MinWidth = 280 };
		message.Children.Add(new TextBlock
		{
			Text = heading, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
		});
		message.Children.Add(new TextBlock
		{
			Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
		});
		Grid.SetColumn(message, 1);
		grid.Children.Add(message);

		var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		// Buttons are laid out left to right in list order, and each reports its own position as
		// the result.
		for (var i = 0; i < buttons.Count; i++)
		{
			// A copy per pass, so each click handler reports its own index rather than the loop's
			// final value.
			var index = i;
			var button = new Button
			{
				Content = buttons[i], MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
				IsDefault = i == defaultButton, IsCancel = i == cancel
			};
			// The accent style goes only to a default button that is not also the cancel button,
			// and only when the theme defines it.
			if (i == defaultButton && i != cancel && Application.Current.TryFindResource("AccentButtonStyle") is Style accent)
				button.Style = accent;
			button.Click += (_, _) => { _result = index; Close(); };
			row.Children.Add(button);
		}
		var buttonBar = new Border
		{
			Child = row,
			Padding = new Thickness(24, 16, 24, 16),
			Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
		};

		var layout = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(buttonBar, Dock.Bottom);
		// The bar is added before the grid because with LastChildFill the last child takes the
		// remaining space.
		layout.Children.Add(buttonBar);
		layout.Children.Add(grid);
		Content = layout;
		// Closed fires once; TrySetResult keeps a second completion from throwing.
		Closed += (_, _) => _choice.TrySetResult(_result);
	}

	public Task<int> Choice => _choice.Task;

	/// <summary>Shows the notice centred over the given window when it is visible, otherwise on top of everything.</summary>
	public Task<int> Present(Window? owner = null)
	{
		// An owner that is hidden or minimized would centre or hide the notice wrongly, so it is
		// then shown topmost and in the taskbar instead.
		if (owner is { IsVisible: true })
		{
			Owner = owner;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
		{
			Topmost = true;
			ShowInTaskbar = true;
		}
		Show();
		Activate();
		return Choice;
	}

	public void BringToFront()
	{
		// Show and Activate alone leave a minimized window minimized.
		if (WindowState == WindowState.Minimized)
			WindowState = WindowState.Normal;
		Show();
		Activate();
	}

	/// <summary>The app's active window other than a notice, or null when none is active.</summary>
	public static Window? ActiveWindow() =>
		Application.Current?.Windows.OfType<Window>().FirstOrDefault(window =>
			window.IsActive && window is not AlertDialog);
}
