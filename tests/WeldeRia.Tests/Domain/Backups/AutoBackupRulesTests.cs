/*
 * Tests the rules for automatic backup copies: when a copy falls due, whether it runs, which
 * stored intervals are accepted, how daily copies are named, recognised and pruned, when a day
 * without a copy counts as overdue, and how the restore warning shows the copy's date. Every case
 * uses clock times on one fixed day. With a session start of 10:00 and two hours, a last copy at
 * 09:00 still gives 12:00, so the base is the later of the last copy and the session start.
 */
using WeldeRia.Domain.Backups;
using WeldeRia.Domain.Text;

namespace WeldeRia.Tests.Domain.Backups;

public class AutoBackupRulesTests
{
    /// <summary>
    /// Parses a clock time on a fixed date, so each case lists only times.
    /// </summary>
    static DateTime At(string time) => DateTime.Parse("2026-03-10 " + time);

    // Job 14: the automatic copy falls due an interval after the last copy or the session start,
    // and a postponement only delays it.
    [Theory]
    [InlineData(null, null, "12:00")]
    [InlineData("11:00", null, "13:00")]
    [InlineData("09:00", null, "12:00")]
    [InlineData("11:00", "13:30", "13:30")]
    [InlineData("11:00", "12:30", "13:00")]
    public void The_copy_falls_due_an_interval_after_the_last_copy_or_the_session_start(string? lastCopy,
        string? postponed, string due)
        => Assert.Equal(At(due), AutoBackupRules.DueUtc(lastCopy is null ? null : At(lastCopy), At("10:00"),
            TimeSpan.FromHours(2), postponed is null ? null : At(postponed)));

    /// <summary>
    /// Only the second case differs from the first in time alone: due at 12:00 and now 11:59 gives
    /// false. Each other case turns off one condition: no changes, an interval of OnClosingOnly, or
    /// automatic copies disabled.
    /// </summary>
    [Theory]
    [InlineData(true, 2, true, "12:00", true)]
    [InlineData(true, 2, true, "11:59", false)]
    [InlineData(true, 2, false, "12:00", false)]
    [InlineData(true, AutoBackupRules.OnClosingOnly, true, "12:00", false)]
    [InlineData(false, 2, true, "12:00", false)]
    public void A_copy_runs_when_due_enabled_timed_and_with_changes(bool enabled, int hours, bool changes, string now, bool due)
        => Assert.Equal(due, AutoBackupRules.IsDue(enabled, hours, changes, At(now), At("12:00")));

    /// <summary>
    /// A stored 3 is replaced by DefaultIntervalHours, while OnClosingOnly passes through
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(3, AutoBackupRules.DefaultIntervalHours)]
    [InlineData(AutoBackupRules.OnClosingOnly, AutoBackupRules.OnClosingOnly)]
    public void An_unknown_interval_falls_back_to_the_default(int stored, int used)
        => Assert.Equal(used, AutoBackupRules.NormalizeInterval(stored));

    [Fact]
    public void A_day_keeps_one_copy_and_copies_older_than_fourteen_days_go()
    {
        var today = At("18:00");
        // The name depends only on the date: 18:00 here and midnight in the check below give the
        // same name.
        var name = AutoBackupRules.FileName(today, DateTimeDisplay.Default);
        (string, DateTime)[] copies =
        [
            (name, today),
            (AutoBackupRules.FileName(today.AddDays(-13), DateTimeDisplay.Default), today.AddDays(-13).Date),
            ("old", today.AddDays(-14).Date.AddHours(23)),
        ];

        Assert.Equal(name, AutoBackupRules.FileName(today.Date, DateTimeDisplay.Default));
        // Generated names are recognised, but a name the user chose is not.
        Assert.True(AutoBackupRules.IsAutomaticCopy(name));
        Assert.False(AutoBackupRules.IsAutomaticCopy("Mi copia.zip"));
        // The copy thirteen days back stays, while one at 23:00 fourteen days back is deleted, and
        // today's copy stays.
        Assert.Equal(["old"], AutoBackupRules.ToDelete(copies, today));
    }

    /// <summary>
    /// Now is 08:00 on the 10th. With no copy, tracking since 08:00 the day before is overdue, but
    /// tracking since 09:00 is not. A copy at 09:00 the day before also keeps it from being
    /// overdue, even though tracking began days earlier.
    /// </summary>
    [Theory]
    [InlineData(null, "2026-03-09 08:00", true)]
    [InlineData(null, "2026-03-09 09:00", false)]
    [InlineData("2026-03-09 09:00", "2026-03-01 08:00", false)]
    public void A_day_without_a_copy_is_overdue(string? lastCopy, string trackingSince, bool overdue)
        => Assert.Equal(overdue, AutoBackupRules.IsOverdue(true, true, lastCopy is null ? null : DateTime.Parse(lastCopy),
            DateTime.Parse(trackingSince), At("08:00")));

    [Fact]
    public void The_restore_warning_names_the_copy_date_in_the_chosen_style()
    {
        // With the year-month-day style, both the title and the message carry the date as
        // 2026-03-09.
        var display = new DateTimeDisplay(DateStyle.YearMonthDay, TimeStyle.Hours24);

        Assert.Contains("2026-03-09", RestoreConfirmation.Title(new DateTime(2026, 3, 9), display));
        Assert.Contains("2026-03-09", RestoreConfirmation.Message(new DateTime(2026, 3, 9), display));
    }
}
