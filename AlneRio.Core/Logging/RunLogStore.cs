using System.Globalization;
using AlneRio.Core.Domain;
using AlneRio.Core.Metrics;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Logging;

/// <summary>
/// The run logs in one folder, one file a run, named by its local start time and its id
/// (<c>2026-03-02 14.30.05 &lt;run id&gt;.log</c>) so they sort by time. A run writes its first part
/// when it starts and its result when it ends, so a log without an end tells of a run cut short.
/// </summary>
public sealed class RunLogStore(string folder)
{
    /// <summary>A run's local start time in the names of its log and its archive folder.</summary>
    internal const string TimeFormat = "yyyy-MM-dd HH.mm.ss";

    public string Folder => folder;

    /// <summary>The log of the run with <paramref name="runId"/>; null when there is none.</summary>
    public string? FileToOpen(Guid runId) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, $"* {runId}.log").FirstOrDefault() : null;

    /// <summary>The logs in the folder, newest first; a file named otherwise is left out.</summary>
    public IReadOnlyList<RunLog> List() => !Directory.Exists(folder) ? []
        : Directory.EnumerateFiles(folder, "*.log").Select(Read).OfType<RunLog>().OrderByDescending(log => log.StartedAt).ToList();

    private static RunLog? Read(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        return name.Length > 20 && DateTime.TryParseExact(name[..19], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var startedAt)
            && Guid.TryParse(name[20..], out var runId)
            // The first part ends with a blank line; whatever follows it is the end part.
            ? new RunLog(startedAt, runId, File.ReadLines(file).SkipWhile(line => line.Length > 0).Skip(1).Any(), file)
            : null;
    }

    /// <summary>Starts a run's log with what it runs; returns the file, for the rest.</summary>
    internal string Begin(Guid runId, DateTimeOffset startedAt, SyncProfile profile, SyncPlan plan)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"{startedAt.ToLocalTime().ToString(TimeFormat, CultureInfo.InvariantCulture)} {runId}.log");
        var summary = plan.Summary;
        File.WriteAllLines(file,
        [
            Format(Strings.Log_Started, runId, startedAt),
            Format(Strings.Log_Profile, profile.Name, SyncModeText.DisplayName(profile.Mode)),
            Format(Strings.Log_Source, plan.SourceRoot),
            Format(Strings.Log_Destination, plan.DestinationRoot),
            Format(Strings.Log_Plan, summary.FilesToCopy, summary.FilesToUpdate, summary.ItemsToArchive, ByteFormatter.Format(summary.BytesToTransfer)),
            "",
        ]);
        return file;
    }

    /// <summary>Ends a run's log with its result.</summary>
    internal void End(string file, SyncRunResult result)
    {
        var lines = new List<string>
        {
            Format(Strings.Log_Ended, result.FinishedAt, result.Outcome.DisplayName()),
            result.Headline,
            Format(Strings.Log_Counts, result.FilesCopied, result.FilesUpdated, result.FilesFailed, result.FilesSkipped, result.DirectoriesCreated,
                result.ItemsArchived, ByteFormatter.Format(result.BytesTransferred), ByteFormatter.FormatElapsed(result.DurationSeconds)),
        };
        if (result.Verification != VerificationMode.Off)
            lines.Add(Format(Strings.Log_Verified, result.FilesVerified, result.VerificationFailures));
        if (result.Errors.Count > 0)
            lines.Add(Strings.Log_Errors);
        lines.AddRange(result.Errors.Select(error => $"  [{error.Code}] {error.RelativePath?.DisplayText ?? "\\"}: {error.Message}"));
        if (result.Warnings.Count > 0)
            lines.Add(Strings.Log_Warnings);
        lines.AddRange(result.Warnings.Select(warning => $"  [{SyncWarning.CategoryName(warning.Category)}] {warning.RelativePath?.DisplayText ?? "\\"}: {warning.Message}"));
        File.AppendAllLines(file, lines);
    }

    /// <summary>Ends a run's log that stopped on an error, with no result.</summary>
    internal void Stopped(string file, string message) => File.AppendAllLines(file, [Format(Strings.Log_Stopped, DateTimeOffset.Now, message)]);

    private static string Format(string text, params object[] values) => string.Format(CultureInfo.CurrentCulture, text, values);
}

/// <summary>A run's log: when the run started (local time), its id, whether the run's end was written, and the file.</summary>
public sealed record RunLog(DateTime StartedAt, Guid RunId, bool HasEnd, string File);
