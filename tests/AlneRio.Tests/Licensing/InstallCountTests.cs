/*
 * Checks when InstallCounter reports an install. Each test builds it over an HttpClient whose
 * handler records every request, a settings object shared across calls, and a machine delegate
 * returning "machine-guid". A report goes out at most once per recorded day and never while
 * disabled. It carries the stored install ID instead of the machine string, and a failed send
 * leaves the day unrecorded.
 */
using System.Net;
using AlneRio.Licensing;

namespace AlneRio.Tests.Licensing;

public sealed class InstallCountTests
{
    sealed class Settings : IInstallCountSettings
    {
        public bool Enabled { get; set; } = true;
        public string? LastSentDay { get; set; }
        public string? Install { get; set; }
    }

    /// <summary>
    /// xUnit makes a new class instance for each test, so every test starts with fresh settings,
    /// and repeated Send calls inside one test see what earlier calls recorded.
    /// </summary>
    readonly Settings _settings = new();

    Task Send(Belsarel site)
        => new InstallCounter(new HttpClient(site), _settings, machine: () => "machine-guid").SendIfDueAsync(new Version(1, 2), new Version(10, 0, 22631));

    [Fact]
    public async Task Sent_once_a_day_under_the_install_id()
    {
        var site = new Belsarel(_ => Belsarel.Answer(HttpStatusCode.OK));
        await Send(site);
        await Send(site);
        var (_, body) = Assert.Single(site.Asked);
        // Install starts null, so the counter must have filled it in before sending.
        Assert.Contains(_settings.Install!, body);
        Assert.DoesNotContain("machine-guid", body);
        // A day recorded before today is due again.
        _settings.LastSentDay = "2000-01-01";
        await Send(site);
        Assert.Equal(2, site.Asked.Count);
    }

    [Fact]
    public async Task Not_sent_while_disabled()
    {
        var site = new Belsarel(_ => Belsarel.Answer(HttpStatusCode.OK));
        _settings.Enabled = false;
        await Send(site);
        Assert.Empty(site.Asked);
    }

    [Fact]
    public async Task A_failed_send_is_not_recorded()
    {
        await Assert.ThrowsAsync<HttpRequestException>(() => Send(new Belsarel(_ => Belsarel.Answer(HttpStatusCode.ServiceUnavailable))));
        Assert.Null(_settings.LastSentDay);
    }
}
