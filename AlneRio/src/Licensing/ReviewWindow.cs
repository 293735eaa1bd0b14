using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AlneRio.Foundation;
using AlneRio.Resources;
using AlneRio.Views;

namespace AlneRio.Licensing;

/// <summary>
/// The in-app review: a rating, a name and a text, sent under this installation's ID through
/// <see cref="LicenseApp.Reviews"/>. What is written is kept as a draft until it is sent, so
/// closing the window loses nothing. One window per process; the tray and More menus and the
/// settings section open it.
/// </summary>
internal sealed class ReviewWindow : Window
{
	/// <summary>The length a review's text may take, as the limits line under it says.</summary>
	internal const int MinimumText = 20, MaximumText = 1000;

	private const string FilledStar = "\uE735";

	private static ReviewWindow? s_open;

	private readonly Button[] _stars = new Button[5];
	private readonly TextBox _name = new();
	private readonly TextBox _text = new()
	{
		AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 140, MaxLength = MaximumText,
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto
	};
	private readonly TextBlock _ratingError = Error(Strings.Review_ErrorRating);
	private readonly TextBlock _nameError = Error(Strings.Review_ErrorName);
	private readonly TextBlock _textError = Error(Strings.Review_ErrorText);
	/// <summary>A refusal of no field this form has, or a send that failed.</summary>
	private readonly TextBlock _otherError = Error("");
	private readonly Button _send;
	private int _rating;

	private static Reviewer Reviews => LicenseApp.Reviews!;

	/// <summary>The tray and More menus' entry; greyed once a review from this PC was taken.</summary>
	public static (string Title, Action Action, bool Enabled) MenuCommand() =>
		(Strings.Review_Write, ShowSingle, !Reviews.Sent);

	/// <summary>The review row of the settings page: it opens the form, or says a review was sent.</summary>
	public static FrameworkElement SettingsSection()
	{
		var sent = Reviews.Sent;
		var stack = new StackPanel();
		stack.Children.Add(Ui.Header(Strings.Review_WindowTitle));
		stack.Children.Add(Ui.Card(Ui.Row(Strings.Review_Heading,
			sent ? Strings.Review_AlreadyText : Strings.Review_SettingsDetail,
			sent ? Ui.Secondary(Strings.Review_Sent) : Ui.Button(Strings.Review_Write, ShowSingle))));
		return stack;
	}

	/// <summary>Opens the form, or brings the open one to the front.</summary>
	public static void ShowSingle()
	{
		// Nothing opens while the app quits.
		if (App.IsQuitting) return;
		(s_open ??= new ReviewWindow()).Present();
	}

	private ReviewWindow()
	{
		// A resource reference, not a fixed style, so a theme swap restyles the open window.
		SetResourceReference(StyleProperty, typeof(Window));
		Title = Strings.Review_WindowTitle;
		Width = 520;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.CanMinimize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		_send = Ui.Button(Strings.Review_Send, Send, primary: true);
		Content = Reviews.Sent ? Done(Strings.Review_WindowTitle, Strings.Review_AlreadyText) : Form();
		if (Reviews.Draft is { } draft)
		{
			_rating = draft.Rating;
			_name.Text = draft.Name;
			_text.Text = draft.Text;
		}
		ShowStars();
		Closed += (_, _) => { if (ReferenceEquals(s_open, this)) s_open = null; };
	}

	/// <summary>Keeps what is written, unless it has been sent meanwhile.</summary>
	protected override void OnClosing(CancelEventArgs e)
	{
		if (!Reviews.Sent) Reviews.Draft = Current();
		base.OnClosing(e);
	}

	private FrameworkElement Form()
	{
		var stars = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		for (var i = 0; i < _stars.Length; i++)
		{
			// A copy per pass, so each star sets its own rating.
			var rating = i + 1;
			var star = _stars[i] = new Button { Content = Ui.Icon(Ui.GlyphReview, 20) };
			star.SetResourceReference(StyleProperty, "GlyphButton");
			AutomationProperties.SetName(star, rating.ToString(CultureInfo.CurrentCulture));
			star.Click += (_, _) => { _rating = rating; ShowStars(); };
			stars.Children.Add(star);
		}
		AutomationProperties.SetName(_name, Strings.Review_Name);
		AutomationProperties.SetName(_text, Strings.Review_Text);

		var form = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
		form.Children.Add(Ui.Title(Strings.Review_Heading));
		form.Children.Add(Ui.Secondary(Strings.Review_Note, 0, 6));
		form.Children.Add(Ui.Header(Strings.Review_Rating));
		form.Children.Add(stars);
		form.Children.Add(_ratingError);
		form.Children.Add(Ui.Header(Strings.Review_Name));
		form.Children.Add(_name);
		form.Children.Add(_nameError);
		form.Children.Add(Ui.Header(Strings.Review_Text));
		form.Children.Add(_text);
		form.Children.Add(Ui.Footer(string.Format(CultureInfo.CurrentCulture, Strings.Review_TextLimits, MinimumText, MaximumText)));
		form.Children.Add(_textError);
		form.Children.Add(_otherError);
		var buttons = Ui.Buttons(_send);
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		buttons.Margin = new Thickness(0, 20, 0, 0);
		form.Children.Add(buttons);
		return form;
	}

	/// <summary>What the window says once the review is taken, or when one was taken before.</summary>
	private FrameworkElement Done(string title, string text)
	{
		var done = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
		done.Children.Add(Ui.Title(title));
		var words = Ui.Text(text);
		words.Margin = new Thickness(0, 8, 0, 0);
		done.Children.Add(words);
		var buttons = Ui.Buttons(Ui.Button(Strings.Common_Close, Close, primary: true));
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		buttons.Margin = new Thickness(0, 20, 0, 0);
		done.Children.Add(buttons);
		return done;
	}

	private ReviewDraft Current() => new(_rating, _name.Text, _text.Text);

	private async void Send()
	{
		var review = Current();
		// Kept before the send, so a failed one loses nothing either.
		Reviews.Draft = review;
		ShowError(null);
		if (Missing(review) is { } missing)
		{
			ShowError(missing);
			return;
		}
		_send.IsEnabled = false;
		_send.Content = Strings.Review_Sending;
		ReviewField? refused;
		try { refused = await Reviews.SendAsync(review); }
		catch (Exception)
		{
			// Offline, a server error, or no installation ID to send under: the draft stays for a
			// later try.
			_otherError.Text = Strings.Review_ErrorTryLater;
			_otherError.Visibility = Visibility.Visible;
			return;
		}
		finally
		{
			_send.IsEnabled = true;
			_send.Content = Strings.Review_Send;
		}
		if (refused is { } field)
			ShowError(field);
		else
			Content = Done(Strings.Review_ThanksTitle, Strings.Review_ThanksText);
	}

	/// <summary>The first field the form itself can tell is not ready; the server judges the rest.</summary>
	private static ReviewField? Missing(ReviewDraft review) =>
		review.Rating is < 1 or > 5 ? ReviewField.Rating
		: string.IsNullOrWhiteSpace(review.Name) ? ReviewField.Name
		: review.Text.Trim().Length < MinimumText ? ReviewField.Text
		: null;

	/// <summary>Shows the error under the given field, hiding the others; null hides them all.</summary>
	private void ShowError(ReviewField? field)
	{
		_otherError.Text = Strings.Review_ErrorField;
		foreach (var (error, shown) in new[] { (_ratingError, ReviewField.Rating), (_nameError, ReviewField.Name), (_textError, ReviewField.Text), (_otherError, ReviewField.Other) })
			error.Visibility = field == shown ? Visibility.Visible : Visibility.Collapsed;
		// The field in error takes the focus, so it can be mended at once.
		(field switch { ReviewField.Rating => _stars[0], ReviewField.Name => _name, ReviewField.Text => (UIElement)_text, _ => null })?.Focus();
	}

	private void ShowStars()
	{
		for (var i = 0; i < _stars.Length; i++)
			if (_stars[i]?.Content is TextBlock glyph)
				glyph.Text = i < _rating ? FilledStar : Ui.GlyphReview;
	}

	private static TextBlock Error(string text)
	{
		var error = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 0), Visibility = Visibility.Collapsed };
		error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
		return error;
	}
}
