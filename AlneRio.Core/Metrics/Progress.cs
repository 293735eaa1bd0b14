using AlneRio.Core.Domain;

namespace AlneRio.Core.Metrics;

/// <summary>Where the scan of one side stands; a new snapshot each report.</summary>
public sealed record ScanProgress(EndpointRole Role, long ItemsFound, long DirectoriesScanned, RelativePath? CurrentRelativePath);
