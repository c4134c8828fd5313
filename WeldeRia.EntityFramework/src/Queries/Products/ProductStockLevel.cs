/*
 * Immutable row holding a product's id, name, stock quantity and SoldBy value.
 */
namespace WeldeRia.EntityFramework.Queries.Products;

public readonly record struct ProductStockLevel(
    int ProductId,
    string ProductName,
    decimal Stock,
    WeldeRia.Domain.Models.SoldBy SoldBy);
