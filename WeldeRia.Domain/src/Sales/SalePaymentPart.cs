using System;
using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// <para>
/// One payment on a checkout ticket.
/// </para>
/// <para>
/// <c>CurrencyCode</c> and <c>ExchangeRate</c> are read together: the part is
/// foreign only when both are set and the rate is positive. <c>ForeignAmount</c>
/// is the part expressed in that currency, while <c>Amount</c> stays in the
/// main currency.
/// </para>
/// </summary>
public readonly record struct SalePaymentPart(
    string Method,
    decimal Amount,
    decimal? AmountReceived = null,
    string? Reference = null,
    string? CurrencyCode = null,
    decimal? ExchangeRate = null,
    decimal? ForeignAmount = null,
    decimal? ForeignChange = null,
    decimal? MainChange = null,
    string? ChangeCurrencyCode = null,
    decimal? ChangeExchangeRate = null)
{
    /// <summary>
    /// Whether the part was paid in a foreign currency.
    /// </summary>
    public bool IsForeign => CurrencyCode is not null && ExchangeRate is > 0;

    /// <summary>
    /// Cash split by whether the part is foreign, so a cash part is always exactly one of these
    /// two.
    /// </summary>
    public bool IsMainCash => PaymentMethods.IsCash(Method) && !IsForeign;
    /// <summary>
    /// A cash method with a code but no positive rate counts as main cash here.
    /// </summary>
    public bool IsForeignCash => PaymentMethods.IsCash(Method) && IsForeign;

    /// <summary>
    /// The currency foreign change is shown in, when there is foreign change:
    /// the change currency if one was chosen, otherwise the part's own.
    /// </summary>
    public string? OtherChangeCode => ForeignChange is > 0 ? ChangeCurrencyCode ?? CurrencyCode : null;

    /// <summary>
    /// Change paid back in the part's own foreign currency.
    /// </summary>
    public decimal OwnCurrencyChange =>
        IsForeign && ChangeCurrencyCode is null ? ForeignChange ?? 0 : 0;

    /// <summary>
    /// Foreign change paid in a separately chosen currency.
    /// </summary>
    public decimal ChangeFromAnotherDrawer =>
        ChangeCurrencyCode is null ? 0 : ForeignChange ?? 0;

    /// <summary>
    /// Main-currency change this part hands back. A main-currency cash part reads
    /// the stored <c>MainChange</c>, or what was received over its amount when
    /// none is stored (null when neither is known); a foreign-currency cash part
    /// reads its stored main change; any other part gives null.
    /// </summary>
    public decimal? MainChangeGiven => IsMainCash
        ? MainChange ?? (AmountReceived is { } received ? Math.Max(0, received - Amount) : (decimal?)null)
        : IsForeignCash ? MainChange ?? 0 : null;

    /// <summary>
    /// What this part covers in its own currency. Zero for main-currency parts.
    /// A cash part counts what was handed over minus the change returned in that
    /// currency, capped at its amount converted at its rate.
    /// </summary>
    public decimal ForeignValue => !IsForeign ? 0
        : PaymentMethods.IsCash(Method)
            ? Math.Min((ForeignAmount ?? 0) - OwnCurrencyChange, ForeignMoney.Asked(Amount, ExchangeRate!.Value))
            : ForeignAmount ?? 0;

    /// <summary>
    /// What this part received in main-currency worth. A foreign-currency cash
    /// part reads its amount plus the main change its foreign amount implies;
    /// any other part reads the amount received, or its amount.
    /// </summary>
    public decimal ReceivedWorth => IsForeignCash
        ? Amount + ForeignMoney.MainChange(ForeignAmount ?? 0, ExchangeRate!.Value, Amount)
        : AmountReceived ?? Amount;
}
