namespace AlneRio.Licensing;

/// <summary>
/// The switches the installer is started with: silent, without message boxes
/// or a restart, launching the app once it is done, and marked as a background
/// update where asked.
/// </summary>
public static class UpdateInstall
{
    /// <summary>
    /// The app is always relaunched; only a background update adds /BACKGROUND.
    /// </summary>
    public static string Arguments(bool background)
        => "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH" + (background ? " /BACKGROUND" : "");
}
