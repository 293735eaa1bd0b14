namespace AlneRio.Core.Domain;

/// <summary>Which end of a profile a folder is.</summary>
public enum EndpointRole { Source, Destination }

/// <summary>How the destination follows the source.</summary>
public enum SyncMode
{
    /// <summary>Adds and updates at the destination; nothing there is ever moved away.</summary>
    Working,
    /// <summary>Makes the destination match the source; what it would lose goes to its archive.</summary>
    Mirror,
}

/// <summary>How hard each copied file is pushed to the disk before it counts as written.</summary>
public enum DurabilityMode
{
    /// <summary>Left to the system's cache; fastest, and a power cut can lose the last files.</summary>
    Fast,
    /// <summary>Each file is flushed before it takes its real name.</summary>
    Balanced,
    /// <summary>Each file and the folder that holds it are flushed; a failed flush stops the run.</summary>
    Maximum,
}

/// <summary>Whether copied files are read back and compared with their source.</summary>
public enum VerificationMode { Off, Sha256 }

/// <summary>Which of a file's own properties travel with it.</summary>
public enum MetadataPolicy
{
    /// <summary>The time it was last written.</summary>
    Basic,
    /// <summary>The creation and write times and the file attributes.</summary>
    Extended,
    /// <summary>As Extended, and a property that can't be set is an error rather than a warning.</summary>
    Strict,
}

/// <summary>Whether hidden files and folders are synchronised.</summary>
public enum HiddenFilePolicy { Include, Skip }

/// <summary>What happens to cloud files that are only online, not on this PC.</summary>
public enum OnlineOnlyPolicy
{
    /// <summary>Left out, so nothing is downloaded.</summary>
    Skip,
    /// <summary>Downloaded so they can be copied.</summary>
    Download,
}

/// <summary>What the engine is doing; Idle is the zero value, so a new model starts at rest.</summary>
public enum SyncPhase
{
    Idle,
    CollectingSource,
    CollectingDestination,
    Comparing,
    SafetyCheck,
    Confirming,
    Preparing,
    CreatingFolders,
    TransferringFiles,
    FinalizingFiles,
    WritingLog,
    Completed,
    Cancelled,
    Failed,
}

/// <summary>How a synchronisation run ended.</summary>
public enum SyncRunOutcome
{
    Succeeded,
    SucceededWithWarnings,
    Cancelled,
    Failed,
}
