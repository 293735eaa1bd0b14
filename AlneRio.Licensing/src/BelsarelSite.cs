using System.Globalization;

namespace AlneRio.Licensing;

/// <summary>
/// Addresses on belsarel.com, with a language folder in front of the page when the culture has one.
/// </summary>
public static class BelsarelSite
{
    /// <summary>
    /// Kept lowercase because the lookup lowercases culture names before comparing.
    /// </summary>
    private static readonly string[] Folders = ["de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant", "el"];

    /// <summary>The folder the site begins a language at, or null for the site's root pages</summary>
    public static string? Folder(CultureInfo culture)
    {
        // Walks from specific to neutral until the invariant culture ends the walk. For example,
        // pt-BR matches pt-br directly, and de-AT misses, then matches its parent de. pt-PT misses
        // both and gets null.
        for (var tag = culture; tag.Name.Length > 0; tag = tag.Parent)
        {
            var index = Array.IndexOf(Folders, tag.Name.ToLowerInvariant());
            if (index >= 0) return Folders[index];
        }
        return null;
    }

    /// <summary>The support page of the sync app</summary>
    public static Uri SupportUrl(CultureInfo culture) => new($"https://belsarel.com/{Prefix(culture)}sync/support");

    /// <summary>The page where a coffee can be bought for the makers</summary>
    public static string CoffeeUrl(CultureInfo culture) => $"https://belsarel.com/{Prefix(culture)}coffee";

    /// <summary>With no folder for the culture, the path starts straight at the page.</summary>
    private static string Prefix(CultureInfo culture) => Folder(culture) is { } folder ? folder + "/" : "";
}
