using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlneRio.Core;
using AlneRio.Core.Domain;
using AlneRio.Core.Persistence;
using AlneRio.Licensing;

namespace AlneRio.Foundation;

/// <summary>
/// This PC's app preferences, kept in <c>preferences.json</c> in the settings folder. The settings
/// pages bind to them by property name, so every change is raised and written at once.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged, ISettingsSyncPreferences
{
    const string FileName = "preferences.json";
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    static string? s_folder;
    static Preferences? s_shared;

    /// <summary>The preferences every part of the app shares, read from the settings folder on first use.</summary>
    public static Preferences Shared => s_shared ??= Load(s_folder ?? AppInfo.SettingsFolder);

    /// <summary>
    /// Keeps the preferences in another folder, as the closing check does. Preferences read before
    /// (the start applies the language first) are let go, so nothing is written to the old folder.
    /// </summary>
    public static void UseFolder(string folder) => (s_folder, s_shared) = (folder, null);

    /// <summary>What is stored, with its defaults: a missing file, or a value the file lacks, reads as these.</summary>
    sealed class Values
    {
        public bool ShowTrayIcon = true, KeepRunningInNotificationArea, PlaySounds = true, NotifySuccessfulScheduledRuns;
        public bool CountInstallation = true, ReviewSent;
        public string? Language, InstallId, LastInstallCount;
        public SyncMode NewProfileMode = SyncMode.Working;
        public DurabilityMode NewProfileDurability = DurabilityMode.Balanced;
        public VerificationMode NewProfileVerification = VerificationMode.Off;
        public HiddenFilePolicy NewProfileHiddenFiles = HiddenFilePolicy.Include;
        public OnlineOnlyPolicy NewProfileOnlineOnlyFiles = OnlineOnlyPolicy.Skip;
        // In the editor's units: items, percent and GiB.
        public int NewProfileWarnItems = 1000, NewProfileWarnPercent = 25, NewProfileWarnGigabytes = 10;
        public bool NewProfileExcludesClutter = true;
        public bool SettingsSyncEnabled;
        public string? SettingsSyncFolder;
        public DateTimeOffset? SettingsSyncLastSynced;
        public HashSet<Guid> SettingsSyncDeletedProfiles = [];
        public Dictionary<string, DateTimeOffset> ScheduledAttempts = [];
        public ReviewDraft? ReviewDraft;
    }

    readonly string _file;
    readonly Values _values;

    Preferences(string file, Values values) => (_file, _values) = (file, values);

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool ShowTrayIcon { get => _values.ShowTrayIcon; set => Set(ref _values.ShowTrayIcon, value); }
    public bool KeepRunningInNotificationArea { get => _values.KeepRunningInNotificationArea; set => Set(ref _values.KeepRunningInNotificationArea, value); }
    /// <summary>Without the icon, or without keeping on in the notification area, nothing would be left to reopen the app from.</summary>
    public bool QuitsWithLastWindow => !(ShowTrayIcon && KeepRunningInNotificationArea);
    public bool PlaySounds { get => _values.PlaySounds; set => Set(ref _values.PlaySounds, value); }
    public bool NotifySuccessfulScheduledRuns { get => _values.NotifySuccessfulScheduledRuns; set => Set(ref _values.NotifySuccessfulScheduledRuns, value); }
    /// <summary>The chosen UI language's code; null follows Windows.</summary>
    public string? Language { get => _values.Language; set => Set(ref _values.Language, value); }

    public SyncMode NewProfileMode { get => _values.NewProfileMode; set => Set(ref _values.NewProfileMode, value); }
    public DurabilityMode NewProfileDurability { get => _values.NewProfileDurability; set => Set(ref _values.NewProfileDurability, value); }
    public VerificationMode NewProfileVerification { get => _values.NewProfileVerification; set => Set(ref _values.NewProfileVerification, value); }
    public HiddenFilePolicy NewProfileHiddenFiles { get => _values.NewProfileHiddenFiles; set => Set(ref _values.NewProfileHiddenFiles, value); }
    public OnlineOnlyPolicy NewProfileOnlineOnlyFiles { get => _values.NewProfileOnlineOnlyFiles; set => Set(ref _values.NewProfileOnlineOnlyFiles, value); }
    public int NewProfileWarnItems { get => _values.NewProfileWarnItems; set => Set(ref _values.NewProfileWarnItems, value); }
    public int NewProfileWarnPercent { get => _values.NewProfileWarnPercent; set => Set(ref _values.NewProfileWarnPercent, value); }
    public int NewProfileWarnGigabytes { get => _values.NewProfileWarnGigabytes; set => Set(ref _values.NewProfileWarnGigabytes, value); }
    public bool NewProfileExcludesClutter { get => _values.NewProfileExcludesClutter; set => Set(ref _values.NewProfileExcludesClutter, value); }

    public bool SettingsSyncEnabled { get => _values.SettingsSyncEnabled; set => Set(ref _values.SettingsSyncEnabled, value); }
    public string? SettingsSyncFolder { get => _values.SettingsSyncFolder; set => Set(ref _values.SettingsSyncFolder, value); }
    public DateTimeOffset? SettingsSyncLastSynced { get => _values.SettingsSyncLastSynced; set => Set(ref _values.SettingsSyncLastSynced, value); }

    /// <summary>Profiles deleted on this PC or another, kept so a settings sync never brings them back.</summary>
    public IReadOnlyCollection<Guid> SettingsSyncDeletedProfiles => _values.SettingsSyncDeletedProfiles;

    public void RecordDeletedProfiles(IEnumerable<Guid> ids)
    {
        var added = false;
        foreach (var id in ids)
            added |= _values.SettingsSyncDeletedProfiles.Add(id);
        if (added) Changed(nameof(SettingsSyncDeletedProfiles));
    }

    /// <summary>When each profile's schedule last tried to run it, by profile id.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> ScheduledAttempts => _values.ScheduledAttempts;

    public void RecordScheduledAttempt(Guid profileId, DateTimeOffset at)
    {
        _values.ScheduledAttempts[profileId.ToString()] = at;
        Changed(nameof(ScheduledAttempts));
    }

    public bool CountInstallation { get => _values.CountInstallation; set => Set(ref _values.CountInstallation, value); }
    public string? InstallId { get => _values.InstallId; set => Set(ref _values.InstallId, value); }
    /// <summary>The day the install count was last sent.</summary>
    public string? LastInstallCount { get => _values.LastInstallCount; set => Set(ref _values.LastInstallCount, value); }
    public bool ReviewSent { get => _values.ReviewSent; set => Set(ref _values.ReviewSent, value); }
    /// <summary>A review begun and not yet sent.</summary>
    public ReviewDraft? ReviewDraft { get => _values.ReviewDraft; set => Set(ref _values.ReviewDraft, value); }

    /// <summary>A new profile named <paramref name="name"/>, set up as the new-profile defaults say.</summary>
    public SyncProfile NewProfile(string name) => new()
    {
        Name = name,
        Mode = NewProfileMode,
        Durability = NewProfileDurability,
        Verification = NewProfileVerification,
        HiddenFilePolicy = NewProfileHiddenFiles,
        OnlineOnlyFiles = NewProfileOnlineOnlyFiles,
        SafetyThresholds = new SafetyThresholds
        {
            MaxItemsBeforeWarning = NewProfileWarnItems,
            MaxFractionBeforeWarning = NewProfileWarnPercent / 100.0,
            MaxBytesBeforeWarning = NewProfileWarnGigabytes * 1024L * 1024 * 1024,
        },
        ExclusionRules = NewProfileExcludesClutter ? ExclusionRule.Defaults() : [],
        ModifiedAt = DateTimeOffset.Now,
    };

    /// <summary>Puts every new-profile default back; through the setters, so bound controls follow.</summary>
    public void ResetNewProfileDefaults()
    {
        var defaults = new Values();
        NewProfileMode = defaults.NewProfileMode;
        NewProfileDurability = defaults.NewProfileDurability;
        NewProfileVerification = defaults.NewProfileVerification;
        NewProfileHiddenFiles = defaults.NewProfileHiddenFiles;
        NewProfileOnlineOnlyFiles = defaults.NewProfileOnlineOnlyFiles;
        NewProfileWarnItems = defaults.NewProfileWarnItems;
        NewProfileWarnPercent = defaults.NewProfileWarnPercent;
        NewProfileWarnGigabytes = defaults.NewProfileWarnGigabytes;
        NewProfileExcludesClutter = defaults.NewProfileExcludesClutter;
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    void Changed(string name)
    {
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>A missing or unreadable file reads as the defaults, so the app always starts.</summary>
    static Preferences Load(string folder)
    {
        var file = Path.Combine(folder, FileName);
        Values? values = null;
        try { values = JsonSerializer.Deserialize<Values>(File.ReadAllText(file), Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        return new Preferences(file, values ?? new Values());
    }

    /// <summary>
    /// Written beside the file and then moved over it, so a crash mid-write leaves the old
    /// preferences rather than half a file. A failed write keeps the change for this session only.
    /// </summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            AtomicFile.Write(_file, JsonSerializer.Serialize(_values, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write(ex);
        }
    }
}
