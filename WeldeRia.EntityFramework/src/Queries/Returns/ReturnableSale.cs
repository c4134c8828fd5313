using WeldeRia.Domain.Sales;

namespace WeldeRia.EntityFramework.Queries.Returns;

/// <summary>
/// What a sale has left to return: its lines along with what has already
/// come back. Reading it is this layer's business; deciding about it is
/// the domain's.
/// </summary>
public sealed record ReturnableSale(
    int SaleId,
    int Number,
    DateTime SaleDateTimeUtc,
    string PaymentMethod,
    int? CustomerId,
    string? CustomerName,
    decimal CustomerBalance,
    IReadOnlyList<SalePaymentPart> Payments,
    IReadOnlyList<ReturnableLine> Lines,
    decimal? SaleDiscountPercentage = null,
    IReadOnlyList<(string? Mode, decimal Amount, decimal Qty)>? EarlierReturns = null,
    decimal EarlierGiven = 0m)
{
    /// <summary>What the sale charged for its lines.</summary>
    public decimal Charged => Lines.Sum(line => line.LineTotal);
}

/// <summary>
/// One returnable line: the sold line plus how much of it has already
/// come back and its share of the sale's discount and cash rounding.
/// <see cref="ReturnedQuantity"/> against the sold quantity gives what is left.
/// </summary>
public sealed record ReturnableLine(
    int SaleDetailId,
    string ProductName,
    decimal Price,
    decimal Quantity,
    decimal LineTotal,
    decimal ReturnedQuantity,
    decimal RefundedAmount,
    bool IsBulk,
    bool TracksStock,
    decimal LineDiscount = 0m,
    decimal SaleDiscountShare = 0m,
    decimal? DiscountPercentage = null,
    string? DiscountName = null,
    decimal CashRoundingShare = 0m)
{
    /// <summary>What is still outstanding on this line.</summary>
    public decimal Remaining => SaleReturns.Remaining(Quantity, ReturnedQuantity);

    /// <summary>The line's return value, from its total and its rounding share.</summary>
    public decimal Value => SaleReturns.LineValue(LineTotal, CashRoundingShare);
}
