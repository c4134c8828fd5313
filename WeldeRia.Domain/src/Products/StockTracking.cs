namespace WeldeRia.Domain.Products;

using WeldeRia.Domain.Models;

/// <summary>
/// What happens to a product's stock when the owner switches "Controlar stock" for it on or off.
///
/// Switching the control on gives the product the stock the owner says it has at that moment.
/// Switching it off puts the stock at 0: a product that does not control its stock has nothing in it.
///
/// The stock never changes without leaving its movement — this is how the stock ties out with its
/// movements. The movement's reason says what happened: "Comenzó a controlar stock" and "Dejó de
/// controlar stock". When nothing changes it leaves none.
/// </summary>
public static class StockTracking
{
    public const string StartedReason = "Comenzó a controlar stock";
    public const string StoppedReason = "Dejó de controlar stock";

    /// <param name="tracksStock">Whether the product gets to control its stock.</param>
    /// <param name="startingStock">The stock it has at that moment, when the control goes on. Not
    /// needed to switch it off — that puts the stock at 0 on its own.</param>
    /// <returns>The movement of the change, or null when nothing changed.</returns>
    public static ProductInventoryMovement? Change(Product product, bool tracksStock, decimal startingStock, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Switching to the state the product already has changes no stock, so it leaves no
        // movement and touches nothing.
        if (product.TracksStock == tracksStock)
        {
            return null;
        }

        // Read before Stock is changed, so the movement's snapshot holds the stock as it stood
        // before the switch.
        var stockBefore = product.Stock;
        product.TracksStock = tracksStock;

        if (tracksStock)
        {
            if (startingStock < 0) throw new ArgumentOutOfRangeException(nameof(startingStock));

            product.Stock = startingStock;
            // The quantity is the new stock itself, not its gap from the stock before: 3 before
            // and 10 given records a quantity of 10.
            return new ProductInventoryMovement
            {
                ProductId = product.Id,
                MovementType = InventoryMovementType.InitialStock,
                Quantity = startingStock,
                MovementDateTime = nowUtc,
                StockSnapshot = stockBefore,
                StockAfterMovement = startingStock,
                Reason = StartedReason,
                ProductNameSnapshot = product.ProductName
            };
        }

        // Any stock goes to 0 here, a negative stock included.
        product.Stock = 0;
        // A negative stock rises to 0, so it records an increase. The quantity is always the size
        // of the gap: -4 gives an Increase of 4, 7 gives a Decrease of 7, and 0 still gives a
        // Decrease of 0.
        return new ProductInventoryMovement
        {
            ProductId = product.Id,
            MovementType = stockBefore < 0 ? InventoryMovementType.StockIncrease : InventoryMovementType.StockDecrease,
            Quantity = Math.Abs(stockBefore),
            MovementDateTime = nowUtc,
            StockSnapshot = stockBefore,
            StockAfterMovement = 0,
            Reason = StoppedReason,
            ProductNameSnapshot = product.ProductName
        };
    }
}
