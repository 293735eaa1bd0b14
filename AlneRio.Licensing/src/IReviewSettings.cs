namespace AlneRio.Licensing;

/// <summary>
/// Whether anonymous install counts are sent, and when the last one was.
/// </summary>
public interface IInstallCountSettings : IInstallIdSettings
{
    /// <summary>Whether anonymous install counts are sent at all</summary>
    bool Enabled { get; }
    /// <summary>
    /// The day the last count was sent in.
    /// </summary>
    string? LastSentDay { get; set; }
}

/// <summary>Where the identifier of this install lives</summary>
public interface IInstallIdSettings
{
    /// <summary>
    /// An identifier for this install that names nobody.
    /// </summary>
    string? Install { get; set; }
}

/// <inheritdoc cref="IInstallIdSettings"/>
public interface IReviewSettings : IInstallIdSettings
{
    /// <summary>
    /// Whether a review has been sent.
    /// </summary>
    bool ReviewSent { get; set; }
    /// <summary>
    /// A review that was begun and not yet sent.
    /// </summary>
    ReviewDraft? Draft { get; set; }
}
