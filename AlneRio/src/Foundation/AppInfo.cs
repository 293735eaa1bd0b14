using System.IO;
using System.Reflection;

namespace AlneRio.Foundation;

/// <summary>Where the app keeps its files, and the version and copyright it shows.</summary>
public static class AppInfo
{
    /// <summary>Settings and profiles, in roaming App Data.</summary>
    public static string SettingsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlneRio");

    /// <summary>Run logs stay on this PC, beside the staging folder.</summary>
    public static string LogsFolder { get; } = Path.Combine(Local, "Logs");

    /// <summary>Where copies are prepared; large, and of use only on this PC, so never roaming.</summary>
    public static string StagingFolder { get; } = Path.Combine(Local, "Staging");

    /// <summary>The product version, such as 1.0.0; the same one the About page shows.</summary>
    public static string Version => BuildInfo.Current.Version;

    public static string Copyright { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlneRio");
}
