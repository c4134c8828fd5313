/*
 * A staff user with a role, permissions, a hashed PIN, and an active flag with creation and
 * deactivation times.
 */
using WeldeRia.Domain.Users;

namespace WeldeRia.Domain.Models;

public class User
{
    public int Id { get; set; }
    public required string Name { get; set; }
    public UserRole Role { get; set; }
    public required string PinHash { get; set; }
    public UserPermissions Permissions { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? DeactivatedUtc { get; set; }
}
