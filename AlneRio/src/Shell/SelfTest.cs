/*
 * Runs a headless end-to-end check of the app and writes a PASS/FAIL report to a file. RunAsync
 * builds two temporary fixture trees and points a profile from one tree's source folder to the
 * other's destination folder. It then drives analysis and synchronization through AppModel,
 * polling with WaitUntil, and compares what arrived with the fixture table. CheckUpdatesAsync then
 * tests update discovery, download verification and installer arguments against an in-memory HTTP
 * handler. Every outcome goes through one Check delegate, so the final counts and the exit code
 * come from a single list of failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using AlneRio.Licensing;

namespace AlneRio.Shell;

/// <summary>Offline, headless end-to-end validation driven by "--selftest".</summary>
public static class SelfTest
{
    /// <summary>
    /// Each instance owns one uniquely named temporary root holding a "source" tree filled from
    /// Files and an empty "destination" folder.
    /// </summary>
    private sealed class Fixtures
    {
        /// <summary>The drill's data: folders, nested folders, and accented and Japanese names.</summary>
        public static readonly (string Relative, string Text)[] Files =
        [
            ("readme.txt", "AlneRio validation fixture."),
            ("documents/notes.md", "# Notes\nSome content for validation."),
            ("documents/reports/q1.txt", "Quarter one figures."),
            ("documents/reports/q2.txt", "Quarter two figures."),
            ("media/naïve-café.txt", "Unicode file name fixture: é and ï."),
            ("media/日本語.txt", "Japanese file name fixture."),
        ];

        public required string Root { get; init; }
        public string Source => Path.Combine(Root, "source");
        public string Destination => Path.Combine(Root, "destination");

        public int ExpectedFileCount => Files.Length;

        /// <summary>
        /// Counts every distinct ancestor folder of the fixture files. For
        /// "documents/reports/q1.txt" the parts are documents and reports, giving "documents" and
        /// "documents/reports". "readme.txt" gives an empty range. With "media", the table yields
        /// 3.
        /// </summary>
        public int ExpectedDirectoryCount => Files
            .SelectMany(file =>
            {
                // Drops the last segment, the file name, so only the folder segments remain.
                var parts = file.Relative.Split('/')[..^1];
                return Enumerable.Range(1, parts.Length)
                    .Select(n => string.Join('/', parts[..n]));
            })
            .Distinct()
            .Count();

        /// <summary>
        /// Counts UTF-8 bytes, not characters, so "é" and "ï" count two bytes each. This total is
        /// what the plan's BytesToTransfer must equal.
        /// </summary>
        public long ExpectedBytes => Files.Sum(file => Encoding.UTF8.GetByteCount(file.Text));

        public static Fixtures Create()
        {
            // The GUID in "N" format makes each root unique, so parallel or leftover runs never
            // collide.
            var fixtures = new Fixtures { Root = Path.Combine(Path.GetTempPath(), $"alnerio-selftest-{Guid.NewGuid():N}") };
            Directory.CreateDirectory(fixtures.Source);
            Directory.CreateDirectory(fixtures.Destination);

            foreach (var (relative, text) in Files)
            {
                // The table uses '/' separators, and they are turned into backslashes for Windows
                // paths.
                var path = Path.Combine(fixtures.Source, relative.Replace('/', '\\'));
                // Creates any nested folders before writing, such as documents/reports for q1.txt.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, text);
            }
            return fixtures;
        }

        /// <summary>
        /// True only when the destination folder holds no files and no subfolders.
        /// </summary>
        public bool DestinationIsEmpty => !Directory.EnumerateFileSystemEntries(Destination).Any();

        /// <summary>
        /// Compares both trees' sorted relative paths, folders included, so one extra or missing
        /// entry anywhere fails the match.
        /// </summary>
        public bool DestinationMatchesSource() =>
            RelativePaths(Source).SequenceEqual(RelativePaths(Destination), StringComparer.Ordinal);

        /// <summary>
        /// Checks every fixture file for both existence and exact text, reading it back from the
        /// destination.
        /// </summary>
        public bool DestinationContentsAreCorrect() =>
            Files.All(file => File.Exists(Path.Combine(Destination, file.Relative.Replace('/', '\\')))
                && File.ReadAllText(Path.Combine(Destination, file.Relative.Replace('/', '\\'))) == file.Text);

        /// <summary>
        /// Lists destination entries whose file names IsPartialName recognises as partial-copy
        /// names.
        /// </summary>
        public List<string> LeftoverPartialFiles() =>
            RelativePaths(Destination)
                .Where(path => AlneRio.Core.Recovery.PartialFileNaming.IsPartialName(Path.GetFileName(path)))
                .ToList();

        /// <summary>
        /// Ordinal sorting makes the list independent of enumeration order and culture, so
        /// SequenceEqual compares like with like.
        /// </summary>
        private static List<string> RelativePaths(string root) =>
            Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(root, path))
                .Order(StringComparer.Ordinal)
                .ToList();

        public void CleanUp()
        {
            // Cleanup failures are swallowed so that a locked file cannot stop the report from
            // being written.
            try { Directory.Delete(Root, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs the headless validation and writes a human-readable report.</summary>
    /// <returns>0 when every required check passed, 1 otherwise (2 if the report could not be written).</returns>
    public static async Task<int> RunAsync(Dispatcher dispatcher, string reportPath)
    {
        // Everything is collected in memory and written once at the end by WriteReport.
        var report = new StringBuilder();
        var checks = 0;
        var failures = new List<string>();
        void Line(string line) => report.AppendLine(line);
        // Each call counts one check and records its description on failure, which drives both the
        // summary and the exit code.
        void Check(bool condition, string description)
        {
            checks++;
            Line((condition ? "  PASS  " : "  FAIL  ") + description);
            if (!condition) failures.Add(description);
        }
        int WriteReport()
        {
            Line("\n" + new string('=', 66));
            Line(failures.Count == 0 ? $"RESULT: PASS, {checks} checks, 0 failures" : $"RESULT: FAIL, {checks} checks, {failures.Count} failures");
            foreach (var failure in failures) Line("  - " + failure);

            // A report that cannot be written returns 2 even when every check passed.
            try { File.WriteAllText(reportPath, report.ToString()); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return 2; }
            return failures.Count == 0 ? 0 : 1;
        }

        // These are declared outside the try block so that the finally block can clean up whatever
        // was created before an exception.
        Fixtures? source = null, destination = null;
        AppModel? model = null;
        string? error = null;

        try
        {
            Line($"AlneRio {UpdateNotifier.CurrentVersion} self-validation - {DateTimeOffset.Now}");
            Line($"OS: {ThisPC.WindowsVersion}  64-bit: {Environment.Is64BitOperatingSystem}");

            source = Fixtures.Create();
            // A second fixture set is created only for its empty destination folder, so the copy
            // lands outside the source root.
            destination = Fixtures.Create();

            Line($"source:      {source.Source}  ({source.ExpectedFileCount} files, {source.ExpectedDirectoryCount} folders, {source.ExpectedBytes} bytes)");
            Line($"destination: {destination.Destination}");
            Line("");

            // The model's settings, logs and staging live under the source fixture's root, so they
            // are removed with that fixture's cleanup.
            model = AppModel.CreateDefault(dispatcher, uiTesting: true, source.Root);
            // Only the latest error is kept, and the checks below show it inside their
            // parentheses.
            model.ErrorRaised += (title, message) => error = title + ": " + message;

            // The profile is edited as a clone and committed through Update, so the model sees one
            // complete change.
            var profile = model.AddProfile().Clone();
            profile.SourcePath = source.Source;
            profile.DestinationPath = destination.Destination;
            model.Update(profile);
            model.Analyze();
            // If the phase becomes Failed or the wait times out, the loop still ends. The check
            // that follows then records the failure.
            await WaitUntil(() => model.Analysis != null || model.Phase == Core.Domain.SyncPhase.Failed);
            Check(error == null && model.Analysis != null, $"the analysis computed folder sizes ({error})");
            // If Analysis is null, the lifted comparison is false, so this check fails rather than
            // throwing.
            Check(model.Analysis?.Plan.Summary.BytesToTransfer == source.ExpectedBytes,
                $"the plan's size matches the data ({model.Analysis?.Plan.Summary.BytesToTransfer} / {source.ExpectedBytes})");

            model.Synchronize();
            await WaitUntil(() => model.LastResult != null || model.Phase == Core.Domain.SyncPhase.Failed);
            Check(error == null && model.LastResult != null, $"first copy completed ({error})");
            // The content checks run only when a result exists; otherwise the check above has
            // already recorded the failure.
            if (model.LastResult != null)
            {
                Check(model.LastResult.Succeeded, "the first copy succeeded");
                Check(destination.DestinationMatchesSource(), "destination content matches source");
                Check(destination.DestinationContentsAreCorrect(), "destination file contents are byte-correct");
                Check(destination.LeftoverPartialFiles() is { Count: 0 },
                    $"no partial files left behind ({destination.LeftoverPartialFiles().Count})");
            }

            // The update checks report through the same Check, so they add to the same totals.
            await CheckUpdatesAsync(Check, source.Root);
        }
        catch (Exception e)
        {
            // An unexpected exception becomes one failing check, so the report still ends in FAIL
            // rather than being lost.
            Check(false, $"the validation could not finish: {e.Message}");
        }
        finally
        {
            // Deleting the source root also removes the model's settings, logs and staging, and
            // the update download folder.
            source?.CleanUp();
            destination?.CleanUp();
        }

        // The report is written after cleanup, so its result includes any failure recorded by the
        // catch block.
        return WriteReport();
    }

    /// <summary>The update-check path, at the byte level, against an offline stand-in for belsarel.com.</summary>
    /// <remarks>Every address resolves in memory instead of on the live server, and <see cref="OfflineBelsarel"/>
    /// records each one it was asked for.</remarks>
    private static async Task CheckUpdatesAsync(Action<bool, string> check, string root)
    {
        // A freshly generated signing key rather than a stand-in, so the signature is tested as a signature
        // and not as a well-formed blob.
        var privateKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SecretKeySize);
        // The public key is derived from the new private key, and the downloader below is given
        // only this key.
        var publicKey = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(privateKey, 0, publicKey, 0);

        // A 256 KiB (262,144-byte) random payload acts as the installer. Its hash, length and
        // signature all describe these exact bytes.
        var setup = System.Security.Cryptography.RandomNumberGenerator.GetBytes(256 * 1024);
        var signature = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize];
        Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(privateKey, 0, setup, 0, setup.Length, signature, 0);

        // Version "999.0" is meant to rank above the running version. The sha256 field is
        // lowercase hex, and length matches the payload.
        var served = new JsonObject
        {
            ["version"] = "999.0",
            ["download"] = "https://belsarel.com/sync/#download",
            ["file"] = "https://belsarel.com/downloads/AlneRio-Setup-999.0.exe",
            ["notes"] = "https://belsarel.com/sync/whats-new",
            ["minimum_os"] = null,
            ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(setup)).ToLowerInvariant(),
            ["ed_signature"] = Convert.ToBase64String(signature),
            ["length"] = setup.Length,
            ["critical"] = true,
        }.ToJsonString();

        // This path must equal the path of the "file" URL above, or the handler answers 404 for
        // the installer.
        const string installerPath = "/downloads/AlneRio-Setup-999.0.exe";
        var site = new OfflineBelsarel(served, installerPath, setup);
        // Every request made through this client reaches the handler's SendAsync, and no network
        // access happens.
        var http = new HttpClient(site);

        try
        {
            // The client believes it asked belsarel.com for this; the handler never leaves this machine.
            var found = await new UpdateChecker(http).CheckAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion);

            check(found is { Status: UpdateStatus.Available, Update.Installer: not null },
                "the check finds the newer version with its installer");
            check(found.Update?.Critical == true, "and that it is critical");
            // The first recorded request must be the manifest's ServerAddress, compared by
            // absolute URI.
            check(site.Asked.FirstOrDefault() == UpdateManifest.ServerAddress.AbsoluteUri,
                "it asks belsarel.com's update API");

            var installer = found.Update?.Installer;
            // Without an installer the download checks cannot run, so the method returns after
            // recording the failures above.
            if (installer is null)
                return;

            // The happy path: the bytes served are the bytes signed, so they are kept, under their own name.
            var folder = Path.Combine(root, "update");
            string? saved = null;
            try
            {
                // Only InvalidDataException and HttpRequestException are caught, leaving saved
                // null so both checks below fail.
                saved = await new UpdateDownloader(http, publicKey).DownloadAsync(installer, folder);
            }
            catch (Exception e) when (e is InvalidDataException or HttpRequestException) { }

            check(saved != null && File.ReadAllBytes(saved).SequenceEqual(setup),
                "the download is saved once size, SHA-256 and signature match");
            check(saved != null && Path.GetFileName(saved) == "AlneRio-Setup-999.0.exe",
                "under the installer's own name");

            // And the point of checking before accepting rather than after: a single changed byte, with the
            // manifest untouched, must leave nothing to be run at all.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);

            // Flips the lowest bit of byte 1000 in the array the handler serves, while the
            // manifest's hash and signature stay unchanged.
            site.Installer[1000] ^= 1;

            var refused = false;
            try
            {
                await new UpdateDownloader(http, publicKey).DownloadAsync(installer, folder);
            }
            catch (InvalidDataException)
            {
                refused = true;
            }

            // Passes only if the download threw and left no folder behind, so nothing was saved
            // before verification.
            check(refused && !Directory.Exists(folder), "a changed installer is refused and never saved");

            // Flipping the same bit again restores the original payload.
            site.Installer[1000] ^= 1;

            // And the built-in update key rejects a signature made by any other key.
            check(!UpdateSignature.Verify(setup, installer, null),
                "the BelsaRel update key built in refuses another key's signature");

            // The exact argument strings are compared, and background mode differs only by the
            // trailing "/BACKGROUND".
            check(UpdateInstall.Arguments(background: false) == "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH"
                && UpdateInstall.Arguments(background: true) == "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH /BACKGROUND",
                "Setup runs silently and opens AlneRio again");
        }
        finally
        {
            // Disposing the client also disposes the handler it was built with.
            http.Dispose();
        }
    }

    /// <summary>
    /// Polls every 20 ms and returns silently at the deadline, which defaults to 120 s. Callers
    /// must check the outcome themselves. Awaiting the delay between polls leaves the thread free
    /// for other queued work.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, double timeoutSeconds = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
    }

    /// <summary>Answers update-check requests from memory, and refuses the address of an installer it is not serving.</summary>
    private sealed class OfflineBelsarel(string manifest, string file, byte[] installer) : HttpMessageHandler
    {
        /// <summary>
        /// The same array is served on every installer request, so changing it changes the next
        /// download.
        /// </summary>
        public byte[] Installer { get; } = installer;

        /// <summary>
        /// Keeps every requested absolute URI in request order.
        /// </summary>
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            var address = request.RequestUri!;
            Asked.Add(address.AbsoluteUri);

            // Both manifest addresses return the JSON text. A path exactly equal to the served
            // file returns the bytes, and anything else returns 404.
            return Task.FromResult<HttpResponseMessage>(
                address.Host == "belsarel.com"
                    && (address.AbsoluteUri == UpdateManifest.ServerAddress.AbsoluteUri
                        || address.AbsoluteUri == UpdateManifest.Address.AbsoluteUri)
                    ? new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(manifest, Encoding.UTF8, "application/json"),
                    }
                    : address.Host == "belsarel.com" && address.AbsolutePath == file
                        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) }
                        : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
