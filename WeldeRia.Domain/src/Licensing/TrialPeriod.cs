namespace WeldeRia.Domain.Licensing;

/// <summary>
/// Pure immutable calculation result (no file IO, no timers). The caller persists the anchor and the
/// high-water; this type only computes. CC-P0B-2.
/// </summary>
public readonly record struct TrialEvaluation(
    LicenseState State,
    int DaysRemaining,
    DateTime HighWaterUtc);

/// <summary>
/// The 90-day trial rule expressed as pure functions (CC-P0B-2), so the schedule can be tested in
/// isolation and every call site shares the one rule:
///   - effective now  = max(UTC now, stored LastSeenUtc) — a backwards clock jump can only make time pass,
///     never undo it;
///   - DaysRemaining  = 90 − floor((effective now − StartedUtc)/day), clamped to 0..90; 0 means expired;
///   - hasValidLicense → Pro; tampered anchor → TrialExpired while unlicensed.
/// </summary>
public static class TrialPeriod
{
    /// <summary>The fixed trial length.</summary>
    public const int TrialLengthDays = 90;

    /// <summary>The pure trial calculation.</summary>
    public static TrialEvaluation Evaluate(TrialAnchor anchor, bool hasValidLicense, DateTime nowUtc)
    {
        // If the clock is set back, LastSeenUtc is used instead. For example, if the stored
        // last-seen is day 40 and the clock now reads day 35, day 40 is used.
        var effectiveNow = nowUtc > anchor.LastSeenUtc ? nowUtc : anchor.LastSeenUtc;

        if (hasValidLicense)
            return new TrialEvaluation(LicenseState.Pro, 0, effectiveNow);

        if (anchor.Tampered)
            return new TrialEvaluation(LicenseState.TrialExpired, 0, effectiveNow);

        // Never count beyond "now": a forward-jumped LastSeenUtc or StartedUtc must not make the trial
        // appear to have started in its own too-far future (ghost days / ghost reminder thresholds).
        var startedForCalc = anchor.StartedUtc <= effectiveNow ? anchor.StartedUtc : effectiveNow;
        // Floor counts only whole elapsed days. After 89.9 days, daysUsed is 89 and 1 day remains.
        // daysUsed is never negative because startedForCalc is never after effectiveNow.
        var daysUsed = (int)Math.Floor((effectiveNow - startedForCalc).TotalDays);
        // The lower bound turns overuse into 0. For example, 120 days used gives -30, which clamps
        // to 0.
        var remaining = Math.Clamp(TrialLengthDays - daysUsed, 0, TrialLengthDays);
        var state = remaining > 0 ? LicenseState.Trial : LicenseState.TrialExpired;
        return new TrialEvaluation(state, remaining, effectiveNow);
    }

    /// <summary>
    /// The reminder threshold now due, or null when nothing is due: the smallest configured threshold that
    /// is &gt;= remaining (remaining 30..16 all resolve to 30), provided it is below the last announced
    /// threshold (lastAnnouncedThreshold). Multiple newly crossed thresholds resolve to ONE reminder, and an
    /// expired trial (remaining &lt;= 0) gets none.
    /// </summary>
    public static int? ResolveDueReminder(int daysRemaining, int lastAnnouncedThreshold)
    {
        // Covers an expired trial, where Evaluate reports 0 remaining.
        if (daysRemaining <= 0)
            return null;

        int? furthest = null;
        foreach (var threshold in ReminderThresholds)
        {
            // The thresholds are descending, so the last match is the smallest threshold that is
            // still >= remaining. For example, remaining 5 matches 30, 15 and 7, leaving 7.
            if (daysRemaining <= threshold)
                furthest = threshold;
        }

        // More than 30 days remain, so no threshold has been reached yet.
        if (furthest is null)
            return null;

        // A non-positive stored threshold means nothing has been announced yet.
        var last = lastAnnouncedThreshold > 0 ? lastAnnouncedThreshold : int.MaxValue;
        // Only a threshold below the last announced one is due. If 15 was announced, remaining 5
        // gives 7, but remaining 12 gives 15, which is not below 15, so nothing is due.
        return furthest.Value < last ? furthest : null;
    }

    /// <summary>The configured reminder thresholds, evaluated descending (CC-P0B-2).</summary>
    public static readonly IReadOnlyList<int> ReminderThresholds = [30, 15, 7, 3, 1];
}
