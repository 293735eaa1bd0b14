namespace AlneRio.Core.Domain;

/// <summary>
/// What tells one drive from another, whatever letter it is given: its serial number where the
/// system has one, else its label, file system and size together.
/// </summary>
public sealed record VolumeIdentity
{
    public enum MatchResult { Identical, Different }

    /// <summary>The drive's label, as Explorer shows it.</summary>
    public string? VolumeName { get; init; }
    /// <summary>The file system's serial number, where the system reports one.</summary>
    public string? SerialNumber { get; init; }
    public string? DriveFormat { get; init; }
    public long Capacity { get; init; }

    /// <summary>Identical only when both name the same drive; nothing to compare with is Different.</summary>
    public MatchResult Compare(VolumeIdentity? other)
    {
        if (other is null)
            return MatchResult.Different;
        // A serial number, where both have one, outweighs a label that was renamed since.
        var same = SerialNumber is { Length: > 0 } && other.SerialNumber is { Length: > 0 }
            ? SerialNumber == other.SerialNumber && DriveFormat == other.DriveFormat
            : VolumeName == other.VolumeName && DriveFormat == other.DriveFormat && Capacity == other.Capacity;
        return same ? MatchResult.Identical : MatchResult.Different;
    }
}
