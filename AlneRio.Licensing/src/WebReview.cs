using System.Globalization;

namespace AlneRio.Licensing;

/// <summary>
/// The page a review is written on at belsarel.com, with this install's
/// identifier carried in the link's fragment.
/// </summary>
public static class WebReview
{
    public const string Page = "sync";

    /// <summary>The page the review is read from, in the language the site comes in for the app's</summary>
    public static Uri Address(string page, string? siteLanguage, string install)
    {
        var folder = Folder(siteLanguage);
        // Without a folder for the language the link goes to the site's root pages.
        var locale = folder is null ? "" : folder + "/";
        // The install identifier sits in the fragment, which the browser does not send in the
        // request.
        return new Uri($"https://belsarel.com/{locale}{page}/review#install={Uri.EscapeDataString(install)}");
    }

    /// <summary>The folder the site begins a language at; null where there is no culture for it</summary>
    private static string? Folder(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;
        try
        {
            // Surrounding spaces are trimmed first; a name .NET knows no culture for yields no
            // folder rather than an error.
            return BelsarelSite.Folder(CultureInfo.GetCultureInfo(language.Trim()));
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
