using System.Globalization;
using AlneRio.Core.Analysis;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;

namespace AlneRio.Core.Containers;

/// <summary>One run's folder in a destination's archive: its start time read from its name (null when the name tells none), and what it holds.</summary>
public sealed record ArchiveRun(string Folder, DateTime? Date, int Items, long Bytes);

/// <summary>An archive run that could not be deleted, or only in part, and why.</summary>
public sealed record ArchiveRunNotDeleted(ArchiveRun Run, bool PartlyDeleted, string Reason);

/// <summary>
/// The runs in the archive that Mirror fills at a destination's root, one folder a run named by
/// its local start time (<c>.AlneRio-Archive/2026-03-02 14.30.05/...</c>).
/// </summary>
public sealed class ArchiveRuns(IFileSystem fileSystem)
{
    /// <summary>The archive runs at <paramref name="destinationRoot"/>, oldest first; none when it has no archive.</summary>
    public IReadOnlyList<ArchiveRun> List(string destinationRoot)
    {
        var archive = Path.Combine(destinationRoot, TreeScanner.ArchiveFolderName);
        if (!fileSystem.IsDirectory(archive))
            return [];
        return fileSystem.List(archive).Where(entry => entry.IsDirectory)
            .Select(entry =>
            {
                var folder = Path.Combine(archive, entry.Name);
                var (items, bytes) = Measure(folder);
                return new ArchiveRun(folder, DateOf(entry.Name), items, bytes);
            })
            .OrderBy(run => run.Date ?? DateTime.MaxValue).ThenBy(run => run.Folder, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Deletes each run's folder; returns the runs that stay, whole or in part.</summary>
    public IReadOnlyList<ArchiveRunNotDeleted> Delete(IEnumerable<ArchiveRun> runs)
    {
        var notDeleted = new List<ArchiveRunNotDeleted>();
        foreach (var run in runs)
        {
            try
            {
                fileSystem.DeleteDirectory(run.Folder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                notDeleted.Add(new ArchiveRunNotDeleted(run, PartlyDeleted(run), exception.Message));
            }
        }
        return notDeleted;
    }

    /// <summary>A second run in the same second gets " (2)" after the time, so only the first 19 characters are read.</summary>
    private static DateTime? DateOf(string name) =>
        name.Length >= 19 && DateTime.TryParseExact(name[..19], RunLogStore.TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
            ? date : null;

    /// <summary>The files and folders below <paramref name="folder"/>, and the files' bytes.</summary>
    private (int Items, long Bytes) Measure(string folder)
    {
        var (items, bytes) = (0, 0L);
        var pending = new Stack<string>([folder]);
        while (pending.TryPop(out var current))
            foreach (var entry in fileSystem.List(current))
            {
                items++;
                bytes += entry.Length;
                if (entry.IsDirectory)
                    pending.Push(Path.Combine(current, entry.Name));
            }
        return (items, bytes);
    }

    /// <summary>What a failed delete took before it stopped shows in a smaller count.</summary>
    private bool PartlyDeleted(ArchiveRun run)
    {
        try
        {
            return Measure(run.Folder).Items < run.Items;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
