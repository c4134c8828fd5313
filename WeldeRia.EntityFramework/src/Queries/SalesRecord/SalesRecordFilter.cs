namespace WeldeRia.EntityFramework.Queries.SalesRecord;

/// <summary>
/// Filter criteria for the sales record. The dates are UTC instants, both inclusive. A sale
/// number replaces the date and customer filters, and the picked user with them; the fixed
/// <see cref="OnlyUserId"/> always applies.
/// </summary>
public class SalesRecordFilter
{
    /// <summary>Earliest sale time, UTC.</summary>
    public DateTime? StartDate { get; set; }

    /// <summary>Latest sale time, UTC.</summary>
    public DateTime? EndDate { get; set; }

    /// <summary>Only this customer's sales.</summary>
    public int? CustomerId { get; set; }

    /// <summary>Only the sale with this number.</summary>
    public int? SaleNumber { get; set; }

    /// <summary>The user picked in the filter.</summary>
    public int? UserId { get; set; }

    /// <summary>The user a session that may not see other users' sales is held to.</summary>
    public int? OnlyUserId { get; set; }
}
