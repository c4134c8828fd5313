using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;

namespace WeldeRia.Tests.Domain.Users;

public class UserAccessRulesTests
{
    // Job 6: moving between sections checks the signed-in user's permissions.
    [Theory]
    [InlineData(UserRole.Owner, UserPermissions.None, UserPermissions.Settings, true)]
    [InlineData(UserRole.Cashier, UserPermissions.ApplyDiscounts, UserPermissions.ApplyDiscounts, true)]
    [InlineData(UserRole.Cashier, UserPermissions.ApplyDiscounts, UserPermissions.ApplyDiscounts | UserPermissions.ChangePrices, false)]
    public void A_cashier_needs_every_flag_asked_and_the_owner_none(UserRole role, UserPermissions granted,
        UserPermissions needed, bool allowed)
        => Assert.Equal(allowed, UserAccessRules.Allows(role, granted, needed));

    /// <summary>
    /// Users count only on Pro and only with at least one active cashier: Pro with none is off, and
    /// without Pro any number of cashiers is off.
    /// </summary>
    [Theory]
    [InlineData(true, 1, true)]
    [InlineData(true, 0, false)]
    [InlineData(false, 3, false)]
    public void Users_are_in_force_only_on_Pro_with_an_active_cashier(bool isPro, int cashiers, bool on)
        => Assert.Equal(on, UserAccessRules.AreUsersOn(isPro, cashiers));

    /// <summary>
    /// OR-ing every option's flag must give All, so a flag added to UserPermissions with no option
    /// on the settings screen fails here.
    /// </summary>
    [Fact]
    public void Every_permission_has_a_choice_on_the_settings_screen()
        => Assert.Equal(UserPermissions.All, UserPermissionCatalog.Groups.SelectMany(group => group.Options)
            .Aggregate(UserPermissions.None, (all, option) => all | option.Permission));

    [Fact]
    public void The_user_filter_lists_the_owner_first_then_cashiers_by_name_then_those_deactivated()
    {
        User Person(int id, string name, UserRole role, bool active)
            => new() { Id = id, Name = name, Role = role, PinHash = "", IsActive = active };
        var directory = new UserDirectory(
        [
            Person(1, "beto", UserRole.Cashier, true), Person(2, "Zoe", UserRole.Owner, true),
            Person(3, "Ana", UserRole.Cashier, true), Person(4, "Carla", UserRole.Cashier, false),
        ]);

        // The null entry leads, then the owner (2) whatever their name, then the active cashiers
        // by name (Ana 3, beto 1), and the deactivated Carla (4) last.
        Assert.Equal([null, 2, 3, 1, 4], directory.FilterOptions().Select(option => option.UserId));
        // An id with no user describes as Nobody rather than throwing.
        Assert.Equal(UserDirectory.Nobody, directory.Describe(99));
    }
}
