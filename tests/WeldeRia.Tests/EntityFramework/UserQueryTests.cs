/*
 * Runs one UserQuery over a fresh TestDb through the user lifecycle: the empty state, creating the
 * single owner with a recovery key, adding a cashier, PIN and name lookups, deactivation, and the
 * owner reset. Every step shares that one database, so each assertion depends on the ones before
 * it.
 */
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework.Queries.Users;

namespace WeldeRia.Tests.EntityFramework;

public class UserQueryTests
{
    [Fact]
    public async Task The_owner_and_a_cashier_sign_in_by_pin_until_deactivated_and_the_recovery_key_resets_the_owner()
    {
        using var db = new TestDb();
        var query = new UserQuery(db);
        var before = await query.GetAsync();
        Assert.Equal((null, null), (before.Owner, before.Access));
        Assert.Null(await query.FindByPinAsync("1234"));

        var key = RecoveryKey.Generate();
        // The padded name is stored trimmed with inner spaces collapsed, as the later PIN lookup
        // shows.
        await query.CreateOwnerAsync("  Rosa   Pérez ", "1234", key, DateTime.UtcNow);
        // A second owner is refused even with a fresh PIN.
        await Assert.ThrowsAsync<InvalidOperationException>(() => query.CreateOwnerAsync("Otra", "9999", key, DateTime.UtcNow));
        var luis = await query.AddCashierAsync("Luis", "5678", UserPermissions.All, DateTime.UtcNow);

        Assert.Equal("Rosa Pérez", (await query.FindByPinAsync("1234"))!.Name);
        // Passing luis leaves his own record out of the check.
        Assert.Equal((true, false), (await query.IsPinTakenAsync("5678"), await query.IsPinTakenAsync("5678", luis)));
        // The match ignores case and returns the stored spelling.
        Assert.Equal("Luis", await query.NameTakenByAsync("LUIS"));

        await query.DeactivateAsync(luis, DateTime.UtcNow);
        Assert.Null(await query.FindByPinAsync("5678"));
        // The check built by GetPinTakenCheckAsync also skips deactivated users.
        Assert.False((await query.GetPinTakenCheckAsync())("5678"));
        Assert.Equal(0, (await query.GetAsync()).ActiveCashiers);

        Assert.False(await query.RecoveryKeyMatchesAsync(RecoveryKey.Generate()));
        Assert.True(await query.RecoveryKeyMatchesAsync(key));
        // The reset replaces both the PIN and the recovery key, so the old key stops matching.
        await query.ResetOwnerAccessAsync("4321", RecoveryKey.Generate(), DateTime.UtcNow);
        Assert.Equal(("Rosa Pérez", false), ((await query.FindByPinAsync("4321"))!.Name, await query.RecoveryKeyMatchesAsync(key)));
    }
}
