namespace WeldeRia.Domain.Models;

/// <summary>
/// One recorded opening of the cash drawer.
/// </summary>
public class CashDrawerOpening
{
    /// <summary>
    /// A test opening pops the drawer without counting as a real one, as IsTest records.
    /// </summary>
    public int Id { get; set; }

    public DateTime OpenedAtUtc { get; set; }

    public int? CashSessionId { get; set; }

    public int? UserId { get; set; }

    public int? AuthorizedById { get; set; }

    public bool IsTest { get; set; }
}
