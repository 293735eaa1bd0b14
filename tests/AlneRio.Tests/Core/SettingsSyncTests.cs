/*
 * Tests the settings sync engine between two simulated PCs that share one folder file, driving the
 * engine's timers with a fake clock. Pc serves as both the synced settings and the preferences the
 * engine reads. It exports a sound flag and the profile list, and imports them back with
 * tombstones for deleted profiles. Change edits local state and then tells the engine, which waits
 * a few seconds before writing. Each PC also looks at the folder on a regular timer, and tests
 * advance each clock by hand to make these steps happen.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Persistence;
using Microsoft.Extensions.Time.Testing;

namespace AlneRio.Tests.Core;

public sealed class SettingsSyncTests : IDisposable
{
    private const string Sounds = "run.play_sounds";
    private readonly string _folder = Directory.CreateTempSubdirectory("alnerio-sync-").FullName;
    /// <summary>
    /// The folder file's name comes from the app id "sync", the same id each Pc gives its engine.
    /// </summary>
    private string FilePath => SettingsFile.PathFor(_folder, "sync");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>One PC: a value and a profile list synced the way the app's SyncedSettings does, its preferences, its clock and its engine.</summary>
    private sealed class Pc : ISyncedSettings, ISettingsSyncPreferences
    {
        /// <summary>
        /// The sound flag starts true on every PC, so a test changes it on one side to see which
        /// value travels.
        /// </summary>
        public readonly Dictionary<string, JsonNode?> Values = new() { [Sounds] = true };
        public readonly List<SyncProfile> Profiles = [];
        /// <summary>
        /// Ids of profiles deleted on this PC. They go out with the export and stop a deleted
        /// profile from being added again on import.
        /// </summary>
        public readonly HashSet<Guid> Deleted = [];
        public readonly FakeTimeProvider Time = new();
        public readonly SettingsSyncEngine Engine;
        /// <summary>
        /// Counts imports, so a test can tell whether the engine took anything from the folder.
        /// </summary>
        public int Imports;

        public Pc()
        {
            // Without a context, the engine's timers do their work inside Advance.
            SynchronizationContext.SetSynchronizationContext(null);
            Engine = new SettingsSyncEngine("sync", "1.0", this, this, Time);
        }

        public bool SettingsSyncEnabled { get; set; }
        public string? SettingsSyncFolder { get; set; }
        public DateTimeOffset? SettingsSyncLastSynced { get; set; }

        public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> System) Export()
        {
            // Values are deep cloned so the exported dictionary shares no nodes with the live one.
            var shared = Values.ToDictionary(pair => pair.Key, pair => pair.Value?.DeepClone());
            shared["profiles"] = SyncedProfiles.Export(Profiles, Deleted);
            return (shared, new Dictionary<string, JsonNode?>());
        }

        public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
        {
            Imports++;
            Values[Sounds] = shared[Sounds].GetBoolean();
            // Entries are matched by id. A deletion removes the profile and remembers the id; a
            // known profile is updated through AppliedTo; an unknown one is added only if it was
            // not deleted here.
            foreach (var entry in SyncedProfiles.Read(shared["profiles"])!)
            {
                var index = Profiles.FindIndex(p => p.Id == entry.Id);
                if (entry.IsDeleted)
                {
                    Deleted.Add(entry.Id);
                    if (index >= 0)
                        Profiles.RemoveAt(index);
                }
                else if (index >= 0)
                    Profiles[index] = entry.AppliedTo(Profiles[index], Time.GetUtcNow());
                else if (!Deleted.Contains(entry.Id))
                    Profiles.Add(entry.AppliedTo(null, Time.GetUtcNow()));
            }
        }

        public void Change(Action change)
        {
            change();
            // The engine is told only after the edit, so its delayed write exports the new state.
            Engine.LocalChanged();
        }
    }

    [Fact]
    public void A_change_on_one_PC_is_read_on_the_other_and_a_deleted_profile_stays_deleted()
    {
        // The folder file already holds another app's section, which every write must keep.
        File.WriteAllText(FilePath, """{ "settings": { "other": { "shared": { "x": 1 } } } }""");
        var photos = new SyncProfile { Name = "Photos", SourcePath = _folder, DestinationPath = Path.Combine(_folder, "not here") };
        var office = new Pc { SettingsSyncEnabled = true, SettingsSyncFolder = _folder };
        office.Profiles.Add(photos);
        office.Engine.Start(); // the folder has no settings of this app yet: the office's are written
        var laptop = new Pc { SettingsSyncEnabled = true, SettingsSyncFolder = _folder };
        laptop.Values[Sounds] = false;
        laptop.Engine.Start(); // and read when the laptop starts

        Assert.Equal(true, (bool?)laptop.Values[Sounds]);
        var arrived = Assert.Single(laptop.Profiles);
        // The office's destination does not exist, so the test expects it to arrive as an empty
        // path while the existing source is kept.
        Assert.Equal((photos.Id, "Photos", _folder, ""), (arrived.Id, arrived.Name, arrived.SourcePath, arrived.DestinationPath));

        office.Change(() => office.Values[Sounds] = false);
        // A local change is not written at once: the engine waits, and five seconds on the
        // office's clock lets the write happen.
        Assert.Equal(SettingsSyncStatus.Waiting, office.Engine.Status);
        office.Time.Advance(TimeSpan.FromSeconds(5));
        laptop.Time.Advance(TimeSpan.FromMinutes(1)); // the laptop's regular look at the folder
        Assert.Equal(false, (bool?)laptop.Values[Sounds]);
        // When only the sound flag changed, the laptop keeps the same profile object.
        Assert.Same(arrived, laptop.Profiles[0]); // a profile the change left alone is not replaced

        laptop.Change(() => { laptop.Profiles.Clear(); laptop.Deleted.Add(photos.Id); });
        laptop.Time.Advance(TimeSpan.FromSeconds(5));
        // The office writes before its regular look has seen the deletion: it takes it first.
        office.Change(() => office.Values[Sounds] = true);
        office.Time.Advance(TimeSpan.FromSeconds(5));

        // The office now holds no profiles, and the file holds only a deletion entry for Photos
        // beside the other app's section.
        Assert.Empty(office.Profiles);
        var file = File.ReadAllText(FilePath);
        Assert.True(Assert.Single(SyncedProfiles.Read(SettingsFile.Parse(file, "sync")!.Shared["profiles"])!).IsDeleted);
        Assert.Contains("\"other\"", file);
        Assert.Equal(SettingsSyncStatus.Synced, office.Engine.Status);
        office.Time.Advance(TimeSpan.FromMinutes(1)); // its own file is not taken back
        // The office's only import was the deletion it took before writing.
        Assert.Equal(1, office.Imports);
    }

    [Fact]
    public void A_folder_out_of_reach_is_waited_for_and_synced_once_it_is_there()
    {
        var share = Path.Combine(_folder, "share");
        // The share folder does not exist yet, so starting leaves the engine waiting rather than
        // failing.
        var pc = new Pc { SettingsSyncEnabled = true, SettingsSyncFolder = share };

        pc.Engine.Start();
        Assert.Equal(SettingsSyncStatus.Waiting, pc.Engine.Status);
        Directory.CreateDirectory(share);
        // The one-minute regular look finds the folder and syncs this PC's settings into it.
        pc.Time.Advance(TimeSpan.FromMinutes(1));

        Assert.Equal(SettingsSyncStatus.Synced, pc.Engine.Status);
        Assert.True(pc.Engine.FolderHasSettings(share));
    }

    [Fact]
    public void A_folder_file_that_cannot_be_read_is_reported_and_not_written_over()
    {
        // A file that is not valid JSON must be reported and left as it is, not replaced.
        File.WriteAllText(FilePath, "{ not json");
        var pc = new Pc { SettingsSyncEnabled = true, SettingsSyncFolder = _folder };

        pc.Engine.Start();
        // SyncNow forces an immediate attempt, so the status is checked after a real read rather
        // than after the waiting start.
        pc.Engine.SyncNow();

        Assert.Equal(SettingsSyncStatus.Unreadable, pc.Engine.Status);
        Assert.Equal("{ not json", File.ReadAllText(FilePath));
        Assert.False(pc.Engine.FolderHasSettings(_folder));
        Assert.Equal(0, pc.Imports);
    }

    [Fact]
    public void Enabling_with_the_folders_settings_takes_them_within_the_call_and_writes_nothing()
    {
        var office = new Pc();
        office.Profiles.Add(new SyncProfile { Name = "Photos", SourcePath = "/office/photos", DestinationPath = "/office/backup" });
        // With useFolderSettings false, the office's settings are written to the folder. The file
        // is then kept to check that the laptop writes nothing.
        office.Engine.Enable(_folder, useFolderSettings: false);
        var written = File.ReadAllText(FilePath);
        var laptop = new Pc();
        laptop.Values[Sounds] = false;
        laptop.Profiles.Add(new SyncProfile { Name = "Laptop only" });

        Assert.True(laptop.Engine.FolderHasSettings(_folder));
        // With useFolderSettings true, the laptop takes the folder's values within this call. Its
        // sound flag is overwritten, its own profile is kept, and the folder's profile is added
        // after it.
        laptop.Engine.Enable(_folder, useFolderSettings: true);

        Assert.Equal(true, (bool?)laptop.Values[Sounds]);
        Assert.Equal(["Laptop only", "Photos"], laptop.Profiles.Select(p => p.Name));
        Assert.True(laptop.Profiles[1].NeedsFoldersHere); // its folders are not on this PC
        Assert.Equal(written, File.ReadAllText(FilePath));
        // Enable also sets the preferences the engine reads, so later starts keep syncing with
        // this folder.
        Assert.Equal((true, _folder, SettingsSyncStatus.Synced), (laptop.SettingsSyncEnabled, laptop.SettingsSyncFolder, laptop.Engine.Status));
        Assert.NotNull(laptop.SettingsSyncLastSynced);
    }
}
