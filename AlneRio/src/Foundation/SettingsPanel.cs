using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AlneRio.Foundation;

/// <summary>
/// The shared settings panel: a sidebar listing the pages, and the selected page beside it,
/// coloured by <see cref="SettingsPalette"/>'s keys.
/// </summary>
public sealed class SettingsPanel : UserControl
{
    /// Sidebar width, and the widest a page's content grows unless it fills the page.
    const double SidebarWidth = 220, ReadableWidth = 640;

    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    readonly IReadOnlyList<SettingsPage> _pages;
    // A page is built when first selected and kept, so it keeps its state and scroll position.
    readonly FrameworkElement?[] _built;
    readonly ListBox _sections = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly Border _host = new();

    /// <summary>Raised by the close button; the window that hosts the panel closes itself.</summary>
    public event Action? CloseRequested;

    public SettingsPanel(IReadOnlyList<SettingsPage> pages, string closeText, FrameworkElement footer,
        ImageSource? icon, string appName, string version)
    {
        _pages = pages;
        _built = new FrameworkElement?[pages.Count];
        SetResourceReference(ForegroundProperty, SettingsPalette.Text);

        // Top of the sidebar: the app's mark, name and version.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 16, 12, 12) };
        if (icon is not null)
            header.Children.Add(new Image { Source = icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) });
        header.Children.Add(new TextBlock { Text = appName, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) });
        var versionText = new TextBlock { Text = version };
        versionText.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);
        header.Children.Add(versionText);
        // Read out as one name rather than as its separate parts.
        AutomationProperties.SetName(header, $"{appName} {version}");

        _sections.ItemContainerStyle = (Style)System.Windows.Markup.XamlReader.Parse(ItemStyle);
        ScrollViewer.SetHorizontalScrollBarVisibility(_sections, ScrollBarVisibility.Disabled);
        foreach (var page in pages) _sections.Items.Add(Entry(page));
        _sections.SelectionChanged += (_, _) => Show(_sections.SelectedIndex);

        var close = new Button { Content = closeText, Margin = new Thickness(12, 8, 12, 16) };
        close.Click += (_, _) => CloseRequested?.Invoke();
        var foot = new Border { Child = footer, Margin = new Thickness(18, 8, 12, 0) };

        var sidebar = new DockPanel { Width = SidebarWidth };
        sidebar.SetResourceReference(Panel.BackgroundProperty, SettingsPalette.Side);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(foot, Dock.Bottom);
        sidebar.Children.Add(header);
        sidebar.Children.Add(close);
        sidebar.Children.Add(foot);
        sidebar.Children.Add(_sections);

        _host.SetResourceReference(Border.BackgroundProperty, SettingsPalette.Background);
        var body = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        body.Children.Add(sidebar);
        body.Children.Add(_host);
        Content = body;
    }

    /// <summary>Shows the page with this id, building it if it is the first time.</summary>
    public void Select(string pageId)
    {
        for (var i = 0; i < _pages.Count; i++)
            if (_pages[i].Id == pageId) _sections.SelectedIndex = i;
    }

    /// <summary>Moves keyboard focus to the selected page's entry in the sidebar.</summary>
    public void FocusSections()
    {
        if (_sections.SelectedItem is ListBoxItem entry) Keyboard.Focus(entry);
    }

    void Show(int index) => _host.Child = _built[index] ??= View(_pages[index]);

    /// <summary>A sidebar entry: the glyph, the title and, when the page asks for attention, a dot.</summary>
    static ListBoxItem Entry(SettingsPage page)
    {
        var glyph = new TextBlock
        {
            Text = page.Glyph, FontFamily = page.GlyphFont ?? IconFont, FontSize = 16,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // A dock panel, not a stack, gives the title a width to trim a long name to.
        var label = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        label.Children.Add(glyph);
        if (page.Attention is { } attention)
        {
            // Attention names the brush the dot takes, like the palette's own keys.
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(Shape.FillProperty, attention);
            DockPanel.SetDock(dot, Dock.Right);
            label.Children.Add(dot);
        }
        label.Children.Add(new TextBlock { Text = page.Title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        var entry = new ListBoxItem { Content = label };
        AutomationProperties.SetName(entry, page.Title);
        return entry;
    }

    /// <summary>A page: its title as a heading, with its tools at the end, above its content, scrolling.</summary>
    static FrameworkElement View(SettingsPage page)
    {
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (page.Tools?.Invoke() is { } tools)
        {
            DockPanel.SetDock(tools, Dock.Right);
            heading.Children.Add(tools);
        }
        heading.Children.Add(new TextBlock
        {
            Text = page.Title, FontSize = 28, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });

        var stack = new StackPanel
        {
            Margin = new Thickness(32, 20, 32, 32),
            MaxWidth = page.FillsPage ? double.PositiveInfinity : ReadableWidth,
            HorizontalAlignment = page.FillsPage ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
        stack.Children.Add(heading);
        stack.Children.Add(page.Build());
        return new ScrollViewer
        {
            Content = stack, Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    // The stock item draws the system's selection colours; this one takes the palette's.
    const string ItemStyle =
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ListBoxItem\">" +
        "<Setter Property=\"Margin\" Value=\"8,1\"/><Setter Property=\"Padding\" Value=\"10,8\"/>" +
        "<Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListBoxItem\">" +
        "<Border x:Name=\"Back\" Background=\"Transparent\" CornerRadius=\"6\" Padding=\"{TemplateBinding Padding}\">" +
        "<ContentPresenter/></Border><ControlTemplate.Triggers>" +
        "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Back\" Property=\"Background\" Value=\"{DynamicResource SetSurface2}\"/></Trigger>" +
        "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Back\" Property=\"Background\" Value=\"{DynamicResource SetSelected}\"/></Trigger>" +
        "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
}
