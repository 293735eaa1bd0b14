/*
 * Tests how the coordinator's analysis turns two real folder trees into a plan of per-path
 * actions, a summary and a confirmation decision. It also tests that execution refuses an
 * unconfirmed destructive plan. SyncFolders gives each test a fresh source, destination, staging
 * and logs folder under one temporary root, and deletes that root on dispose, so tests never share
 * files. Each test writes files with Write, builds a profile with Profile, calls AnalyzeAsync and
 * reads the outcome's Plan and Decision. The other test classes reuse SyncFolders the same way.
 */
using AlneRio.Core;
using AlneRio.Core.Domain;

namespace AlneRio.Tests.Core;

/// <summary>A source, a destination, a staging and a logs folder under one temporary root, and the coordinator as the app makes it.</summary>
internal sealed class SyncFolders : IDisposable
{
    /// <summary>
    /// Every instance gets a new, uniquely named folder under the system temp folder, so tests
    /// running in parallel cannot see each other's files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("alnerio-core-").FullName;
    public string Source => Path.Combine(Root, "source");
    public string Destination => Path.Combine(Root, "destination");
    public SyncCoordinator Coordinator { get; }

    public SyncFolders(AlneRio.Core.FileSystem.IFileSystem? fileSystem = null)
    {
        Directory.CreateDirectory(Source);
        Directory.CreateDirectory(Destination);
        // Staging and logs sit under Root beside the two endpoints, so the recursive delete in
        // Dispose removes them too. A test can pass its own IFileSystem in place of the real one.
        Coordinator = new SyncCoordinator(fileSystem ?? new AlneRio.Core.FileSystem.RealFileSystem(),
            new AlneRio.Core.Logging.RunLogStore(Path.Combine(Root, "logs")), staging: Path.Combine(Root, "staging"));
    }

    /// <summary>Writes a file below <paramref name="root"/>, at a fixed write time so the two sides can match.</summary>
    public static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Every file written here gets the same UTC write time. Equal content on both sides
        // therefore compares as unchanged, and only size or a deliberately set time tells files
        // apart.
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc));
        return path;
    }

    public SyncProfile Profile(SyncMode mode = SyncMode.Working) =>
        new() { Name = "Test", Mode = mode, SourcePath = Source, DestinationPath = Destination };

    /// <summary>
    /// Progress and phase reports are dropped; tests that watch them call the coordinator directly.
    /// </summary>
    public Task<SyncCoordinator.AnalysisOutcome> AnalyzeAsync(SyncProfile profile, CancellationToken token = default) =>
        Coordinator.AnalyzeAsync(profile, progress: _ => { }, phase: _ => { }, token: token);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public class AnalysisTests
{
    /// <summary>
    /// ToDictionary throws on a repeated path, so every test using this also checks that no path
    /// gets two actions.
    /// </summary>
    private static Dictionary<string, SyncActionType> Actions(SyncCoordinator.AnalysisOutcome outcome) =>
        outcome.Plan.Actions.ToDictionary(action => action.RelativePath.Value, action => action.Type);

    [Fact]
    public async Task New_changed_and_unchanged_files_are_added_updated_and_left()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "docs/new.txt", "new");
        // Both sides have the same write time but 11 bytes against 5, so the test expects the size
        // difference alone to make an update.
        SyncFolders.Write(folders.Source, "changed.txt", "longer text");
        SyncFolders.Write(folders.Destination, "changed.txt", "short");
        SyncFolders.Write(folders.Source, "same.txt", "same");
        SyncFolders.Write(folders.Destination, "same.txt", "same");
        // FAT keeps times to two seconds: a second apart is the same time.
        File.SetLastWriteTimeUtc(SyncFolders.Write(folders.Destination, "near.txt", "near"), new DateTime(2026, 3, 2, 12, 0, 1, DateTimeKind.Utc));
        SyncFolders.Write(folders.Source, "near.txt", "near");

        var outcome = await folders.AnalyzeAsync(folders.Profile());

        Assert.Equal(SyncActionType.CreateFolder, Actions(outcome)["docs"]);
        Assert.Equal(SyncActionType.AddSession, Actions(outcome)["docs/new.txt"]);
        Assert.Equal(SyncActionType.UpdateSession, Actions(outcome)["changed.txt"]);
        Assert.Equal(SyncActionType.Unchanged, Actions(outcome)["same.txt"]);
        Assert.Equal(SyncActionType.Unchanged, Actions(outcome)["near.txt"]);
        // Bytes to transfer are the source sizes of the copy and the update: 3 for "new" plus 11
        // for "longer text" gives 14. The unchanged files add nothing.
        Assert.Equal((1, 1, 14L), (outcome.Plan.Summary.FilesToCopy, outcome.Plan.Summary.FilesToUpdate, outcome.Plan.Summary.BytesToTransfer));
        Assert.False(outcome.Decision.RequiresConfirmation);
    }

    [Theory]
    [InlineData(SyncMode.Mirror, true)]
    [InlineData(SyncMode.Working, false)]
    public async Task Only_Mirror_archives_what_the_source_lacks(SyncMode mode, bool archives)
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "kept.txt", "kept");
        SyncFolders.Write(folders.Destination, "kept.txt", "kept");
        // The folder old exists only on the destination, and Mirror archives it together with its
        // file, which is why both paths are listed.
        SyncFolders.Write(folders.Destination, "old/gone.txt", "gone");

        var outcome = await folders.AnalyzeAsync(folders.Profile(mode));

        var archived = outcome.Plan.DestructiveActions.Select(action => action.RelativePath.Value).Order().ToList();
        // Sorting puts the folder before its file, whatever order the plan uses.
        Assert.Equal(archives ? ["old", "old/gone.txt"] : [], archived);
        Assert.Equal(archives, outcome.Decision.RequiresConfirmation);
    }

    [Fact]
    public async Task Working_leaves_a_file_where_the_source_has_a_folder_and_reports_a_conflict()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "docs/a.txt", "a");
        // A file named docs sits on the destination where the source has a folder. The test
        // expects one Warning for docs and no action at all for docs/a.txt beneath it.
        SyncFolders.Write(folders.Destination, "docs", "a file");

        var outcome = await folders.AnalyzeAsync(folders.Profile());

        Assert.Equal(SyncActionType.Warning, Assert.Single(Actions(outcome)).Value);
        Assert.Equal(("docs", WarningCategory.Conflict), (outcome.Plan.Warnings[0].RelativePath?.Value, outcome.Plan.Warnings[0].Category));
        Assert.False(outcome.Plan.Summary.HasWork);
    }

    [Fact]
    public async Task Excluded_and_hidden_files_are_left_out()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "notes.tmp", "scratch");
        var hidden = SyncFolders.Write(folders.Source, ".secret", "hidden");
        // The Hidden flag is added to the existing attributes, so the file keeps its other flags.
        File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);
        var profile = folders.Profile();
        // The test relies on the default rules excluding the .tmp extension. The hidden file comes
        // out as Skipped rather than Excluded because of the hidden-file policy, not a rule.
        profile.ExclusionRules = ExclusionRule.Defaults();
        profile.HiddenFilePolicy = HiddenFilePolicy.Skip;

        var outcome = await folders.AnalyzeAsync(profile);

        Assert.Equal(SyncActionType.Exclude, Actions(outcome)["notes.tmp"]);
        Assert.Equal(SyncActionType.Skipped, Actions(outcome)[".secret"]);
        Assert.False(outcome.Plan.Summary.HasWork);
    }

    [Fact]
    public async Task Archiving_past_a_threshold_asks_for_the_typed_word_and_every_concern_and_runs_only_with_them()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "a.txt", "a");
        // Mirror would archive three of the four destination files, which the default thresholds
        // treat as enough to require a typed word.
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt", "d.txt" })
            SyncFolders.Write(folders.Destination, name, name);
        var profile = folders.Profile(SyncMode.Mirror);
        var analysis = await folders.AnalyzeAsync(profile);
        var decision = analysis.Decision;

        Assert.True(decision.RequiresTypedConfirmation);
        var acknowledged = decision.Concerns.Select(concern => concern.Id).ToHashSet();
        // The word is accepted with surrounding spaces and in lower case. It is refused when
        // empty, and refused unless every concern id from the decision is acknowledged with it.
        Assert.True(new SyncCoordinator.Confirmation(acknowledged, " archive ").IsSatisfying(decision));
        Assert.False(new SyncCoordinator.Confirmation(acknowledged, "").IsSatisfying(decision));
        Assert.False(new SyncCoordinator.Confirmation(new HashSet<string>(), "ARCHIVE").IsSatisfying(decision));
        // Executing without confirmation must throw before touching the destination, which the
        // file count on the next line checks.
        await Assert.ThrowsAsync<InvalidOperationException>(() => folders.Coordinator.ExecuteAsync(analysis, profile,
            SyncCoordinator.Confirmation.None, Guid.NewGuid(), progress: _ => { }, token: default));
        Assert.Equal(4, Directory.GetFiles(folders.Destination).Length);

        // Within the thresholds the same archiving goes ahead unasked.
        var lenient = folders.Profile(SyncMode.Mirror);
        // Raising the fraction threshold to 1 lets the same archiving through without asking.
        lenient.SafetyThresholds = new() { MaxFractionBeforeWarning = 1 };
        Assert.False((await folders.AnalyzeAsync(lenient)).Decision.RequiresConfirmation);
    }

    [Fact]
    public async Task A_missing_folder_throws_EndpointNotFound_and_a_drive_not_connected_VolumeNotMounted()
    {
        using var folders = new SyncFolders();
        // Deleting the source folder after construction makes the analysis fail on a missing
        // endpoint.
        Directory.Delete(folders.Source);

        var exception = await Assert.ThrowsAsync<SyncException>(() => folders.AnalyzeAsync(folders.Profile()));

        Assert.IsType<SyncError.EndpointNotFound>(exception.Error);
        var usb = folders.Profile();
        (usb.SourcePath, usb.DestinationPath) = (folders.Root, Path.Combine(folders.Root, "usb"));
        // The destination folder does not exist, but the profile records the volume it belongs to.
        // The test therefore expects a missing volume to be reported instead of a missing folder.
        usb.DestinationVolume = new VolumeIdentity { VolumeName = "Backup", DriveFormat = "exFAT", Capacity = 64_000_000_000 };
        exception = await Assert.ThrowsAsync<SyncException>(() => folders.AnalyzeAsync(usb));
        Assert.IsType<SyncError.VolumeNotMounted>(exception.Error);
    }

    [Fact]
    public async Task A_cancelled_token_stops_the_scan()
    {
        using var folders = new SyncFolders();
        SyncFolders.Write(folders.Source, "a/b.txt", "b");
        using var cancel = new CancellationTokenSource();
        var phases = new List<SyncPhase>();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => folders.Coordinator.AnalyzeAsync(folders.Profile(),
            progress: _ => cancel.Cancel(), phase: phases.Add, token: cancel.Token));

        Assert.Equal([SyncPhase.CollectingSource], phases);
    }
}
