using System.IO;
using System.Reflection;
using AlneRio.Resources;

namespace AlneRio.Foundation;

/// <summary>
/// The running build: its version, the source revision it was built from, when it was built and
/// where it runs from. Version and revision come from the informational version, which the SDK
/// writes as <c>version+revision</c> when it knows the revision.
/// </summary>
public sealed record BuildInfo(string Version, string? Revision, DateTime? Built, string? Location)
{
    public static BuildInfo Current { get; } = Read(typeof(BuildInfo).Assembly);

    /// <summary>The short stamp under the profile list: the version, and the revision's first seven characters.</summary>
    public string StampText => Revision is { } revision ? $"{Version} ({revision[..Math.Min(7, revision.Length)]})" : Version;

    /// <summary>Every known fact about the build, one to a line.</summary>
    public string SummaryText => string.Join(Environment.NewLine,
        $"{Strings.About_ThisBuild}: {Version}",
        $"{Strings.About_Built}: {Built?.ToString("g") ?? Strings.About_Unknown}",
        $"{Strings.About_Revision}: {Revision ?? Strings.About_Unknown}",
        $"{Strings.About_Path}: {Location ?? Strings.About_Unknown}");

    static BuildInfo Read(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "";
        var parts = informational.Split('+', 2);
        // A single-file app has no assembly path; its build time is then not known.
        var file = assembly.Location;
        return new(parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
            file.Length > 0 && File.Exists(file) ? File.GetLastWriteTime(file) : null,
            Environment.ProcessPath);
    }
}
