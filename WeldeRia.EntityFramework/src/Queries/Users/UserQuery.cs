/*
 * Each public method runs on a thread-pool task with its own short-lived context from the factory,
 * and reads or changes the user rows and the single shared-credentials row. Every PIN is turned
 * into a fingerprint with the salt kept on that credentials row, so a PIN only matches while that
 * salt stays the same. Only CreateOwnerAsync creates the credentials row, through AccessOf.
 * AddCashierAsync, ReplaceRecoveryKeyAsync, the update methods and ResetOwnerAccessAsync require
 * that row and throw from Single until an owner has been created.
 */
using Microsoft.EntityFrameworkCore;

using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;

namespace WeldeRia.EntityFramework.Queries.Users;

/// <summary>
/// Reads and changes who can use the system: the owner, the cashiers and the shared
/// credentials row. PINs are stored as fingerprints salted with the shared salt.
/// </summary>
public class UserQuery
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    public UserQuery(IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // One context: the reads share a database, so they are one snapshot.
    public Task<UsersSnapshot> GetAsync() => Task.Run(() =>
    {
        // With no owner created yet, Owner and Access both come back null and Cashiers is empty.
        using var context = _contextFactory.CreateDbContext();

        var users = context.Users
            .AsNoTracking()
            .OrderBy(user => user.Id)
            .ToList();

        return new UsersSnapshot(
            Owner: users.FirstOrDefault(user => user.Role == UserRole.Owner),
            Cashiers: users.Where(user => user.Role == UserRole.Cashier).ToList(),
            Access: context.UserAccess.AsNoTracking().SingleOrDefault());
    });

    public Task CreateOwnerAsync(string name, string pin, string recoveryKey, DateTime nowUtc) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();
        // The owner check, the new credentials row and the owner are saved together; if anything
        // throws before Commit, disposing the transaction leaves nothing behind.
        using var transaction = context.Database.BeginTransaction();

        if (context.Users.Any(user => user.Role == UserRole.Owner))
        {
            throw new InvalidOperationException("There is already an owner.");
        }

        // The salt is read here, before the owner's PIN is hashed, so a first-time row and the PIN
        // hashed with its fresh salt go out in the same SaveChanges.
        var access = AccessOf(context);
        access.RecoveryKeyHash = RecoveryKey.Hash(recoveryKey);
        access.RecoveryKeyCreatedUtc = nowUtc;

        context.Users.Add(new User
        {
            Name = UserNames.Clean(name),
            Role = UserRole.Owner,
            PinHash = PinRules.Hash(pin, access.PinSalt),
            Permissions = UserPermissions.None,
            IsActive = true,
            CreatedUtc = nowUtc,
        });

        context.SaveChanges();
        transaction.Commit();
    });

    public Task<User?> FindByPinAsync(string pin) => Task.Run<User?>(() =>
    {
        // A malformed PIN returns null without opening a context.
        if (!PinRules.IsWellFormed(pin))
        {
            return null!;
        }

        using var context = _contextFactory.CreateDbContext();

        var access = context.UserAccess.AsNoTracking().SingleOrDefault();

        // Without the credentials row there is no salt, so no stored fingerprint can match.
        if (access is null)
        {
            return null!;
        }

        var hash = PinRules.Hash(pin, access.PinSalt);

        // Only active users match, so a deactivated cashier's PIN no longer signs in.
        return context.Users.AsNoTracking().FirstOrDefault(user => user.IsActive && user.PinHash == hash)!;
    });

    // Is this PIN spoken for by someone still able to sign in?
    public Task<bool> IsPinTakenAsync(string pin, int? exceptUserId = null) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var access = context.UserAccess.AsNoTracking().SingleOrDefault();

        if (access is null)
        {
            return false;
        }

        var hash = PinRules.Hash(pin, access.PinSalt);

        // Passing the user being edited, say 7, keeps their own current PIN from counting as
        // taken; with null, only id 0 is excluded.
        return context.Users.Any(user => user.IsActive && user.PinHash == hash && user.Id != (exceptUserId ?? 0));
    });

    // The taken fingerprints are read once; every check afterwards is a hash and a set lookup.
    public Task<Func<string, bool>> GetPinTakenCheckAsync(int? exceptUserId = null) => Task.Run<Func<string, bool>>(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var access = context.UserAccess.AsNoTracking().SingleOrDefault();

        if (access is null)
        {
            return _ => false;
        }

        // The set is fixed at read time: users added or deactivated later are not reflected in the
        // returned check.
        var taken = context.Users
            .Where(user => user.IsActive && user.Id != (exceptUserId ?? 0))
            .Select(user => user.PinHash)
            .ToHashSet();

        var salt = access.PinSalt;

        // The salt is captured, so each call hashes the typed PIN the same way the stored
        // fingerprints were made.
        return pin => taken.Contains(PinRules.Hash(pin, salt));
    });

    public Task<string?> NameTakenByAsync(string name, int? exceptUserId = null) => Task.Run(() =>
    {
        // Compared in memory by UserNames.AreSame, not by the database's own comparison.
        using var context = _contextFactory.CreateDbContext();

        // AsEnumerable moves the comparison into memory, so every active name other than the
        // excluded user's is loaded.
        return context.Users
            .AsNoTracking()
            .Where(user => user.IsActive && user.Id != (exceptUserId ?? 0))
            .Select(user => user.Name)
            .AsEnumerable()
            .FirstOrDefault(existing => UserNames.AreSame(existing, name));
    });

    public Task<int> AddCashierAsync(string name, string pin, UserPermissions permissions, DateTime nowUtc) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        // Single throws if the credentials row is missing, so this needs the owner to exist first.
        var access = context.UserAccess.Single();

        var cashier = new User
        {
            Name = UserNames.Clean(name),
            Role = UserRole.Cashier,
            PinHash = PinRules.Hash(pin, access.PinSalt),

            // Only the defined permission bits are stored.
            Permissions = permissions & UserPermissions.All,
            IsActive = true,
            CreatedUtc = nowUtc,
        };

        context.Users.Add(cashier);
        context.SaveChanges();

        // The id is filled in by SaveChanges.
        return cashier.Id;
    });

    // A null pin keeps the cashier's own.
    public Task UpdateCashierAsync(int id, string name, string? newPin, UserPermissions permissions) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        // The role filter makes an owner's id or an unknown id throw, so the owner cannot be
        // changed or deactivated through the cashier methods.
        var cashier = context.Users.Single(user => user.Id == id && user.Role == UserRole.Cashier);

        cashier.Name = UserNames.Clean(name);
        cashier.Permissions = permissions & UserPermissions.All;

        if (newPin is not null)
        {
            // The salt is read only when the PIN actually changes.
            cashier.PinHash = PinRules.Hash(newPin, context.UserAccess.Single().PinSalt);
        }

        context.SaveChanges();
    });

    public Task DeactivateAsync(int id, DateTime nowUtc) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var cashier = context.Users.Single(user => user.Id == id && user.Role == UserRole.Cashier);
        // The row is kept, but every lookup here skips inactive users, which frees this cashier's
        // PIN and name for reuse.
        cashier.IsActive = false;
        cashier.DeactivatedUtc = nowUtc;

        context.SaveChanges();
    });

    public Task UpdateOwnerAsync(string name, string? newPin, string recoveryWhatsApp) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var owner = context.Users.Single(user => user.Role == UserRole.Owner);
        var access = context.UserAccess.Single();

        owner.Name = UserNames.Clean(name);

        if (newPin is not null)
        {
            // Hashed by the same rule as signup.
            owner.PinHash = PinRules.Hash(newPin, access.PinSalt);
        }

        // A blank or whitespace-only number is stored as null; anything else is stored trimmed.
        access.RecoveryWhatsApp = string.IsNullOrWhiteSpace(recoveryWhatsApp)
            ? null
            : recoveryWhatsApp.Trim();

        context.SaveChanges();
    });

    public Task ReplaceRecoveryKeyAsync(string recoveryKey, DateTime nowUtc) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var access = context.UserAccess.Single();

        // Overwriting the hash means the previous key no longer passes RecoveryKeyMatchesAsync.
        access.RecoveryKeyHash = RecoveryKey.Hash(recoveryKey);
        access.RecoveryKeyCreatedUtc = nowUtc;

        context.SaveChanges();
    });

    public Task<User> ResetOwnerAccessAsync(string newPin, string recoveryKey, DateTime nowUtc) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        var owner = context.Users.Single(user => user.Role == UserRole.Owner);
        var access = context.UserAccess.Single();

        // The new PIN and the replacement recovery key are saved in the same SaveChanges.
        owner.PinHash = PinRules.Hash(newPin, access.PinSalt);
        access.RecoveryKeyHash = RecoveryKey.Hash(recoveryKey);
        access.RecoveryKeyCreatedUtc = nowUtc;

        context.SaveChanges();
        // The owner is returned with its new PIN hash as saved.
        return owner;
    });

    public Task<bool> RecoveryKeyMatchesAsync(string typed) => Task.Run(() =>
    {
        using var context = _contextFactory.CreateDbContext();

        // Null when there is no credentials row or no key set, and then the answer is false
        // without calling Matches.
        var hash = context.UserAccess.AsNoTracking().SingleOrDefault()?.RecoveryKeyHash;

        return hash is not null && RecoveryKey.Matches(hash, typed);
    });

    // The one row of shared credentials, made if it is not there yet.
    private static UserAccess AccessOf(ZenravanDbContext context)
    {
        // Read with tracking, so changes the caller makes to the returned row are saved by its
        // SaveChanges.
        var access = context.UserAccess.SingleOrDefault();

        if (access is null)
        {
            access = new UserAccess
            {
                Id = 1,
                PinSalt = PinRules.NewSalt(),
            };

            context.UserAccess.Add(access);
        }

        return access;
    }
}
