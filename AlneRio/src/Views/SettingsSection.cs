/*
 * Enum of the four settings sections; General is zero, so default values select it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlneRio.Foundation;
using Microsoft.Win32;

namespace AlneRio.Views;

public enum SettingsSection
{
    General,
    NewProfiles,
    RunLogs,
    About,
}
