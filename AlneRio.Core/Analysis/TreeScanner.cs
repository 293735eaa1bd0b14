using System.Diagnostics;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Metrics;
using AlneRio.Core.Recovery;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Analysis;

/// <summary>One file or folder a scan found.</summary>
internal sealed class ScanEntry(RelativePath path, FileEntry file)
{
    public RelativePath Path { get; } = path;
    public FileEntry File { get; } = file;

    /// <summary>Why the item is left out of the synchronisation, as the plan shows it; null for content.</summary>
    public SyncAction? LeftOut { get; set; }

    /// <summary>A cloud file whose content is only online; the attributes exist only on Windows.</summary>
    public bool IsOnlineOnly => OperatingSystem.IsWindows() && !File.IsDirectory
        && (File.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0;

    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
}

/// <summary>What one side holds, in the order a walk meets it (a folder before its content).</summary>
internal sealed record TreeScan(List<ScanEntry> Entries, List<PartialFile> Partials, List<SyncWarning> Warnings);

/// <summary>Walks one side of a profile, applying its exclusion rules and policies, reading nothing but listings.</summary>
internal sealed class TreeScanner(IFileSystem fileSystem, SyncProfile profile, Action<ScanProgress> progress, CancellationToken token)
{
    /// <summary>The folder at the destination's root that Mirror moves items into; it is never content.</summary>
    public const string ArchiveFolderName = ".AlneRio-Archive";

    public TreeScan Scan(string root, EndpointRole role)
    {
        var scan = new TreeScan([], [], []);
        var clock = Stopwatch.StartNew();
        var reported = TimeSpan.Zero;
        long items = 0, folders = 0;
        var pending = new Stack<(string Folder, RelativePath Path, ScanEntry? Entry)>();
        pending.Push((root, new RelativePath(""), null));
        progress(new ScanProgress(role, 0, 0, null));
        while (pending.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            IReadOnlyList<FileEntry> listing;
            try
            {
                listing = fileSystem.List(current.Folder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (!fileSystem.IsDirectory(root))
                    throw new SyncException(new SyncError.VolumeDisappeared(root));
                if (current.Entry is null)
                    throw;
                // A folder that can't be read is left out whole, rather than seen as empty.
                var message = string.Format(Strings.Reason_Unreadable, exception.Message);
                current.Entry.LeftOut = new SyncAction(SyncActionType.Error, current.Path, 0, new ActionReason(message)) { IsFolder = true };
                scan.Warnings.Add(new SyncWarning(WarningCategory.Access, current.Path, message));
                continue;
            }
            folders++;
            var children = new List<(string, RelativePath, ScanEntry?)>();
            foreach (var file in listing.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (current.Entry is null && file.IsDirectory && file.Name.Equals(ArchiveFolderName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var full = System.IO.Path.Combine(current.Folder, file.Name);
                if (!file.IsDirectory && PartialFileNaming.Parse(file.Name) is { } partial)
                {
                    if (role == EndpointRole.Destination)
                        scan.Partials.Add(new PartialFile(full, System.IO.Path.Combine(current.Folder, partial.Target), partial.RunTag, file.Length));
                    continue;
                }
                var entry = new ScanEntry(current.Path.Combine(file.Name), file);
                entry.LeftOut = LeftOut(entry, role);
                scan.Entries.Add(entry);
                items++;
                if (file.IsDirectory && entry.LeftOut is null)
                    children.Add((full, entry.Path, entry));
            }
            // Pushed in reverse, so the walk takes them in name order.
            for (var i = children.Count - 1; i >= 0; i--)
                pending.Push(children[i]);
            if (clock.Elapsed - reported >= TimeSpan.FromMilliseconds(100))
            {
                reported = clock.Elapsed;
                progress(new ScanProgress(role, items, folders, current.Path));
            }
        }
        progress(new ScanProgress(role, items, folders, null));
        return scan;
    }

    /// <summary>The partial files earlier runs left in a profile's staging folder (see <see cref="SyncCoordinator"/>).</summary>
    public IEnumerable<PartialFile> StagedPartials(string profileStaging, string destinationRoot)
    {
        if (!fileSystem.IsDirectory(profileStaging))
            yield break;
        // Below the profile's folder, each run has a folder of its own that repeats the destination's tree.
        foreach (var run in fileSystem.List(profileStaging).Where(entry => entry.IsDirectory))
        {
            var pending = new Stack<(string Folder, string Relative)>();
            pending.Push((System.IO.Path.Combine(profileStaging, run.Name), ""));
            while (pending.TryPop(out var current))
            {
                token.ThrowIfCancellationRequested();
                foreach (var file in fileSystem.List(current.Folder))
                {
                    var relative = System.IO.Path.Combine(current.Relative, file.Name);
                    if (file.IsDirectory)
                        pending.Push((System.IO.Path.Combine(current.Folder, file.Name), relative));
                    else if (PartialFileNaming.Parse(file.Name) is { } partial)
                        yield return new PartialFile(System.IO.Path.Combine(current.Folder, file.Name),
                            System.IO.Path.Combine(destinationRoot, current.Relative, partial.Target), partial.RunTag, file.Length);
                }
            }
        }
    }

    private SyncAction? LeftOut(ScanEntry entry, EndpointRole role)
    {
        var file = entry.File;
        var rule = profile.ExclusionRules.FirstOrDefault(rule => rule.Excludes(entry.Path, file.IsDirectory));
        var (type, reason) = rule is not null ? (SyncActionType.Exclude, string.Format(Strings.Reason_Excluded, rule.DisplayDescription))
            : profile.HiddenFilePolicy == HiddenFilePolicy.Skip && file.Attributes.HasFlag(FileAttributes.Hidden) ? (SyncActionType.Skipped, Strings.Reason_Hidden)
            // Only the source's online-only files would be downloaded by reading them.
            : role == EndpointRole.Source && profile.OnlineOnlyFiles == OnlineOnlyPolicy.Skip && entry.IsOnlineOnly ? (SyncActionType.Skipped, Strings.Reason_OnlineOnly)
            : (SyncActionType.Unchanged, null);
        return reason is null ? null : new SyncAction(type, entry.Path, file.IsDirectory ? 0 : file.Length, new ActionReason(reason)) { IsFolder = file.IsDirectory };
    }
}
