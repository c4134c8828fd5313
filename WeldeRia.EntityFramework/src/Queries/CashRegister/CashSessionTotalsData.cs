using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;

namespace WeldeRia.EntityFramework.Queries.CashRegister;

/// <summary>
/// The figures of one cash session: sales, customer payments and refunds per payment method, the
/// cash movements, and what each currency's drawer is expected to hold.
/// </summary>
public class CashSessionTotalsData
{
    public List<CashSessionSalesByMethod> SalesByPaymentMethod { get; set; } = [];
    public int SalesCount { get; set; }
    public List<CashSessionPaymentsByMethod> CustomerPaymentsByMethod { get; set; } = [];
    public List<CashSessionRefundsByMethod> RefundsByMethod { get; set; } = [];
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }
    public decimal Discounts { get; set; }
    public decimal CashRounding { get; set; }
    public decimal RefundsToDebt { get; set; }
    public decimal ForeignPaymentChange { get; set; }
    /// <summary>One line per currency; the main currency always comes first.</summary>
    public List<CurrencyCashLine> CurrencyInputs { get; set; } = [];
    public List<CashSessionCurrency> Currencies { get; set; } = [];
}

/// <summary>
/// Sales paid through one payment method during one session. <see cref="Total"/> is in the main
/// currency; <see cref="ForeignTotal"/> is in the currency named by <see cref="CurrencyCode"/>.
/// </summary>
public class CashSessionSalesByMethod
{
    public required string PaymentMethod { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal ForeignTotal { get; set; }
    public decimal Total { get; set; }
    public int SalesCount { get; set; }
}

/// <summary>
/// Refunds paid through one payment method during one session. <see cref="Total"/> is in the main
/// currency; <see cref="ForeignTotal"/> is in the currency named by <see cref="CurrencyCode"/>.
/// </summary>
public class CashSessionRefundsByMethod
{
    public required string PaymentMethod { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal ForeignTotal { get; set; }
    public decimal Total { get; set; }
    public int RefundsCount { get; set; }
}
