/*
 * Pairs the refunded amount of a return with its sale-return status.
 */
namespace WeldeRia.EntityFramework.Queries.Returns;

using WeldeRia.Domain.Sales;

public readonly record struct SaleReturnSummary(decimal Refunded, SaleReturnStatus Status);
