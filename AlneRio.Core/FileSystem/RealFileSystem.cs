/*
 * Implements IFileSystem on this computer's disks through System.IO, adding native calls where
 * .NET gives no answer. Volume serials, free space, read-only flags and folder flushes go through
 * kernel32 on Windows; write checks and folder syncs go through libc on Linux and macOS. Both the
 * folder listing and the single-entry lookup build their FileEntry through Describe, so every
 * entry has the same shape. Streams open with a buffer size of 1, which FileStream treats as
 * unbuffered, so writes reach the handle at once. FlushToDisk then pushes them to the device; it
 * casts its argument and so expects a stream from OpenRead or Create.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using AlneRio.Core.Domain;
using Microsoft.Win32.SafeHandles;

namespace AlneRio.Core.FileSystem;

/// <summary>The file system of this computer.</summary>
public sealed class RealFileSystem : IFileSystem
{
    private const uint ReadOnlyVolume = 0x80000;

    // Hidden and system entries are content too; the policies decide about them, not the listing.
    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = 0, IgnoreInaccessible = false };

    /// <summary>
    /// Resolves the path to a full path first, so a relative path is measured against the current
    /// directory's volume.
    /// </summary>
    public VolumeInfo VolumeInfo(string path)
    {
        var full = Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            var root = WindowsRoot(full);
            var (name, serial, format, _) = ReadVolumeInformation(root);
            // The first out value is the space free to this caller, which honours quotas; the
            // volume-wide free count is discarded.
            if (!GetDiskFreeSpaceExW(root, out var free, out var total, out _))
                throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
            // The serial is shown as eight hex digits, zero-padded: serial 0x1A2B becomes
            // "00001A2B".
            var identity = new VolumeIdentity { VolumeName = name, SerialNumber = serial.ToString("X8"), DriveFormat = format, Capacity = (long)total };
            return new VolumeInfo(identity, root, (long)free);
        }
        // Elsewhere the volume is the mount point that holds the path most closely; it has no serial.
        var drive = DriveInfo.GetDrives()
            .Where(d => PathRules.IsSameOrInside(full, d.RootDirectory.FullName))
            .MaxBy(d => d.RootDirectory.FullName.Length)
            ?? throw new DriveNotFoundException(full);
        // The drive picked is the longest matching root: /home/a/x matches both / and /home, and
        // /home wins. The identity built here leaves SerialNumber unset.
        return new VolumeInfo(
            new VolumeIdentity { VolumeName = drive.VolumeLabel, DriveFormat = drive.DriveFormat, Capacity = drive.TotalSize },
            drive.RootDirectory.FullName, drive.AvailableFreeSpace);
    }

    /// <summary>
    /// Lists every drive DriveInfo reports, whether or not it is ready.
    /// </summary>
    public IReadOnlyList<string> VolumeRoots() => DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).ToList();

    public bool IsDirectory(string path) => Directory.Exists(path);

    /// <summary>
    /// On Windows the answer comes from the volume's read-only flag alone; elsewhere it comes from
    /// access() on the folder itself.
    /// </summary>
    public bool CanWrite(string folder)
    {
        if (OperatingSystem.IsWindows())
            return (ReadVolumeInformation(WindowsRoot(Path.GetFullPath(folder))).Flags & ReadOnlyVolume) == 0;
        // access() answers for the permissions and for a volume mounted read-only alike.
        return access(folder, 2) == 0;
    }

    /// <summary>
    /// IgnoreInaccessible is off, so an unreadable entry throws rather than dropping out of the
    /// list. ToList runs the lazy enumeration here, so that error surfaces inside this call.
    /// </summary>
    public IReadOnlyList<FileEntry> List(string folder) =>
        new DirectoryInfo(folder).EnumerateFileSystemInfos("*", AllEntries).Select(Describe).ToList();

    /// <summary>
    /// FileInfo.Exists is false for a folder, so a folder path yields null just as a missing path
    /// does.
    /// </summary>
    public FileEntry? Entry(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? Describe(info) : null;
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// FileShare.Read lets other readers in while this stream is open; SequentialScan hints that
    /// the file is read front to back.
    /// </summary>
    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);

    /// <summary>
    /// FileMode.Create truncates an existing file. FileShare.None keeps every other opener out
    /// until the stream is disposed.
    /// </summary>
    public Stream Create(string path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1);

    /// <summary>
    /// The cast throws for a stream that isn't a FileStream; flushToDisk asks the system to write
    /// its own caches to the device as well.
    /// </summary>
    public void FlushToDisk(Stream stream) => ((FileStream)stream).Flush(flushToDisk: true);

    /// <summary>
    /// Returns true when the folder's entries were flushed, and false when the file system or
    /// platform cannot flush a folder. Any other failure throws an IOException carrying the
    /// system's message.
    /// </summary>
    public bool FlushDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // A folder opens only with backup semantics, and FlushFileBuffers wants write access to it.
            using var handle = CreateFileW(path, 0x40000000, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
            if (FlushFileBuffers(handle))
                return true;
            // ERROR_INVALID_FUNCTION: the file system (FAT, a network share) cannot flush a folder.
            var error = Marshal.GetLastPInvokeError();
            return error == 1 ? false : throw new IOException(Marshal.GetPInvokeErrorMessage(error));
        }
        // Platforms other than Windows, Linux and macOS report false without trying.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return false;
        var descriptor = open(path, 0);
        if (descriptor < 0)
            throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
        // The descriptor is closed in finally, so neither a failed sync nor the thrown IOException
        // leaks it.
        try
        {
            if (fsync(descriptor) == 0)
                return true;
            // EINVAL: this file system does not sync folders.
            var error = Marshal.GetLastPInvokeError();
            return error == 22 ? false : throw new IOException(Marshal.GetPInvokeErrorMessage(error));
        }
        finally
        {
            close(descriptor);
        }
    }

    public void Move(string from, string to, bool overwrite) => File.Move(from, to, overwrite);

    public void DeleteFile(string path) => File.Delete(path);

    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

    public void SetTimes(string path, DateTime? creationTimeUtc, DateTime lastWriteTimeUtc)
    {
        // The creation time first: where the system keeps none, setting it can move the write time.
        if (creationTimeUtc is { } created)
            File.SetCreationTimeUtc(path, created);
        File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
    }

    public void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

    /// <summary>
    /// A folder's size is reported as 0; only a FileInfo carries a length.
    /// </summary>
    private static FileEntry Describe(FileSystemInfo info) => new(
        info.Name, info is DirectoryInfo, info is FileInfo file ? file.Length : 0,
        info.LastWriteTimeUtc, info.CreationTimeUtc, info.Attributes);

    /// <summary>The root of a Windows path with its closing backslash, as the volume calls want it (E:\, \\server\share\).</summary>
    private static string WindowsRoot(string full)
    {
        // For \\server\share\x the root comes back as \\server\share, so a backslash is added; for
        // C:\x it already ends in one.
        var root = Path.GetPathRoot(full) ?? throw new ArgumentException(full, nameof(full));
        return root.EndsWith('\\') ? root : root + "\\";
    }

    [SupportedOSPlatform("windows")]
    private static (string? Name, uint Serial, string Format, uint Flags) ReadVolumeInformation(string root)
    {
        var name = new StringBuilder(261);
        var format = new StringBuilder(261);
        if (!GetVolumeInformationW(root, name, name.Capacity, out var serial, out _, out var flags, format, format.Capacity))
            throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
        // An empty volume label is returned as null rather than an empty string.
        return (name.Length > 0 ? name.ToString() : null, serial, format.ToString(), flags);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameSize, out uint serial,
        out uint maxComponentLength, out uint flags, StringBuilder format, int formatSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle handle);

    [DllImport("libc", SetLastError = true)]
    private static extern int access(string path, int mode);

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int descriptor);

    [DllImport("libc")]
    private static extern int close(int descriptor);
}
