/*
 * Checks CashRounding with table-driven cases: how one step and direction round the amount due and
 * the change, how a rounding amount is shared over sale lines, and the sample text shown for a
 * setting.
 */
using System.Globalization;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class CashRoundingTests
{
    /// <summary>
    /// Rows hold step, direction, amount, expected due and expected change. Step 10 Down keeps 4
    /// due but turns its change to 0, Nearest rounds 7.5 to 7, and step 0 leaves 73.41 untouched.
    /// </summary>
    [Theory]
    [InlineData(10, CashRoundingDirection.Down, 4, 4, 0)]
    [InlineData(1, CashRoundingDirection.Nearest, 7.5, 7, 7)]
    [InlineData(0.05, CashRoundingDirection.Up, 73.41, 73.45, 73.45)]
    [InlineData(0, CashRoundingDirection.Nearest, 73.41, 73.41, 73.41)]
    [InlineData(1, CashRoundingDirection.Nearest, -3, -3, 0)]
    public void Cash_rounding_of_the_due_and_of_the_change(double step, CashRoundingDirection direction,
        double amount, double due, double change)
    {
        var rounding = new CashRounding((decimal)step, direction);

        Assert.Equal((decimal)due, rounding.Due((decimal)amount));
        Assert.Equal((decimal)change, rounding.Change((decimal)amount));
    }

    /// <summary>
    /// Lines of 10 and 30 take 0.02 and 0.08 of 0.10. A negative line takes nothing, so the 0.05
    /// line carries the whole 0.10.
    /// </summary>
    [Theory]
    [InlineData(0.10, new[] { 10.0, 30.0 }, new[] { 0.02, 0.08 })]
    [InlineData(-0.10, new[] { 10.0, 30.0 }, new[] { -0.02, -0.08 })]
    [InlineData(0.10, new[] { 0.05, -1.0 }, new[] { 0.10, 0.0 })]
    public void Cash_rounding_is_spread_over_the_lines(double rounding, double[] lines, double[] shares)
        => Assert.Equal(shares.Select(share => (decimal)share),
            CashRounding.Spread((decimal)rounding, lines.Select(line => (decimal)line).ToList()));

    [Fact]
    public void The_example_shows_the_subtotal_with_its_cents()
        => Assert.Equal("Ejemplo: C$ 73.40 pasa a C$ 73.",
            CashRounding.Example(1m, CashRoundingDirection.Nearest, "C$", CultureInfo.InvariantCulture));
}
