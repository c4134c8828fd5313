/*
 * Turns one sale-return row into flat text fields for export and printing. From assembles the
 * refund and debt parts, derives a restock verdict, and converts the timestamp to local time, then
 * fills an init-only object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework.Queries.Returns;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Flat projection of a sale return for export and printing.
/// </summary>
public class SaleReturnExportData
{
    public static SaleReturnExportData From(
        SaleReturnExportRow row,
        System.IFormatProvider provider,
        string mainSymbol = "")
    {
        string Main(decimal amount) =>
            Domain.Currencies.ForeignMoney.MainText(mainSymbol, amount, provider);

        // "How it was returned".
        var parts = new List<string>();
        // A refund part is added only for a positive amount; the foreign-currency text is used
        // only when the currency code, rate and foreign amount are all present, otherwise the
        // method (default "Efectivo") plus the main-currency amount.
        if (row.RefundAmount > 0)
            parts.Add(row.RefundCurrencyCode is { } code
                      && row.RefundExchangeRate is { } rate
                      && row.RefundForeignAmount is { } foreign
                ? SaleReturns.ForeignExportText(
                    row.RefundMethod ?? "Efectivo", row.RefundAmount,
                    code, foreign, rate, mainSymbol, provider,
                    row.RefundMainCashAmount)
                : (row.RefundMethod ?? "Efectivo") + " " + Main(row.RefundAmount));
        if (row.DebtAmount > 0)
            parts.Add("De su deuda " + Main(row.DebtAmount));

        // Only stock-tracking lines count: with none the verdict is "—"; with two tracked lines
        // where one is restocked, it is "En parte".
        var stockLines = row.Lines.Where(line => line.TracksStock).ToList();
        var backToStock = stockLines.Count == 0
            ? "—"
            : stockLines.All(line => line.Restocked)
                ? "Sí"
                : stockLines.Any(line => line.Restocked) ? "En parte" : "No";

        // The stored time is marked UTC whatever its Kind, then made local; a null customer id
        // gives "Cliente general" even when a name is present.
        return new SaleReturnExportData
        {
            ReturnDateTimeLocal =
                DateTime.SpecifyKind(row.ReturnDateTimeUtc, DateTimeKind.Utc).ToLocalTime(),
            SaleNumber = row.SaleNumber,
            CustomerName = row.CustomerId is null
                ? "Cliente general"
                : row.CustomerName ?? "Cliente general",
            Kind = row.IsAnnulment ? "Anulación" : "Devolución",
            Products = string.Join(", ", row.Lines.Select(line =>
                QuantityInput.Render(line.Quantity, provider) + " × " + line.ProductName)),
            BackToStock = backToStock,
            HowReturned = string.Join(" + ", parts),
            Reason = row.Reason ?? string.Empty,
            Total = row.Total
        };
    }
    public System.DateTime ReturnDateTimeLocal { get; init; }
    public int SaleNumber { get; init; }
    public required string CustomerName { get; init; }
    public required string Kind { get; init; }
    public required string Products { get; init; }
    public required string BackToStock { get; init; }
    public required string HowReturned { get; init; }
    public string Reason { get; init; } = string.Empty;
    public decimal Total { get; init; }
}
