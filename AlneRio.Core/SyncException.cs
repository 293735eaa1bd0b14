using System.Globalization;
using AlneRio.Core.Domain;
using AlneRio.Core.Resources;

namespace AlneRio.Core;

/// <summary>Why a profile's folders could not be worked on; each case carries the sentence to show.</summary>
public abstract record SyncError(string Message)
{
    /// <summary>The drive stored for the folder is not connected.</summary>
    public sealed record VolumeNotMounted(string Path) : SyncError(Format(Strings.Error_VolumeNotMounted, Path));

    /// <summary>The folder's drive went away while it was being read.</summary>
    public sealed record VolumeDisappeared(string Path) : SyncError(Format(Strings.Error_VolumeDisappeared, Path));

    /// <summary>The drive is there, the folder is not.</summary>
    public sealed record EndpointNotFound(string Path) : SyncError(Format(Strings.Error_EndpointNotFound, Path));

    private static string Format(string text, string path) => string.Format(CultureInfo.CurrentCulture, text, path);
}

/// <summary>The engine could not reach a profile's folders.</summary>
public sealed class SyncException(SyncError error) : Exception(error.Message)
{
    public SyncError Error { get; } = error;
}

/// <summary>A flush that Maximum durability needs failed, so the run stops rather than go on uncertain.</summary>
public sealed class DurabilityException(RunError error) : Exception(error.Message)
{
    public RunError Error { get; } = error;
}
