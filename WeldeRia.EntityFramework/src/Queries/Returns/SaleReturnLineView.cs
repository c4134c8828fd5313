using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// One row of a sale's return history. Aggregated for the sale banner
/// (so the cashier sees "this sale: sold 1.5kg, already returned 1kg")
/// rather than the detail lines, since most screens only need totals.
/// </summary>
public sealed record SaleReturnLineView(
    int SaleDetailId,
    string ProductName,
    decimal Price,
    decimal Quantity,
    decimal Amount,
    bool Restocked);
