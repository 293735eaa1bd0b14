/*
 * Supplies the product site's addresses, localized through a culture folder, and a button styled
 * as a plain link that opens a culture-specific support page. CoffeeLink keeps keyboard activation
 * from Button but swaps in a bare template, an accent-coloured mug icon and hover underlining. Its
 * automation peer reports it as a hyperlink. The address is computed from the current UI culture
 * each time it is read, and clicking passes it to a replaceable open action that defaults to the
 * default browser.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AlneRio.Licensing;
using AlneRio.Resources;
using Media = System.Windows.Media;

namespace AlneRio.Views;

public static class Website
{
    public static readonly Uri Home = new("https://belsarel.com/sync");

    public static string? Folder(System.Globalization.CultureInfo culture) => BelsarelSite.Folder(culture);

    /// <summary>
    /// When the culture has a folder, for instance "de", the path becomes de/sync/page. With a null
    /// folder it is sync/page directly under the site root.
    /// </summary>
    public static Uri Page(string page) => new($"https://belsarel.com/{(Folder(System.Globalization.CultureInfo.CurrentUICulture) is { } folder ? folder + "/" : "")}sync/{page}");
}

/// <summary>
/// The support link rendered the way About's other links look: plain coloured text with an
/// underline on hover and a hand cursor.
/// </summary>
internal sealed class CoffeeLink : Button
{
    /// <summary>
    /// Each thread parses the template once and reuses it, since WPF objects belong to the thread
    /// that created them.
    /// </summary>
    [ThreadStatic]
    private static ControlTemplate? s_template;

    /// <summary>
    /// Freezing makes the shared geometry read-only, so link instances created on any thread can
    /// use it.
    /// </summary>
    private static readonly Media.Geometry Mug = Freeze(Media.Geometry.Parse("M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6 M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z"));

    private readonly TextBlock _text;

    public static string Address => BelsarelSite.CoffeeUrl(System.Globalization.CultureInfo.CurrentUICulture);

    /// <summary>
    /// Defaults to opening the address in the default browser; an object initializer can substitute
    /// another action.
    /// </summary>
    internal Action<string> Open { get; init; } = address => ThisPC.Open(new Uri(address));

    public CoffeeLink()
    {
        // A transparent border, rather than no background, keeps the whole padded area clickable
        // while dropping all button chrome.
        Template = s_template ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter VerticalAlignment=\"Center\"/></Border></ControlTemplate>");
        Cursor = System.Windows.Input.Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new(0, 2, 0, 2);

        var icon = new System.Windows.Shapes.Path
        {
            Data = Mug,
            StrokeThickness = 1.7,
            Stretch = Media.Stretch.None,
            StrokeStartLineCap = Media.PenLineCap.Round,
            StrokeEndLineCap = Media.PenLineCap.Round,
            StrokeLineJoin = Media.PenLineJoin.Round
        };
        icon.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "AccentTextFillColorPrimaryBrush");
        var iconBox = new Viewbox { Width = 16, Height = 16, Margin = new(0, 0, 8, 0) };
        // The path is drawn in 24-unit coordinates on the canvas, and the 16-pixel Viewbox scales
        // the whole canvas down.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(icon);
        iconBox.Child = canvas;

        _text = new() { Text = Strings.Settings_BuyCoffee, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");

        var row = new DockPanel();
        DockPanel.SetDock(iconBox, Dock.Left);
        row.Children.Add(iconBox);
        row.Children.Add(_text);
        Content = row;

        // The tooltip reads Address at construction, while Click reads it again at click time.
        ToolTip = Address;
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        // The underline appears only while the pointer is over the control, like the hover effect
        // on the About links.
        MouseEnter += (_, _) => _text.TextDecorations = System.Windows.TextDecorations.Underline;
        MouseLeave += (_, _) => _text.TextDecorations = null;
        Click += (_, _) => Open(Address);
    }

    private static Media.Geometry Freeze(Media.Geometry geometry) { geometry.Freeze(); return geometry; }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new LinkPeer(this);

    /// <summary>Announce as a hyperlink, not a button — the control is a button only so
    /// assistive technology hears "Hyperlink" while still being keyboard-activatable.</summary>
    private sealed class LinkPeer(System.Windows.Controls.Button owner) : System.Windows.Automation.Peers.ButtonAutomationPeer(owner)
    {
        /// <summary>
        /// Both overrides make assistive technology report a hyperlink, while invoking it still
        /// goes through the button peer's click.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Hyperlink;
        protected override string GetClassNameCore() => "Hyperlink";
    }
}
