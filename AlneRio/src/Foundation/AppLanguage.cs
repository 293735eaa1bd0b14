using System.Globalization;

namespace AlneRio.Foundation;

/// <summary>The languages this build ships, and the one it shows.</summary>
public static class AppLanguage
{
    /// <summary>Each language's code and its name in that language. Only English ships: there are no satellite resources.</summary>
    public static IReadOnlyList<(string Code, string NativeName)> Languages { get; } = [("en", "English")];

    /// <summary>The language in effect: the chosen one once <see cref="Apply"/> ran, else Windows' own.</summary>
    public static string Code => CultureInfo.CurrentUICulture.Name;

    /// <summary>
    /// Shows the app in <see cref="Preferences.Language"/>, when one is chosen. The start calls it
    /// once, before any window: a window keeps the language it was built in, which is why a change
    /// in the settings asks for a restart.
    /// </summary>
    public static void Apply()
    {
        if (Preferences.Shared.Language is not { Length: > 0 } code) return;
        try
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // A code this system doesn't know leaves Windows' language.
        }
    }
}
