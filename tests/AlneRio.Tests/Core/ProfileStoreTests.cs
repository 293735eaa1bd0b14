/*
 * Tests the JSON profile store against a real file in a temporary folder. One test round-trips
 * every profile field; the other repairs entries saved without an id. Each step opens a new
 * JsonProfileStore on the same path, so nothing can be read back from memory.
 */
using AlneRio.Core.Domain;
using AlneRio.Core.Persistence;

namespace AlneRio.Tests.Core;

public sealed class ProfileStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("alnerio-store-").FullName;
    /// <summary>
    /// The settings folder is never created by the test, so Save must create it itself.
    /// </summary>
    private string StorePath => Path.Combine(_folder, "settings", "profiles.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Saved_profiles_load_back_with_all_they_hold()
    {
        // Before any save, the file does not exist and loading yields no profiles.
        Assert.Empty(new JsonProfileStore(StorePath).LoadAll());
        var when = new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.FromHours(1));
        // Every field is set away from its default, so any field the store drops shows up in the
        // comparisons below.
        var profile = new SyncProfile
        {
            Name = "Photos",
            Mode = SyncMode.Mirror,
            Verification = VerificationMode.Sha256,
            SourcePath = "/photos",
            DestinationPath = "/backup",
            ExclusionRules = [new(ExclusionRule.RuleKind.PathPattern, "cache/**") { IsEnabled = false, CaseSensitive = true }],
            SafetyThresholds = new() { MaxItemsBeforeWarning = 50 },
            Schedule = new() { Kind = SyncSchedule.ScheduleKind.EveryWeek, Weekday = DayOfWeek.Friday, Hour = 22, Since = when },
            DestinationVolume = new() { VolumeName = "Backup", SerialNumber = "1234-ABCD", DriveFormat = "NTFS", Capacity = 1L << 40 },
            LastSyncDate = when,
            LastResult = SyncRunOutcome.SucceededWithWarnings,
            LastBytesTransferred = 5L << 30,
            LastFilesTransferred = 12,
            LastRunId = Guid.NewGuid(),
            AwaitsLocalFolders = true,
        };

        // A second, default profile checks that the list keeps its order.
        new JsonProfileStore(StorePath).Save([profile, new SyncProfile { Name = "Second" }]);
        var loaded = new JsonProfileStore(StorePath).LoadAll().ToList();

        Assert.Equal(["Photos", "Second"], loaded.Select(p => p.Name));
        var back = loaded[0];
        Assert.Equal((profile.Id, SyncMode.Mirror, VerificationMode.Sha256, "/photos", "/backup"),
            (back.Id, back.Mode, back.Verification, back.SourcePath, back.DestinationPath));
        // Schedule, thresholds and volume are compared whole, so equality is expected to go by
        // their values.
        Assert.Equal(profile.Schedule, back.Schedule);
        Assert.Equal(profile.SafetyThresholds, back.SafetyThresholds);
        Assert.Equal(profile.DestinationVolume, back.DestinationVolume);
        Assert.Equal((false, ExclusionRule.RuleKind.PathPattern, "cache/**", true),
            Assert.Single(back.ExclusionRules.Select(r => (r.IsEnabled, r.Kind, r.Value, r.CaseSensitive))));
        Assert.Equal(when, back.LastSyncDate);
        Assert.Equal(SyncRunOutcome.SucceededWithWarnings, back.LastResult);
        Assert.Equal(5L << 30, back.LastBytesTransferred);
        Assert.Equal(12, back.LastFilesTransferred);
        Assert.Equal(profile.LastRunId, back.LastRunId);
        Assert.True(back.AwaitsLocalFolders);
        // The temporary file the save went through is gone.
        Assert.Equal(["profiles.json"], Directory.GetFiles(Path.GetDirectoryName(StorePath)!).Select(Path.GetFileName));
    }

    [Fact]
    public void An_entry_without_an_id_gets_one_that_the_next_save_keeps()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var known = Guid.NewGuid();
        // The second entry has no id at all. The raw string uses double braces so that only the
        // known id is interpolated.
        File.WriteAllText(StorePath, $$"""[{ "id": "{{known}}", "name": "Known" }, { "name": "Old" }]""");
        var store = new JsonProfileStore(StorePath);

        var loaded = store.LoadAll().ToList();

        // The flag tells the caller that the loaded list holds ids not yet on disk.
        Assert.True(store.LoadedProfilesWithoutIds);
        Assert.Equal(known, loaded[0].Id);
        Assert.NotEqual(Guid.Empty, loaded[1].Id);
        store.Save(loaded);
        var again = new JsonProfileStore(StorePath);
        // After saving, a fresh store reads the same ids and has none left to make up.
        Assert.Equal(loaded.Select(p => p.Id), again.LoadAll().Select(p => p.Id));
        Assert.False(again.LoadedProfilesWithoutIds);
    }
}
