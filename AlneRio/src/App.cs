using System.Diagnostics;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AlneRio.Foundation;
using AlneRio.Licensing;
using AlneRio.Resources;
using AlneRio.Shell;
using AlneRio.Views;

namespace AlneRio;

/// <summary>
/// The start: reads the switches, sets up the model, the tray icon, the scheduler, the licensing
/// layer and settings sync, and owns quitting and restarting.
/// </summary>
/// <remarks>
/// Switches, each on its own (README lists them):
/// <c>--selftest &lt;report&gt;</c> runs the headless validation and exits with its code;
/// <c>--closing-check &lt;scenario&gt; &lt;folder&gt;</c> runs a closing scenario in place of the normal start;
/// <c>--ui-testing [root]</c> keeps settings, logs and staging under a test folder;
/// <c>--install-update</c> installs a ready update at once rather than offering it.
/// </remarks>
public sealed class App : Application
{
    /// <summary>Set the moment a quit begins: windows stop vetoing their close and refuse to open.</summary>
    public static bool IsQuitting { get; private set; }

    /// <summary>Set by <see cref="Restart"/>, so the process starts a new copy once this one has ended.</summary>
    public static bool RestartRequested { get; private set; }

    private static TrayIcon? s_tray;
    private static DispatcherTimer? s_drives;

    [STAThread]
    public static int Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var option = args.FirstOrDefault();
        if (option == "--selftest" && args.Length > 1)
        {
            // Headless and apart from any running copy: a window or the instance check would
            // stand in its way.
            app.Startup += async (_, _) => app.Shutdown(await SelfTest.RunAsync(app.Dispatcher, args[1]));
            return app.Run();
        }

        Theme.Install();
        if (option == "--closing-check" && args.Length > 2)
        {
            app.Startup += (_, _) => ClosingCheck.Start(app, args[1], args[2]);
            return app.Run();
        }
        // Once, before any window: a language chosen later takes effect at the next start.
        AppLanguage.Apply();

        var uiTesting = option == "--ui-testing";
        Mutex? single = null;
        // UI tests run in folders of their own, so they never meet a running copy.
        if (!uiTesting)
        {
            single = new Mutex(true, @"Local\AlneRio", out var first);
            if (!first)
            {
                // A second launch asks the running copy to show its window, and ends. Windows gives
                // the foreground only to the process that has it, so this one hands it on first.
                single.Dispose();
                WindowHelpers.AllowSetForegroundWindow(WindowHelpers.ASFW_ANY);
                using var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
                show.Set();
                return 0;
            }
        }
        app.Startup += (_, _) => app.Begin(uiTesting ? args.ElementAtOrDefault(1) : null, uiTesting, option == "--install-update");
        var code = app.Run();
        // Released before the new copy starts, so it doesn't take this one for a running copy.
        single?.ReleaseMutex();
        single?.Dispose();
        if (RestartRequested && Environment.ProcessPath is { } path)
            Process.Start(path);
        return code;
    }

    private const string ShowSignal = @"Local\AlneRio.Show";

    private void Begin(string? uiTestingRoot, bool uiTesting, bool installUpdateNow)
    {
        DispatcherUnhandledException += (_, e) =>
        {
            ErrorLog.Write(e.Exception);
            e.Handled = true;
            MessageDialog.Show(null, e.Exception.Message, Strings.App_UnexpectedErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception exception) ErrorLog.Write(exception); };
        // Signing out or shutting Windows down ends the app the way Quit does.
        SessionEnding += (_, _) => Quit();

        var model = AppModel.CreateDefault(Dispatcher, uiTesting, uiTestingRoot);
        model.Confirm = analysis => ConfirmationWindow.Ask(Views.MainWindow.IsOpen ? Views.MainWindow.Shared : null, analysis);
        model.ErrorRaised += (title, message) =>
            MessageDialog.Show(Views.MainWindow.IsOpen ? Views.MainWindow.Shared : null, message, title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        model.RunEnded += succeeded =>
        {
            if (Preferences.Shared.PlaySounds)
                (succeeded ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
        };
        // After ErrorRaised has its dialog, so profiles that can't be read are reported.
        model.LoadProfiles();

        s_tray = new TrayIcon(model);
        Scheduler.Start(model, new Notifier(s_tray));
        WatchDrives(model);
        LicenseApp.Start(model, installUpdateNow);
        // After the profiles have loaded, since settings sync takes the ids it finds as known.
        FolderSettings.Start(model);
        Views.MainWindow.OpenTools = ToolsWindow.ShowSingle;
        AboutView.OpenTools = ToolsWindow.ShowSingle;
        Views.MainWindow.ShowSingle();

        if (!uiTesting)
        {
            // A second launch sets this, and the running copy comes forward instead.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
            new Thread(() =>
            {
                while (show.WaitOne())
                    Dispatcher.BeginInvoke((Action)Views.MainWindow.ShowSingle);
            })
            { IsBackground = true, Name = "Second launch" }.Start();
        }
    }

    /// <summary>
    /// Drives that come and go: an arrival can start the profiles that run on connection, and a
    /// removal stops the work that uses it. Looked for every few seconds, which covers USB drives
    /// and mapped network shares alike.
    /// </summary>
    private static void WatchDrives(AppModel model)
    {
        var known = Roots();
        s_drives = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        s_drives.Tick += async (_, _) =>
        {
            var now = Roots();
            foreach (var gone in known.Except(now))
                model.VolumeRemoved(gone);
            var arrived = now.Except(known).ToList();
            known = now;
            foreach (var root in arrived)
                if (Scheduler.Shared is { } scheduler)
                    await scheduler.VolumeArrivedAsync(root);
        };
        s_drives.Start();

        static HashSet<string> Roots()
        {
            try { return DriveInfo.GetDrives().Select(drive => drive.Name).ToHashSet(StringComparer.OrdinalIgnoreCase); }
            catch (IOException) { return []; }
        }
    }

    /// <summary>
    /// Ends the app: stops the scheduler, the licensing loops and settings sync, closes every
    /// window and shuts down. Works from inside a modal prompt too, since the windows no longer
    /// veto their close once <see cref="IsQuitting"/> is set.
    /// </summary>
    public static void Quit()
    {
        if (IsQuitting)
            return;
        IsQuitting = true;
        s_drives?.Stop();
        Scheduler.Shared?.Stop();
        if (LicenseApp.Started)
            LicenseApp.Stop();
        FolderSettings.Stop();
        s_tray?.Dispose();
        foreach (var window in Current.Windows.OfType<Window>().ToList())
            window.CloseSafely();
        // The shutdown closes every window left, and a window still inside its Closing handler
        // (the prompt the quit came from) would make that throw: the shutdown waits for it.
        if (Current.Windows.OfType<Window>().FirstOrDefault(WindowClosing.IsClosingOrClosed) is { } closing)
            closing.WhenSettled(Current.Shutdown);
        else
            Current.Shutdown();
    }

    /// <summary>Quits, then starts a new copy once this one has ended.</summary>
    public static void Restart()
    {
        RestartRequested = true;
        Quit();
    }
}
