using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Cash;
using WeldeRia.EntityFramework.Common;

namespace WeldeRia.EntityFramework.Queries.CashRegister;

/// <summary>
/// Filter criteria for the cash session history list.
/// </summary>
public class CashSessionFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// One operation of a cash session as read for the session history, convertible to its
/// domain <see cref="ShiftOperation"/>.
/// </summary>
public class CashSessionOperationData
{
    public int Id { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public required string Kind { get; set; }
    public required string PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public required string Detail { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal CashRounding { get; set; }
    public int? UserId { get; set; }
    public int? AuthorizedById { get; set; }

    public ShiftOperation ToOperation() => new(
        Id,
        OccurredAtUtc,
        Enum.TryParse<ShiftOperationKind>(Kind, out var kind) ? kind : ShiftOperationKind.DrawerOpened,
        PaymentMethod,
        Amount,
        Detail,
        UserId,
        AuthorizedById,
        CurrencyCode,
        ExchangeRate,
        CashRounding);
}

/// <summary>
/// Payments collected through one payment method during one session. <see cref="Total"/> is in
/// the main currency; <see cref="ForeignTotal"/> is in the currency named by
/// <see cref="CurrencyCode"/>, when there is one.
/// </summary>
public class CashSessionPaymentsByMethod
{
    public required string PaymentMethod { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Only meaningful when CurrencyCode is set; Total holds the same payments converted to the
    /// main currency.
    /// </summary>
    public decimal ForeignTotal { get; set; }
    public decimal Total { get; set; }
    public int PaymentsCount { get; set; }
}
