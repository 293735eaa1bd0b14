using System;

namespace AlneRio.Licensing;

/// <summary>
/// What the installer needs from its progress UI — and nothing more.
/// </summary>
internal interface IUpdateProgress
{
    event EventHandler? Closed;
    void Present();
    void ShowDownloading(double fraction);
    void ShowWaitingForRun();
    /// <summary>
    /// The caller supplies retry, so the window only invokes it and the installer decides what
    /// retrying does.
    /// </summary>
    void ShowWaitingToQuit(Action retry);
    void ShowInstalling();
    void BringToFront();
    void CloseQuietly();
}
