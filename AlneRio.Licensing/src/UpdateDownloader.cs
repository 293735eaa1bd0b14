using System.Net;

namespace AlneRio.Licensing;

/// <summary>
/// Takes the installer off belsarel.com and proves it is the one checked for: the
/// length and the checksum match the manifest, the signature matches those, and
/// nothing is written until all three do.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>How long the connection may go without a single byte from belsarel.com</summary>
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    /// <summary>
    /// More than a manifest is asked to be believed in; nothing AlneRio has
    /// ever been gets near it.
    /// </summary>
    public const long MaximumLength = 1L << 30;

    private readonly HttpClient http;
    private readonly byte[]? _key;

    public UpdateDownloader(HttpClient http, byte[]? publicKey = null)
    {
        this.http = http;
        _key = publicKey;
    }

    /// <summary>
    /// The whole of the installer, already verified and waiting to be started,
    /// and the share of it received so far. The file never touches `folder`
    /// unless every check on it has passed.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInstaller installer, string folder, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Checked before the buffer is sized from the length, so a manifest cannot make it
        // allocate more than a gigabyte.
        if (installer.Length > MaximumLength)
            throw new InvalidDataException("The update file describes an installer far larger than AlneRio's.");
        // The whole of this is timed, so a download can never sit at one figure
        // with no talk of being given up on.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Each CancelAfter call restarts the timer, so the limit applies to the gap between bytes,
        // not the whole download.
        stalled.CancelAfter(Stall);
        using var response = await http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, stalled.Token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"{installer.File} answered {(int)response.StatusCode}.");
        // A Content-Length that disagrees is refused before any body is read; a missing one is
        // allowed and the read below settles it.
        if (response.Content.Headers.ContentLength is { } announced && announced != installer.Length)
            throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
        // Sized to the manifest's length, so a longer body never grows the buffer; the single-byte
        // read after the loop catches it.
        var data = new byte[installer.Length];
        await using var stream = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false);
        var received = 0;
        while (received < data.Length)
        {
            var read = await stream.ReadAsync(data.AsMemory(received), stalled.Token).ConfigureAwait(false);
            if (read == 0)
                break; // refused below: the file is shorter than announced
            received += read;
            // A byte is every kind of proof the connection is not stalled.
            stalled.CancelAfter(Stall);
            progress?.Report((double)received / data.Length);
        }
        // One more read must return nothing, or the body is longer than the manifest said.
        if (received != data.Length || (await stream.ReadAsync(new byte[1], stalled.Token).ConfigureAwait(false)) != 0)
            throw new InvalidDataException("The installer on belsarel.com is not the one the update file describes.");
        if (!UpdateSignature.Verify(data, installer, _key))
            throw new InvalidDataException("The installer is not signed with the BelsaRel update key.");
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(installer.File.AbsolutePath);
        // The name from the link is used only if it ends in .exe; otherwise a fixed name stands
        // in, so the file written is always an .exe.
        var path = Path.Combine(folder, name is { Length: > 0 } && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : "AlneRio-Setup.exe");
        // Written only after every check, with the caller's token only, as the stall limit no
        // longer applies.
        await File.WriteAllBytesAsync(path, data, cancel).ConfigureAwait(false);
        return path;
    }
}
