using System.Globalization;
using AlneRio.Core.Analysis;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core.Planning;

/// <summary>Whether a plan may run: what stops it, and what someone must confirm first.</summary>
public sealed class SafetyDecision
{
    internal SafetyDecision(IReadOnlyList<SafetyGate.Blocker> blockers, IReadOnlyList<SafetyGate.Concern> concerns, bool requiresTypedConfirmation)
    {
        Blockers = blockers;
        Concerns = concerns;
        RequiresTypedConfirmation = requiresTypedConfirmation;
    }

    public IReadOnlyList<SafetyGate.Blocker> Blockers { get; }
    public IReadOnlyList<SafetyGate.Concern> Concerns { get; }
    public bool IsBlocked => Blockers.Count > 0;
    /// <summary>Every concern must be acknowledged before the run.</summary>
    public bool RequiresConfirmation => Concerns.Count > 0;
    /// <summary>The archiving passes the profile's thresholds, so the word ARCHIVE must be typed too.</summary>
    public bool RequiresTypedConfirmation { get; }
}

/// <summary>Weighs a plan against the destination and the profile's safety thresholds.</summary>
public static class SafetyGate
{
    public enum Severity { Warning, Error }

    public sealed record Blocker(string Message);

    /// <param name="Id">Stays the same for the same kind of concern, so a confirmation can name what it acknowledges.</param>
    public sealed record Concern(string Id, Severity Severity, string Title, string Detail);

    internal static SafetyDecision Decide(SyncProfile profile, SyncPlan plan, int destinationItems, VolumeIdentity? liveDestination, bool destinationWritable)
    {
        var summary = plan.Summary;
        var blockers = new List<Blocker>();
        if (summary.BytesToTransfer > plan.DestinationFreeBytes)
            blockers.Add(new Blocker(Format(Strings.Safety_NotEnoughSpace, ByteFormatter.Format(summary.BytesToTransfer), ByteFormatter.Format(plan.DestinationFreeBytes))));
        if (summary.HasWork && !destinationWritable)
            blockers.Add(new Blocker(Strings.Safety_NotWritable));

        var concerns = new List<Concern>();
        // A stored drive that differs from the one found: the same letter may now be another drive.
        if (profile.DestinationVolume is { } stored && !plan.DestinationConfirmed)
            concerns.Add(new Concern("destination-drive", Severity.Error, Strings.Safety_OtherDriveTitle,
                Format(Strings.Safety_OtherDriveDetail, Describe(stored), liveDestination is null ? "?" : Describe(liveDestination))));

        var thresholds = profile.SafetyThresholds;
        var typed = summary.ItemsToArchive > thresholds.MaxItemsBeforeWarning
            || destinationItems > 0 && (double)summary.ItemsToArchive / destinationItems > thresholds.MaxFractionBeforeWarning
            || summary.BytesToArchive > thresholds.MaxBytesBeforeWarning;
        // Archiving within the thresholds goes ahead unasked, as their name says: only past them is
        // it a concern, and then the word must be typed.
        if (typed)
            concerns.Add(new Concern("archive", Severity.Error, Format(Strings.Safety_ArchiveTitle, summary.ItemsToArchive),
                Format(Strings.Safety_ArchiveDetail, ByteFormatter.Format(summary.BytesToArchive), TreeScanner.ArchiveFolderName) + " " + Strings.Safety_ArchiveLimit));
        return new SafetyDecision(blockers, concerns, typed);
    }

    private static string Describe(VolumeIdentity volume) =>
        string.Join(" ", new[] { volume.VolumeName, volume.SerialNumber ?? volume.DriveFormat }.Where(part => !string.IsNullOrEmpty(part)));

    private static string Format(string text, params object[] values) => string.Format(CultureInfo.CurrentCulture, text, values);
}
