/*
 * Plain data holders that carry a cash session report to an exporter: the session header and
 * amounts, the sales lines per user and per payment method, and the list of operations.
 */
namespace WeldeRia.WPF.Services;

public class CashSessionReportExportData
{
    public DateTime OpenedAtLocal { get; set; }
    public DateTime? ClosedAtLocal { get; set; }
    public string? OpeningNote { get; set; }
    public string? ClosingNote { get; set; }
    /// <summary>
    /// Required members must be set in the object initializer, so no report is built without a
    /// business name and a currency symbol.
    /// </summary>
    public required string BusinessName { get; set; }
    public required string CurrencySymbol { get; set; }
    public decimal OpeningAmount { get; set; }
    public decimal TotalSales { get; set; }
    public decimal Discounts { get; set; }
    public decimal CashRounding { get; set; }
    public int SalesCount { get; set; }
    public decimal CashSales { get; set; }
    public decimal CustomerPayments { get; set; }
    public int CustomerPaymentsCount { get; set; }
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }
    public decimal CashRefunds { get; set; }
    public decimal RefundsTotal { get; set; }
    public decimal ExpectedAmount { get; set; }
    /// <summary>
    /// Defaults to true, so the expected amount stays on unless a caller clears it.
    /// </summary>
    public bool ShowsExpected { get; set; } = true;
    /// <summary>
    /// Counted and difference amounts are nullable, so a session closed without a count, like the
    /// automatic close, can carry no values.
    /// </summary>
    public decimal? CountedAmount { get; set; }
    public decimal? DifferenceAmount { get; set; }
    /// <summary>
    /// Names default to empty strings and lists to empty lists, so an exporter can read them
    /// without null checks.
    /// </summary>
    public string OpenedByName { get; set; } = string.Empty;
    public string ClosedByName { get; set; } = string.Empty;
    public List<CashCurrencyReport> CurrencyLines { get; set; } = new();
    public bool ShowsUsers { get; set; }
    public List<CashSessionReportUserLine> SalesByUser { get; set; } = new();
    public List<CashSessionReportLine> SalesByPaymentMethod { get; set; } = new();
    public List<CashSessionReportOperation> Operations { get; set; } = new();
    public bool OperationsAreCashOnly { get; set; }
}

public class CashSessionReportUserLine
{
    public required string UserName { get; set; }
    public int SalesCount { get; set; }
    public decimal Total { get; set; }
}

public class CashSessionReportLine
{
    public required string PaymentMethod { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// ForeignTotal sits beside Total, so one line can hold the amount in CurrencyCode as well as
    /// its Total.
    /// </summary>
    public decimal ForeignTotal { get; set; }
    public int SalesCount { get; set; }
    public decimal Total { get; set; }
}

public class CashSessionReportOperation
{
    public DateTime OccurredAtLocal { get; set; }
    public required string KindLabel { get; set; }
    public required string MethodLabel { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Nullable, so an operation row may carry no amount.
    /// </summary>
    public decimal? SignedAmount { get; set; }
    public required string Detail { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string AuthorizedText { get; set; } = string.Empty;
}
