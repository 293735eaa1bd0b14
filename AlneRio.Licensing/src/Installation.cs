using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlneRio.Licensing;

/// <summary>
/// The identifier of this install. It is formed from the machine's own identity but never shows it:
/// only a hash of it leaves this class, and it is formed once and then kept.
/// </summary>
public static class Installation
{
    /// <summary>
    /// The identity Windows gives this machine, the MachineGuid setup wrote; null where it cannot be
    /// read, and off Windows, where the app does not run.
    /// </summary>
    public static string? MachineId()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // The 64-bit view, since a 32-bit process would otherwise look under WOW6432Node,
            // where the value does not exist.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var id = key?.GetValue("MachineGuid") as string;
            return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// The identifier kept in <paramref name="settings"/>, or, where none is kept yet, one formed
    /// from the client's name and the machine's identity and kept from then on. Null when none is
    /// kept and the machine has no identity.
    /// </summary>
    public static string? IdFor(string client, Func<string?> machine, IInstallIdSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.Install))
            return settings.Install;
        if (machine() is not { Length: > 0 } identity)
            return null;
        // The client's name goes into the hash so each app names the same machine differently, and
        // no identifier can be matched with another app's.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(client + "\n" + identity));
        return settings.Install = new Guid(hash.AsSpan(0, 16)).ToString();
    }
}
