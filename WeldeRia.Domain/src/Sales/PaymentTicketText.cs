using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// One row of the payment block of a printed ticket: the method line and
/// its amount right-aligned. A foreign cash line is followed by a row
/// announcing the rate, with an empty right side.
/// </summary>
public readonly record struct PaymentTicketLine(string Label, string Amount);

/// <summary>The payment block of a printed ticket, with no money surface.</summary>
public static class PaymentTicketText
{
    /// <summary>
    /// The payment block of a printed ticket: one line per payment part, a
    /// foreign cash line followed by its rate, then the "Vuelto:" lines, the
    /// change in the rate's own denomination first and then any change in the
    /// main currency. A sale with no payment parts keeps the single line
    /// named by the sale's main method.
    /// </summary>
    /// <param name="paperSymbol">The main currency's Symbol.</param>
    public static IReadOnlyList<PaymentTicketLine> Lines(
        IReadOnlyCollection<SalePaymentPart> parts, string? saleMethod, decimal total,
        string paperSymbol, IFormatProvider provider)
    {
        // Rows are appended in ticket order, so the order of the steps below is the printed order.
        var lines = new List<PaymentTicketLine>();

        string Money(decimal amount)
            => ForeignMoney.MainText(paperSymbol, amount, provider);

        void MoneyLine(string label, decimal amount)
            => lines.Add(new PaymentTicketLine(label, Money(amount)));

        foreach (var part in parts)
        {
            if (part.IsForeign)
            {
                // A foreign part with no foreign amount prints as zero of its currency rather than
                // failing.
                var foreignText = ForeignMoney.ForeignText(
                    part.CurrencyCode!, part.ForeignAmount ?? 0, provider);
                // The right side shows what the foreign cash was worth in the main currency, not
                // the foreign figure.
                lines.Add(new PaymentTicketLine($"{part.Method} {foreignText}:",
                    ForeignMoney.MainText(paperSymbol, part.ReceivedWorth, provider)));
                // The rate row carries an empty amount so the right column stays aligned.
                lines.Add(new PaymentTicketLine(
                    ForeignMoney.RateLabel(part.CurrencyCode!, part.ExchangeRate!.Value,
                        paperSymbol, provider),
                    string.Empty));
            }
            else
            {
                // The amount handed over wins over the amount applied, so cash tendered above the
                // total shows in full.
                MoneyLine(part.Method + ":", part.AmountReceived ?? part.Amount);
            }
        }
        // The reference shape: when there was no payment at all, the ticket
        // lists the payment method by name.
        if (lines.Count == 0)
        {
            // Only reached when parts is empty: every part, foreign or not, adds at least one row.
            MoneyLine(saleMethod + ":", total);
        }

        var foreignChange = CheckoutPayment.ForeignChangeOf(parts);
        var mainChange = CheckoutPayment.ChangeOf(parts);
        // Foreign change prints first in its own coins; main change joins it only when above zero.
        if (foreignChange is (string changeCurrency, decimal coinAmount))
        {
            lines.Add(new PaymentTicketLine("Vuelto:",
                ForeignMoney.ForeignText(changeCurrency, coinAmount, provider)));
            if (mainChange is > 0)
            {
                MoneyLine("Vuelto:", mainChange.Value);
            }
        }
        else if (mainChange is { } lone)
        {
            // Without foreign change, any main change prints, zero included.
            MoneyLine("Vuelto:", lone);
        }
        return lines;
    }

    /// <summary>
    /// How much the customer paid: one figure in the plain case, the main
    /// money and each foreign line separated by "+" once there is any foreign
    /// cash.
    /// </summary>
    public static string CashReceived(CheckoutPaymentResult result, string mainSymbol,
        IFormatProvider provider)
    {
        var foreignLines = result.ForeignCashReceived;
        if (foreignLines.Count == 0)
        {
            // Plain case: a bare "N2" number with no currency symbol, e.g. 1234.5 shows as
            // "1,234.50" in a culture using those separators.
            return result.CashReceived.ToString("N2", provider);
        }
        var lines = new List<string>();
        // With foreign cash, a zero main amount is left out so the text doesn't start with a zero
        // figure.
        if (result.CashReceived > 0)
        {
            lines.Add(ForeignMoney.MainText(mainSymbol, result.CashReceived, provider));
        }
        lines.AddRange(foreignLines.Select(
            line => ForeignMoney.ForeignText(line.CurrencyCode, line.Amount, provider)));
        return string.Join(" + ", lines);
    }
}
