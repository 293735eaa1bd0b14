using System.Diagnostics;

namespace AlneRio.Licensing;

/// <summary>What the update, count and review code needs from this computer: its browser and its Windows version.</summary>
public static class ThisPC
{
	/// <summary>Opens the link in the default browser; the shell picks the handler for its scheme.</summary>
	public static void Open(Uri link) =>
		Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true })?.Dispose();

	/// <summary>
	/// The running Windows version, compared with an update's lowest supported one. .NET reports
	/// the real version here, not the compatibility version an app manifest would pin.
	/// </summary>
	public static Version WindowsVersion => Environment.OSVersion.Version;
}
