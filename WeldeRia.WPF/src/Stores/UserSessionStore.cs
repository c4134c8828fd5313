using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Stores;

/// <summary>
/// Who is working on the computer right now, and how many failed tries the screen allows.
///
/// The signed-in user is not remembered between runs. The failed tries are, in a small file, so a cashier
/// who walks away with the lock screen up cannot start guessing over again after reopening the app.
/// </summary>
public class UserSessionStore
{
    /// <summary>
    /// The user query, read once at start by LoadAsync and on every PIN check.
    /// </summary>
    private readonly UserQuery _users;
    private readonly LicenseStore _licenseStore;
    private readonly string _attemptsPath;

    /// <summary>
    /// Counted once by LoadAsync; until that runs it stays zero, so accounts read as off and every
    /// action is allowed.
    /// </summary>
    private int _activeCashiers;
    /// <summary>
    /// Always the last value passed to SaveAttempts, even when writing the file failed, so the
    /// lockout holds for this run regardless.
    /// </summary>
    private Attempts _attempts;

    /// <summary>Who is working right now, <see langword="null"/> before anyone has signed in.</summary>
    public SignedInUser? Current { get; private set; }

    /// <summary>Whether the store has an owner.</summary>
    public bool HasOwner { get; private set; }

    /// <summary>
    /// Whether the store is using the cashier concept at all. The concept is a Pro feature: on a Free
    /// installation — or with no cashier on this computer — it is off, and nothing asks who is using the app.
    ///
    /// This is the situation a "Free" computer that received a restored database is in, so the sign-in
    /// screen, the refusal and <see cref="Allows"/> all follow it rather than the stored account.
    /// </summary>
    public bool AreUsersOn => UserAccessRules.AreUsersOn(_licenseStore.IsProVersion, _activeCashiers);

    /// <summary>Nothing may use the counter until somebody identifies.</summary>
    public bool IsSignInRequired => AreUsersOn && Current == null;

    /// <summary>
    /// The account an action is made by, for the receipt number — one per account rather than one for the
    /// whole computer.
    ///
    /// <see langword="null"/> when accounts are not in use, or nobody has signed in yet.
    /// </summary>
    public int? ActingUserId => AreUsersOn ? Current?.Id : null;

    /// <summary>Whether there is at least one active cashier to choose from on the sign-in screen.</summary>
    public bool HasCashiers => _activeCashiers > 0;

    public event Action? Changed;

    public UserSessionStore(UserQuery users, LicenseStore licenseStore, DataLayout layout)
    {
        _users = users;
        _licenseStore = licenseStore;

        // Kept beside the data under the layout's root, so the count outlives a restart of the
        // app.
        _attemptsPath = Path.Combine(layout.Root, "sign-in.json");
        // A missing, unreadable or empty file starts from zero failures and no wait.
        _attempts = ReadAttempts();

        // Upgrading or downgrading changes whether the sign-in screen is there and what the menu is
        _licenseStore.LicenseChanged += () => Changed?.Invoke();
    }

    public async Task LoadAsync()
    {
        var snapshot = await _users.GetAsync();
        _activeCashiers = snapshot.ActiveCashiers;
        HasOwner = snapshot.Owner != null;

        // The signed-in user's name and permissions follow what was saved since the sign-in.
        var signedIn = Current is null ? null
            : snapshot.Owner?.Id == Current.Id ? snapshot.Owner
            : snapshot.Cashiers.FirstOrDefault(user => user.Id == Current.Id);
        if (signedIn is not null)
        {
            Current = Current! with { Name = signedIn.Name, Permissions = signedIn.Permissions };
            Changed?.Invoke();
        }
    }

    public bool Allows(UserPermissions needed) =>
        // With accounts off, every action is allowed
        !AreUsersOn || (Current != null && UserAccessRules.Allows(Current.Role, Current.Permissions, needed));

    /// <summary>How much longer the screen is waiting after the failed tries.</summary>
    public TimeSpan WaitLeft
    {
        get
        {
            // Compared in UTC so a change of the clock's time zone neither shortens nor extends
            // the wait.
            var left = _attempts.WaitUntilUtc - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    public async Task<PinCheck> SignInAsync(string pin)
    {
        // Shares the failure count with IdentifyAsync, so wrong PINs typed to approve an action
        // also lead to the lockout.
        var (outcome, user) = await CheckPinAsync(pin);

        if (outcome == PinCheck.Accepted)
        {
            Current = SignedInUser.From(user!);
            Changed?.Invoke();
        }

        return outcome;
    }

    /// <summary>Checks a PIN without signing anybody in — used to confirm an action that needs another user's say-so.</summary>
    public async Task<(PinCheck Outcome, SignedInUser? User)> IdentifyAsync(string pin)
    {
        var (outcome, user) = await CheckPinAsync(pin);
        // The outcome is passed on unchanged; only an accepted PIN carries a user.
        return (outcome, user == null ? null : SignedInUser.From(user));
    }

    /// <summary>
    /// Signs in with the recovered owner once a recovery has put an owner back, and clears the failed tries.
    /// </summary>
    public void SignInRecoveredOwner(Domain.Models.User owner)
    {
        // Clearing the failures first lets the recovered owner in even while a wait is running.
        SaveAttempts(new Attempts(0, DateTime.MinValue));
        Current = SignedInUser.From(owner);
        Changed?.Invoke();
    }

    public void SwitchUser()
    {
        Current = null;
        Changed?.Invoke();
    }

    public void Rename(int userId, string name)
    {
        if (Current?.Id == userId)
        {
            // The record is copied with the new name rather than changed in place, and listeners
            // hear about it only for the signed-in user.
            Current = Current with { Name = name };
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Looks the PIN up, counting the failures and holding off further tries once too many have failed.
    /// </summary>
    private async Task<(PinCheck Outcome, Domain.Models.User? User)> CheckPinAsync(string pin)
    {
        // While waiting, the PIN is never looked up, so a right PIN is refused too until the wait
        // ends.
        if (WaitLeft > TimeSpan.Zero)
            return (PinCheck.MustWait, null);

        var user = await _users.FindByPinAsync(pin);

        if (user != null)
        {
            // A success resets the count completely; failures do not add up across successful
            // sign-ins.
            SaveAttempts(new Attempts(0, DateTime.MinValue));
            return (PinCheck.Accepted, user);
        }

        var failures = _attempts.Failures + 1;
        // The wait is measured from this failure, e.g. a WaitAfter of 30 seconds at the fifth
        // failure blocks tries for the next 30 seconds.
        SaveAttempts(new Attempts(failures, DateTime.UtcNow + SignInThrottle.WaitAfter(failures)));

        // If this failure tipped it over, the wait applies to the very next try
        return (WaitLeft > TimeSpan.Zero ? PinCheck.Locked : PinCheck.Wrong, null);
    }

    private Attempts ReadAttempts()
    {
        try
        {
            if (File.Exists(_attemptsPath))
                return JsonSerializer.Deserialize<Attempts>(File.ReadAllText(_attemptsPath)) ?? new Attempts(0, DateTime.MinValue);
        }
        catch (Exception ex)
        {
            // A corrupt file is logged and treated as no failures rather than stopping the app
            // from starting.
            Serilog.Log.Warning(ex, "Could not read the sign-in attempts");
        }

        return new Attempts(0, DateTime.MinValue);
    }

    private void SaveAttempts(Attempts attempts)
    {
        _attempts = attempts;

        try
        {
            // Written whole or not at all, so a crash mid-write cannot leave a half file that
            // would then read as zero failures.
            AtomicFile.WriteAllText(_attemptsPath, JsonSerializer.Serialize(attempts));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not save the sign-in attempts");
        }
    }

    /// <summary>
    /// DateTime.MinValue means no wait, since it is always before now.
    /// </summary>
    private sealed record Attempts(int Failures, DateTime WaitUntilUtc);
}
