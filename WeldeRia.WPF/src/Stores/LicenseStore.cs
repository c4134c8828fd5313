using System;
using Serilog;
using WeldeRia.Domain.Licensing;
using WeldeRia.WPF.Services.Licensing;

namespace WeldeRia.WPF.Stores;

/// <summary>
/// Answers "is this installation Pro?" for the whole application: reads the trial
/// anchor and any installed licence token once, keeps the computed state, and notifies
/// on change so UI can react live.
/// </summary>
public class LicenseStore
{
    /// <summary>
    /// The only path by which anchor and token reach storage; each Write passes both, so neither is
    /// lost when the other changes.
    /// </summary>
    private readonly LicenseAnchorStore _anchors;
    /// <summary>
    /// The in-memory anchor is authoritative; each change is written back right away.
    /// </summary>
    private TrialAnchor _anchor;
    /// <summary>
    /// Kept as given even when it no longer verifies; TrialPeriod only learns whether a token is
    /// present.
    /// </summary>
    private string? _licenseToken;

    /// <summary>True while a licence is accepted or the trial still runs — i.e. no paywall.</summary>
    public bool IsProVersion => State is LicenseState.Pro or LicenseState.Trial;

    public LicenseState State { get; private set; }

    public int TrialDaysRemaining { get; private set; }

    public bool IsTrialActive => State == LicenseState.Trial;

    public bool IsTrialExpired => State == LicenseState.TrialExpired;

    /// <summary>True when the buy-Pro affordances should be offered (everything but Pro).</summary>
    public bool CanBuyPro => State != LicenseState.Pro;

    /// <summary>
    /// The licence id carried by the installed token, or <see langword="null" /> unless
    /// this installation is licensed.
    /// </summary>
    public int? LicenseId => State == LicenseState.Pro ? LicenseIdOf(_licenseToken) : null;

    /// <summary>True when this launch sealed a fresh trial anchor.</summary>
    public bool TrialJustStarted { get; private set; }

    /// <summary>Raised when licence state changes.</summary>
    public event Action? LicenseChanged;

    public LicenseStore(LicenseAnchorStore anchors)
    {
        _anchors = anchors;

        var read = _anchors.Read();
        // A token left on disk counts only when it verifies; TrialPeriod is told of its presence alone.
        _licenseToken = read.HasValidLicense ? read.LicenseToken : null;

        // The 90 in the log message is literal; the actual trial length is decided by TrialPeriod.
        if (!read.Anchor.HasValue) // First launch ever: seal a fresh anchor (this is the start of the trial)
        {
            var now = DateTime.UtcNow;
            _anchor = new TrialAnchor(now, now, 0, false);
            TrialJustStarted = true;
            _anchors.Write(_anchor, _licenseToken);
            Log.Information("Sealed a new {Days}-day trial", 90);
        }
        else
        {
            _anchor = read.Anchor.Value;

            // Write the reconciled anchor back once when the stored copies needed repair.
            if (read.NeedsRepair)
            {
                _anchors.Write(_anchor, _licenseToken);
                Log.Information("Synchronized licence anchor copies from the reconciled state");
            }
        }

        // No notification from the constructor: no subscriber can exist yet.
        Evaluate(notify: false);
        Log.Information("Licence state is {State} with {Days} trial days remaining", State, TrialDaysRemaining);
    }

    /// <summary>Re-evaluates state (the date may have ticked past a boundary) and notifies if it changed.</summary>
    public void Refresh() => Evaluate(notify: true);

    /// <summary>
    /// Verifies and installs an offline licence token, unlocking Pro on success. A token
    /// that does not verify leaves the current state untouched.
    /// </summary>
    public LicenseVerificationOutcome Activate(string token)
    {
        // A refused token returns before any field or storage changes, so a bad token never
        // demotes a working licence.
        var outcome = LicenseTokenVerifier.Verify(
            token,
            MachineFingerprint.Current,
            DateTimeOffset.UtcNow,
            maxPhase: LicenseBindingPhase.ExpirySemantics).Outcome;

        if (outcome != LicenseVerificationOutcome.Valid)
        {
            Log.Information("Refused a licence token: {Outcome}", outcome);
            return outcome;
        }

        _licenseToken = token;
        _anchors.Write(_anchor, _licenseToken);
        // The event is raised unconditionally below, even if the state was already Licensed.
        Evaluate(notify: false);
        LicenseChanged?.Invoke();
        Log.Information("Licence accepted; this installation is now Pro");

        return outcome;
    }

    /// <summary>
    /// The trial-ending reminder to show, once per new threshold crossed. Returns
    /// <see langword="null" /> outside the trial or when the current threshold was
    /// already announced.
    /// </summary>
    public int? ConsumeDueReminder()
    {
        if (State != LicenseState.Trial)
        {
            return null;
        }

        // The anchor keeps the last threshold announced, so a reminder is not repeated across
        // restarts.
        var due = TrialPeriod.ResolveDueReminder(TrialDaysRemaining, _anchor.LastReminderThreshold);
        if (due is null)
        {
            return null;
        }

        // Persisted before returning, so a crash after the call cannot announce the same threshold
        // twice.
        _anchor = _anchor with { LastReminderThreshold = due.Value };
        _anchors.Write(_anchor, _licenseToken);

        return due;
    }

    /// <summary>
    /// Re-verifies on every read against the current time and fingerprint, so the id can turn null
    /// while State still says Licensed.
    /// </summary>
    private static int? LicenseIdOf(string? token) => token is null
        ? null
        : LicenseTokenVerifier.Verify(
            token,
            MachineFingerprint.Current,
            DateTimeOffset.UtcNow,
            maxPhase: LicenseBindingPhase.ExpirySemantics).Claims?.LicenseId;

    private void Evaluate(bool notify)
    {
        var previous = State;
        var previousDays = TrialDaysRemaining;

        // Only the token's presence is passed; its validity was checked when it was installed.
        var result = TrialPeriod.Evaluate(_anchor, _licenseToken is not null, DateTime.UtcNow);
        State = result.State;
        TrialDaysRemaining = result.DaysRemaining;
        PersistHighWaterMark(result.HighWaterUtc);

        // A change in days alone also notifies, so countdown text stays current.
        if (notify && (State != previous || TrialDaysRemaining != previousDays))
        {
            LicenseChanged?.Invoke();
        }
    }

    /// <summary>
    /// Records a newly advanced high-water mark so the clock-rollback baseline survives
    /// restarts, but only ever when the date genuinely moved forward — never to rewrite a
    /// detected rollback away (<see cref="TrialAnchor.Tampered" />).
    /// </summary>
    private void PersistHighWaterMark(DateTime highWaterUtc)
    {
        // Compared by date, so at most one write per day; a tampered anchor keeps its baseline
        // frozen.
        if (_anchor.Tampered || highWaterUtc.Date <= _anchor.LastSeenUtc.Date)
        {
            return;
        }

        _anchor = _anchor with { LastSeenUtc = highWaterUtc };
        _anchors.Write(_anchor, _licenseToken);
    }
}
