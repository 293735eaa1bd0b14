using Microsoft.Win32;

namespace AlneRio.Foundation;

/// <summary>
/// Whether the app opens when the current user signs in to Windows: an entry in the user's own
/// Run key, so no administrator is needed.
/// </summary>
public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "AlneRio";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string { Length: > 0 };
        }
    }

    /// <summary>Adds or removes the entry; may throw <see cref="UnauthorizedAccessException"/> or a security exception where policy forbids it.</summary>
    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // Quoted, because the path may hold spaces.
        if (enabled) key.SetValue(Name, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(Name, throwOnMissingValue: false);
    }
}
