using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>
/// Finds where a stored folder is now: on the drive with its stored identity, even when Windows
/// gave that drive another letter since.
/// </summary>
public sealed class FolderLocator(IFileSystem fileSystem)
{
    /// <summary>
    /// The folder on the drive with <paramref name="volume"/>'s identity: the stored path when that
    /// drive holds it, else the same path below another root whose drive has that identity. When
    /// no such drive is mounted, the stored path as it is, which then may not be a folder at all.
    /// </summary>
    /// <exception cref="IOException">and <see cref="UnauthorizedAccessException"/>, <see cref="ArgumentException"/> only.</exception>
    public LocatedFolder Locate(string path, VolumeIdentity? volume)
    {
        var here = TryVolume(path);
        if (volume is null || volume.Compare(here?.Identity) == VolumeIdentity.MatchResult.Identical)
            return new LocatedFolder(path, here);

        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(Path.GetPathRoot(full) ?? full, full);
        LocatedFolder? found = null;
        foreach (var root in fileSystem.VolumeRoots())
        {
            var info = TryVolume(root);
            if (volume.Compare(info?.Identity) != VolumeIdentity.MatchResult.Identical)
                continue;
            var candidate = new LocatedFolder(relative == "." ? root : Path.Combine(root, relative), info);
            if (fileSystem.IsDirectory(candidate.Path))
                return candidate;
            // The drive is there without the folder: that, rather than another drive's folder, is the answer.
            found ??= candidate;
        }
        return found ?? new LocatedFolder(path, here);
    }

    /// <summary>A drive that is not ready, or is gone, has no identity to offer.</summary>
    private VolumeInfo? TryVolume(string path)
    {
        try
        {
            return fileSystem.VolumeInfo(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>Where a folder was looked for, and the volume there (null when none could be read).</summary>
public sealed record LocatedFolder(string Path, VolumeInfo? Volume);
