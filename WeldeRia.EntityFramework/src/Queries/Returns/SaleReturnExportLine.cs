/*
 * Carries one returned product's name, quantity and stock flags for export.
 */
namespace WeldeRia.EntityFramework.Queries.Returns;

public sealed record SaleReturnExportLine(string ProductName, decimal Quantity, bool Restocked, bool TracksStock);
