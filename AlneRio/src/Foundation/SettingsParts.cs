using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlneRio.Foundation;

/// <summary>
/// The pieces a <see cref="SettingsPanel"/> page is made of, coloured by
/// <see cref="SettingsPalette"/>'s keys so they follow the panel's light and dark look.
/// </summary>
public static class SettingsParts
{
    /// <summary>A page's blocks, top to bottom. Null blocks are left out, so optional sections can be passed inline.</summary>
    public static StackPanel Page(params UIElement?[] blocks)
    {
        var page = new StackPanel();
        foreach (var block in blocks)
            if (block is not null) page.Children.Add(block);
        return page;
    }

    /// <summary>A plain button in the theme's own button style.</summary>
    public static Button Button(string text, Action click) => Views.Ui.Button(text, click);

    /// <summary>
    /// A line of a links group: accent text, underlined on hover. The hand cursor marks a link that
    /// leaves the app; a line that opens something inside it goes without.
    /// </summary>
    public static UIElement LinkLine(string text, Action open, string? tip = null, bool hand = true)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.AccentText);
        // A button keeps the line reachable and clickable from the keyboard; the template drops its
        // chrome, and the transparent background keeps the whole padded line hit-testable.
        var line = new Button
        {
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
                "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter/></Border></ControlTemplate>"),
            Content = label,
            Padding = new Thickness(0, 6, 0, 6),
            ToolTip = tip,
            Cursor = hand ? Cursors.Hand : null,
        };
        AutomationProperties.SetName(line, text);
        line.MouseEnter += (_, _) => label.TextDecorations = TextDecorations.Underline;
        line.MouseLeave += (_, _) => label.TextDecorations = null;
        line.Click += (_, _) => open();
        return line;
    }

    /// <summary>An inline link in running text.</summary>
    public static UIElement Link(string text, Action open, string tip)
    {
        var link = new Hyperlink(new Run(text)) { ToolTip = tip };
        link.SetResourceReference(TextElement.ForegroundProperty, SettingsPalette.AccentText);
        link.Click += (_, _) => open();
        var block = new TextBlock(link) { TextWrapping = TextWrapping.Wrap };
        // Screen readers get the visible link text as the element name.
        AutomationProperties.SetName(block, text);
        return block;
    }

    /// <summary>Secondary, muted text that wraps.</summary>
    public static TextBlock Sub(string text)
    {
        var block = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);
        return block;
    }

    /// <summary>A heading over a card that holds the given rows.</summary>
    public static UIElement Group(string title, params UIElement[] rows)
    {
        var content = new StackPanel();
        foreach (var row in rows) content.Children.Add(row);
        var card = new Border
        {
            Child = content,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 6, 16, 6),
        };
        card.SetResourceReference(Border.BackgroundProperty, SettingsPalette.Surface);
        card.SetResourceReference(Border.BorderBrushProperty, SettingsPalette.Border);

        var group = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        group.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
        });
        group.Children.Add(card);
        return group;
    }

    /// <summary>An About page: the logo beside the name, version and tagline, then the groups below.</summary>
    public static StackPanel About(ImageSource? icon, string name, string version, string tagline,
        params UIElement[] groups)
    {
        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = name, FontSize = 20, FontWeight = FontWeights.SemiBold });
        title.Children.Add(Sub(version));
        var line = Sub(tagline);
        line.Margin = new Thickness(0, 4, 0, 0);
        title.Children.Add(line);

        var header = new DockPanel();
        // Without a logo the text starts at the page's edge.
        if (icon is not null)
        {
            var logo = new Image { Source = icon, Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0) };
            DockPanel.SetDock(logo, Dock.Left);
            header.Children.Add(logo);
        }
        header.Children.Add(title);

        var page = Page(header);
        foreach (var group in groups) page.Children.Add(group);
        return page;
    }
}
