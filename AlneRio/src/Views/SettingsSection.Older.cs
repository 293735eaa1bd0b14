/*
 * Defines four named values identifying settings sections, General through About.
 */
namespace AlneRio.Views;

public enum SettingsSection { General, NewProfiles, RunLogs, About }
