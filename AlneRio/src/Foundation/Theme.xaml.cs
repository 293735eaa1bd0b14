using System.Windows;

namespace AlneRio.Foundation;

/// <summary>The app's styles and brushes (Theme.xaml), and the one call that puts them in place.</summary>
public partial class Theme : ResourceDictionary
{
    public Theme() => InitializeComponent();

    /// <summary>
    /// Called once by the start, before any window: merges the theme into the application's
    /// resources, colours it with the settings palette in the Windows app theme, and installs the
    /// menu and scrollbar behaviours every window shares.
    /// </summary>
    public static void Install()
    {
        var resources = Application.Current.Resources;
        resources.MergedDictionaries.Add(new Theme());
        SettingsPalette.Apply(resources, WindowHelpers.IsDarkTheme);
        // The two layer fills have a place in the palette but not in its own table of library keys.
        resources["LayerFillColorDefaultBrush"] = resources[SettingsPalette.Surface];
        resources["ControlFillColorDefaultBrush"] = resources[SettingsPalette.Surface2];
        MenuPlacement.UseStandardAlignment();
        ScrollRoom.Install();
    }
}
