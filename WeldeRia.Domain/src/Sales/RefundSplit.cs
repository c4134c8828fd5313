using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// A refund's two legs: what goes back to the customer account
/// as a credit, and what leaves the drawer as money.
/// </summary>
public readonly record struct RefundSplit(decimal DebtAmount, decimal MoneyAmount)
{
    /// <summary>
    /// The whole refund, credit and cash legs together.
    /// </summary>
    public decimal Total => DebtAmount + MoneyAmount;
}
