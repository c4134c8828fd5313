using System;
using WeldeRia.Domain.Customers;

namespace WeldeRia.Domain.Users;

/// <summary>
/// Rules for the word a person signs in with: who uses the POS, the cash register, and the audit trail
/// recorded under each user's name. Text, not a database shape - the people themselves are
/// <see cref="Models.User"/>.
/// </summary>
public static class UserNames
{
    /// <summary>
    /// As long as a customer's name: a sign-in word has no reason to be looser than the name of a
    /// client.
    /// </summary>
    public const int MaxLength = 60;

    /// <summary>Whether two names mean the same person, by the rule customer names follow.</summary>
    public static bool AreSame(string? name, string? other) => CustomerNames.AreSame(name, other);

    /// <summary>
    /// The sentence shown when an operation is refused because its word is taken: the existing name is
    /// shown in its own capitalization, never the typed one.
    /// </summary>
    public static string DescribeTaken(string existing) => $"Ya hay un usuario llamado \"{existing}\".";

    /// <summary>Collapses runs of whitespace into single spaces; capitalization is preserved.</summary>
    public static string Clean(string? name) => string.Join(' ', (name ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
