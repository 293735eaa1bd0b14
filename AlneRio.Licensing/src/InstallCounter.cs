using System.Globalization;
using System.Net.Http.Json;

namespace AlneRio.Licensing;

/// <summary>
/// Sends the anonymous install count: at most once a day, only while it is enabled, and under the
/// install identifier alone.
/// </summary>
public sealed class InstallCounter(HttpClient http, IInstallCountSettings settings, Func<string?> machine)
{
    /// <summary>The app the identifier is formed for, the same one the Installation section shows</summary>
    private const string Client = "sync";

    private static readonly Uri Address = new("https://belsarel.com/api/installs");

    public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Sends today's count unless it was sent already. A send that fails throws, and the day is
    /// recorded only after one succeeded, so the caller's next try sends it again.
    /// </summary>
    public async Task SendIfDueAsync(Version app, Version windows, CancellationToken cancel = default)
    {
        // The UTC day, so moving between time zones never counts one day twice.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!settings.Enabled || settings.LastSentDay == today
            || Installation.IdFor(Client, machine, settings) is not { } install)
            return;
        var count = new { client = Client, install, version = UpdateManifest.Format(app), windows = windows.ToString() };
        // Back on the caller's thread, where the settings written below live.
        using var response = await http.PostAsync(Address, JsonContent.Create(count), cancel);
        response.EnsureSuccessStatusCode();
        settings.LastSentDay = today;
    }
}
