/*
 * Keeps a Windows Forms notification-area icon in step with an AppModel: it cycles through ten
 * animation frames while the model is busy, mirrors status into the tooltip, shows balloon
 * notifications and opens a WPF context menu on right click. The model's Changed and
 * ProgressChanged events drive both the animation and the tooltip. Each menu also subscribes its
 * own refresh handler to those events and hands back a detach action, which ShowMenu runs when the
 * menu closes. Icons are regenerated when the taskbar theme changes, and the old ones are disposed
 * only after the swap. Notifier only forwards to ShowNotification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AlneRio.Foundation;
using AlneRio.Core.Metrics;
using AlneRio.Core.Domain;
using AlneRio.Resources;
using AlneRio.Views;

namespace AlneRio.Shell
{
    /// <summary>
    /// Tray icon, animation, notifications and menu construction.
    /// One left click shows and focuses the window; the right-click menu
    /// is a frameless host window with its ContextMenu opened at the cursor.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly AppModel _model;
        private readonly System.Windows.Forms.NotifyIcon _icon;
        /// <summary>
        /// One frame every 90 ms, so the ten frames from MakeFrames make a full cycle every 900 ms.
        /// </summary>
        private readonly DispatcherTimer _animation = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(90),
        };
        /// <summary>
        /// Both the idle icon and the frames are owned here: they are replaced on a theme change
        /// and disposed in Dispose.
        /// </summary>
        private System.Drawing.Icon _idle;
        private System.Drawing.Icon[] _frames;
        /// <summary>
        /// Index into _frames. It is reset to 0 each time the animation starts.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Created on the first right click and reused for every later menu.
        /// </summary>
        private Window _menuHost;
        /// <summary>
        /// Only the latest notification's profile is kept, so clicking an older balloon still
        /// selects the newest target.
        /// </summary>
        private Guid? _balloonProfile;
        /// <summary>
        /// Non-null only after a notification had to force the icon visible.
        /// </summary>
        private DispatcherTimer _hideAfterBalloon;

        /// <summary>
        /// These static hooks are read each time a menu is built. A null hook adds nothing.
        /// </summary>
        public static Func<IEnumerable<(string title, Action action)>> ExtraItems { get; set; }

        public static Func<(string title, Action action, bool enabled)> ReviewCommand { get; set; }

        public static Func<(string title, Action action)> UpdateCommand { get; set; }

        public TrayIcon(AppModel model)
        {
            _model = model;
            _idle = AppIcons.TrayIcon();
            _frames = MakeFrames();

            _icon = new System.Windows.Forms.NotifyIcon
            {
                Icon = _idle,
                Text = "AlneRio",
                Visible = Preferences.Shared.ShowTrayIcon,
            };
            // Right button opens the menu and left button shows the window. Other buttons are
            // ignored.
            _icon.MouseUp += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right) ShowMenu();
                else if (e.Button == System.Windows.Forms.MouseButtons.Left) MainWindow.ShowSingle();
            };
            _icon.BalloonTipClicked += (_, _) =>
            {
                // Bring the window up and select the profile the balloon refers to.
                MainWindow.ShowSingle();
                // A balloon shown with a null profile only brings the window up.
                if (_balloonProfile is Guid id) _model.SelectedProfileId = id;
            };
            _animation.Tick += (_, _) => Advance();

            _model.Changed += OnModelChanged;
            _model.ProgressChanged += UpdateTooltip;
            AppIcons.TaskbarThemeChanged += OnTaskbarThemeChanged;
            Preferences.Shared.PropertyChanged += (_, e) =>
            {
                // Other preference changes are ignored here.
                if (e.PropertyName == nameof(Preferences.ShowTrayIcon))
                    _icon.Visible = Preferences.Shared.ShowTrayIcon;
            };
        }

        private static System.Drawing.Icon[] MakeFrames()
        {
            // Frame count here sets the cycle length used by Advance's modulo.
            return Enumerable.Range(0, 10).Select(i => AppIcons.TrayIcon(i)).ToArray();
        }

        private void OnTaskbarThemeChanged()
        {
            // The old icons are kept so they can be disposed after the NotifyIcon stops pointing
            // at them.
            var oldIdle = _idle;
            var oldFrames = _frames;
            _idle = AppIcons.TrayIcon();
            _frames = MakeFrames();
            // While animating, the next Advance picks up a frame from the new array instead.
            if (!_animation.IsEnabled) _icon.Icon = _idle;
            oldIdle.Dispose();
            foreach (var previous in oldFrames) previous.Dispose();
        }

        private void OnModelChanged()
        {
            // Acts only on transitions, so repeated Changed events while busy neither restart the
            // timer nor reset the frame.
            if (_model.IsBusy && !_animation.IsEnabled)
            {
                _frame = 0;
                _animation.Start();
            }
            else if (!_model.IsBusy && _animation.IsEnabled)
            {
                _animation.Stop();
                _icon.Icon = _idle;
            }
            UpdateTooltip();
        }

        private void Advance()
        {
            // Wraps around, e.g. frame 9 becomes (9 + 1) % 10 = 0.
            _frame = (_frame + 1) % _frames.Length;
            _icon.Icon = _frames[_frame];
        }

        private void UpdateTooltip()
        {
            var line = StatusLine();
            // A 150-character line keeps only its first 120 characters.
            _icon.Text = line.Length > 120 ? line[..120] : line;
        }

        private string StatusLine()
        {
            // Prefers the running profile, then the selected one, then the app name.
            var name = _model.RunningProfile?.Name ?? _model.SelectedProfile?.Name ?? "AlneRio";
            if (_model.IsTransferring)
            {
                TransferProgress prog = _model.TransferProgress;
                // A percentage is shown only when a byte total is planned. Floor keeps 99.6% at
                // 99, so 100 appears only at completion.
                if (prog.TotalBytesPlanned <= 0) return string.Format(Strings.Tray_Synchronizing, name);
                return string.Format(Strings.Tray_SynchronizingPercent, name, (int)Math.Floor(prog.FractionComplete * 100));
            }
            if (_model.IsAnalyzing)
                return string.Format(Strings.Tray_Analyzing, name);
            // Reached only when neither transferring nor analyzing.
            if (_model.LastResult is { } last)
                return "AlneRio: " + string.Format(Strings.Tray_LastRun, SyncRunOutcomeText.DisplayName(last.Outcome));
            return "AlneRio: " + Strings.Tray_Ready;
        }

        public void ShowNotification(string title, string text, Guid? profile)
        {
            _balloonProfile = profile;
            // A timer is started only if the icon is hidden or a previous temporary reveal is
            // still counting down. For example, a second notification 5 s after the first restarts
            // the 12 s countdown.
            if (!_icon.Visible || _hideAfterBalloon is { IsEnabled: true })
            {
                _icon.Visible = true;
                _hideAfterBalloon?.Stop();
                _hideAfterBalloon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
                _hideAfterBalloon.Tick += (_, _) =>
                {
                    _hideAfterBalloon?.Stop();
                    // Restores the preference rather than hiding outright, so an icon the user
                    // enabled in the meantime stays visible.
                    _icon.Visible = Preferences.Shared.ShowTrayIcon;
                };
                _hideAfterBalloon.Start();
            }
            // Empty text is replaced by a single space because NotifyIcon.ShowBalloonTip rejects
            // empty text.
            _icon.ShowBalloonTip(10000, title, text.Length > 0 ? text : " ", System.Windows.Forms.ToolTipIcon.None);
        }

        private void ShowMenu()
        {
            // The ContextMenu needs a host to own it: a hidden window that is
            // only shown transiently while the menu is open.
            if (_menuHost is null)
                _menuHost = CreateMenuHost();

            // The host is shown, activated and made foreground before the menu opens.
            _menuHost.Show();
            _menuHost.Activate();
            WindowHelpers.SetForegroundWindow(WindowHelpers.Handle(_menuHost));
            // A fresh menu is built on every open. Its detach action removes that menu's model
            // subscriptions.
            var (menu, detach) = BuildMenu(_model);
            menu.Closed += (_, _) =>
            {
                detach();
                _menuHost.Hide();
            };
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private static Window CreateMenuHost()
        {
            // A 1×1 transparent window placed far off-screen, so showing it is invisible to the
            // user.
            return new Window
            {
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                Width = 1, Height = 1, Left = -10000, Top = -10000,
                Topmost = true,
            };
        }

        /// <summary>
        /// Sections: a non-interactive status block (name, phase bar,
        /// counters, speed and remaining time) while busy, or last result
        /// and next scheduled run, then actions.
        /// </summary>
        internal static (ContextMenu Menu, Action Detach) BuildMenu(AppModel model)
        {
            // Shared-size scope lets every row's icon and shortcut columns
            // line up as one table instead of per-row.
            var menu = new ContextMenu
            {
                MinWidth = 300,
            };
            // Resource references keep following theme or resource changes while the menu is open.
            menu.SetResourceReference(Control.FontSizeProperty, "ContentControlFontSize");
            Grid.SetIsSharedSizeScope(menu, true);

            var panel = new StackPanel { Margin = new Thickness(14, 8, 14, 8), Width = 280 };
            // Clears and refills only the status panel. It runs once now and again on every model
            // event while the menu is open.
            Action rebuild = () =>
            {
                panel.Children.Clear();
                var name = model.RunningProfile?.Name ?? model.SelectedProfile?.Name ?? "AlneRio";
                panel.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
                if (model.IsTransferring)
                {
                    var prog = model.TransferProgress;
                    panel.Children.Add(Ui.Secondary(SyncPhaseText.DisplayName(prog.Phase)));
                    panel.Children.Add(new ProgressBar
                    {
                        Maximum = 1, Value = prog.FractionComplete,
                        Height = 4, Margin = new Thickness(0, 6, 0, 4),
                    });
                    var line = new DockPanel();
                    // The rate text stays empty until a positive smoothed speed exists.
                    var rate = Ui.Secondary(prog.SmoothedBytesPerSecond > 0 ? ByteFormatter.FormatRate(prog.SmoothedBytesPerSecond) : "");
                    DockPanel.SetDock(rate, Dock.Right);
                    line.Children.Add(rate);
                    line.Children.Add(new TextBlock
                    {
                        Text = $"{(int)Math.Round(prog.FractionComplete * 100)}%",
                        FontWeight = FontWeights.SemiBold,
                    });
                    panel.Children.Add(line);
                    var counts = new DockPanel();
                    var counter = Ui.Secondary(string.Format(Strings.Tray_FilesOf, prog.FilesCompleted, prog.TotalFilesPlanned));
                    DockPanel.SetDock(counter, Dock.Left);
                    counts.Children.Add(counter);
                    // The remaining-time text appears only when an estimate exists.
                    if (prog.EstimatedSecondsRemaining is { } eta)
                    {
                        var remaining = Ui.Secondary(string.Format(Strings.Tray_Left, ByteFormatter.FormatDuration(eta)));
                        remaining.TextAlignment = TextAlignment.Right;
                        remaining.Margin = new Thickness(12, 0, 0, 0);
                        counts.Children.Add(remaining);
                    }
                    panel.Children.Add(counts);
                }
                else if (model.IsAnalyzing)
                {
                    panel.Children.Add(Ui.Secondary(Strings.Tray_AnalyzingShort));
                    panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4,
                        Margin = new Thickness(0, 6, 0, 4) });
                    if (model.ScanProgress is { } scan)
                        panel.Children.Add(Ui.Secondary(string.Format(Strings.Tray_ItemsFound, scan.ItemsFound)));
                }
                else
                {
                    if (model.LastResult is { } last)
                        panel.Children.Add(Ui.Secondary(string.Format(Strings.Tray_LastRun, SyncRunOutcomeText.DisplayName(last.Outcome))));
                    // No next-run line appears when there is no scheduler or nothing upcoming.
                    if (Scheduler.Shared?.Upcoming() is { } upcoming)
                        panel.Children.Add(Ui.Secondary(string.Format(Strings.Tray_NextRun, upcoming.Profile.Name, upcoming.When.ToString("g", CultureInfo.CurrentCulture)), top: 2));
                    else if (model.LastResult is null)
                        panel.Children.Add(Ui.Secondary(Strings.Tray_Ready));
                }
            };
            rebuild();
            // Not hit-testable or focusable, so the status block can't be clicked or selected.
            var headerItem = new MenuItem
            {
                Header = panel, StaysOpenOnClick = true, IsHitTestVisible = false, Focusable = false,
            };
            menu.Items.Add(headerItem);

            // The menu is rebuilt on every open, so its handlers also
            // unsubscribe (when it closes) and live repaints stop.
            Action refresh = () => Application.Current.Dispatcher.BeginInvoke(rebuild);
            model.ProgressChanged += refresh;
            model.Changed += refresh;

            menu.Items.Add(Separator());
            // The extras are read once into a list, so their separator is added only when at least
            // one item exists.
            var extras = (ExtraItems?.Invoke() ?? Array.Empty<(string title, Action action)>()).ToList();
            foreach (var (title, action) in extras)
                menu.Items.Add(Item(title, null, action, enabled: true));
            if (extras.Count > 0) menu.Items.Add(Separator());
            menu.Items.Add(Item(Strings.Tray_Open, "\uE737", MainWindow.ShowSingle));
            menu.Items.Add(Separator());
            // These actions are chosen when the menu is built; rebuild does not change them. A
            // menu opened while busy keeps Cancel until it closes.
            if (model.IsBusy)
                menu.Items.Add(Item(Strings.Common_Cancel, Ui.GlyphCancel, model.Cancel));
            else
            {
                menu.Items.Add(Item(Strings.Main_Analyze, Ui.GlyphSearch, () =>
                {
                    MainWindow.ShowSingle();
                    model.Analyze();
                }, enabled: model.SelectedProfile is { IsRunnable: true }));
                menu.Items.Add(Item(Strings.Main_Synchronize, Ui.GlyphSync, () =>
                {
                    MainWindow.ShowSingle();
                    model.Synchronize();
                }, enabled: model.AnalysisIsForSelection));
            }
            menu.Items.Add(Separator());
            menu.Items.Add(Item(Strings.Main_Tools, Ui.GlyphTools, () => MainWindow.OpenTools?.Invoke()));
            menu.Items.Add(Item(Strings.Main_Settings, Ui.GlyphSettings, () => SettingsPanelHost.Show()));
            menu.Items.Add(Item(Strings.Main_About, Ui.GlyphInfo, AboutWindow.ShowSingle));
            // Tuple results are never null, so each item is added whenever its hook is set.
            if (UpdateCommand?.Invoke() is { } u) menu.Items.Add(Item(u.title, Ui.GlyphDownload, u.action));
            if (ReviewCommand?.Invoke() is { } rv) menu.Items.Add(Item(rv.title, Ui.GlyphReview, rv.action, rv.enabled));
            menu.Items.Add(Separator());
            menu.Items.Add(Item(Strings.Tray_Quit, "\uE7E8", App.Quit));
            // The caller must run this when the menu closes, or the model keeps the menu alive
            // through its handlers.
            return (menu, () => { model.ProgressChanged -= refresh; model.Changed -= refresh; });
        }

        private static Separator Separator()
        {
            var separator = new Separator();
            separator.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuSeparator");
            return separator;
        }

        /// <summary>
        /// A null glyph gives an item without an icon.
        /// </summary>
        private static MenuItem Item(string title, string glyph, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
            if (glyph is not null) item.Icon = Ui.Icon(glyph);
            item.Click += (_, _) => action();
            return item;
        }

        public void Dispose()
        {
            // The timer is stopped first, so no tick can assign a frame that is about to be
            // disposed.
            _animation.Stop();
            AppIcons.TaskbarThemeChanged -= OnTaskbarThemeChanged;
            _model.Changed -= OnModelChanged;
            _model.ProgressChanged -= UpdateTooltip;
            // The icon is hidden before being disposed, and the icon images are freed only after
            // the NotifyIcon is gone.
            _icon.Visible = false;
            _icon.Dispose();
            _menuHost?.Close();
            _idle.Dispose();
            foreach (var frame in _frames) frame.Dispose();
        }
    }

    /// <summary>
    /// Balloon notifications, shown through the tray icon.
    /// </summary>
    public sealed class Notifier
    {
        private readonly TrayIcon _tray;

        public Notifier(TrayIcon tray)
        {
            _tray = tray;
        }

        /// <summary>
        /// With no profile, clicking the balloon only shows the window.
        /// </summary>
        public void Show(string title, string text, Guid? profile = null)
            => _tray.ShowNotification(title, text, profile);
    }
}
