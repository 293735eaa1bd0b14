namespace AlneRio.Licensing;

/// <summary>
/// What to say of an update once it is clear one exists. A critical update
/// nags until it is installed — every check tells of it again once four
/// hours have passed since the last time it did, and so does the first
/// check since this build launched. An ordinary update is told of once,
/// and said of again only when a newer one replaces it.
/// </summary>
public static class UpdateAnnouncement
{
    public static readonly TimeSpan CriticalReminder = TimeSpan.FromHours(4);

    /// <param name="announced">What was last said of an update; null says of none</param>
    /// <param name="criticalAlert">A critical one's version and its time, if one was ever said of that way</param>
    /// <param name="firstCheckSinceLaunch">This is the first check the process has made</param>
    public static bool ShouldAnnounce(string version, bool critical, string? announced, (string Version, DateTimeOffset At)? criticalAlert, bool firstCheckSinceLaunch, DateTimeOffset now)
    {
        // An ordinary update is announced whenever its version differs from the last one
        // announced, including when none was.
        if (!critical)
            return announced != version;
        // A reminder is due when four hours have passed since the alert for this same version, or
        // always on the first check after launch or for a version not yet alerted. A stored time
        // later than now, as after a clock change, also counts as due.
        return (!firstCheckSinceLaunch && criticalAlert is { } alert && alert.Version == version ? now - alert.At : CriticalReminder) >= CriticalReminder || now < criticalAlert?.At;
    }
}
