using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// El producto como entra a la venta: lo que la facturación y la venta necesitan, sin depender de la
/// tabla <see cref="Product"/>.
/// </summary>
public readonly record struct CartProductSnapshot(
    int ProductId,
    string ProductName,
    decimal UnitPrice,
    decimal WholesalePrice,
    decimal Stock,
    bool IsActive,
    SoldBy SoldBy = SoldBy.Unit,
    decimal? WholesaleMinQuantity = null,
    bool TracksStock = true);
