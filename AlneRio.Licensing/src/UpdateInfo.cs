namespace AlneRio.Licensing;

/// <summary>
/// A release newer than this build that this build can run: its version, the pages to download it
/// from and read about it, the verified installer where the manifest describes one, and whether it
/// is critical.
/// </summary>
public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);
