/*
 * Checks StockTracking.Change, which turns stock control on or off for a product, sets its stock
 * and returns the inventory movement that records the change, or null when nothing changes.
 */
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Products;

namespace WeldeRia.Tests.Domain.Products;

public class StockTrackingTests
{
    static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    // Job 32: switching stock control on or off leaves a movement that ties out with the new stock.
    [Theory]
    [InlineData(false, 3, true, 10, InventoryMovementType.InitialStock, 10, 10)]
    [InlineData(true, 7, false, 0, InventoryMovementType.StockDecrease, 7, 0)]
    [InlineData(true, -4, false, 0, InventoryMovementType.StockIncrease, 4, 0)]
    public void Switching_stock_control_records_the_change(bool tracked, double before, bool tracks, double starting,
        InventoryMovementType type, double quantity, double after)
    {
        // Turning control on with 10 records an InitialStock of 10. Turning it off brings stock to
        // 0, by a decrease of 7 or, from -4, an increase of 4. The snapshot holds the stock from
        // before the change.
        var product = new Product { ProductName = "Café", TracksStock = tracked, Stock = (decimal)before };

        var movement = StockTracking.Change(product, tracks, (decimal)starting, Now);

        Assert.NotNull(movement);
        Assert.Equal((type, (decimal)quantity, (decimal)before), (movement.MovementType, movement.Quantity, movement.StockSnapshot));
        Assert.Equal((decimal)after, product.Stock);
        Assert.Equal(product.Stock, movement.StockAfterMovement);
    }

    [Fact]
    public void Switching_to_the_same_state_changes_nothing_and_a_negative_start_is_refused()
    {
        var product = new Product { ProductName = "Café", TracksStock = true, Stock = 5m };

        // Asking for the state already set returns null and leaves the stock as it was, even with
        // a different start; a negative start throws.
        Assert.Null(StockTracking.Change(product, true, 9m, Now));
        Assert.Equal(5m, product.Stock);
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            StockTracking.Change(new Product { ProductName = "Té", TracksStock = false }, true, -1m, Now));
    }
}
