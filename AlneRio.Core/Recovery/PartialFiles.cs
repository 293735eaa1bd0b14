using System.Text.RegularExpressions;

namespace AlneRio.Core.Recovery;

/// <summary>
/// How a file being written is named until it is complete: <c>name.&lt;run tag&gt;.alnerio-partial</c>,
/// beside the file it becomes or in the profile's staging folder. Only a complete file takes its
/// real name, so a run cut short leaves at most such names behind.
/// </summary>
public static partial class PartialFileNaming
{
    private const string Suffix = ".alnerio-partial";

    /// <summary>What marks one run's partial files apart from those of every other run.</summary>
    public static string RunTag(Guid runId) => runId.ToString("N");

    public static bool IsPartialName(string fileName) => Pattern().IsMatch(fileName);

    internal static string PartialName(string fileName, string runTag) => fileName + "." + runTag + Suffix;

    /// <summary>The name of the file a partial file was becoming, and its run's tag; null for any other name.</summary>
    internal static (string Target, string RunTag)? Parse(string fileName) =>
        Pattern().Match(fileName) is { Success: true } match ? (match.Groups[1].Value, match.Groups[2].Value) : null;

    [GeneratedRegex(@"^(.+)\.([0-9a-f]{32})\.alnerio-partial$", RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();
}

/// <summary>A partial file an earlier run left: where it is, what it was becoming, its run's tag and its size.</summary>
public sealed record PartialFile(string Path, string WasWriting, string RunTag, long Size)
{
    /// <summary>Whether the run tagged <paramref name="runTag"/> (the one going on now, say) wrote it.</summary>
    public bool IsFromRun(string? runTag) => string.Equals(RunTag, runTag, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The partial files earlier runs left for a profile, at its destination and in its staging folder.</summary>
public sealed class PartialFileSummary
{
    public static PartialFileSummary Empty { get; } = new([]);

    internal PartialFileSummary(IReadOnlyList<PartialFile> files) => Files = files;

    public IReadOnlyList<PartialFile> Files { get; }
    public int Count => Files.Count;
    public long Bytes => Files.Sum(file => file.Size);
}
