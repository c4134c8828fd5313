using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;

namespace WeldeRia.EntityFramework.Queries.Users;

/// <summary>
/// Everything about the people who use the app: the owner, the cashiers, and the shared
/// credentials. One object so the Users panel reads it all at once.
/// </summary>
public sealed record UsersSnapshot(
    User? Owner,
    IReadOnlyList<User> Cashiers,
    UserAccess? Access)
{
    /// <summary>
    /// Counts only cashiers still able to sign in; deactivated ones stay in the list but are not
    /// counted here.
    /// </summary>
    public int ActiveCashiers => Cashiers.Count(cashier => cashier.IsActive);
}
