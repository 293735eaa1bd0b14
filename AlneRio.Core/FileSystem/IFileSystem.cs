using AlneRio.Core.Domain;

namespace AlneRio.Core.FileSystem;

/// <summary>The file operations the analysis and the transfer stand on, each a thin step.</summary>
/// <remarks>Failures surface as the IOException, UnauthorizedAccessException or ArgumentException the system gives.</remarks>
public interface IFileSystem
{
    /// <summary>The identity and free space of the volume that holds <paramref name="path"/>.</summary>
    VolumeInfo VolumeInfo(string path);

    /// <summary>The roots of the volumes mounted now.</summary>
    IReadOnlyList<string> VolumeRoots();

    bool IsDirectory(string path);

    /// <summary>Whether files can be written into <paramref name="folder"/>, as far as the system tells without writing.</summary>
    bool CanWrite(string folder);

    /// <summary>The files and folders directly in <paramref name="folder"/>, hidden and system ones included.</summary>
    IReadOnlyList<FileEntry> List(string folder);

    /// <summary>What the system records about one file, or null when there is none there.</summary>
    FileEntry? Entry(string path);

    void CreateDirectory(string path);

    Stream OpenRead(string path);

    /// <summary>A new file, replacing any there.</summary>
    Stream Create(string path);

    /// <summary>Pushes what was written to <paramref name="stream"/> (one of <see cref="Create"/>'s) past the system's cache.</summary>
    void FlushToDisk(Stream stream);

    /// <summary>Pushes a folder's entries to the disk; false where the system has no way to.</summary>
    bool FlushDirectory(string path);

    void Move(string from, string to, bool overwrite);

    void DeleteFile(string path);

    void DeleteDirectory(string path, bool recursive);

    void SetTimes(string path, DateTime? creationTimeUtc, DateTime lastWriteTimeUtc);

    void SetAttributes(string path, FileAttributes attributes);
}

/// <summary>One file or folder as a listing gives it.</summary>
public sealed record FileEntry(string Name, bool IsDirectory, long Length, DateTime LastWriteTimeUtc, DateTime CreationTimeUtc, FileAttributes Attributes);

/// <summary>A volume as it is now: who it is, where it is mounted, and its room.</summary>
public sealed record VolumeInfo(VolumeIdentity Identity, string Root, long FreeBytes);
