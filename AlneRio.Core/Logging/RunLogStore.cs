namespace AlneRio.Core.Logging;

/// <summary>
/// The run logs in one folder, one file a run, named by its local start time and its id
/// (<c>2026-03-02 14.30.05 &lt;run id&gt;.log</c>) so they sort by time. A run writes its first part
/// when it starts and its result when it ends, so a log without an end tells of a run cut short.
/// </summary>
public sealed class RunLogStore(string folder)
{
    /// <summary>The log of the run with <paramref name="runId"/>; null when there is none.</summary>
    public string? FileToOpen(Guid runId) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, $"* {runId}.log").FirstOrDefault() : null;
}
