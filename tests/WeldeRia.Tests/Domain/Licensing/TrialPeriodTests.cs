/*
 * Checks the trial rules. TrialPeriod.Evaluate turns a TrialAnchor, a licensed flag and the
 * current time into a state, the days left and a high-water time. ResolveDueReminder picks a
 * reminder threshold, and LicenseAnchors.Reconcile merges anchors read from several stores.
 */
using WeldeRia.Domain.Licensing;

namespace WeldeRia.Tests.Domain.Licensing;

public class TrialPeriodTests
{
    static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Job 7: the trial counts whole days from its start, and a clock set back cannot give days back.
    [Theory]
    [InlineData(0, 0, 89.9, false, false, LicenseState.Trial, 1)]
    [InlineData(0, 0, 90, false, false, LicenseState.TrialExpired, 0)]
    [InlineData(0, 40, 35, false, false, LicenseState.Trial, 50)]
    [InlineData(5, 0, 2, false, false, LicenseState.Trial, 90)]
    [InlineData(0, 0, 10, false, true, LicenseState.TrialExpired, 0)]
    [InlineData(0, 0, 120, true, false, LicenseState.Pro, 0)]
    public void Trial_days_remaining(double startDay, double lastSeenDay, double nowDay, bool licensed, bool tampered,
        LicenseState state, int remaining)
    {
        // At 89.9 days one day remains, and at 90 none. A now of day 35 behind a last-seen day of
        // 40 counts from day 40, which leaves 50. A now before the start leaves all 90 days. A
        // tampered anchor is expired, and a licence gives Pro.
        var anchor = new TrialAnchor(Start.AddDays(startDay), Start.AddDays(lastSeenDay), 0, tampered);
        var now = Start.AddDays(nowDay);

        var evaluation = TrialPeriod.Evaluate(anchor, licensed, now);

        Assert.Equal((state, remaining), (evaluation.State, evaluation.DaysRemaining));
        // The high-water mark is the later of now and the last-seen time, so a clock set back
        // cannot lower it.
        Assert.Equal(now > anchor.LastSeenUtc ? now : anchor.LastSeenUtc, evaluation.HighWaterUtc);
    }

    /// <summary>
    /// Thresholds of 30 and 7 show here: 5 days left with 15 announced still owes 7, and 12 left
    /// with 15 announced owes nothing.
    /// </summary>
    [Theory]
    [InlineData(40, 0, null)]
    [InlineData(30, 0, 30)]
    [InlineData(5, 0, 7)]
    [InlineData(5, 15, 7)]
    [InlineData(12, 15, null)]
    [InlineData(0, 0, null)]
    public void One_reminder_for_the_smallest_threshold_newly_reached(int remaining, int lastAnnounced, int? due)
        => Assert.Equal(due, TrialPeriod.ResolveDueReminder(remaining, lastAnnounced));

    [Fact]
    public void Reconciling_the_stores_keeps_the_earliest_start_and_a_wiped_store_cannot_restart_the_trial()
    {
        TrialAnchor[] stores =
        [
            new(Start.AddDays(10), Start.AddDays(20), 15, false),
            new(Start, Start.AddDays(12), 30, false),
        ];

        // The earliest start, the latest last-seen time and the larger third value win. With no
        // anchors, a second argument of 2 gives a tampered anchor and 0 gives null.
        Assert.Equal(new TrialAnchor(Start, Start.AddDays(20), 30, false), LicenseAnchors.Reconcile(stores, 1));
        Assert.True(LicenseAnchors.Reconcile([], 2)!.Value.Tampered);
        Assert.Null(LicenseAnchors.Reconcile([], 0));
    }
}
