/*
 * Maps each per-profile setting, run outcome and sync phase to its localized name, summary, impact
 * note or input example from the Strings resources, so every view words them the same way. Each
 * lookup is either a two-way test or a switch whose last arm catches every other value. Any value
 * therefore gets a text rather than an exception, even one cast from a number the enum doesn't
 * list. The default arm in each method marks which choice serves as the fallback wording.
 */
using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>The names and summaries of the sync mode and the other per-profile choices.</summary>
public static class SyncModeText
{
    /// <summary>
    /// Every value but Mirror reads as Working, including a value cast from a number the enum
    /// doesn't list.
    /// </summary>
    public static string DisplayName(SyncMode mode) => mode == SyncMode.Mirror ? Strings.Mode_Mirror : Strings.Mode_Working;

    public static string Summary(SyncMode mode) => mode == SyncMode.Mirror ? Strings.Mode_MirrorSummary : Strings.Mode_WorkingSummary;

    /// <summary>
    /// Only Sha256 names verification; every other value reads as off.
    /// </summary>
    public static string DisplayName(VerificationMode mode) => mode == VerificationMode.Sha256 ? Strings.Verification_Sha256 : Strings.Verification_Off;

    public static string Summary(VerificationMode mode) => mode == VerificationMode.Sha256 ? Strings.Verification_Sha256Summary : Strings.Verification_OffSummary;

    /// <summary>
    /// Basic is the fallback arm, so any value but Extended or Strict, listed or not, shows the
    /// Basic wording.
    /// </summary>
    public static string DisplayName(MetadataPolicy policy) => policy switch
    {
        MetadataPolicy.Extended => Strings.Metadata_Extended,
        MetadataPolicy.Strict => Strings.Metadata_Strict,
        _ => Strings.Metadata_Basic,
    };

    /// <summary>
    /// Pairs with DisplayName above: the same Basic fallback, so the name and the summary always
    /// describe the same policy.
    /// </summary>
    public static string Summary(MetadataPolicy policy) => policy switch
    {
        MetadataPolicy.Extended => Strings.Metadata_ExtendedSummary,
        MetadataPolicy.Strict => Strings.Metadata_StrictSummary,
        _ => Strings.Metadata_BasicSummary,
    };

    /// <summary>
    /// Only Skip reads as skipping hidden files; every other value reads as including them.
    /// </summary>
    public static string DisplayName(HiddenFilePolicy policy) => policy == HiddenFilePolicy.Skip ? Strings.Hidden_Skip : Strings.Hidden_Include;
}

public static class DurabilityText
{
    /// <summary>
    /// Balanced is the fallback arm, so the three durability lookups agree on it for any value
    /// other than Fast or Maximum.
    /// </summary>
    public static string DisplayName(DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_Fast,
        DurabilityMode.Maximum => Strings.Durability_Maximum,
        _ => Strings.Durability_Balanced,
    };

    public static string Summary(DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_FastSummary,
        DurabilityMode.Maximum => Strings.Durability_MaximumSummary,
        _ => Strings.Durability_BalancedSummary,
    };

    /// <summary>What the mode costs in speed, to go into a sentence.</summary>
    public static string ExpectedImpact(DurabilityMode mode) => mode switch
    {
        DurabilityMode.Fast => Strings.Durability_FastImpact,
        DurabilityMode.Maximum => Strings.Durability_MaximumImpact,
        _ => Strings.Durability_BalancedImpact,
    };
}

public static class OnlineOnlyPolicyText
{
    /// <summary>
    /// Only Download reads as downloading online-only files; every other value reads as skipping
    /// them.
    /// </summary>
    public static string DisplayName(OnlineOnlyPolicy policy) => policy == OnlineOnlyPolicy.Download ? Strings.OnlineOnly_Download : Strings.OnlineOnly_Skip;

    public static string Summary(OnlineOnlyPolicy policy) => policy == OnlineOnlyPolicy.Download ? Strings.OnlineOnly_DownloadSummary : Strings.OnlineOnly_SkipSummary;
}

public static class RuleKindText
{
    /// <summary>
    /// File extension is the fallback kind, shared with Placeholder below, so the label and its
    /// example always match.
    /// </summary>
    public static string DisplayName(ExclusionRule.RuleKind kind) => kind switch
    {
        ExclusionRule.RuleKind.FileName => Strings.Rule_FileName,
        ExclusionRule.RuleKind.FolderName => Strings.Rule_FolderName,
        ExclusionRule.RuleKind.PathPattern => Strings.Rule_PathPattern,
        _ => Strings.Rule_FileExtension,
    };

    /// <summary>An example value, shown where the value is typed.</summary>
    public static string Placeholder(ExclusionRule.RuleKind kind) => kind switch
    {
        ExclusionRule.RuleKind.FileName => Strings.Rule_FileNameExample,
        ExclusionRule.RuleKind.FolderName => Strings.Rule_FolderNameExample,
        ExclusionRule.RuleKind.PathPattern => Strings.Rule_PathPatternExample,
        _ => Strings.Rule_FileExtensionExample,
    };
}

/// <summary>Extension methods, so both <c>SyncRunOutcomeText.DisplayName(o)</c> and <c>o.DisplayName()</c> read.</summary>
public static class SyncRunOutcomeText
{
    /// <summary>
    /// Failed is the fallback, so any outcome not listed shows as failed rather than as a success.
    /// </summary>
    public static string DisplayName(this SyncRunOutcome outcome) => outcome switch
    {
        SyncRunOutcome.Succeeded => Strings.Outcome_Succeeded,
        SyncRunOutcome.SucceededWithWarnings => Strings.Outcome_SucceededWithWarnings,
        SyncRunOutcome.Cancelled => Strings.Outcome_Cancelled,
        _ => Strings.Outcome_Failed,
    };

    /// <summary>
    /// Warnings still count as success here; Cancelled and Failed do not, and neither does any
    /// unlisted value.
    /// </summary>
    public static bool IsSuccessful(this SyncRunOutcome outcome) => outcome is SyncRunOutcome.Succeeded or SyncRunOutcome.SucceededWithWarnings;
}

public static class SyncPhaseText
{
    /// <summary>
    /// Idle is the fallback arm, so a phase without its own text reads as idle.
    /// </summary>
    public static string DisplayName(this SyncPhase phase) => phase switch
    {
        SyncPhase.CollectingSource => Strings.Phase_CollectingSource,
        SyncPhase.CollectingDestination => Strings.Phase_CollectingDestination,
        SyncPhase.Comparing => Strings.Phase_Comparing,
        SyncPhase.SafetyCheck => Strings.Phase_SafetyCheck,
        SyncPhase.Confirming => Strings.Phase_Confirming,
        SyncPhase.Preparing => Strings.Phase_Preparing,
        SyncPhase.CreatingFolders => Strings.Phase_CreatingFolders,
        SyncPhase.TransferringFiles => Strings.Phase_TransferringFiles,
        SyncPhase.FinalizingFiles => Strings.Phase_FinalizingFiles,
        SyncPhase.WritingLog => Strings.Phase_WritingLog,
        SyncPhase.Completed => Strings.Phase_Completed,
        SyncPhase.Cancelled => Strings.Phase_Cancelled,
        SyncPhase.Failed => Strings.Phase_Failed,
        _ => Strings.Phase_Idle,
    };

    /// <summary>The phases a finished run rests in until its result is cleared.</summary>
    public static bool IsTerminal(this SyncPhase phase) => phase is SyncPhase.Completed or SyncPhase.Cancelled or SyncPhase.Failed;
}
