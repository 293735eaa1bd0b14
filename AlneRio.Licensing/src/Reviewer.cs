namespace AlneRio.Licensing;

/// <summary>
/// The in-app review: the draft being written, whether a review was sent, and the send itself,
/// under this install's identifier.
/// </summary>
public sealed class Reviewer(ReviewSender sender, IReviewSettings settings, string client, Func<string?> machine)
{
    /// <summary>Whether a review from this install was taken</summary>
    public bool Sent => settings.ReviewSent;

    /// <summary>The review begun and not yet sent, kept in the settings</summary>
    public ReviewDraft? Draft
    {
        get => settings.Draft;
        set => settings.Draft = value;
    }

    /// <summary>
    /// Null once the review is taken, which marks it sent and drops the draft; otherwise the field
    /// the server refused. A failed send throws, as does an install with no identifier to send under.
    /// </summary>
    public async Task<ReviewField?> SendAsync(ReviewDraft review, CancellationToken cancel = default)
    {
        var install = Installation.IdFor(client, machine, settings)
            ?? throw new InvalidOperationException("This install has no identifier to send a review under.");
        // Back on the caller's thread, where the settings written below live.
        var refused = await sender.SendAsync(client, install, review, cancel);
        if (refused is null)
        {
            settings.ReviewSent = true;
            settings.Draft = null;
        }
        return refused;
    }
}
