using System.Globalization;
using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Users;

/// <summary>
/// Resolves user ids to their names, and lists the choices for the filters that pick one of them.
/// Sales, shifts, activity and reports all record a user id: this keeps the name lookup, the
/// "deleted user" wording and the filter options in one place, so the accounting screen, the
/// audit viewer and the day closing agree on all of them.
/// </summary>
public sealed class UserDirectory
{
    /// <summary>What the name column says for a record whose user is not in the list any more.</summary>
    public const string Nobody = "—";

    /// <summary>The label of the filter choice that keeps every record.</summary>
    public const string AllLabel = "Todos";

    /// <summary>
    /// Culture aware and case-insensitive, so two names either side of a capitalization - "Caja"
    /// and "caja" - land beside each other.
    /// </summary>
    private static readonly StringComparer NameOrder = StringComparer.Create(CultureInfo.GetCultureInfo("es"), ignoreCase: true);

    /// <summary>A directory that knows nobody - the default when a filter is asked without one.</summary>
    public static UserDirectory Empty { get; } = new([]);

    private readonly Dictionary<int, User> _byId;

    /// <summary>
    /// ToDictionary throws if two users share an id.
    /// </summary>
    public UserDirectory(IEnumerable<User> users) => _byId = users.ToDictionary(user => user.Id);

    /// <summary>The user's name, or <see langword="null"/> when the id (or its user) is unknown.</summary>
    public string? NameOf(int? userId)
    {
        // A null id and an unknown id both give null.
        if (userId is { } id && _byId.TryGetValue(id, out User? user)) return user.Name;
        return null;
    }

    /// <summary>The user's name, or <see cref="Nobody"/> when the id (or its user) is unknown.</summary>
    public string Describe(int? userId) => NameOf(userId) ?? Nobody;

    /// <summary>
    /// The filter choices: "all" first, then the active users (administrators first, each group by
    /// name), then the deactivated users by name.
    /// </summary>
    public IReadOnlyList<UserFilterOption> FilterOptions()
    {
        List<UserFilterOption> options = [new(null, AllLabel)];
        // False sorts before true, so the owner comes first.
        options.AddRange(_byId.Values.Where(user => user.IsActive)
            .OrderBy(user => user.Role != UserRole.Owner).ThenBy(user => user.Name, NameOrder)
            .Select(user => new UserFilterOption(user.Id, user.Name)));
        // Deactivated users stay selectable, because past records still carry their ids.
        options.AddRange(_byId.Values.Where(user => !user.IsActive).OrderBy(user => user.Name, NameOrder)
            .Select(user => new UserFilterOption(user.Id, user.Name + " (dado de baja)")));
        return options;
    }
}
