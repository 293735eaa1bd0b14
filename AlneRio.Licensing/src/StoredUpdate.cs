namespace AlneRio.Licensing;

/// <summary>
/// The newest update the manifest has offered, as it comes off the manifest.
/// </summary>
public sealed record StoredUpdate(string Version, string Download, string Notes, string? File = null, long Length = 0, string? Sha256 = null, string? Signature = null, bool Critical = false)
{
    /// <summary>
    /// Stores the manifest's values as strings, with the signature in Base64, so the offer can be
    /// kept and read back; with no installer the file, checksum and signature stay null and the
    /// length 0.
    /// </summary>
    public static StoredUpdate From(UpdateInfo update)
        => new(UpdateManifest.Format(update.Version), update.Download.AbsoluteUri, update.Notes.AbsoluteUri,
            update.Installer?.File.AbsoluteUri, update.Installer?.Length ?? 0, update.Installer?.Sha256,
            update.Installer is { } installer ? Convert.ToBase64String(installer.Signature) : null, update.Critical);

    /// <summary>
    /// What this says of the newest update, or nothing once this build is not
    /// older than its version.
    /// </summary>
    public UpdateInfo? Restore(Version current)
    {
        // A version that no longer parses is dropped rather than offered.
        var version = UpdateManifest.ParseVersion(Version);
        if (version is null || !UpdateManifest.IsNewer(version, current))
            return null;
        // Links that fail to read fall back to the default download and notes pages.
        return new UpdateInfo(version, UpdateManifest.Link(Download, UpdateManifest.DefaultDownload), UpdateManifest.Link(Notes, UpdateManifest.DefaultNotes),
            UpdateManifest.Installer(File, Length, Sha256, Signature), Critical);
    }
}
