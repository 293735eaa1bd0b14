namespace AlneRio.Core.FileSystem;

/// <summary>How paths relate, by whole folder names rather than by characters.</summary>
public static class PathRules
{
    /// <summary>Paths match as the system's file names do: without case on Windows and macOS.</summary>
    private static readonly StringComparison Comparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static StringComparer Comparer { get; } = StringComparer.FromComparison(Comparison);

    /// <summary>
    /// Whether <paramref name="path"/> is <paramref name="root"/> or lies below it. Compared by
    /// whole segments: F:\Backup-old is not inside F:\Backup. Either separator is taken, and case
    /// counts only where the system's paths are case-sensitive.
    /// </summary>
    public static bool IsSameOrInside(string path, string root)
    {
        var inner = Normalize(path);
        var outer = Normalize(root);
        if (inner.Length == 0 || outer.Length == 0)
            return false;
        return inner.Equals(outer, Comparison)
            || inner.StartsWith(outer.EndsWith('/') ? outer : outer + "/", Comparison);
    }

    /// <summary>One separator, and no trailing one but a bare root's ("/").</summary>
    private static string Normalize(string path)
    {
        var text = path.Trim().Replace('\\', '/');
        return text.Length > 1 ? text.TrimEnd('/') is { Length: > 0 } trimmed ? trimmed : "/" : text;
    }
}
