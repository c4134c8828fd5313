namespace WeldeRia.EntityFramework;

/// <summary>
/// Lists the tables the marked class deletes rows from.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DeletesRowsFromAttribute : Attribute
{
    /// <summary>
    /// A call with no names gives an empty list.
    /// </summary>
    public DeletesRowsFromAttribute(params string[] tables) => Tables = tables;

    public IReadOnlyList<string> Tables { get; }
}
