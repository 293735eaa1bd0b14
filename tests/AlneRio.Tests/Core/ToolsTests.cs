/*
 * Tests the maintenance tools around a sync: finding and removing partial files left by
 * interrupted runs, listing and deleting archive runs kept in the destination, and reading run
 * logs. They work on real files under SyncFolders, and one test runs a real sync to produce a log.
 */
using AlneRio.Core;
using AlneRio.Core.Containers;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Recovery;

namespace AlneRio.Tests.Core;

public class ToolsTests
{
    [Fact]
    public async Task Partial_files_of_earlier_runs_are_found_without_an_analysis_and_removed_while_the_running_runs_stay()
    {
        using var folders = new SyncFolders();
        var profile = folders.Profile();
        // Partial file names carry the tag of the run that wrote them. One tag stands for an
        // earlier run and the other for a run still in progress.
        var (earlier, running) = (PartialFileNaming.RunTag(Guid.NewGuid()), PartialFileNaming.RunTag(Guid.NewGuid()));
        var beside = SyncFolders.Write(folders.Destination, $"docs/a.txt.{earlier}.alnerio-partial", "half");
        // A staged partial sits under staging, then the profile id without hyphens, then the run
        // tag, then the destination-relative path. That layout is what lets the finder map it back
        // to the destination file.
        var staged = SyncFolders.Write(Path.Combine(folders.Root, "staging", profile.Id.ToString("N"), earlier), $"docs/b.txt.{earlier}.alnerio-partial", "half");
        var current = SyncFolders.Write(folders.Destination, $"c.txt.{running}.alnerio-partial", "being written");

        var found = await folders.Coordinator.FindPartialFilesAsync(profile, CancellationToken.None);

        Assert.Equal(new[] { beside, current, staged }.Order(), found.Files.Select(file => file.Path).Order());
        Assert.Equal(Path.Combine(folders.Destination, "docs", "b.txt"), found.Files.Single(file => file.Path == staged).WasWriting);
        // Only partials of other runs are deleted; those tagged with the active run are returned
        // as kept.
        var kept = folders.Coordinator.RemovePartialFiles(found.Files, activeRunTag: running);
        Assert.Equal(current, Assert.Single(kept).Path);
        Assert.Equal([false, false, true], new[] { beside, staged, current }.Select(File.Exists));
    }

    [Fact]
    public void Archive_runs_are_listed_with_their_date_items_and_size_and_a_selected_one_is_deleted()
    {
        using var folders = new SyncFolders();
        var archive = Path.Combine(folders.Destination, ".AlneRio-Archive");
        SyncFolders.Write(archive, "2026-01-05 10.00.00/old/a.txt", "12345");
        SyncFolders.Write(archive, "2026-03-02 14.30.05 (2)/b.txt", "12");
        // Run folders are named by date and time, and a " (2)" suffix still parses. A folder named
        // any other way is listed without a date.
        SyncFolders.Write(archive, "kept by hand/c.txt", "1");
        var runs = new ArchiveRuns(new RealFileSystem());

        var listed = runs.List(folders.Destination);

        // Items count folders as well as files, so the first run holds old and old/a.txt: two
        // items of 5 bytes. Runs come oldest first, with the undated one last.
        Assert.Equal([(new DateTime(2026, 1, 5, 10, 0, 0), 2, 5L), (new DateTime(2026, 3, 2, 14, 30, 5), 1, 2L), ((DateTime?)null, 1, 1L)],
            listed.Select(run => (run.Date, run.Items, run.Bytes)));
        // The test expects an empty result when the selected run is deleted.
        Assert.Empty(runs.Delete([listed[0]]));
        Assert.Equal(["2026-03-02 14.30.05 (2)", "kept by hand"], runs.List(folders.Destination).Select(run => Path.GetFileName(run.Folder)));
        Assert.Empty(new ArchiveRuns(new RealFileSystem()).List(folders.Source));
    }

    [Fact]
    public async Task Run_logs_are_listed_with_their_run_and_a_log_without_its_end_tells_a_run_cut_short()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "a.txt", "a");
        var profile = folders.Profile();
        var runId = Guid.NewGuid();
        await folders.Coordinator.ExecuteAsync(await folders.AnalyzeAsync(profile), profile, SyncCoordinator.Confirmation.None, runId, progress: _ => { }, token: default);
        var store = new RunLogStore(Path.Combine(folders.Root, "logs"));

        var log = Assert.Single(store.List());
        Assert.Equal((runId, true), (log.RunId, log.HasEnd));
        // Keeps the log's lines up to the first empty one and ends with an empty line. This
        // removes the end section, so the log reads as a run cut short.
        File.WriteAllLines(log.File, File.ReadLines(log.File).TakeWhile(line => line.Length > 0).Append("").ToList());
        Assert.False(Assert.Single(store.List()).HasEnd);
    }
}
