using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Resources;

namespace AlneRio.Views;

public sealed class AboutView : StackPanel
{
    /// <summary>
    /// Hook the Tools button calls when clicked; while it is null the click does nothing, so
    /// whoever owns the tools view must set it.
    /// </summary>
    public static Action? OpenTools { get; set; }

    public AboutView(bool compact)
    {
        // Compact mode trims only the top margin, 20 instead of 28; the sides and bottom stay the
        // same.
        Margin = new(32, compact ? 20 : 28, 32, 24);

        // ── Header: logo + name + version ─────────────────────────
        var header = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        header.Children.Add(new Image
        {
            Source = AppIcons.Logo,
            Width = compact ? 96 : 112,
            Height = compact ? 96 : 112,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        header.Children.Add(new TextBlock { Text = "Sync", FontSize = compact ? 24 : 28, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) });
        // The version string is the resource template filled with the current build's version.
        var version = Ui.Secondary(string.Format(Strings.About_Version, BuildInfo.Current.Version), 0, 2);
        version.HorizontalAlignment = HorizontalAlignment.Center;
        version.FontSize = 13;
        header.Children.Add(version);
        var tagline = Ui.Secondary(Strings.About_Tagline, 0, 14);
        tagline.TextAlignment = TextAlignment.Center;
        tagline.FontSize = 13;
        tagline.MaxWidth = 340;
        header.Children.Add(tagline);
        Children.Add(header);

        // ── Trust bullets ─────────────────────────────────────────
        var bullets = new StackPanel { Margin = new(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 360 };
        // Each entry pairs an icon-font glyph code with its resource text, so a new bullet needs
        // only one more tuple here.
        foreach (var (icon, text) in new (string Icon, string Text)[] {
            ("\uE8FD", Strings.About_FeaturePlan),
            ("\uE7B8", Strings.About_FeatureMirror),
            ("\uEA18", Strings.About_FeatureSafe),
            ("\uE72E", Strings.About_FeaturePrivate)})
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 3, 0, 3) };
            var glyph = Ui.Icon(icon, 14, "AccentTextFillColorPrimaryBrush");
            // A fixed glyph width keeps every bullet's text starting at the same x, whatever the
            // glyph's natural width.
            glyph.Width = 26;
            line.Children.Add(glyph);
            // MaxWidth 320 plus wrapping keeps long translations inside the 360-wide bullet column
            // next to the 26-wide glyph.
            line.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
            bullets.Children.Add(line);
        }
        Children.Add(bullets);

        // ── Buttons ───────────────────────────────────────────────
        var buttons = Ui.Buttons(
            Ui.Button(Strings.About_Tools, () => OpenTools?.Invoke(), primary: false),
            compact ? null : Ui.Button(Strings.About_Settings, () => SettingsPanelHost.Show(), primary: false)
        );
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        buttons.Margin = new(0, 20, 0, 0);
        Children.Add(buttons);

        // ── Support / website ─────────────────────────────────────
        var links = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 14, 0, 0) };
        links.Children.Add(Link(Strings.About_Support, Website.Page("support")));
        // An empty 18-wide border serves as the gap between the two links.
        links.Children.Add(new Border { Width = 18 });
        links.Children.Add(Link("belsarel.com", Website.Home));
        Children.Add(links);

        var copyright = Ui.Secondary(AppInfo.Copyright, 0, 18);
        copyright.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(copyright);
        var madeIn = Ui.Secondary(Strings.About_MadeIn, 0, 2);
        madeIn.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(madeIn);
        var privacy = Link(Strings.About_PrivacyPolicy, Website.Page("privacy"));
        privacy.HorizontalAlignment = HorizontalAlignment.Center;
        privacy.Margin = new(0, 6, 0, 0);
        Children.Add(privacy);
    }

    /// <summary>
    /// Wraps a Hyperlink in a TextBlock so it can sit in ordinary panels. A Hyperlink outside a
    /// navigation host does not navigate by itself, so RequestNavigate starts the URI through the
    /// shell and marks the event handled to stop further routing.
    /// </summary>
    private static TextBlock Link(string text, Uri target)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = target };
        link.RequestNavigate += (_, e) =>
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        };
        var block = new TextBlock(link) { FontSize = 13 };
        // Gives screen readers the link text as the element's name.
        AutomationProperties.SetName(block, text);
        return block;
    }
}
