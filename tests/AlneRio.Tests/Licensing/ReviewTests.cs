/*
 * Checks Reviewer and WebReview. Reviewer posts a draft kept in settings through ReviewSender, and
 * the outcome decides whether that draft survives. An OK marks the review sent and clears the
 * draft. A 422 naming a field comes back as that ReviewField and keeps the draft. A server error,
 * or a machine delegate yielding null, throws and keeps it too. The last test fixes how a language
 * tag picks the page path and how the install ID is escaped in the fragment.
 */
using System.Net;
using AlneRio.Licensing;

namespace AlneRio.Tests.Licensing;

public sealed class ReviewTests
{
    sealed class Settings : IReviewSettings
    {
        public string? Install { get; set; }
        public bool ReviewSent { get; set; }
        public ReviewDraft? Draft { get; set; }
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "", null)]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"field":"name"}""", ReviewField.Name)]
    public async Task A_review_is_sent_under_the_install_id(HttpStatusCode status, string answer, ReviewField? refused)
    {
        var draft = new ReviewDraft(5, "Ana", "Keeps my photos in step.");
        var settings = new Settings { Draft = draft };
        var site = new Belsarel(_ => Belsarel.Answer(status, answer));
        var reviewer = new Reviewer(new ReviewSender(new HttpClient(site)), settings, client: "sync", machine: () => "machine-guid");
        // SendAsync yields null when the review is taken, otherwise the field read from the JSON
        // answer.
        Assert.Equal(refused, await reviewer.SendAsync(draft));
        // Only a review taken is marked sent and drops its draft.
        Assert.Equal(refused is null, reviewer.Sent);
        Assert.Equal(refused is null ? null : draft, reviewer.Draft);
        // Either way exactly one request is made, and its body holds the Install ID that Reviewer
        // stored in settings.
        Assert.Contains(settings.Install!, Assert.Single(site.Asked).Body);
    }

    [Theory]
    [InlineData("machine-guid", typeof(HttpRequestException))]
    [InlineData(null, typeof(InvalidOperationException))]
    public async Task A_failed_send_keeps_the_draft_for_a_later_try(string? machine, Type thrown)
    {
        // A server error, or a PC with no identity to form an installation ID from.
        var draft = new ReviewDraft(4, "Ana", "Keeps my photos in step.");
        var settings = new Settings { Draft = draft };
        var site = new Belsarel(_ => Belsarel.Answer(HttpStatusCode.InternalServerError));
        var reviewer = new Reviewer(new ReviewSender(new HttpClient(site)), settings, client: "sync", machine: () => machine);
        Assert.IsType(thrown, await Record.ExceptionAsync(() => reviewer.SendAsync(draft)));
        Assert.False(reviewer.Sent);
        Assert.Equal(draft, reviewer.Draft);
        // With no machine identity no request is ever made, so the InvalidOperationException comes
        // before any contact with the server.
        Assert.Equal(machine is null ? 0 : 1, site.Asked.Count);
    }

    [Theory]
    [InlineData("zh-Hans-CN", "https://belsarel.com/zh-hans/sync/review#install=a%20b")]
    [InlineData("pt-PT", "https://belsarel.com/sync/review#install=a%20b")]
    [InlineData(null, "https://belsarel.com/sync/review#install=a%20b")]
    public void The_web_review_address(string? language, string expected)
        => Assert.Equal(expected, WebReview.Address(WebReview.Page, language, "a b").AbsoluteUri);
}
