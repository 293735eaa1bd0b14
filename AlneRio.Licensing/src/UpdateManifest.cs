using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlneRio.Licensing;

/// <summary>
/// The update file belsarel.com publishes for the newest stable release, where it lies, and the rules
/// for reading its versions and links.
/// </summary>
public static class UpdateManifest
{
    /// <summary>The update API: the server's own copy of the manifest, asked first</summary>
    public static readonly Uri ServerAddress = new("https://belsarel.com/api/sync/update");

    /// <summary>The published manifest, a plain file that stands in when the API gives no answer</summary>
    public static readonly Uri Address = new("https://belsarel.com/sync/update.json");

    public static readonly Uri DefaultDownload = new("https://belsarel.com/sync/#download");
    public static readonly Uri DefaultNotes = new("https://belsarel.com/sync/whats-new");

    /// <summary>At most one answered check a day</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// How long a check that got no answer waits before the next one, so a server that never
    /// answers is not asked on every wake.
    /// </summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromHours(1);

    /// <summary>
    /// What the manifest says to this build on this Windows: Available only for a newer version
    /// whose <c>minimum_os</c> this Windows meets, UpToDate for anything else it can read, and
    /// Failed for an answer it cannot take.
    /// </summary>
    public static UpdateCheck Read(string json, Version current, Version windows)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root || ParseVersion((string?)root["version"]) is not { } version)
                return new UpdateCheck(UpdateStatus.Failed);
            // A release this Windows cannot run is no update for this build.
            if (!IsNewer(version, current) || ParseVersion((string?)root["minimum_os"]) is { } minimum && Normalize(windows) < minimum)
                return new UpdateCheck(UpdateStatus.UpToDate);
            var installer = Installer((string?)root["file"], (long?)root["length"] ?? 0, (string?)root["sha256"], (string?)root["ed_signature"]);
            return new UpdateCheck(UpdateStatus.Available, new UpdateInfo(version,
                Link((string?)root["download"], DefaultDownload), Link((string?)root["notes"], DefaultNotes),
                installer, (bool?)root["critical"] ?? false));
        }
        // A value of the wrong kind, such as a number where a version belongs, throws one of these.
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return new UpdateCheck(UpdateStatus.Failed);
        }
    }

    /// <summary>The version as people read it: 1.2, 1.2.3, and the fourth part only when it is set</summary>
    public static string Format(Version version)
    {
        var normal = Normalize(version);
        return normal.ToString(normal.Revision > 0 ? 4 : normal.Build > 0 ? 3 : 2);
    }

    /// <summary>The version in the text, normalized; a bare major version such as "11" reads as 11.0</summary>
    public static Version? ParseVersion(string? text)
    {
        text = text?.Trim();
        return Version.TryParse(text is null || text.Contains('.') ? text : text + ".0", out var version) ? Normalize(version) : null;
    }

    /// <summary>
    /// All four parts set, so 1.2 and 1.2.0.0 compare equal; <see cref="Version"/> counts a missing
    /// part as less than 0.
    /// </summary>
    public static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    /// <summary>The web address in the text, or the fallback where there is none to read</summary>
    public static Uri Link(string? text, Uri fallback) => Web(text) ?? fallback;

    /// <summary>
    /// The installer the manifest describes, or null where any part of it is missing or unreadable:
    /// then there is nothing to verify, and the download page is offered instead.
    /// </summary>
    public static UpdateInstaller? Installer(string? file, long length, string? sha256, string? signatureBase64)
    {
        if (Web(file) is not { } link || length <= 0 || string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(signatureBase64))
            return null;
        try
        {
            return new UpdateInstaller(link, length, sha256, Convert.FromBase64String(signatureBase64));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The daily gate: the first check since launch is always due, then one a day after the last
    /// answered check; and whatever those say, a check this run attempted within the hour waits.
    /// </summary>
    public static bool IsCheckDue(bool checkedSinceLaunch, DateTimeOffset? lastCheck, DateTimeOffset? lastAttempt, DateTimeOffset now)
    {
        if (lastAttempt is { } attempt && now - attempt < RetryAfter)
            return false;
        return !checkedSinceLaunch || lastCheck is not { } last || now - last >= CheckEvery;
    }

    /// <summary>
    /// Only http and https count: on Linux a bare path would otherwise read as a file address.
    /// </summary>
    private static Uri? Web(string? text)
        => Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;
}
