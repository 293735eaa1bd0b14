/*
 * Drives the application through one scripted way of closing and records what happened in the test
 * folder. Start sends settings and the error log into that folder, hooks dispatcher exceptions and
 * the Exit event, starts a watchdog, builds a profile with fifty source files and shows the main
 * window. It then queues Run for when the dispatcher is idle. Run answers the close dialog through
 * MessageDialog.Answer and schedules later checks with After. Failures go to the error log, and
 * the exit handler turns the log's existence into the exit code.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AlneRio.Core;
using AlneRio.Core.Containers;
using AlneRio.Core.Domain;
using AlneRio.Foundation;
using AlneRio.Licensing;
using AlneRio.Shell;
using AlneRio.Views;

namespace AlneRio.Shell;

/// <summary>Makes the application close several different ways, with the settings kept in a test folder, and writes what happened to <c>result.txt</c> in that folder.</summary>
internal static class ClosingCheck
{
    /// <summary>
    /// Set once by Start, and Note and Folder build every path under it.
    /// </summary>
    private static string _folder = "";

    public static bool IsRunning { get; private set; }

    public static void Start(App app, string scenario, string folder)
    {
        IsRunning = true;
        _folder = folder;
        Directory.CreateDirectory(folder);
        Preferences.UseFolder(Path.Combine(folder, "settings"));
        // The Exit handler checks whether this file exists, so anything written here, by Fail or
        // by a caught exception, makes the run fail.
        ErrorLog.File = Path.Combine(folder, "errors.txt");
        WindowHelpers.OffScreen = true;

        app.DispatcherUnhandledException += (_, e) =>
        {
            ErrorLog.Write(e.Exception);
            // Marking the exception handled keeps the scenario going to its exit, where the logged
            // exception still yields exit code 1.
            e.Handled = true;
        };
        app.Exit += (_, e) =>
        {
            if (App.RestartRequested)
                Note("restart");
            // The exit code is 1 when the error log exists and 0 otherwise.
            e.ApplicationExitCode = File.Exists(ErrorLog.File) ? 1 : 0;
            Note($"exit {e.ApplicationExitCode}");
        };
        // If the application has not exited within ten seconds, this notes a timeout and ends the
        // process with code 3. As a background thread, it does not hold the process open once the
        // application exits normally.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(10));
            Note("timeout: AlneRio did not quit");
            Environment.Exit(3);
        })
        { IsBackground = true, Name = "Closing check watchdog" }.Start();

        // These are set before the model and the main window are created.
        if (scenario == "keep-running")
        {
            Preferences.Shared.ShowTrayIcon = true;
            Preferences.Shared.KeepRunningInNotificationArea = true;
        }

        var model = AppModel.CreateDefault(app.Dispatcher, true, folder);
        var profile = model.AddProfile("Closing check");
        // The folders are set on a clone, which is then applied through model.Update.
        var configured = profile.Clone();
        configured.SourcePath = Folder("source");
        configured.DestinationPath = Folder("destination");
        // Enough work that the analysis is still running when the close happens.
        for (var i = 0; i < 50; i++)
            File.WriteAllText(Path.Combine(configured.SourcePath, $"file{i}.txt"), new string('x', 1000));
        model.Update(configured);
        MainWindow.ShowSingle();

        // ApplicationIdle makes Run wait until the shown window and other pending dispatcher work
        // have been processed.
        app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => Run(app, scenario, model, configured)));
    }

    private static void Run(App app, string scenario, AppModel model, SyncProfile profile)
    {
        Note("scenario " + scenario);
        switch (scenario)
        {
            case "close":
                MainWindow.Shared!.Close();
                return;

            case "busy-quit":
            case "busy-restart":
                StartAnalysis();
                // This stands in for the person answering the dialog that the close shows. It
                // requests quit or restart while the dialog is still up, pumps for 1.5 s so that
                // the request is handled inside the dialog, and then answers Cancel.
                MessageDialog.Answer = (_, __) =>
                {
                    if (scenario == "busy-quit") App.Quit();
                    else App.Restart();
                    Pump(1500);
                    return MessageBoxResult.Cancel;
                };
                MainWindow.Shared!.Close();
                return;

            case "busy-show":
            case "busy-signal":
                StartAnalysis();
                MessageDialog.Answer = (_, __) =>
                {
                    // busy-show reopens the window directly inside the dialog. busy-signal queues
                    // the reopen, so it runs during the pump.
                    if (scenario == "busy-show")
                        MainWindow.ShowSingle();
                    else
                        app.Dispatcher.BeginInvoke((Action)MainWindow.ShowSingle);
                    Pump(800);
                    return MessageBoxResult.Cancel;
                };
                MainWindow.Shared!.Close();
                // The window is still there, so the close was refused.
                After(1500, () =>
                {
                    if (MainWindow.IsOpen)
                        Note("shown");
                    else
                        Fail("The main window is not shown after its close was cancelled.");
                    App.Quit();
                });
                return;

            // Unlike the other busy cases, this answers Yes after showing the window again.
            case "busy-show-quit":
                StartAnalysis();
                MessageDialog.Answer = (_, __) =>
                {
                    MainWindow.ShowSingle();
                    Pump(800);
                    return MessageBoxResult.Yes;
                };
                MainWindow.Shared!.Close();
                return;

            case "keep-running":
                // With the notification area, the close hides the window instead of closing it.
                MainWindow.Shared!.Close();
                // After 500 ms the window must be hidden. It is then shown again and checked after
                // another 500 ms.
                After(500, () =>
                {
                    if (MainWindow.IsOpen)
                        Fail("The main window is still shown after it was closed to the notification area.");
                    MainWindow.ShowSingle();
                    After(500, () =>
                    {
                        if (MainWindow.IsOpen)
                            Note("shown");
                        else
                            Fail("The main window did not come back.");
                        App.Quit();
                    });
                });
                return;

            case "settings-restart":
                // A restart with the settings panel open.
                MainWindow.ShowSingle();
                SettingsPanelHost.Show();
                After(400, App.Restart);
                return;

            case "update-quit":
                // Quitting while the update is installing.
                var progress = new UpdateProgressWindow(() => { });
                progress.Present();
                progress.ShowInstalling();
                After(300, App.Quit);
                return;

            case "fields":
                // The fields read by name are really there.
                Fields();
                App.Quit();
                return;

            default:
                Fail("No scenario " + scenario + ".");
                App.Quit();
                return;
        }

        // With fifty files to analyse, IsBusy should still be true right after Analyze returns.
        // False is recorded as a failure.
        void StartAnalysis()
        {
            model.SelectedProfileId = profile.Id;
            model.Analyze();
            if (!model.IsBusy)
                Fail("The analysis did not start.");
        }
    }

    /// <summary>
    /// Checks WindowClosing against a real window. It must read false while shown, true inside
    /// Closing, false after a cancelled Closing and true after the close goes through.
    /// </summary>
    private static void Fields()
    {
        if (!WindowClosing.Supported)
        {
            Fail("WPF has no _isClosing or _disposed field.");
            return;
        }
        var window = new Window { Width = 200, Height = 100, Title = "Closing check" };
        WindowHelpers.Present(window);
        if (WindowClosing.IsClosingOrClosed(window))
            Fail("A shown window reads as closing.");
        // The first Close is cancelled by the handler and the second is let through.
        var cancel = true;
        bool? during = null;
        window.Closing += (_, e) =>
        {
            during = WindowClosing.IsClosingOrClosed(window);
            e.Cancel = cancel;
        };
        window.Close();
        if (during != true)
            Fail($"Inside Closing, the window reads as closing: {during}.");
        if (WindowClosing.IsClosingOrClosed(window))
            Fail("After a cancelled Closing, the window still reads as closing.");
        cancel = false;
        window.Close();
        if (!WindowClosing.IsClosingOrClosed(window))
            Fail("After Closed, the window does not read as closed.");
        Note("fields as named");
    }

    private static string Folder(string name)
    {
        var path = Path.Combine(_folder, name);
        Directory.CreateDirectory(path);
        return path;
    }

    private static void Note(string line)
    {
        // An IOException is swallowed, so that a locked result file cannot stop the check itself.
        try { File.AppendAllText(Path.Combine(_folder, "result.txt"), line + Environment.NewLine); }
        catch (IOException) { }
    }

    /// <summary>
    /// Failures are logged rather than thrown, so the scenario keeps running and the exit code
    /// reports them.
    /// </summary>
    private static void Fail(string reason) => ErrorLog.Write(new InvalidOperationException(reason));

    /// <summary>
    /// This is a one-shot timer that stops itself before running the action, so the action runs
    /// only once. It runs on the current thread's dispatcher.
    /// </summary>
    private static void After(int milliseconds, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, __) => { timer.Stop(); action(); };
        timer.Start();
    }

    /// <summary>
    /// This runs a nested message loop for the given time, blocking the caller while the dispatcher
    /// keeps working. The dialog callbacks use it so that a quit, restart or show is processed
    /// before they return an answer.
    /// </summary>
    private static void Pump(int milliseconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(milliseconds), DispatcherPriority.Background,
            (_, __) => frame.Continue = false, Dispatcher.CurrentDispatcher);
        timer.Start();
        Dispatcher.PushFrame(frame);
        timer.Stop();
    }
}
