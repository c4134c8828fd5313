using System.Collections.Generic;
using WeldeRia.Domain.Cash;
using WeldeRia.WPF.Converters;

namespace WeldeRia.WPF.ViewModels.CashRegister;

/// <summary>
/// One line of how a cash session was built up — the opening, a kind of movement, or
/// the amount the drawer should hold — worded here rather than in a binding converter,
/// so the currency symbol travels with the value.
/// </summary>
public sealed record CashBreakdownItem(
    string Label,
    decimal Amount,
    string Currency,
    CashBreakdownKind Kind)
{
    /// <summary>The display string "<see cref="Currency" /> <see cref="Amount" />" — signed, with two decimals.</summary>
    public CultureText Text => new(provider => (Amount < 0 ? "-" : "") + Currency + " " + System.Math.Abs(Amount).ToString("N2", provider));

    /// <summary>
    /// <paramref name="input" /> spelled out line by line, a movement reading as what
    /// it did rather than its sign, ending with the expected amount from
    /// <c>CashSessionTotals.ResolveExpectedAmount</c>.
    /// </summary>
    public static IReadOnlyList<CashBreakdownItem> From(CashSessionInput input, string currency)
    {
        // Outflows are negated here, so the lines keep a consistent sign: refunds of 30 appear as
        // -30.
        var items = new List<CashBreakdownItem>
        {
            new("Monto inicial", input.OpeningAmount, currency, CashBreakdownKind.Opening),
            new("Ventas en efectivo", input.CashSales, currency, CashBreakdownKind.In),
            new("Abonos de clientes", input.CustomerPayments, currency, CashBreakdownKind.In),
            new("Ingresos de efectivo", input.CashIn, currency, CashBreakdownKind.In),
            new("Devoluciones en efectivo", -input.CashRefunds, currency, CashBreakdownKind.Out),
            new("Retiros de efectivo", -input.CashOut, currency, CashBreakdownKind.Out)
        };

        // Added only when nonzero, so a session without foreign-currency change shows no empty
        // line for it.
        if (input.ForeignPaymentChange != 0)
        {
            items.Add(new("Vuelto de pagos en otra moneda", -input.ForeignPaymentChange, currency, CashBreakdownKind.Out));
        }

        // The expected amount comes from the domain totals rather than summing these lines, so it
        // always matches what the verdict compares against.
        items.Add(new("Efectivo esperado", CashSessionTotals.ResolveExpectedAmount(input), currency, CashBreakdownKind.Expected));
        return items;
    }
}
