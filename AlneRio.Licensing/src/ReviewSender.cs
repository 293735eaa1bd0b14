using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace AlneRio.Licensing;

/// <summary>
/// Posts a review to belsarel.com, which either takes it, refuses one field of it, or fails.
/// </summary>
public sealed class ReviewSender(HttpClient http)
{
    private static readonly Uri Address = new("https://belsarel.com/api/reviews");

    public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Null once the review is taken; the field the server refused, answered as 422 with a body
    /// such as <c>{"field":"name"}</c>; any other answer throws.
    /// </summary>
    public async Task<ReviewField?> SendAsync(string client, string install, ReviewDraft review, CancellationToken cancel = default)
    {
        var sent = new { client, install, rating = review.Rating, name = review.Name, text = review.Text };
        using var response = await http.PostAsync(Address, JsonContent.Create(sent), cancel).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            var field = (string?)JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false))?["field"];
            // A field this build does not know of is still a refusal, of something else.
            return Enum.TryParse<ReviewField>(field, ignoreCase: true, out var refused) ? refused : ReviewField.Other;
        }
        response.EnsureSuccessStatusCode();
        return null;
    }
}
