using System.IO;

namespace AlneRio.Foundation;

/// <summary>Unexpected errors, appended to a text file for a person to read later.</summary>
public static class ErrorLog
{
    static readonly object Gate = new();

    /// <summary>The log file; the closing check points it into its own folder.</summary>
    public static string File { get; set; } = Path.Combine(AppInfo.LogsFolder, "errors.txt");

    /// <summary>Appends the error with the time it happened. Never throws: it is called while something else already failed.</summary>
    public static void Write(Exception error)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);
                System.IO.File.AppendAllText(File, $"{DateTimeOffset.Now:O}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nowhere left to report it.
        }
    }
}
