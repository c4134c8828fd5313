using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Customers;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// The customer's standing that rides under a sale's own payment lines on a ticket — "Saldo
/// pendiente:" and, when there is an earlier balance, "Saldo anterior:".
/// </summary>
internal static class TicketBalanceLines
{
    /// <param name="paperSymbol">
    /// What to call the main currency on this paper.
    /// </param>
    public static IReadOnlyList<TicketPaymentLine> For(
        SaleTicketBalance? balance, string paperSymbol, IFormatProvider? provider = null)
    {
        if (balance is null)
        {
            // No balance on the sale means no standing lines at all.
            return [];
        }

        provider ??= CultureInfo.CurrentCulture;
        string Money(decimal amount) => ForeignMoney.MainText(paperSymbol, amount, provider);

        var pending = new TicketPaymentLine("Saldo pendiente:", Money(balance.Pending));
        // The earlier balance, when present, prints above the pending one.
        return balance.Previous is { } previous
            ? [new TicketPaymentLine("Saldo anterior:", Money(previous)), pending]
            : [pending];
    }
}
