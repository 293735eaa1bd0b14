/*
 * Exercises the update path. UpdateChecker asks the server address first and falls back to the
 * published manifest, turning its JSON into an UpdateCheck status. UpdateDownloader keeps an
 * installer only when its length, SHA-256 hex and Ed25519 signature all match, and writes nothing
 * otherwise. The announcement rule, the daily check gate and the StoredUpdate round trip are
 * tested as plain functions. Each test owns a temporary folder, removed in Dispose, and HTTP goes
 * through a Belsarel handler built from a request-to-response function that records what was
 * asked.
 */
using System.Net;
using System.Security.Cryptography;
using AlneRio.Licensing;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AlneRio.Tests.Licensing;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Current is the running app version and Windows the OS build that every check passes.
    /// </summary>
    static readonly Version Current = new(1, 2), Windows = new(10, 0, 22631);

    /// <summary>
    /// A complete manifest whose version beats Current and whose minimum OS, 10.0.19041, is below
    /// Windows, so a check reports Available; no download in this file is compared with its
    /// checksum or signature.
    /// </summary>
    const string Newer = """
        {"version":"2.0","download":"https://belsarel.com/sync/#download","file":"https://belsarel.com/downloads/AlneRio-Setup-2.0.exe",
         "notes":"https://belsarel.com/sync/whats-new","minimum_os":"10.0.19041","sha256":"00","ed_signature":"AAAA","length":3,"critical":true}
        """;

    /// <summary>
    /// A fresh name per instance keeps tests from sharing a folder, and Directory.Exists on it
    /// after a refusal shows nothing was written.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "alnerio-update-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    static Task<UpdateCheck> Check(Belsarel site) => new UpdateChecker(new HttpClient(site)).CheckAsync(Current, Windows);

    [Fact]
    public async Task The_servers_answer_is_taken_with_its_installer()
    {
        var site = new Belsarel(_ => Belsarel.Answer(HttpStatusCode.OK, Newer));
        var check = await Check(site);
        Assert.Equal(UpdateStatus.Available, check.Status);
        // The manifest's "2.0" comes back padded to four parts.
        Assert.Equal(new Version(2, 0, 0, 0), check.Update!.Version);
        Assert.True(check.Update.Critical);
        Assert.Equal("https://belsarel.com/downloads/AlneRio-Setup-2.0.exe", check.Update.Installer!.File.AbsoluteUri);
        // When the server answers, the published manifest is never fetched.
        Assert.Equal([UpdateManifest.ServerAddress], site.Asked.Select(a => a.Address));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_published_manifest_stands_in_for_the_server(bool offline)
    {
        // Only the manifest address answers; the server address either throws as if offline or
        // returns 500, and both cases must fall back.
        var site = new Belsarel(request => request.RequestUri == UpdateManifest.Address ? Belsarel.Answer(HttpStatusCode.OK, Newer)
            : offline ? throw new HttpRequestException("no connection") : Belsarel.Answer(HttpStatusCode.InternalServerError));
        Assert.Equal(UpdateStatus.Available, (await Check(site)).Status);
        Assert.Equal([UpdateManifest.ServerAddress, UpdateManifest.Address], site.Asked.Select(a => a.Address));
    }

    [Fact]
    public async Task Offline_when_neither_answers()
        => Assert.Equal(UpdateStatus.Offline, (await Check(new Belsarel(_ => throw new HttpRequestException("no connection")))).Status);

    /// <summary>
    /// "1.2.0" equals Current, so there is nothing new. A 2.0 needing 10.0.26100, above this 22631
    /// build, is also UpToDate rather than offered. An unparseable version or a non-JSON body is
    /// Failed.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"1.2.0"}""", UpdateStatus.UpToDate)]
    [InlineData("""{"version":"2.0","minimum_os":"10.0.26100"}""", UpdateStatus.UpToDate)]
    [InlineData("""{"version":"soon"}""", UpdateStatus.Failed)]
    [InlineData("<html>", UpdateStatus.Failed)]
    public async Task The_manifest_decides(string manifest, UpdateStatus expected)
        => Assert.Equal(expected, (await Check(new Belsarel(_ => Belsarel.Answer(HttpStatusCode.OK, manifest)))).Status);

    [Fact]
    public async Task The_download_is_kept_when_length_checksum_and_signature_match()
    {
        var (data, installer, key) = Signed();
        var path = await Download(data, installer, key);
        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal("AlneRio-Setup-2.0.exe", Path.GetFileName(path));
    }

    [Theory]
    [InlineData("byte")]
    [InlineData("length")]
    [InlineData("key")]
    public async Task A_changed_download_is_refused_and_nothing_written(string change)
    {
        var (data, installer, key) = Signed();
        // Flipping one bit keeps the length right, so only the checksum and signature can catch
        // it.
        if (change == "byte")
            data[1000] ^= 1;
        // Each case changes one thing: the data, the declared length set one byte short, or a
        // fresh public key the signature was not made with.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(data,
            change == "length" ? installer with { Length = data.Length - 1 } : installer,
            change == "key" ? NewKey().Public : key));
        Assert.False(Directory.Exists(_folder));
    }

    [Fact]
    public async Task Without_a_key_of_its_own_the_download_must_be_signed_with_the_built_in_key()
    {
        // As the app downloads: no key is passed, so one made here can never pass.
        var (data, installer, _) = Signed();
        // A null key makes the downloader verify with its built-in key.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(data, installer, null));
        Assert.False(Directory.Exists(_folder));
    }

    [Theory]
    [InlineData(false, null, 0, false, true)]  // an ordinary update never announced
    [InlineData(false, "2.0", 0, false, false)] // one announced already
    [InlineData(true, "2.0", 1, false, false)]  // a critical one alerted an hour ago
    [InlineData(true, "2.0", 5, false, true)]   // and five hours ago
    [InlineData(true, "2.0", 1, true, true)]    // an hour ago, but this is the first check since launch
    public void The_announcement_rule(bool critical, string? shown, int hoursAgo, bool firstCheck, bool expected)
    {
        var now = DateTimeOffset.UtcNow;
        // A last-shown pair with its time exists only for a critical update already alerted.
        // Ordinary updates are announced once per version. A critical one is announced again after
        // five hours but not after one, unless this is the first check since launch.
        Assert.Equal(expected, UpdateAnnouncement.ShouldAnnounce("2.0", critical, shown,
            critical && shown is not null ? (shown, now.AddHours(-hoursAgo)) : null, firstCheck, now));
    }

    [Theory]
    [InlineData(false, 1, null, true)]   // the first check since launch, an hour after the last
    [InlineData(true, 23, null, false)]  // then once a day
    [InlineData(true, 24, null, true)]
    [InlineData(false, 48, 0.5, false)]  // but never within the hour after an attempt
    public void The_daily_check_gate(bool checkedSinceLaunch, int hoursSinceCheck, double? hoursSinceAttempt, bool expected)
    {
        var now = DateTimeOffset.UtcNow;
        // The first check since launch goes ahead even an hour after the last one, and later
        // checks wait 24 hours. An attempt half an hour ago blocks even a check that is 48 hours
        // old.
        Assert.Equal(expected, UpdateManifest.IsCheckDue(checkedSinceLaunch, now.AddHours(-hoursSinceCheck),
            hoursSinceAttempt is { } hours ? now.AddHours(-hours) : null, now));
    }

    [Fact]
    public void A_stored_update_reads_back()
    {
        var installer = new UpdateInstaller(new Uri("https://belsarel.com/downloads/AlneRio-Setup-2.0.1.exe"), 3, "abcd", [1, 2, 3]);
        var update = new UpdateInfo(new Version(2, 0, 1, 0), UpdateManifest.DefaultDownload, new Uri("https://belsarel.com/sync/whats-new#2.0.1"), installer, true);
        var stored = StoredUpdate.From(update);
        // Restore takes the running version and yields null once that version has reached the
        // stored one, as the last assertion shows.
        var back = stored.Restore(Current)!;
        // Record equality compares the Signature array by reference. So the installer is set aside
        // here, then compared with the original array swapped in, and its signature is checked by
        // content on its own.
        Assert.Equal(update with { Installer = null }, back with { Installer = null });
        Assert.Equal(installer, back.Installer! with { Signature = installer.Signature });
        Assert.Equal(installer.Signature, back.Installer.Signature);
        // Once this build is that version, nothing is on offer.
        Assert.Null(stored.Restore(update.Version));
    }

    Task<string> Download(byte[] data, UpdateInstaller installer, byte[]? key)
        => new UpdateDownloader(new HttpClient(new Belsarel(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) })), key)
            .DownloadAsync(installer, _folder);

    /// <summary>An installer signed with a key made here, as the manifest would describe it</summary>
    static (byte[] Data, UpdateInstaller Installer, byte[] Key) Signed()
    {
        // 4096 bytes leaves room for the test that flips data[1000].
        var data = RandomNumberGenerator.GetBytes(4096);
        var (secret, key) = NewKey();
        var signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(secret, 0, data, 0, data.Length, signature, 0);
        // Convert.ToHexString gives uppercase hex of the SHA-256 digest, the form the manifest's
        // sha256 takes.
        return (data, new UpdateInstaller(new Uri("https://belsarel.com/downloads/AlneRio-Setup-2.0.exe"), data.Length,
            Convert.ToHexString(SHA256.HashData(data)), signature), key);
    }

    static (byte[] Secret, byte[] Public) NewKey()
    {
        // Any random secret of SecretKeySize bytes is a valid Ed25519 private key, and the public
        // key is derived from it.
        var secret = RandomNumberGenerator.GetBytes(Ed25519.SecretKeySize);
        var key = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(secret, 0, key, 0);
        return (secret, key);
    }
}
