using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.Stores;

/// <summary>
/// What the application remembers about the signed-in user.
/// </summary>
/// <param name="Id">Primary key of the user row.</param>
/// <param name="Name">Display name of the user.</param>
/// <param name="Role">Role of the user.</param>
/// <param name="Permissions">Permissions of the user.</param>
public sealed record SignedInUser(int Id, string Name, UserRole Role, UserPermissions Permissions)
{
    /// <summary>Copies the fields another layer carries about the same user.</summary>
    public static SignedInUser From(User user) => new(user.Id, user.Name, user.Role, user.Permissions);

    /// <summary>
    /// Only the Owner role counts; the permissions are not consulted.
    /// </summary>
    public bool IsOwner => Role == UserRole.Owner;
}
