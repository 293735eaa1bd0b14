using System.Net;

namespace AlneRio.Tests.Licensing;

/// <summary>
/// belsarel.com answered in memory: every request is recorded with its body and given the test's
/// answer, and a request for any other host fails the test, so nothing reaches the network.
/// </summary>
internal sealed class Belsarel(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(Uri Address, string Body)> Asked { get; } = [];

    public static HttpResponseMessage Answer(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Assert.Equal("belsarel.com", request.RequestUri!.Host);
        Asked.Add((request.RequestUri, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel)));
        return answer(request);
    }
}
