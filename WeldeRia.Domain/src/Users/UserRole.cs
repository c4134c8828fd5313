/*
 * Two user roles with fixed numbers, Owner being the zero default.
 */
namespace WeldeRia.Domain.Users;

public enum UserRole
{
    Owner = 0,
    Cashier = 1,
}
