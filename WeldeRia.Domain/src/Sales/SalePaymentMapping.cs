using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>Bridges the entity rows to their value-level twins.</summary>
public static class SalePaymentMapping
{
    /// <summary>
    /// Field by field, in the part's constructor order; a new payment field needs adding here and
    /// in ToEntity.
    /// </summary>
    public static SalePaymentPart ToPart(this SalePayment payment) => new(
        payment.PaymentMethod, payment.Amount, payment.AmountReceived, payment.Reference,
        payment.CurrencyCode, payment.ExchangeRate, payment.ForeignAmount,
        payment.ForeignChange, payment.MainChange, payment.ChangeCurrencyCode,
        payment.ChangeExchangeRate);

    /// <summary>
    /// A customer balance movement as a payment part, with no
    /// received amount and no reference. Its cash rounding counts toward the
    /// amount.
    /// </summary>
    public static SalePaymentPart ToPaymentPart(this CustomerBalanceMovement payment) => new(
        payment.PaymentMethod ?? string.Empty, payment.Amount + payment.CashRounding,
        null, null, payment.CurrencyCode, payment.ExchangeRate,
        payment.ForeignAmount, payment.ForeignChange,
        payment.MainChange, payment.ChangeCurrencyCode,
        payment.ChangeExchangeRate);

    /// <summary>
    /// A new SalePayment every call; the part is left unchanged.
    /// </summary>
    public static SalePayment ToEntity(this SalePaymentPart part) => new()
    {
        PaymentMethod = part.Method,
        Amount = part.Amount,
        AmountReceived = part.AmountReceived,
        Reference = part.Reference,
        CurrencyCode = part.CurrencyCode,
        ExchangeRate = part.ExchangeRate,
        ForeignAmount = part.ForeignAmount,
        ForeignChange = part.ForeignChange,
        MainChange = part.MainChange,
        ChangeCurrencyCode = part.ChangeCurrencyCode,
        ChangeExchangeRate = part.ChangeExchangeRate
    };
}
