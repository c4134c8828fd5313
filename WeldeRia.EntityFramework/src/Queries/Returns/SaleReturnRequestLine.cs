namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// One line the cashier asked to return: the sale line, how much, and
/// whether it goes back on the shelf.
/// </summary>
public sealed record SaleReturnRequestLine(int SaleDetailId, decimal Quantity, bool Restock);
