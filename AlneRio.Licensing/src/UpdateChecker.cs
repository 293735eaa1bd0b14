using System.Net;

namespace AlneRio.Licensing;

/// <summary>
/// Reads the newest stable release off belsarel.com and is told only what this
/// build can use of it. The server's copy is tried first; the published one
/// stands in wherever that gives no usable answer.
/// </summary>
public sealed class UpdateChecker
{
    private readonly HttpClient http;
    private readonly Uri _server;
    private readonly Uri _published;

    public UpdateChecker(HttpClient http, Uri? server = null, Uri? published = null)
    {
        this.http = http;
        _server = server ?? UpdateManifest.ServerAddress;
        _published = published ?? UpdateManifest.Address;
    }

    /// <summary>
    /// Only UpToDate or Available is taken from the server's copy; Offline or Failed there falls
    /// through to the published manifest, whose answer stands whatever it is.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(Version current, Version windows, CancellationToken cancel = default)
    {
        var check = await CheckAsync(_server, current, windows, cancel).ConfigureAwait(false);
        if (check.Status is UpdateStatus.UpToDate or UpdateStatus.Available)
            return check;
        return await CheckAsync(_published, current, windows, cancel).ConfigureAwait(false);
    }

    private async Task<UpdateCheck> CheckAsync(Uri address, Version current, Version windows, CancellationToken cancel)
    {
        string text;
        try
        {
            using var response = await http.GetAsync(address, cancel).ConfigureAwait(false);
            // Any status but 200, redirects left unfollowed included, is Failed, not Offline.
            if (response.StatusCode != HttpStatusCode.OK)
                return new UpdateCheck(UpdateStatus.Failed, null);
            // Read as UTF-8 whatever the header announces.
            text = System.Text.Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false));
        }
        catch (HttpRequestException) // no connection at all
        {
            // An HTTP failure is taken as no connection, so the caller can tell it from a bad
            // answer.
            return new UpdateCheck(UpdateStatus.Offline, null);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The client's timeout gave up on it first, which is as good as no
            // connection.
            return new UpdateCheck(UpdateStatus.Offline, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Anything else while reading counts as an answer that could not be taken; a
            // cancellation the caller asked for is left to propagate.
            return new UpdateCheck(UpdateStatus.Failed, null);
        }
        return UpdateManifest.Read(text, current, windows);
    }
}
