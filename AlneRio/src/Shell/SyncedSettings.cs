using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Persistence;
using AlneRio.Foundation;
using AlneRio.Licensing;

namespace AlneRio.Shell;

/// <summary>
/// Settings that follow you from PC to PC: the app preferences that cost
/// a quarter-hour of relearning when they reset, plus the saved profiles themselves.
/// Machine-local settings live in roaming App Data and never travel.
/// </summary>
public sealed class SyncedSettings : ISyncedSettings, IDisposable
{
    /// <summary>Under the folder's settings-sync.json in the "settings" area.</summary>
    public const string AppId = "sync";

    /// <summary>The product's machine-wide update-check switch, here because it is the
    /// one Settings checkbox the user reaches for by habit on a new computer. Read
    /// live, so turning it off on the laptop turns it off everywhere on the next
    /// sync.</summary>
    public const string CheckForUpdatesKey = "updates.check_automatically";
    public const string PlaySoundsKey = "run.play_sounds";
    /// <summary>Routine scheduled runs finish quietly; the switch insists on hearing
    /// about them.</summary>
    public const string NotifySuccessKey = "notifications.successful_scheduled_runs";
    public const string NewModeKey = "new_profile.mode";
    public const string NewDurabilityKey = "new_profile.durability";
    public const string NewVerificationKey = "new_profile.verification";
    public const string NewHiddenFilesKey = "new_profile.hidden_files";
    public const string NewOnlineOnlyKey = "new_profile.online_only_files";
    public const string NewWarnItemsKey = "new_profile.warn_items";
    public const string NewWarnPercentKey = "new_profile.warn_percent";
    public const string NewWarnGigabytesKey = "new_profile.warn_gigabytes";
    /// <summary>On the settings page, not with the other new-profile defaults: this
    /// is about the laptop's screen, not about what future runs do.</summary>
    public const string ShowTrayIconKey = "tray.show_icon";
    public const string KeepRunningKey = "tray.keep_running";
    public const string ExcludeClutterKey = "new_profile.exclude_system_clutter";

    /// <summary>
    /// A language name only one build ships is ignored rather than failing the import.
    /// </summary>
    public const string LanguageKey = "language";

    /// <summary>What the computer speaks.</summary>
    public const string SystemLanguage = "system";

    private readonly Preferences _preferences;
    private readonly AppModel _model;

    // Injected seams: the machine-wide update flag is stored outside the preferences,
    // and a test must never touch the real one, so it can pass its own pair.
    // A null pair reads and writes the product's own flag.
    private readonly Func<bool> _checkForUpdates;
    private readonly Action<bool> _setCheckForUpdates;
    private readonly bool _updatesInRegistry;
    /// <summary>
    /// What we wrote the folder's copy to be the last time we spoke with it (our
    /// writes and theirs alike, both through <see cref="Values"/>), so Check tells
    /// OUR changes apart from imported ones: Import re-baselines to the imported
    /// state, so the preference raises it causes are no-ops here.
    /// </summary>
    private string _seen;
    /// <summary>Ids that existed at the last check, to tell a deleted profile
    /// (record it so every other PC deletes it too) from one just created.</summary>
    private HashSet<Guid> _known;
    private bool _enabling;
    /// <summary>Whether the profiles came out different during an enable that takes
    /// the folder's settings, so the united result is written back to the folder
    /// (writes only after actual changes).</summary>
    private bool _united;

    public SyncedSettings(
        Preferences preferences,
        AppModel model,
        (Func<bool> read, Action<bool> write)? checkForUpdates = null)
    {
        _preferences = preferences;
        _model = model;

        // A null pair means the real flag. Only then is its static change event subscribed, and
        // Dispose unsubscribes it.
        _updatesInRegistry = checkForUpdates == null;
        _checkForUpdates = checkForUpdates?.read ?? (() => UpdatePreferences.CheckAutomatically);
        _setCheckForUpdates = checkForUpdates?.write ?? (on => UpdatePreferences.CheckAutomatically = on);

        // The baseline is taken at construction, so profiles that exist now are not later taken as
        // new. Only removals after this point become tombstones.
        _known = new HashSet<Guid>(model.Profiles.Select(p => p.Id));
        _seen = Snapshot();

        // Check keeps its compare regardless of the source, since not
        // every source promises to raise only on a real change.
        _preferences.PropertyChanged += OnPreferenceChanged;
        _model.Changed += Check;
        if (_updatesInRegistry)
            UpdatePreferences.CheckAutomaticallyChanged += Check;
    }

    public void Dispose()
    {
        _preferences.PropertyChanged -= OnPreferenceChanged;
        _model.Changed -= Check;
        // The event is static, so without this the disposed instance would stay alive and keep
        // running Check.
        if (_updatesInRegistry)
            UpdatePreferences.CheckAutomaticallyChanged -= Check;
    }

    public bool ChangedSinceExport { get; private set; }

    public event Action? LocalChange;

    public (
        IDictionary<string, JsonNode?> Shared,
        IDictionary<string, JsonNode?> System) Export()
    {
        // Clears the flag before reading, so a change raised during the export sets it again.
        ChangedSinceExport = false;
        return Values();
    }

    /// <summary>Both the export and <see cref="Snapshot"/> speak this, so they can
    /// never drift apart: a field read but not written here would be compared but
    /// never carried.</summary>
    private (
        IDictionary<string, JsonNode?> Shared,
        IDictionary<string, JsonNode?> System) Values()
    {
        // Keys are compared ordinally, so "Language" and "language" are different keys.
        var shared = new Dictionary<string, JsonNode?>(StringComparer.Ordinal)
        {
            [CheckForUpdatesKey] = _checkForUpdates(),
            [PlaySoundsKey] = _preferences.PlaySounds,
            [NotifySuccessKey] = _preferences.NotifySuccessfulScheduledRuns,
            [NewModeKey] = SyncedProfiles.Word(_preferences.NewProfileMode),
            [NewDurabilityKey] = SyncedProfiles.Word(_preferences.NewProfileDurability),
            [NewVerificationKey] = SyncedProfiles.Word(_preferences.NewProfileVerification),
            [NewHiddenFilesKey] = SyncedProfiles.Word(_preferences.NewProfileHiddenFiles),
            [NewOnlineOnlyKey] = SyncedProfiles.Word(_preferences.NewProfileOnlineOnlyFiles),
            [NewWarnItemsKey] = _preferences.NewProfileWarnItems,
            [NewWarnPercentKey] = _preferences.NewProfileWarnPercent,
            // Stored locally in GiB, carried in GB.
            [NewWarnGigabytesKey] = GibToGb(_preferences.NewProfileWarnGigabytes),
            ["profiles"] = SyncedProfiles.Export(
                _model.ProfilesToSync(),
                _preferences.SettingsSyncDeletedProfiles),
        };

        var system = new Dictionary<string, JsonNode?>(StringComparer.Ordinal)
        {
            [ShowTrayIconKey] = _preferences.ShowTrayIcon,
            [KeepRunningKey] = _preferences.KeepRunningInNotificationArea,
            [ExcludeClutterKey] = _preferences.NewProfileExcludesClutter,
            [LanguageKey] = string.IsNullOrEmpty(_preferences.Language) ? SystemLanguage : _preferences.Language!,
        };

        return (shared, system);
    }

    /// <param name="shared">The folder's shared settings, profiles included, which
    /// unite with this PC's rather than replacing them.</param>
    public void Import(
        IReadOnlyDictionary<string, JsonElement> shared,
        IReadOnlyDictionary<string, JsonElement> system)
    {
        // The machine-wide flag is written only when the folder's value differs from the current
        // one.
        if (Bool(shared, CheckForUpdatesKey) is { } checkForUpdates && checkForUpdates != _checkForUpdates())
            _setCheckForUpdates(checkForUpdates);
        if (Bool(shared, PlaySoundsKey) is { } sound)
            _preferences.PlaySounds = sound;
        if (Bool(shared, NotifySuccessKey) is { } notify)
            _preferences.NotifySuccessfulScheduledRuns = notify;

        if (Word<SyncMode>(shared, NewModeKey) is { } newMode)
            _preferences.NewProfileMode = newMode;
        if (Word<DurabilityMode>(shared, NewDurabilityKey) is { } durability)
            _preferences.NewProfileDurability = durability;
        if (Word<VerificationMode>(shared, NewVerificationKey) is { } verification)
            _preferences.NewProfileVerification = verification;
        if (Word<HiddenFilePolicy>(shared, NewHiddenFilesKey) is { } hidden)
            _preferences.NewProfileHiddenFiles = hidden;
        if (Word<OnlineOnlyPolicy>(shared, NewOnlineOnlyKey) is { } online)
            _preferences.NewProfileOnlineOnlyFiles = online;
        if (Whole(shared, NewWarnItemsKey) is { } items)
            _preferences.NewProfileWarnItems = items;
        if (Whole(shared, NewWarnPercentKey) is { } percent)
            _preferences.NewProfileWarnPercent = percent;
        if (Whole(shared, NewWarnGigabytesKey) is { } gigabytes)
            _preferences.NewProfileWarnGigabytes = GbToGib(gigabytes);

        if (Bool(system, ShowTrayIconKey) is { } tray)
            _preferences.ShowTrayIcon = tray;
        if (Bool(system, KeepRunningKey) is { } keepRunning)
            _preferences.KeepRunningInNotificationArea = keepRunning;
        if (Bool(system, ExcludeClutterKey) is { } clutter)
            _preferences.NewProfileExcludesClutter = clutter;

        if (system.TryGetValue(LanguageKey, out var language)
            && language.ValueKind == JsonValueKind.String)
        {
            var name = language.GetString();
            // "system" clears the stored language, which mirrors Export writing "system" for a
            // null or empty one.
            if (name == SystemLanguage)
            {
                _preferences.Language = null;
            }
            else if (AppLanguage.Languages.FirstOrDefault(l =>
                string.Equals(l.Code, name, StringComparison.OrdinalIgnoreCase)).Code is { } picked)
            {
                // A language this build does not ship leaves the setting as it is.
                _preferences.Language = picked;
            }
        }

        // A missing or unreadable profiles entry leaves the model and the deleted list unchanged.
        if (shared.TryGetValue("profiles", out var profiles)
            && SyncedProfiles.Read(profiles) is { } synced)
        {
            // A tombstone must survive even when there is nothing local to delete,
            // because the other computer could then spring that profile back at any
            // later sync by listing it as new again.
            _preferences.RecordDeletedProfiles(synced
                .Where(entry => entry.IsDeleted)
                .Select(entry => entry.Id));

            // A deletion is a tombstone now, not its absence: tombstones
            // are applied, and a live entry only when this PC has not deleted it.
            var deleted = _preferences.SettingsSyncDeletedProfiles.ToHashSet();
            // Tombstones always pass through so the model can delete those profiles here too. A
            // live entry passes only if this PC has not deleted it, so a local deletion beats
            // another PC's copy.
            var live = synced.Where(entry => entry.IsDeleted || !deleted.Contains(entry.Id)).ToList();
            // _united is set only while Enable takes the folder's settings. An ordinary import
            // that changes profiles does not by itself cause a write back.
            if (_model.ApplySyncedProfiles(live, NewProfileRules) && _enabling)
                _united = true;
        }

        // Re-baseline to the imported state so the preference and model events the import raised
        // look like no change to Check. Otherwise every import would be echoed back as a local
        // change.
        _known = _model.Profiles.Select(p => p.Id).ToHashSet();
        _seen = Snapshot();
        ChangedSinceExport = false;
    }

    /// <summary>
    /// The exclusions a profile from another computer starts with when it arrives
    /// with none of its own: the system-clutter defaults when
    /// Preferences.NewProfileExcludesClutter is on, otherwise none.
    /// </summary>
    private List<ExclusionRule>? NewProfileRules() =>
        _preferences.NewProfileExcludesClutter ? ExclusionRule.Defaults() : null;

    public void Enable(SettingsSyncEngine engine, string folder, bool useFolderSettings)
    {
        _model.KeepProfileIds();

        if (useFolderSettings && engine.FolderHasSettings(folder))
        {
            // Union the PCs: the folder's profiles come in WITH this
            // PC's ones (two laptops sharing one folder must not delete each other's
            // profiles).
            _enabling = true;
            _united = false;
            // The finally clears _enabling even if the engine throws, so a later ordinary Import
            // cannot set _united.
            try
            {
                engine.Enable(folder, true);
            }
            finally
            {
                _enabling = false;
            }

            // A union that brought nothing new — these PCs already share profiles —
            // writes nothing: enabling alone writes nothing.
            if (_united)
                engine.Write();
            // Returning here keeps this path from also running the adding-a-PC branch and its
            // engine.Enable(folder, false).
            return;
        }

        // Adding a PC: before saving ours over the folder, unite: carry this folder's
        // profiles into this app FIRST so none is lost, seeding its
        // deletions from the folder's copy (a profile the named folder deleted must
        // not come back on the next Check), and then save the union. Without this,
        // a laptop pointed at the office PC's synced folder would save its ten
        // profiles OVER the office ones on its first Check.
        if (engine.FolderHasSettings(folder)
            && FolderProfiles(folder) is { } fromFolder)
        {
            // A folder tombstone is recorded only for ids this PC does not have. A profile still
            // present here keeps living and is carried back on the next save.
            var already = _model.Profiles.Select(profile => profile.Id).ToHashSet();
            _preferences.RecordDeletedProfiles(fromFolder
                .Where(entry => entry.IsDeleted && !already.Contains(entry.Id))
                .Select(entry => entry.Id));

            // Read after recording, so the folder's own tombstones and this PC's earlier deletions
            // both keep those profiles out.
            var deleted = _preferences.SettingsSyncDeletedProfiles.ToHashSet();
            _model.AddSyncedProfiles(
                [.. fromFolder.Where(entry => !entry.IsDeleted && !deleted.Contains(entry.Id))],
                NewProfileRules);
        }

        // Runs after the union, so the first save from this PC already holds the folder's
        // profiles.
        engine.Enable(folder, false);
    }

    /// <summary>
    /// Returns null when the folder's file cannot be read or holds no readable profiles, and the
    /// union is then skipped. Only IO and access errors are caught; anything else propagates out of
    /// Enable.
    /// </summary>
    private static IReadOnlyList<SyncedProfile>? FolderProfiles(string folder)
    {
        try
        {
            // The path comes from the folder and AppId, the same file the engine uses for this
            // app.
            var settings = SettingsFile.Parse(File.ReadAllText(SettingsFile.PathFor(folder, AppId)), AppId);
            return settings is not null && settings.Shared.TryGetValue("profiles", out var value)
                ? SyncedProfiles.Read(value)
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e) => Check();

    /// <summary>
    /// Asks whether anything synced moved since the last conversation with the
    /// folder, and says so if something did.
    /// </summary>
    private void Check()
    {
        // Deletions are recorded HERE, at the point the app says one happened, rather
        // than by diffing profiles on every export.
        var current = _model.Profiles.Select(profile => profile.Id).ToHashSet();
        // Deletions are recorded before the snapshot because the exported profiles include the
        // deleted list. A deletion then shows up as a change in this same Check.
        var removed = _known.Where(id => !current.Contains(id)).ToList();
        _known = current;
        if (removed.Count > 0)
            _preferences.RecordDeletedProfiles(removed);

        var seen = Snapshot();
        // Both strings are built by the same code in the same key order, so equal text means
        // nothing synced moved. Sources that raise without a real change stop here.
        if (seen == _seen)
            return;

        _seen = seen;
        ChangedSinceExport = true;
        LocalChange?.Invoke();
    }

    private string Snapshot()
    {
        var (shared, system) = Values();
        var all = new JsonObject
        {
            ["shared"] = new JsonObject(shared.Select(p => KeyValuePair.Create(p.Key, p.Value))),
            ["system"] = new JsonObject(system.Select(p => KeyValuePair.Create(p.Key, p.Value))),
        };
        return all.ToJsonString();
    }

    private static bool? Bool(IReadOnlyDictionary<string, JsonElement> values, string key)
    {
        // Only JSON true or false count. A string "true" or a number yields null, and the setting
        // stays as it is.
        var known = values.TryGetValue(key, out var value)
            && (value.ValueKind is JsonValueKind.True or JsonValueKind.False);
        return known ? value.GetBoolean() : null;
    }

    /// <summary>GiB to GB by byte count, nearest.</summary>
    internal static int GibToGb(int gib) =>
        (int)Math.Round(gib * (double)(1024L * 1024 * 1024) / 1e9);

    /// <summary><see cref="GibToGb"/>'s inverse, nearest.</summary>
    internal static int GbToGib(int gb) =>
        (int)Math.Round(gb * 1e9 / (1024 * 1024 * 1024));

    private static int? Whole(IReadOnlyDictionary<string, JsonElement> values, string key)
    {
        if (!values.TryGetValue(key, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out var number)
            || !double.IsFinite(number))
        {
            return null;
        }

        // Math.Round rounds half to even, so 2.5 becomes 2 and 3.6 becomes 4. Values past int's
        // range clamp, for example 1e12 becomes int.MaxValue. NaN and infinities were already
        // rejected above.
        return (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue);
    }

    private static T? Word<T>(IReadOnlyDictionary<string, JsonElement> values, string key)
        where T : struct, Enum
    {
        if (!values.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
            return null;

        var text = value.GetString();
        // Each enum value is matched case-insensitively against its own wire word. An unknown word
        // yields null and leaves the preference untouched.
        foreach (var candidate in Enum.GetValues<T>())
        {
            if (string.Equals(
                    SyncedProfiles.Word(candidate),
                    text,
                    StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }
}
