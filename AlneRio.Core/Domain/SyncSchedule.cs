using AlneRio.Core.Resources;

namespace AlneRio.Core.Domain;

/// <summary>When a profile runs on its own: on a timer, when its drive is connected, or never.</summary>
public sealed record SyncSchedule
{
    public enum ScheduleKind { Off, EveryHours, EveryDay, EveryWeek, OnDriveConnection }

    public ScheduleKind Kind { get; init; }
    /// <summary>Hours between runs, for <see cref="ScheduleKind.EveryHours"/>.</summary>
    public int IntervalHours { get; init; } = 4;
    /// <summary>The day, for <see cref="ScheduleKind.EveryWeek"/>.</summary>
    public DayOfWeek Weekday { get; init; } = DayOfWeek.Monday;
    /// <summary>The local time of day, for the daily and weekly kinds.</summary>
    public int Hour { get; init; } = 9;
    public int Minute { get; init; }
    /// <summary>When scheduling last started over; runs are counted from here when it is later than the last run.</summary>
    public DateTimeOffset? Since { get; init; }

    public bool IsEnabled => Kind != ScheduleKind.Off;

    /// <summary>Runs at times of its own; a drive connection is an event, not a time.</summary>
    public bool IsTimed => Kind is ScheduleKind.EveryHours or ScheduleKind.EveryDay or ScheduleKind.EveryWeek;

    /// <summary>
    /// The first run time after the later of <paramref name="lastRun"/> and <see cref="Since"/>; it
    /// may lie in the past, when a run was missed. With neither known, a timed schedule is due at
    /// once. Null for kinds that have no time.
    /// </summary>
    public DateTimeOffset? NextRun(DateTimeOffset? lastRun)
    {
        if (!IsTimed)
            return null;
        var from = lastRun is { } last && Since is { } since ? (last > since ? last : since) : lastRun ?? Since;
        if (from is not { } start)
            return DateTimeOffset.MinValue;
        if (Kind == ScheduleKind.EveryHours)
            return start.AddHours(IntervalHours);
        var day = start.ToLocalTime().Date;
        if (Kind == ScheduleKind.EveryWeek)
            day = day.AddDays(((int)Weekday - (int)day.DayOfWeek + 7) % 7);
        var next = At(day);
        // The slot of the base day itself counts only when it lies after the base.
        return next > start ? next : At(day.AddDays(Kind == ScheduleKind.EveryWeek ? 7 : 1));
    }

    public bool IsDue(DateTimeOffset? lastRun, DateTimeOffset now) => NextRun(lastRun) is { } next && next <= now;

    /// <summary>The same schedule counted from now, so a changed schedule or a profile that can
    /// newly run does not make up for the time before.</summary>
    public SyncSchedule Restarted() => this with { Since = DateTimeOffset.Now };

    public static string DisplayName(ScheduleKind kind) => kind switch
    {
        ScheduleKind.EveryHours => Strings.Schedule_EveryHours,
        ScheduleKind.EveryDay => Strings.Schedule_EveryDay,
        ScheduleKind.EveryWeek => Strings.Schedule_EveryWeek,
        ScheduleKind.OnDriveConnection => Strings.Schedule_OnDriveConnection,
        _ => Strings.Schedule_Off,
    };

    /// <summary>This schedule's time of day on <paramref name="day"/>, with that day's local offset.</summary>
    private DateTimeOffset At(DateTime day)
    {
        var local = day.AddHours(Hour).AddMinutes(Minute);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}
