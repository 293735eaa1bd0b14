/*
 * Tests the execution of a plan end to end on real folders: copying, verification, durability
 * flushing, Mirror archiving, cancellation, and failures found only during the run. RunAsync takes
 * an existing analysis, acknowledges every concern in its decision and types ARCHIVE, so
 * destructive plans pass the confirmation check. Results are compared through Files, which lists
 * every file below a root as sorted, forward-slash relative paths. AnyPartial looks for leftover
 * partial files anywhere under the temporary root.
 */
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.FileSystem;
using AlneRio.Core.Logging;
using AlneRio.Core.Metrics;
using AlneRio.Core.Recovery;

namespace AlneRio.Tests.Core;

public class TransferTests
{
    private static Task<SyncRunResult> RunAsync(SyncFolders folders, SyncCoordinator.AnalysisOutcome analysis, SyncProfile profile,
        Action<TransferProgress>? progress = null, CancellationToken token = default) =>
        folders.Coordinator.ExecuteAsync(analysis, profile,
            new SyncCoordinator.Confirmation(analysis.Decision.Concerns.Select(concern => concern.Id).ToHashSet(), "ARCHIVE"),
            Guid.NewGuid(), progress: progress ?? (_ => { }), token: token);

    private static IEnumerable<string> Files(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(root, path).Replace('\\', '/')).Order();

    private static bool AnyPartial(string root) => Files(root).Any(path => PartialFileNaming.IsPartialName(Path.GetFileName(path)));

    [Fact]
    public async Task A_tree_with_accented_and_Japanese_names_is_copied_byte_for_byte_verified_flushed_and_logged()
    {
        using var folders = new SyncFolders();
        // Seeded random bytes give the same content on every run, and the odd size keeps the file
        // from being a round number of bytes.
        var big = new byte[3 * 1024 * 1024 + 17];
        new Random(7).NextBytes(big);
        // Write creates the folders and an empty file, and the bytes then replace its content.
        File.WriteAllBytes(SyncFolders.Write(folders.Source, "photos/2026/raw.bin", ""), big);
        SyncFolders.Write(folders.Source, "photos/naïve café.txt", "crème brûlée");
        SyncFolders.Write(folders.Source, "日本語/メモ.txt", "こんにちは");
        Directory.CreateDirectory(Path.Combine(folders.Source, "empty"));
        var profile = folders.Profile();
        profile.Verification = VerificationMode.Sha256;
        profile.Durability = DurabilityMode.Maximum;
        var runId = Guid.NewGuid();

        var result = await folders.Coordinator.ExecuteAsync(await folders.AnalyzeAsync(profile), profile,
            SyncCoordinator.Confirmation.None, runId, progress: _ => { }, token: default);

        Assert.Equal(SyncRunOutcome.Succeeded, result.Outcome);
        // Four folders are created (photos, photos/2026, the Japanese-named folder and empty), and
        // each of the three files is copied and verified.
        Assert.Equal((3, 0, 0, 4, 3), (result.FilesCopied, result.FilesFailed, result.Errors.Count, result.DirectoriesCreated, result.FilesVerified));
        Assert.Equal(Files(folders.Source), Files(folders.Destination));
        Assert.All(Files(folders.Source), path => Assert.Equal(File.ReadAllBytes(Path.Combine(folders.Source, path)), File.ReadAllBytes(Path.Combine(folders.Destination, path))));
        Assert.True(Directory.Exists(Path.Combine(folders.Destination, "empty")));
        // Checks the whole root, staging included, for leftover partial files.
        Assert.False(AnyPartial(folders.Root));
        Assert.True(result.Durability.IsFullyDurable);
        // The copies keep their times, so the next analysis finds nothing to do.
        Assert.False((await folders.AnalyzeAsync(profile)).Plan.Summary.HasWork);
        // The log is found by run id and contains the result's headline; an unknown id finds none.
        var log = new RunLogStore(Path.Combine(folders.Root, "logs")).FileToOpen(runId);
        Assert.NotNull(log);
        Assert.Contains(result.Headline, File.ReadAllText(log));
        Assert.Null(new RunLogStore(Path.Combine(folders.Root, "logs")).FileToOpen(Guid.NewGuid()));
    }

    [Fact]
    public async Task Mirror_moves_the_replaced_and_the_removed_items_into_the_archive_and_nothing_else()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "report.txt", "version 2");
        SyncFolders.Write(folders.Source, "same.txt", "same");
        SyncFolders.Write(folders.Destination, "report.txt", "v1");
        SyncFolders.Write(folders.Destination, "same.txt", "same");
        SyncFolders.Write(folders.Destination, "old/gone.txt", "gone");
        var profile = folders.Profile(SyncMode.Mirror);

        var result = await RunAsync(folders, await folders.AnalyzeAsync(profile), profile);

        Assert.Equal(SyncRunOutcome.Succeeded, result.Outcome);
        // Three items are archived: the replaced report.txt, and the removed folder old together
        // with its file.
        Assert.Equal((1, 3), (result.FilesUpdated, result.ItemsArchived));
        // One run produces one folder in the archive, holding the old versions under their
        // original paths.
        var archiveRun = Assert.Single(Directory.GetDirectories(Path.Combine(folders.Destination, ".AlneRio-Archive")));
        Assert.Equal(["old/gone.txt", "report.txt"], Files(archiveRun));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(archiveRun, "report.txt")));
        Assert.Equal("version 2", File.ReadAllText(Path.Combine(folders.Destination, "report.txt")));
        // Apart from the archive, the destination now matches the source.
        Assert.Equal(Files(folders.Source), Files(folders.Destination).Where(path => !path.StartsWith(".AlneRio-Archive/")));
    }

    [Fact]
    public async Task A_run_cancelled_midway_returns_Cancelled_reports_only_the_kept_bytes_and_leaves_no_partial_file()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "a.txt", "first");
        // A second file large enough that cancelling once part of it is written stops it midway.
        File.WriteAllBytes(SyncFolders.Write(folders.Source, "b.bin", ""), new byte[3 * 1024 * 1024]);
        var profile = folders.Profile();
        using var cancel = new CancellationTokenSource();
        TransferProgress? last = null;

        var result = await RunAsync(folders, await folders.AnalyzeAsync(profile), profile,
            // Each report waits out the tenth of a second between reports, so every file and chunk is reported.
            progress: progress =>
            {
                Thread.Sleep(110);
                last = progress;
                // Cancels once b.bin has reported some bytes, after a.txt is complete.
                if (progress is { CurrentRelativePath: "b.bin", CurrentFileBytesTransferred: > 0 })
                    cancel.Cancel();
            }, token: cancel.Token);

        Assert.Equal(SyncRunOutcome.Cancelled, result.Outcome);
        Assert.Equal(["a.txt"], Files(folders.Destination));
        Assert.False(AnyPartial(folders.Root));
        // Only a.txt's 5 bytes count, in both the last report and the result, so the bytes of the
        // abandoned b.bin are not counted.
        Assert.Equal((5, 5L), (last!.BytesTransferred, result.BytesTransferred));
        // The fraction is 5 over all planned bytes, 5 plus 3,145,728, compared to nine decimal
        // places.
        Assert.Equal(5.0 / (5 + 3 * 1024 * 1024), last.FractionComplete, 9);
    }

    /// <summary>The real file system, but a partial file reads back with its first byte changed, as from a failing disk.</summary>
    private sealed class FailingDisk(IFileSystem real) : IFileSystem
    {
        /// <summary>
        /// Reads of partial files come from an in-memory copy with one bit changed. Every other
        /// path, and every other member, goes straight to the real file system.
        /// </summary>
        public Stream OpenRead(string path)
        {
            if (!PartialFileNaming.IsPartialName(Path.GetFileName(path)))
                return real.OpenRead(path);
            var bytes = File.ReadAllBytes(path);
            // XOR with 1 flips the lowest bit of the first byte, which is enough to change any
            // hash of the content.
            bytes[0] ^= 1;
            return new MemoryStream(bytes);
        }

        public VolumeInfo VolumeInfo(string path) => real.VolumeInfo(path);
        public IReadOnlyList<string> VolumeRoots() => real.VolumeRoots();
        public bool IsDirectory(string path) => real.IsDirectory(path);
        public bool CanWrite(string folder) => real.CanWrite(folder);
        public IReadOnlyList<FileEntry> List(string folder) => real.List(folder);
        public FileEntry? Entry(string path) => real.Entry(path);
        public void CreateDirectory(string path) => real.CreateDirectory(path);
        public Stream Create(string path) => real.Create(path);
        public void FlushToDisk(Stream stream) => real.FlushToDisk(stream);
        public bool FlushDirectory(string path) => real.FlushDirectory(path);
        public void Move(string from, string to, bool overwrite) => real.Move(from, to, overwrite);
        public void DeleteFile(string path) => real.DeleteFile(path);
        public void DeleteDirectory(string path, bool recursive) => real.DeleteDirectory(path, recursive);
        public void SetTimes(string path, DateTime? creationTimeUtc, DateTime lastWriteTimeUtc) => real.SetTimes(path, creationTimeUtc, lastWriteTimeUtc);
        public void SetAttributes(string path, FileAttributes attributes) => real.SetAttributes(path, attributes);
    }

    [Fact]
    public async Task A_copy_that_fails_verification_is_a_failed_file_whose_bytes_do_not_count()
    {
        using var folders = new SyncFolders(new FailingDisk(new RealFileSystem()));
        SyncFolders.Write(folders.Source, "photo.jpg", "pixels");
        var profile = folders.Profile();
        profile.Verification = VerificationMode.Sha256;
        TransferProgress? last = null;

        var result = await RunAsync(folders, await folders.AnalyzeAsync(profile), profile, progress: progress => last = progress);

        // The failed file's bytes count neither in the result nor in the last progress report.
        Assert.Equal((SyncRunOutcome.Failed, 1, 1, 0L, 0L), (result.Outcome, result.FilesFailed, result.VerificationFailures, result.BytesTransferred, last!.BytesTransferred));
        Assert.Equal(("VerificationFailed", "photo.jpg"), (Assert.Single(result.Errors).Code, result.Errors[0].RelativePath?.Value));
        // Nothing is left in the destination, neither the file nor its partial.
        Assert.Empty(Files(folders.Destination));
    }

    [Fact]
    public async Task A_source_file_removed_after_the_analysis_is_an_error_and_the_rest_is_copied()
    {
        using var folders = new SyncFolders();
        var removed = SyncFolders.Write(folders.Source, "removed.txt", "soon gone");
        SyncFolders.Write(folders.Source, "stays.txt", "here");
        var profile = folders.Profile();
        var analysis = await folders.AnalyzeAsync(profile);
        // The file is deleted after the analysis, so the plan still holds a copy action for it.
        File.Delete(removed);

        var result = await RunAsync(folders, analysis, profile);

        // One missing file makes the whole run Failed, yet the other file is still copied.
        Assert.Equal(SyncRunOutcome.Failed, result.Outcome);
        Assert.Equal("removed.txt", Assert.Single(result.Errors).RelativePath?.Value);
        Assert.Equal(["stays.txt"], Files(folders.Destination));
    }
}
