using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class HeldSalesTests
{
    // Job 19: a new ticket tab is named one past the highest open number, so names never repeat.
    [Theory]
    [InlineData(new int[0], "Ticket 1")]
    [InlineData(new[] { 1, 4 }, "Ticket 5")]
    public void A_new_ticket_is_named_one_past_the_highest_open(int[] open, string name)
        => Assert.Equal(name, HeldSales.TicketName(HeldSales.NextTicketNumber(open)));

    [Fact]
    public void Resuming_a_ticket_reports_deleted_inactive_and_repriced_products()
    {
        HeldSaleLine Line(int position, int? productId, string name, decimal price, decimal? changed = null)
            => new() { Position = position, ProductId = productId, ProductName = name, UnitPrice = price, ChangedUnitPrice = changed };
        var catalog = new Dictionary<int, CartProductSnapshot>
        {
            [2] = new(2, "Té", 5m, 0m, 10m, IsActive: false),
            [3] = new(3, "Pan", 12m, 0m, 10m, IsActive: true),
            [4] = new(4, "Leche", 30m, 0m, 10m, IsActive: true),
        };

        var review = HeldSales.Review(
        [
            Line(3, 3, "Pan", 10m), Line(1, 1, "Café", 8m), Line(2, 2, "Té", 5m),
            Line(4, 4, "Leche", 25m, changed: 25m), Line(5, null, "Varios", 3m),
        ], catalog);

        Assert.Equal(["Café"], review.Deleted);
        Assert.Equal(["Té"], review.Inactive);
        Assert.Equal([new PriceChange("Pan", 10m, 12m)], review.Repriced);
        Assert.False(HeldSales.Review([Line(1, 4, "Leche", 30m)], catalog).HasChanges);
    }
}
