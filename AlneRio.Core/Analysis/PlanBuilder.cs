using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Analysis;

/// <summary>Compares the two sides and says what a run would do with each item.</summary>
internal static class PlanBuilder
{
    /// <summary>FAT keeps write times to two seconds, so times closer than that are the same time.</summary>
    private static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Working adds and updates. Mirror also moves into the archive what the destination has and
    /// the source lacks, and the versions that updates replace.
    /// </summary>
    public static List<SyncAction> Compare(SyncMode mode, TreeScan source, TreeScan destination, string? destinationFormat, List<SyncWarning> warnings)
    {
        var actions = new List<SyncAction>();
        var there = destination.Entries.Where(entry => entry.LeftOut is null).ToDictionary(entry => entry.Path.Value, PathRules.Comparer);
        var here = source.Entries.ToDictionary(entry => entry.Path.Value, PathRules.Comparer);
        var blocked = new HashSet<string>(PathRules.Comparer);
        // FAT32 holds no file of 4 GiB or more.
        var fileLimit = destinationFormat?.ToUpperInvariant() is "FAT32" or "FAT" or "VFAT" or "MSDOS" ? uint.MaxValue : long.MaxValue;

        foreach (var entry in source.Entries)
        {
            if (IsBelowAny(entry.Path.Value, blocked))
                continue;
            if (entry.LeftOut is { } leftOut)
            {
                actions.Add(leftOut);
                continue;
            }
            var file = entry.File;
            there.TryGetValue(entry.Path.Value, out var existing);
            if (existing is not null && existing.File.IsDirectory != file.IsDirectory)
            {
                // Mirror moves the item in the way into the archive (below); Working leaves both alone.
                if (mode == SyncMode.Working)
                {
                    var reason = existing.File.IsDirectory ? Strings.Reason_FolderInTheWay : Strings.Reason_FileInTheWay;
                    actions.Add(new SyncAction(SyncActionType.Warning, entry.Path, file.Length, new ActionReason(reason)) { IsFolder = file.IsDirectory });
                    warnings.Add(new SyncWarning(WarningCategory.Conflict, entry.Path, reason));
                    if (file.IsDirectory)
                        blocked.Add(entry.Path.Value);
                    continue;
                }
                existing = null;
            }
            if (file.IsDirectory)
            {
                if (existing is null)
                    actions.Add(new SyncAction(SyncActionType.CreateFolder, entry.Path, 0, new ActionReason(Strings.Reason_NewFolder)) { IsFolder = true });
            }
            else if (file.Length > fileLimit)
                actions.Add(new SyncAction(SyncActionType.TooLarge, entry.Path, file.Length, new ActionReason(Strings.Reason_TooLarge)));
            else if (existing is null)
                actions.Add(new SyncAction(SyncActionType.AddSession, entry.Path, file.Length, new ActionReason(Strings.Reason_New)) { OnlineOnly = entry.IsOnlineOnly });
            else if (existing.File.Length == file.Length && (existing.File.LastWriteTimeUtc - file.LastWriteTimeUtc).Duration() <= TimeTolerance)
                actions.Add(new SyncAction(SyncActionType.Unchanged, entry.Path, file.Length, new ActionReason(Strings.Reason_Unchanged)));
            else
            {
                actions.Add(new SyncAction(SyncActionType.UpdateSession, entry.Path, file.Length, new ActionReason(Strings.Reason_Changed)) { OnlineOnly = entry.IsOnlineOnly });
                if (mode == SyncMode.Mirror)
                    actions.Add(Archive(existing, Strings.Reason_Replaced));
            }
        }

        if (mode == SyncMode.Mirror)
        {
            // What the source leaves out (unreadable folders included) is not gone from it, and stays.
            var leftOut = source.Entries.Where(entry => entry.LeftOut is not null && entry.File.IsDirectory).Select(entry => entry.Path.Value).ToHashSet(PathRules.Comparer);
            foreach (var entry in destination.Entries.Where(entry => entry.LeftOut is null))
            {
                here.TryGetValue(entry.Path.Value, out var counterpart);
                var inTheWay = counterpart is { LeftOut: null } && counterpart.File.IsDirectory != entry.File.IsDirectory;
                if ((counterpart is null || inTheWay) && !IsBelowAny(entry.Path.Value, leftOut))
                    actions.Add(Archive(entry, inTheWay ? Strings.Reason_InTheWay : Strings.Reason_NotInSource));
            }
        }
        return actions;
    }

    private static SyncAction Archive(ScanEntry entry, string reason) =>
        new(SyncActionType.ArchiveSession, entry.Path, entry.File.IsDirectory ? 0 : entry.File.Length, new ActionReason(reason)) { IsFolder = entry.File.IsDirectory };

    /// <summary>Whether one of <paramref name="folders"/> holds <paramref name="path"/>, at any depth.</summary>
    private static bool IsBelowAny(string path, HashSet<string> folders)
    {
        for (var end = path.LastIndexOf('/'); end > 0 && folders.Count > 0; end = path.LastIndexOf('/', end - 1))
            if (folders.Contains(path[..end]))
                return true;
        return false;
    }
}
