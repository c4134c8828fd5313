namespace WeldeRia.Domain.Licensing;

/// <summary>
/// The trial's supplemental timestamps, serialised into every protected local-state store (CC-P0B-2).
/// Value type with init-only contents: any read returns a copy, so a caller can never mutate the values a
/// store holds in memory and then persist them by accident.
/// </summary>
public readonly record struct TrialAnchor(
    DateTime StartedUtc,
    DateTime LastSeenUtc,
    int LastReminderThreshold,
    bool Tampered);

/// <summary>
/// Cross-store reconciliation for the trial anchors (CC-P0B-2). Every store carries its own anchor; the
/// effective anchor is derived from ALL of them on every evaluation, so wiping any single store can never
/// restart the trial: deleting one store leaves the others intact and the merge recovers (CC-SEC-8).
/// </summary>
public static class LicenseAnchors
{
    /// <summary>
    /// null = no valid store AND no store present at all (a genuine first run: mint new trial state).
    /// valid.Count &gt; 0 → the conservative merge of the valid stores' values (earliest start, latest
    /// last-seen, highest reminder threshold).
    /// valid.Count == 0 with unreadableCount &gt; 0 → every store present failed validation: recover a
    /// Tampered anchor rather than restart the trial.
    /// </summary>
    public static TrialAnchor? Reconcile(IReadOnlyCollection<TrialAnchor> valid, int unreadableCount)
    {
        ArgumentNullException.ThrowIfNull(valid);

        // The earliest start and latest last-seen win, so editing one store to a later start or an
        // earlier last-seen cannot lengthen the trial while another store keeps the true values.
        // For example, starts of day 0 and day 10 merge to day 0.
        if (valid.Count > 0)
        {
            return new TrialAnchor(
                StartedUtc: valid.Min(a => a.StartedUtc),
                LastSeenUtc: valid.Max(a => a.LastSeenUtc),
                LastReminderThreshold: valid.Max(a => a.LastReminderThreshold),
                Tampered: false);
        }

        // The timestamps stay default. TrialPeriod.Evaluate returns TrialExpired for a tampered
        // anchor before reading them, so they never reach the day count.
        if (unreadableCount > 0)
            return new TrialAnchor(default, default, 0, Tampered: true);

        // Reached only when no store exists at all, valid or unreadable.
        return null;
    }
}
