using AlneRio.Core;
using AlneRio.Core.Syncing;
using AlneRio.Foundation;
using AlneRio.Views;

namespace AlneRio.Shell;

/// <summary>Syncing the application's own settings.</summary>
public static class FolderSettings
{
    public static SettingsSyncEngine? Engine { get; private set; }
    public static SyncedSettings? Settings { get; private set; }

    /// <summary>Starting it, and giving the settings' own panel a way in.</summary>
    public static void Start(AppModel model)
    {
        var preferences = Preferences.Shared;
        var settings = new SyncedSettings(preferences, model);
        var engine = new SettingsSyncEngine("sync", AppInfo.Version, settings, preferences, TimeProvider.System);
        // From here on, local changes reach the engine.
        settings.LocalChange += engine.LocalChanged;
        Settings = settings;
        Engine = engine;

        SettingsPanelHost.SyncSection = owner => new SyncSettingsSection(engine, preferences, settings, () => owner);
        SettingsPanelHost.Opening = Read;
        if (preferences.SettingsSyncEnabled)
            model.KeepProfileIds();
        engine.Start();
    }

    /// <summary>Reading them, in case the file has changed since: when the settings panel is opened, so that it shows what is there.</summary>
    public static void Read() => Engine?.Read();

    /// <summary>Stopping it: changes not yet exported are written first.</summary>
    public static void Stop()
    {
        // Only changes not yet exported are written. The engine is disposed before the settings it
        // was given. Both are then cleared, so Read and a second Stop do nothing afterwards.
        if (Settings is { ChangedSinceExport: true })
            Engine?.Write();
        Engine?.Dispose();
        Settings?.Dispose();
        Engine = null;
        Settings = null;
    }
}
