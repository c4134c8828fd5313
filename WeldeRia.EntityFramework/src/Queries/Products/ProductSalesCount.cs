namespace WeldeRia.EntityFramework.Queries.Products;

/// <summary>How many times a product has been sold.</summary>
public readonly record struct ProductSalesCount(int ProductId, string ProductName, int SalesCount);
