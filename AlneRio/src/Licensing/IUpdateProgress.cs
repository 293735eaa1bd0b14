using System;

namespace AlneRio.Licensing;

/// <summary>
/// Progress surface shown while an update is downloaded and handed off to
/// the installer. The host process implements it so this library stays
/// independent of any UI framework.
/// </summary>
internal interface IUpdateProgress
{
    event EventHandler Closed;

    void Present();

    void ShowDownloading(double fraction);

    void ShowWaitingForRun();

    /// <summary>
    /// Takes the action the host can invoke so the user can retry after quitting.
    /// </summary>
    void ShowWaitingToQuit(Action retry);

    void ShowInstalling();

    void BringToFront();

    void CloseQuietly();
}
