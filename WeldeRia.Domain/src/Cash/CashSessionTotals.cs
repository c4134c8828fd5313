/*
 * Works out how much cash a drawer should hold from its opening amount and the session's cash
 * movements, compares that with a counted amount, and classifies the gap. Summarize chains
 * ResolveExpectedAmount and ResolveDifference into one record that also carries the inputs. Judge
 * applies the same counted-minus-expected sign.
 */
namespace WeldeRia.Domain.Cash;

public readonly record struct CashSessionInput(
    decimal OpeningAmount,
    decimal CashSales,
    decimal CustomerPayments,
    decimal CashIn,
    decimal CashOut,
    decimal CashRefunds = 0m,
    decimal ForeignPaymentChange = 0m);

public readonly record struct CashSessionSummary(
    decimal OpeningAmount,
    decimal CashSales,
    decimal CustomerPayments,
    decimal CashIn,
    decimal CashOut,
    decimal CashRefunds,
    decimal ExpectedAmount,
    decimal CountedAmount,
    decimal DifferenceAmount,
    decimal ForeignPaymentChange = 0m);

public static class CashSessionTotals
{
    public static decimal ResolveExpectedAmount(CashSessionInput input)
    {
        // Inflows add and outflows subtract. For example, opening 100, sales 50, cash out 20 and
        // refunds 5 give 125.
        return input.OpeningAmount
               + input.CashSales
               + input.CustomerPayments
               + input.CashIn
               - input.CashOut
               - input.CashRefunds
               - input.ForeignPaymentChange;
    }

    public static decimal ResolveDifference(decimal expectedAmount, decimal countedAmount)
    {
        // A positive result means more cash was counted than expected, and Judge relies on this
        // sign.
        return countedAmount - expectedAmount;
    }

    public static decimal ResolveDisplayDifference(decimal difference)
    {
        // This drops the sign, so whether it is a surplus or a shortfall must come from Judge or
        // the raw difference.
        return Math.Abs(difference);
    }

    public static CashCountVerdict Judge(decimal expectedAmount, decimal? countedAmount)
    {
        // A missing count returns NotCounted before any arithmetic.
        if (!countedAmount.HasValue)
        {
            return CashCountVerdict.NotCounted;
        }

        var difference = ResolveDifference(expectedAmount, countedAmount.Value);
        return difference > 0 ? CashCountVerdict.Surplus
               : difference < 0 ? CashCountVerdict.Shortfall
               : CashCountVerdict.Balanced;
    }

    public static CashSessionSummary Summarize(CashSessionInput input, decimal countedAmount)
    {
        var expected = ResolveExpectedAmount(input);
        return new CashSessionSummary(
            input.OpeningAmount,
            input.CashSales,
            input.CustomerPayments,
            input.CashIn,
            input.CashOut,
            input.CashRefunds,
            expected,
            countedAmount,
            ResolveDifference(expected, countedAmount),
            input.ForeignPaymentChange);
    }
}
