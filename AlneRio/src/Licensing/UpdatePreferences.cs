using Microsoft.Win32;
using System.Globalization;

namespace AlneRio.Licensing;

/// <summary>
/// The auto-update preference and the update offer a check found, kept in the
/// registry under the app's key. The offer is kept so a later run can still put
/// it on screen, and so a check that gets no answer never changes what is
/// written down about it.
/// </summary>
internal static class UpdatePreferences
{
	static string KeyPath => LicenseApp.RegistryRoot + @"\Updates";

	/// <summary>Whether the app looks for updates on its own. Defaults to on: someone
	/// who never opened Settings still benefits from security fixes.</summary>
	public static bool CheckAutomatically
	{
		// Anything but a stored "0", including a missing key or unreadable registry, reads as on.
		get { string? v = Read("CheckAutomatically"); return !(v != null && v == "0"); }
		set { Write("CheckAutomatically", value ? "1" : "0"); CheckAutomaticallyChanged?.Invoke(); }
	}

	/// <summary>Raised on every write of <see cref="CheckAutomatically"/>, so settings sync sees a change made in Settings.</summary>
	internal static event Action? CheckAutomaticallyChanged;

	/// <summary>When the last check got an answer, so a later run knows whether another is due.</summary>
	public static DateTimeOffset? LastCheck { get => ReadDate("LastCheck"); set => Write("LastCheck", value is { } v ? v.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : null); }

	/// <summary>The update the last check offered, or none.</summary>
	public static StoredUpdate? Available
	{
		get
		{
			string? version = Read("AvailableVersion");
			if (version is null) return null;
			// A missing or malformed length parses as 0, and 0 is never written, so it means
			// unknown.
			long.TryParse(Read("AvailableLength"), NumberStyles.None, CultureInfo.InvariantCulture, out long length);
			return new StoredUpdate(version, Read("AvailableDownload") ?? "", Read("AvailableNotes") ?? "", Read("AvailableFile"), length, Read("AvailableSha256"),
				Read("AvailableSignature"), Read("AvailableCritical") == "1");
		}
		set
		{
			Write("AvailableVersion", value?.Version);
			Write("AvailableDownload", value?.Download);
			Write("AvailableNotes", value?.Notes);
			Write("AvailableFile", value?.File);
			// A length of 0 or less is removed rather than stored, matching how the getter reads a
			// missing one.
			Write("AvailableLength", value is { Length: > 0 } ? value.Length.ToString(CultureInfo.InvariantCulture) : null);
			Write("AvailableSha256", value?.Sha256);
			Write("AvailableSignature", value?.Signature);
			// False is stored as absence, so a missing value and "0" both read as not critical.
			Write("AvailableCritical", value is { Critical: true } ? "1" : null);
		}
	}

	/// <summary>The version a notice has already been shown for, so the same one is
	/// never shown twice.</summary>
	public static string? Announced { get => Read("Announced"); set => Write("Announced", value); }

	/// <summary>The critical version whose notice last stood up, and when; read
	/// back only when both parts are present.</summary>
	public static (string Version, DateTimeOffset At)? CriticalAlert
	{
		// A half-written pair, such as a version whose date failed to write, reads back as no
		// alert.
		get => Read("CriticalAlertVersion") is { } version && ReadDate("CriticalAlertDate") is { } shown ? (version, shown) : null;
		set
		{
			Write("CriticalAlertVersion", value?.Version);
			Write("CriticalAlertDate", value?.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// NumberStyles.None rejects signs, so negative times are dropped; the upper bound keeps
	/// FromUnixTimeSeconds from throwing on a value past year 9999.
	/// </summary>
	static DateTimeOffset? ReadDate(string name) =>
		long.TryParse(Read(name), NumberStyles.None, CultureInfo.InvariantCulture, out long t) && t <= DateTimeOffset.MaxValue.ToUnixTimeSeconds()
			? DateTimeOffset.FromUnixTimeSeconds(t)
			: null;

	static string? Read(string name)
	{
		try { using var key = Registry.CurrentUser.OpenSubKey(KeyPath); return key?.GetValue(name) as string; }
		catch (Exception) { return null; }
	}

	static void Write(string name, string? value)
	{
		try {
			// Opening without creating means clearing a value never makes the key; a missing key
			// has nothing to delete.
			if (value is null) { using var key = Registry.CurrentUser.OpenSubKey(KeyPath, true); key?.DeleteValue(name, false); }  // no value: remove any stored one
			else { using var key = Registry.CurrentUser.CreateSubKey(KeyPath); key.SetValue(name, value, RegistryValueKind.String); }
		}
		catch (Exception) { /* registry unavailable — this machine's settings are untouched */ }
	}
}
