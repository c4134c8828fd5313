using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Customers;

/// <summary>
/// One account movement, flattened to the fields the walk needs — so the rule below works
/// without an EF entity.
/// </summary>
public readonly record struct BalanceMovement(int Id, CustomerBalanceMovementType Type, decimal Amount);

/// <summary>The account balance before and after a movement.</summary>
public readonly record struct BalanceStep(decimal Before, decimal After);

/// <summary>
/// The arithmetic of a customer's account balance — one movement at a time and over the whole history.
/// </summary>
/// <remarks>
/// A sale on credit and an opening balance raise the balance (the customer owes more); a payment or a return
/// lowers it. Apply records the balance before and after on a movement as it is added; Walk reconstructs those
/// same steps over a customer's whole history from the current balance.
/// </remarks>
public static class CustomerBalanceHistory
{
    /// <summary>How much of a balance the movement is worth, signed by how it moves it.</summary>
    public static decimal EffectOf(CustomerBalanceMovementType type, decimal amount) => type switch
    {
        CustomerBalanceMovementType.CreditSale => amount,
        CustomerBalanceMovementType.InitialBalance => amount,
        CustomerBalanceMovementType.Payment => -amount,
        CustomerBalanceMovementType.Return => -amount,
        _ => decimal.Zero
    };

    /// <summary>Moves the account by the movement's amount and records the balance before and after on it.</summary>
    public static void Apply(Customer customer, CustomerBalanceMovement movement)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(movement);

        // The order matters: BalanceBefore must be read before the balance moves. A credit sale of
        // 30 on a balance of 100 records 100 then 130.
        movement.BalanceBefore = customer.Balance;
        // Movement types outside the four known ones add zero, so before and after come out equal.
        customer.Balance += EffectOf(movement.MovementType, movement.Amount);
        movement.BalanceAfter = customer.Balance;
    }

    /// <summary>
    /// The balance before and after each movement, keyed by movement id, walking the account newest to oldest
    /// from its current balance.
    /// </summary>
    public static IReadOnlyDictionary<int, BalanceStep> Walk(
        IEnumerable<BalanceMovement> movements, decimal currentBalance)
    {
        ArgumentNullException.ThrowIfNull(movements);

        var steps = new Dictionary<int, BalanceStep>();
        var after = currentBalance;

        // Walking by descending Id treats Id as the order the movements happened in; with Ids out
        // of that order, the steps are wrong.
        foreach (var movement in movements.OrderByDescending(movement => movement.Id))
        {
            // Undoes the movement: after a payment of 20 with a balance of 80 now, the balance
            // before was 100.
            var before = after - EffectOf(movement.Type, movement.Amount);
            // A duplicate Id overwrites the earlier step, yet both movements still shift the
            // running balance.
            steps[movement.Id] = new BalanceStep(before, after);
            after = before;
        }

        return steps;
    }
}
