using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class PaymentTicketTextTests
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // Job 20's ticket: each payment with its amount, foreign cash with its worth and rate, then the change.
    [Fact]
    public void The_ticket_lists_each_payment_then_the_change()
    {
        var payment = CheckoutPayment.SingleForeign(PaymentMethods.Cash, 64.40m, new ForeignCurrency("USD", 36.5m), 2m, null, null);

        var lines = PaymentTicketText.Lines(payment.Parts.ToList(), payment.SaleMethod, 64.40m, "C$", Invariant);

        Assert.Equal(
        [
            new("Efectivo USD 2.00:", "C$ 73.00"),
            new("TC: 1 USD = C$ 36.50", ""),
            new("Vuelto:", "C$ 8.60"),
        ], lines);
    }

    [Fact]
    public void Change_in_another_currency_prints_before_the_main_change()
    {
        var change = new ChangeInOther(new ForeignCurrency("USD", 36.5m), Amount: 3m);
        var payment = CheckoutPayment.Single(PaymentMethods.Cash, 60m, 300m, null, null, change);

        var lines = PaymentTicketText.Lines(payment.Parts.ToList(), payment.SaleMethod, 60m, "C$", Invariant);

        Assert.Equal(["Efectivo:", "Vuelto:", "Vuelto:"], lines.Select(line => line.Label));
        Assert.Equal(["C$ 300.00", "USD 3.00", "C$ 130.50"], lines.Select(line => line.Amount));
    }

    [Fact]
    public void A_sale_with_no_payment_parts_keeps_its_method_line()
        => Assert.Equal([new PaymentTicketLine("Crédito:", "C$ 50.00")],
            PaymentTicketText.Lines([], "Crédito", 50m, "C$", Invariant));
}
