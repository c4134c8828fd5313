using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Cash;

/// <summary>The drawer arithmetic for the currencies the POS takes — what each one's box should
/// hold at close.</summary>
/// <remarks>
/// Nothing here reads the database or the clock.
/// </remarks>
public static class CurrencyCash
{
    /// <summary>What one payment line leaves in its currency's drawer.</summary>
    public static decimal DrawerAmount(SalePaymentPart part)
    {
        // A foreign-currency line counts the foreign notes taken in, less any change handed back
        // from that same drawer, but only when the method is cash.
        if (part.IsForeign)
        {
            return (part.ForeignAmount ?? 0m)
                   - (PaymentMethods.IsCash(part.Method) ? part.OwnCurrencyChange : 0m);
        }

        // Main-currency cash with both figures known: tendered 50 with 12 back leaves 38 in the
        // drawer.
        if (part.IsMainCash && part.AmountReceived is { } received && part.MainChange is { } back)
        {
            return received - back;
        }

        // Otherwise the line's amount is what stays, change included or never given.
        return part.Amount;
    }

    /// <summary>The expected figure for each currency that touched the till this session.</summary>
    /// <remarks>
    /// <paramref name="openings"/> is what was put into the currencies' own drawers at startup —
    /// the change they began with, which no movement records. It stands for the line no movement
    /// produces; without it a currency handed to a customer as change, and never taken back in,
    /// reads as if the till still holds it. <see langword="null"/> is the line for main-currency
    /// cash: the model already carries it in the session's opening amount, and adding it again
    /// here would count it twice.
    /// </remarks>
    public static List<CurrencyCashLine> Build(
        decimal opening,
        IEnumerable<CurrencyOpening> openings,
        IEnumerable<ShiftOperation> operations)
    {
        // Materialised once, because every currency line walks the same rows again.
        var rows = operations.ToList();
        var floats = openings.ToList();

        // A currency is listed if it opened with a nonzero float or if any of its operations moved
        // cash; ordinal ordering keeps the list stable between calls.
        var codes = floats.Where(o => o.Amount != 0)
            .Select(o => o.CurrencyCode)
            .Concat(rows.Where(o => o.CurrencyCode is not null && ShiftOperations.MovesCash(o))
                .Select(o => o.CurrencyCode))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal);

        // The main-currency line always comes first and always appears, even with no operations.
        return
        [
            Line(null, opening, rows),
            .. codes.Select(code => Line(code,
                floats.Where(o => o.CurrencyCode == code).Sum(o => o.Amount), rows)),
        ];
    }

    private static CurrencyCashLine Line(string? code, decimal opening,
        List<ShiftOperation> rows)
    {
        // A null code matches only operations with no currency, so main-currency rows never leak
        // into a foreign line.
        var cash = rows.Where(o => o.CurrencyCode == code && ShiftOperations.MovesCash(o))
            .ToList();

        decimal Sum(ShiftOperationKind kind) =>
            cash.Where(o => o.Kind == kind).Sum(o => o.Amount);

        // Kinds not summed here, such as DrawerOpened, add nothing to the expected figure.
        return new CurrencyCashLine(code, new CashSessionInput(
            opening,
            Sum(ShiftOperationKind.Sale),
            Sum(ShiftOperationKind.CustomerPayment),
            Sum(ShiftOperationKind.CashIn),
            Sum(ShiftOperationKind.CashOut),
            Sum(ShiftOperationKind.Refund),
            Sum(ShiftOperationKind.ChangeForForeignPayment)));
    }

    /// <summary>Whether a withdrawal of <paramref name="amount"/> is possible at all.</summary>
    /// <remarks>The ceiling is what is actually there.</remarks>
    public static bool CanWithdraw(decimal amount, decimal available) =>
        amount > 0m && amount <= available;

    /// <summary>What the drawer's difference is worth, expressed in the main currency.</summary>
    /// <remarks>
    /// <see langword="null"/> when there is no rate to convert by, or when there is no difference
    /// to convert.
    /// </remarks>
    public static decimal? DifferenceEquivalent(decimal difference, decimal? closingRate)
    {
        // A missing, zero or negative rate yields null, just as a zero difference does.
        if (closingRate is not > 0m || difference == 0m) return null;
        // The sign is dropped and only the size is converted: a difference of -3 at a rate of
        // 1.255 gives 3.77, with the midpoint rounded away from zero.
        return decimal.Round(Math.Abs(difference) * closingRate.Value, 2, MidpointRounding.AwayFromZero);
    }
}
