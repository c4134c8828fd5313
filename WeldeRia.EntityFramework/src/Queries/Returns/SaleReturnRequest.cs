using System.Collections.Generic;
using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// Everything the seller + the client have agreed on before we post a
/// return. Built either from a fresh picker (returning against a sale
/// the cashier just looked up by barcode) or from a returnable-sales
/// listing row (returning from the picker by choice).
/// `ExpectedSplit` is the caller's *estimate* of what we should refund
/// — the commit re-derives the real split against live prior-return
/// state and refuses with `Changed` if they differ. The estimate
/// must still agree on `FromDebt` though: whether the sale was on
/// credit can't change after the fact, so a mismatch there is a caller
/// bug, not stale data.
/// </summary>
public sealed record SaleReturnRequest(
    int SaleId,
    IReadOnlyList<SaleReturnRequestLine> Lines,
    bool FromDebt,
    string MoneyMethod,
    RefundSplit ExpectedSplit,
    string Reason,
    bool RequireOpenSession,
    int? UserId = null,
    int? AuthorizedById = null,
    string? RefundCurrencyCode = null,
    decimal? ExpectedForeignAmount = null,
    decimal? ExpectedExchangeRate = null,
    CashRounding? CashRounding = null,
    decimal? ExpectedCashHanded = null,
    decimal? ExpectedMainCashRemainder = null
);
