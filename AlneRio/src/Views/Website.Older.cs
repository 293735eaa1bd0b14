using System;
using System.Globalization;

namespace AlneRio.Views;

/// <summary>
/// Page locations on the BelsaRel website. The folder is <em>derived</em>: the user's interface culture
/// (<see cref="CultureInfo.CurrentUICulture"/>) is matched against the localised folders. Everything else
/// goes to the default English page.
/// </summary>
public static class Website
{
    private static readonly string[] Folders = ["de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant"];

    public static readonly Uri Home = new("https://belsarel.example/sync");

    /// <summary>Walks outwards from the culture: "de-CH" → "de", while "zh-Hans-CN" → "zh-hans".</summary>
    public static string? Folder(CultureInfo culture)
    {
        // Stops at the invariant culture, whose Name is empty, so every chain ends after its
        // neutral parent.
        for (var c = culture; c.Name.Length > 0; c = c.Parent)
        {
            // Culture names are compared lower-cased because the folder list is lower-case, e.g.
            // "zh-Hans" matches "zh-hans".
            var i = Array.IndexOf(Folders, c.Name.ToLowerInvariant());
            if (i >= 0) return Folders[i];
        }
        return null;
    }

    /// <summary>
    /// With no matching folder the URL has no language segment, e.g. "sync/help" rather than
    /// "de/sync/help".
    /// </summary>
    public static Uri Page(string page) =>
        new("https://belsarel.example/" + (Folder(CultureInfo.CurrentUICulture) is { } f ? $"{f}/" : "") + $"sync/{page}");
}
