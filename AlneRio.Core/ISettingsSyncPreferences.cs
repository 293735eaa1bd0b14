namespace AlneRio.Core;

/// <summary>
/// Where this PC keeps whether its settings travel, the folder they travel through and when they
/// last did; the settings sync engine reads and writes them.
/// </summary>
public interface ISettingsSyncPreferences
{
    bool SettingsSyncEnabled { get; set; }
    string? SettingsSyncFolder { get; set; }
    DateTimeOffset? SettingsSyncLastSynced { get; set; }
}
