namespace WeldeRia.EntityFramework.Queries.SalesRecord;

/// <summary>
/// One sale of a sales record page, with its lines and payments loaded, and the total its
/// lines add up to.
/// </summary>
public sealed record SalesRecordPageRow(Domain.Models.Sale Sale, decimal TotalSaleAmount);
