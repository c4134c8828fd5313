namespace WeldeRia.Domain.Reports;

/// <summary>One sold (non-canceled) line — the unit the margin-based reports work on.</summary>
public sealed record ReportLine(
    int SaleId,
    int? ProductId,
    string ProductName,
    string? CategoryName,
    decimal Quantity,
    decimal LineTotal,             // line price paid
    decimal LineDiscount,
    decimal SaleDiscountShare,     // this line's share of the sale-level discount
    decimal? UnitCost,             // cost at the time of sale; null = unknown
    decimal CashRoundingShare = 0m // this line's share of the sale's cash rounding
);

/// <summary>One recorded payment — for the payment-method breakdown.</summary>
public sealed record ReportPayment(int SaleId, string Method, decimal Amount);

/// <summary>One return of a sale.</summary>
public sealed record ReportReturn(
    int ReturnId,
    int SaleId,
    int SaleNumber,
    DateTime SoldAt,
    int? SaleUserId,
    DateTime ReturnedAt,
    bool CompletesSale,
    string? RefundMethod,
    decimal RefundAmount,
    decimal DebtAmount);

/// <summary>One line returned by a return.</summary>
public sealed record ReportReturnLine(
    int ReturnId,
    int? ProductId,
    string ProductName,
    string? CategoryName,
    decimal Quantity,
    decimal Amount,
    decimal? UnitCost);
