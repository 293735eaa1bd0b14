using System.Windows;
using AlneRio.Shell;

namespace AlneRio.Views;

/// <summary>
/// A live panel and the callback that refreshes it in place: the detail pane shows
/// <see cref="Root"/> once and hands each progress pulse to <see cref="Update"/>, so counters move
/// without the pane being rebuilt.
/// </summary>
internal sealed record ProgressPanels(FrameworkElement Root, Action<AppModel> Update);
