using System.Reflection;
using System.Windows;

namespace AlneRio.Foundation;

/// <summary>
/// Places nested menus with their own edge against the parent item, Win11
/// style. SystemParameters.MenuDropAlignment only distinguishes the root
/// from its submenus, so WPF flips every nested menu to the LEFT parent edge.
/// SystemParameters' private _menuDropAlignment flag is the only WPF switch for the
/// rule, so toggle it where that is cheap, with a guarded fallback.
/// </summary>
internal static class MenuPlacement
{
    /// <summary>
    /// Null when the private field is absent. Apply then does nothing.
    /// </summary>
    static readonly FieldInfo? Field = typeof(SystemParameters)
        .GetField("_menuDropAlignment",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    static bool _hooked;

    public static bool Supported => Field != null;

    public static void UseStandardAlignment()
    {
        Apply();
        // Only one handler is subscribed, however often this is called.
        if (_hooked) return;
        _hooked = true;
        // Reapplied after any system parameter change, which may load the flag again.
        SystemParameters.StaticPropertyChanged += (_, _) => Apply();
    }

    static void Apply()
    {
        // Writes only when the public property reports the flag set, so repeated events cost just
        // a read.
        if (Field != null && SystemParameters.MenuDropAlignment)
            Field.SetValue(null, false);
    }
}
