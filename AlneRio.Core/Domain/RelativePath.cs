namespace AlneRio.Core.Domain;

/// <summary>
/// A path below a profile's root, always with '/' between its parts, so plans and logs read the
/// same whatever system made them.
/// </summary>
public sealed record RelativePath(string Value)
{
    /// <summary>As Windows writes it, with backslashes.</summary>
    public string DisplayText => Value.Replace('/', '\\');

    /// <summary>The last part: the file or folder name.</summary>
    public string Name => Value[(Value.LastIndexOf('/') + 1)..];

    /// <summary>This path's child called <paramref name="name"/>.</summary>
    public RelativePath Combine(string name) => new(Value.Length == 0 ? name : Value + "/" + name);

    /// <summary>The path on this system's file system under <paramref name="root"/>.</summary>
    public string Under(string root) => Path.Combine(root, Value.Replace('/', Path.DirectorySeparatorChar));
}
