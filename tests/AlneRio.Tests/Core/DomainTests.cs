/*
 * Tests the domain types on their own, with no folders synced: schedule times, profile cloning and
 * validation, exclusion rule matching, volume comparison and byte size formatting. Each test
 * builds values in memory and checks one rule, with schedule cases given as local wall-clock
 * hours.
 */
using System.Globalization;
using AlneRio.Core.Domain;
using Kind = AlneRio.Core.Domain.SyncSchedule.ScheduleKind;

namespace AlneRio.Tests.Core;

public class DomainTests
{
    private static DateTimeOffset Local(int day, int hour, int minute = 0)
    {
        var time = new DateTime(2026, 3, day, hour, minute, 0);
        // Uses the local offset in force at that wall time, so a case lying across a daylight
        // saving change still compares equal to the schedule's local result.
        return new DateTimeOffset(time, TimeZoneInfo.Local.GetUtcOffset(time));
    }

    // 2 March 2026 is a Monday.
    [Theory]
    [InlineData(Kind.EveryHours, 2, 8, 2, 14)]   // 08:00 + 6 hours
    [InlineData(Kind.EveryDay, 2, 8, 2, 9)]      // today's 09:00 is still ahead
    [InlineData(Kind.EveryDay, 2, 10, 3, 9)]     // today's has passed: tomorrow's
    [InlineData(Kind.EveryWeek, 2, 10, 4, 9)]    // the coming Wednesday
    [InlineData(Kind.EveryWeek, 4, 10, 11, 9)]   // Wednesday's slot has passed: next week's
    public void Timed_schedules_run_at_their_next_slot_after_the_last_run(Kind kind, int lastDay, int lastHour, int nextDay, int nextHour)
    {
        // One schedule value serves every kind, and each kind reads only its own fields. Examples:
        // from a last run at 08:00, six hours gives 14:00 the same day. A daily 09:00 slot already
        // passed at 10:00 moves to the next day. A weekly Wednesday slot from a Monday lands two
        // days later.
        var schedule = new SyncSchedule { Kind = kind, IntervalHours = 6, Weekday = DayOfWeek.Wednesday, Hour = 9 };

        var next = schedule.NextRun(Local(lastDay, lastHour));

        Assert.Equal(Local(nextDay, nextHour), next);
        // One minute before the computed slot the schedule is not yet due, and at the slot it is.
        // This ties IsDue to the same instant NextRun returns.
        Assert.False(schedule.IsDue(Local(lastDay, lastHour), next!.Value.AddMinutes(-1)));
        Assert.True(schedule.IsDue(Local(lastDay, lastHour), next.Value));
    }

    [Fact]
    public void A_restarted_schedule_counts_from_the_restart_and_a_connection_schedule_has_no_time()
    {
        var lastRun = DateTimeOffset.Now.AddDays(-3);
        var hourly = new SyncSchedule { Kind = Kind.EveryHours, IntervalHours = 2 };
        // Three days since the last run is far past a two-hour interval, so the plain schedule is
        // due.
        Assert.True(hourly.IsDue(lastRun, DateTimeOffset.Now));

        // After a restart the interval counts from the restart rather than from the last run: it
        // is not due now, but is due once two hours and a minute have passed.
        var restarted = hourly.Restarted();

        Assert.False(restarted.IsDue(lastRun, DateTimeOffset.Now));
        Assert.True(restarted.IsDue(lastRun, DateTimeOffset.Now.AddHours(2).AddMinutes(1)));
        // A drive-connection schedule has no clock time, so NextRun returns null.
        Assert.Null(new SyncSchedule { Kind = Kind.OnDriveConnection }.NextRun(lastRun));
    }

    [Fact]
    public void Editing_a_clone_leaves_the_original_and_its_rules_alone()
    {
        var original = new SyncProfile { Name = "Photos", ExclusionRules = ExclusionRule.Defaults() };

        var draft = original.Clone();
        draft.Name = "Pictures";
        // Changes to the draft's rule objects and to its rule list must not reach the original, so
        // the clone needs its own list and its own rules.
        draft.ExclusionRules[0].Value = "changed";
        draft.ExclusionRules[1].IsEnabled = false;
        draft.ExclusionRules.RemoveAt(2);

        Assert.Equal("Photos", original.Name);
        Assert.Equal("Thumbs.db", original.ExclusionRules[0].Value);
        Assert.True(original.ExclusionRules[1].IsEnabled);
        Assert.Equal(ExclusionRule.Defaults().Count, original.ExclusionRules.Count);
        // Duplicated must give the copy a new id so it is a separate profile.
        Assert.NotEqual(original.Id, original.Duplicated("Copy").Id);
    }

    [Fact]
    public void A_profile_without_a_name_or_folders_says_why_it_cannot_run()
    {
        var profile = new SyncProfile { Name = "  " };

        // A blank name and the two missing folders give three problems.
        Assert.Equal(3, profile.ValidationProblems.Count);
        Assert.False(profile.IsRunnable);

        profile.Name = "Backup";
        profile.SourcePath = "/data/photos";
        // A destination inside the source is the one remaining problem.
        profile.DestinationPath = "/data/photos/backup";
        Assert.Single(profile.ValidationProblems);

        // This path begins with the source's text but is a sibling, not a child, so the nesting
        // check must compare whole path segments.
        profile.DestinationPath = "/data/photos-backup";
        Assert.True(profile.IsRunnable);
    }

    [Theory]
    [InlineData(ExclusionRule.RuleKind.FileExtension, "tmp", false, "docs/report.TMP", false, true)]
    [InlineData(ExclusionRule.RuleKind.FileExtension, ".tmp", true, "docs/report.TMP", false, false)]
    [InlineData(ExclusionRule.RuleKind.FileExtension, "tmp", false, "docs/report.tmp.txt", false, false)]
    [InlineData(ExclusionRule.RuleKind.FileName, "~$*", false, "docs/~$report.docx", false, true)]
    [InlineData(ExclusionRule.RuleKind.FolderName, "node_modules", false, "app/node_modules", true, true)]
    [InlineData(ExclusionRule.RuleKind.FolderName, "node_modules", false, "app/node_modules", false, false)]
    [InlineData(ExclusionRule.RuleKind.PathPattern, "projects/*/bin", false, "Projects/App/bin", true, true)]
    [InlineData(ExclusionRule.RuleKind.PathPattern, "projects/*/bin", false, "Projects/App/src/bin", true, false)]
    public void Exclusion_rules_match_by_their_kind(ExclusionRule.RuleKind kind, string value, bool caseSensitive, string path, bool isFolder, bool excluded)
    {
        // The cases show several rules. An extension given with a leading dot still works, and
        // case sensitivity then decides whether TMP matches. Only the last extension counts. A
        // folder rule applies only when isFolder is true. In a path pattern, * spans exactly one
        // segment and matches without regard to case.
        var rule = new ExclusionRule(kind, value) { CaseSensitive = caseSensitive };

        Assert.Equal(excluded, rule.Excludes(new RelativePath(path), isFolder));
        rule.IsEnabled = false;
        // A disabled rule never excludes, whatever it would match.
        Assert.False(rule.Excludes(new RelativePath(path), isFolder));
    }

    [Fact]
    public void Volumes_compare_by_serial_where_both_have_one_and_never_match_nothing()
    {
        var usb = new VolumeIdentity { VolumeName = "USB", SerialNumber = "1234-ABCD", DriveFormat = "NTFS", Capacity = 100 };

        Assert.Equal(VolumeIdentity.MatchResult.Different, usb.Compare(null));
        // When both sides have a serial, the serial alone decides: a renamed volume is still
        // identical, and a different serial is not.
        Assert.Equal(VolumeIdentity.MatchResult.Identical, usb.Compare(usb with { VolumeName = "Renamed" }));
        Assert.Equal(VolumeIdentity.MatchResult.Different, usb.Compare(usb with { SerialNumber = "9999-0000" }));
        // Without a serial on one side, the test expects a renamed volume to count as different.
        Assert.Equal(VolumeIdentity.MatchResult.Different, usb.Compare(usb with { SerialNumber = null, VolumeName = "Renamed" }));
    }

    [Theory]
    [InlineData(1023L, "1,023 bytes")]
    [InlineData(1024L, "1.0 KB")]
    [InlineData(1024L * 1024 - 1, "1.0 MB")]
    [InlineData(150L * 1024 * 1024, "150 MB")]
    public void Sizes_move_to_the_next_unit_at_its_boundary(long bytes, string expected)
    {
        // Fixing the culture makes the group and decimal separators predictable.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // 1023 stays in bytes with a group separator. 1,048,575 bytes is about 1023.999 KB, which
        // rounds up to a whole MB and so moves to the next unit. 150 MB is shown without a
        // decimal.
        Assert.Equal(expected, ByteFormatter.Format(bytes));
    }
}
