using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Cash;

/// <summary>One entry in the shift's read-only cash history, ready for display.</summary>
/// <remarks>
/// Plain data with no behaviour; the listing's rules live in <see cref="ShiftOperations"/>.
/// </remarks>
public readonly record struct ShiftOperation(
    int Id,
    DateTime OccurredAtUtc,
    ShiftOperationKind Kind,
    string PaymentMethod,
    decimal Amount,
    string? Detail,
    int? UserId = null,
    int? AuthorizedById = null,
    string? CurrencyCode = null,
    decimal? ExchangeRate = null,
    decimal CashRounding = 0m);

/// <summary>The answer each row's "what remains in the drawer" column turns on.</summary>
/// <remarks>
/// <c>PaymentMethod</c> is free text, so every path that asks the question tests for cash the
/// same way: <c>PaymentMethods.IsCash</c>.
/// </remarks>
public static class ShiftOperations
{
    /// <summary>Whether the operation put cash into, or took it out of, the drawer.</summary>
    /// <remarks>A sale charged by card or transfer, or an annulment refunded the same way, leaves no note or coin in the drawer.</remarks>
    public static bool MovesCash(ShiftOperation operation) =>
        operation.Kind switch
        {
            ShiftOperationKind.Sale or ShiftOperationKind.CustomerPayment or ShiftOperationKind.Refund
                => PaymentMethods.IsCash(operation.PaymentMethod),
            _ => true,
        };

    /// <summary>The cash the operation put into the drawer, or took out of it.</summary>
    public static decimal EffectOnDrawer(ShiftOperation operation)
    {
        // A card or transfer sale counts as zero here, so the running drawer column skips it.
        if (!MovesCash(operation)) return 0m;

        // Outgoing kinds are stored as positive amounts and get their sign only here.
        return IsOutgoing(operation.Kind) ? -operation.Amount : operation.Amount;
    }

    /// <summary>Whether the operation took the cash out of the drawer rather than putting it in.</summary>
    public static bool IsOutgoing(ShiftOperationKind kind) =>
        kind is ShiftOperationKind.CashOut or ShiftOperationKind.Refund
            or ShiftOperationKind.ChangeForForeignPayment;

    /// <summary>The operations to show, newest first — by occurrence, then by kind, with the id settling ties.</summary>
    /// <param name="cashOnly">Whether to drop the operations that never touched the drawer.</param>
    public static List<ShiftOperation> ForDisplay(
        IEnumerable<ShiftOperation> operations, bool cashOnly)
    {
        // Fails at once on null instead of returning an empty list.
        ArgumentNullException.ThrowIfNull(operations);

        // Unless cashOnly is set, card and transfer rows are kept for display even though they
        // leave the drawer unchanged.
        var rows = cashOnly ? operations.Where(MovesCash) : operations;

        // At equal times the lower enum value comes first, and among equal kinds the higher id
        // does.
        return rows
            .OrderByDescending(operation => operation.OccurredAtUtc)
            .ThenBy(operation => operation.Kind)
            .ThenByDescending(operation => operation.Id)
            .ToList();
    }

    /// <summary>Why the listing is empty, if it is.</summary>
    /// <param name="operationCount">Operations recorded for the shift, before the cash-only filter.</param>
    /// <param name="displayedCount">The operations actually displayed, after the filter.</param>
    public static ShiftOperationsEmptiness Judge(int operationCount, int displayedCount)
    {
        // Any displayed row means the list is not empty, whatever the total count.
        if (displayedCount > 0) return ShiftOperationsEmptiness.NotEmpty;

        // An empty list with recorded operations means the filter hid them all: nothing was paid
        // in cash.
        return operationCount == 0
            ? ShiftOperationsEmptiness.NothingHappened
            : ShiftOperationsEmptiness.NothingInCash;
    }
}
