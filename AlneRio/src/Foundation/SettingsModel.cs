using System;
using System.Windows;
using System.Windows.Media;

// The Settings window's model: the page descriptors and the colour palette.
namespace AlneRio.Foundation;

public sealed record SettingsPage(
    string Id, string Title, string Glyph,
    Func<FrameworkElement> Build,
    // Stretches its content across the window instead of keeping a readable width.
    bool FillsPage = false,
    // Optional controls at the end of the page heading.
    Func<FrameworkElement>? Tools = null,
    // The icon font the glyph is drawn in.
    FontFamily? GlyphFont = null,
    // A colour that marks the page as needing attention.
    string? Attention = null);

public static class SettingsPalette
{
    public const string Background = "SetBackground", Side = "SetSide", Surface = "SetSurface",
        Surface2 = "SetSurface2", Text = "SetText", Text2 = "SetText2", Border = "SetBorder",
        Accent = "SetAccent", OnAccent = "SetOnAccent", Selected = "SetSelected",
        SwitchOff = "SetSwitchOff", AccentText = "SetAccentText";

    /// <summary>
    /// Null keeps the stock palette; when set it replaces Accent, AccentText, OnAccent and
    /// Selected.
    /// </summary>
    public static (Color light, Color dark, Color onLight, Color onDark)? AppAccent { get; set; }
    /// <summary>
    /// Read only while AppAccent is set; without it, accent text uses the accent colour.
    /// </summary>
    public static (Color light, Color dark)? AppAccentText { get; set; }

    static Color? AppColour(string key, bool dark)
    {
        if (AppAccent is not { } a) return null;
        var accent = dark ? a.dark : a.light;
        // Only these four keys follow the app accent. Selected reads Side through ColourOf, and
        // Side gets null here, so that call does not recurse.
        return key switch
        {
            Accent => accent,
            AccentText => AppAccentText is { } text ? (dark ? text.dark : text.light) : accent,
            OnAccent => dark ? a.onDark : a.onLight,
            // The selected colour is the side colour tinted toward the accent.
            Selected => Tint(ColourOf(Side, dark), accent),
            _ => null,
        };
        // Moves 16% of the way toward the accent: under 235, over 0 gives round(197.4) = 197.
        static byte Mix(byte under, byte over) => (byte)Math.Round(under + (over - under) * 0.16);
        static Color Tint(Color side, Color over) =>
            Color.FromRgb(Mix(side.R, over.R), Mix(side.G, over.G), Mix(side.B, over.B));
    }

    // One palette, light and dark, per resource key.
    static readonly (string key, uint stockLight, uint stockDark)[] Colours =
    {
        (Background, 0xFFF5F5F7u, 0xFF1C1C1Eu),   (Side, 0xFFEBEBF0u, 0xFF232325u),
        (Surface, 0xFFFFFFFFu, 0xFF2A2A2Cu),      (Surface2, 0xFFECECF0u, 0xFF38383Au),
        (Text, 0xFF1D1D1Fu, 0xFFF5F5F7u),         (Text2, 0xFF5B5B62u, 0xFFA8A8AEu),
        (Border, 0xFFD8D8DEu, 0xFF424245u),       (Accent, 0xFF0066D6u, 0xFF64B0FFu),
        (AccentText, 0xFF0066D6u, 0xFF64B0FFu),
        (OnAccent, 0xFFFFFFFFu, 0xFF05172Bu),     (Selected, 0xFFC5D6ECu, 0xFF2D3A48u),
        // The switch track when off.
        (SwitchOff, 0xFFA5A5A9u, 0xFF6F6F73u),
    };

    // Library brush keys mapped onto the palette's keys.
    static readonly (string resource, string key)[] Mapped =
    {
        ("TextFillColorPrimaryBrush", Text),
        ("TextFillColorSecondaryBrush", Text2),         ("TextFillColorTertiaryBrush", Text2),
        ("AccentTextFillColorPrimaryBrush", AccentText),
        ("AccentFillColorDefaultBrush", Accent),
        ("DividerStrokeColorDefaultBrush", Border),
        ("CardBackgroundFillColorDefaultBrush", Surface),
        ("CardStrokeColorDefaultBrush", Border),
        ("ControlStrokeColorDefaultBrush", Border),
    };

    public static Color ColourOf(string key, bool dark)
    {
        if (AppColour(key, dark) is { } a) return a;
        foreach (var (c, light, night) in Colours)
            if (c == key) return FromArgb(dark ? night : light);
        // An unknown key throws rather than falling back to a colour.
        throw new ArgumentException(key);
    }

    public static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var (key, light, night) in Colours)
        {
            // Each call stores new frozen brushes for every key, so Apply can run again to switch
            // modes.
            var brush = new SolidColorBrush(AppColour(key, dark) ?? FromArgb(dark ? night : light));
            brush.Freeze();
            resources[key] = brush;
        }
        // Must follow the loop above: each library key gets the same brush just stored under its
        // palette key.
        foreach (var (resource, key) in Mapped) resources[resource] = resources[key];
    }

    /// <summary>
    /// The top byte is alpha: 0x80102030 gives A 0x80, R 0x10, G 0x20, B 0x30.
    /// </summary>
    static Color FromArgb(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
