using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Pricing;

namespace WeldeRia.Domain.Sales;

/// <summary>The breakdown of one refund figure, from the gross relief to what is handed back.</summary>
/// <param name="Before">What the kept units gave back before any discount, cash rounding included.</param>
/// <param name="LineDiscount">The line discount taken off it.</param>
/// <param name="SaleDiscount">The whole-sale discount's share taken off it.</param>
/// <param name="Refund">The rounded figure the cashier actually hands back.</param>
/// <param name="CashRounding">Cash rounding the refund gives back, included in <paramref name="Before"/>.</param>
public readonly record struct RefundBreakdown(
    decimal Before,
    decimal LineDiscount,
    decimal SaleDiscount,
    decimal Refund,
    decimal CashRounding = 0m)
{
    /// <summary>Whether the discount made the refund worth telling about.</summary>
    public bool HasDiscount => LineDiscount > 0m || SaleDiscount > 0m;

    /// <summary>Whether the ticket has anything above the adjusted subtotal worth breaking down —
    /// a discount, or cash rounding handed back.</summary>
    public bool HasSteps => HasDiscount || CashRounding != 0m;
}

/// <summary>
/// Returning part, or all, of something the branch sold: the label each register shows, the stock
/// reason a return carries, the money a partial return gives back for its own units — with or
/// without the sale's discounts taken off them — and the way that money goes back.
/// </summary>
public static class SaleReturns
{
    /// <summary>The label shown once a refund has touched every line, on both registers.</summary>
    public const string AnnulledLabel = "Anulada";

    /// <summary>The label shown while only some units have come back, on both registers.</summary>
    public const string PartialLabel = "Devolución parcial";

    /// <summary>
    /// The status a sale reads as from its refunds alone.
    /// </summary>
    public static SaleReturnStatus StatusOf(bool hasReturns, bool anyCompletesSale) =>
        !anyCompletesSale
            ? hasReturns ? SaleReturnStatus.Partial : SaleReturnStatus.None
            : SaleReturnStatus.Annulled;

    /// <summary>
    /// Short wording for the sales screen. Empty when there is no refund.
    /// </summary>
    public static string Label(SaleReturnStatus status) => status switch
    {
        SaleReturnStatus.Partial => PartialLabel,
        SaleReturnStatus.Annulled => AnnulledLabel,
        _ => string.Empty,
    };

    /// <summary>
    /// Shorter wording for exported reports.
    /// </summary>
    public static string ExportLabel(SaleReturnStatus status) => status switch
    {
        SaleReturnStatus.Partial => "Parcial",
        SaleReturnStatus.Annulled => AnnulledLabel,
        _ => string.Empty,
    };

    /// <summary>
    /// How a return reads wherever it is named under one sale.
    /// </summary>
    public static string Describe(int saleNumber) =>
        "Devolución de la venta N.º " + saleNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The stock reason a return carries, naming the sale it came from.
    /// </summary>
    public static string StockReason(int saleNumber) => "Devolución · " + SaleNumbering.Describe(saleNumber);

    /// <summary>The units a sale line still has left to give back.</summary>
    public static decimal Remaining(decimal soldQuantity, decimal returnedQuantity) =>
        Math.Max(0m, soldQuantity - returnedQuantity);

    /// <summary>
    /// The money a line gives back for its own refunded units: its stored total, spread over the
    /// whole sold quantity, never higher than what the line has left to refund.
    /// </summary>
    public static decimal LineRefund(decimal lineTotal, decimal soldQuantity, decimal returnedQuantity, decimal refundedAmount, decimal quantity)
    {
        var remainingMoney = Math.Max(0m, lineTotal - refundedAmount);
        var remainingUnits = Remaining(soldQuantity, returnedQuantity);
        // Checked after computing the remainders so a line already fully returned, an empty
        // quantity or a zero sold quantity refunds nothing and the division below never sees a
        // zero divisor.
        if (quantity <= 0m || remainingUnits <= 0m || soldQuantity <= 0m)
        {
            return 0m;
        }

        // Every remaining unit gives back whatever is left: the cents the spread rounds off
        // would otherwise stay in the refund total forever, as nothing else could give
        // them back.
        if (quantity >= remainingUnits)
        {
            return remainingMoney;
        }

        // A partial return spreads the whole stored total over the sold units, e.g. 10.00 over 3
        // units, 1 returned gives 3.33; capped so repeated partial refunds never exceed what the
        // line has left.
        return Math.Min(remainingMoney, SalePricing.RoundMoney(lineTotal * quantity / soldQuantity));
    }

    /// <summary>
    /// What a line cost once its share of the sale's cash rounding is off it.
    /// </summary>
    public static decimal LineValue(decimal lineTotal, decimal cashRoundingShare) => lineTotal - cashRoundingShare;

    /// <summary>What a refund that completes the sale gives back of the sale's cash rounding:
    /// cash charged minus the earlier refunds minus the lines total.
    /// Zero when the refund does not complete the sale.</summary>
    public static decimal SaleRoundingBack(bool completesSale, decimal charged, decimal earlierGiven, decimal linesTotal) =>
        completesSale ? charged - earlierGiven - linesTotal : 0m;

    /// <summary>
    /// What a cash refund hands back once the till rounds it the way the sale rounded. Without a
    /// rounding, or for no money, the amount is handed back as it is; a rounding that comes to
    /// nothing leaves it as it is too.
    /// </summary>
    public static decimal CashHandedBack(decimal money, CashRounding? rounding)
    {
        // A missing rounding or a zero or negative amount skips the till rounding entirely.
        if (rounding is not { } cash || money <= 0m)
        {
            return money;
        }

        // A change of zero or less means the rounding gave nothing usable, so the unrounded money
        // is kept instead of handing back nothing.
        var change = cash.Change(money);
        return change > 0m ? change : money;
    }

    /// <summary>
    /// What a return gives back before any of the sale's discounts leave it: the line's stored
    /// total minus the <paramref name="cashRoundingShare"/> off it, with the line discount and the
    /// whole-sale discount's share rejoined, spread over the returned units and rounded to the
    /// cent. Every step lands in the breakdown, ending at <paramref name="refund"/>.
    /// </summary>
    public static RefundBreakdown BreakDown(
        decimal lineTotal, decimal lineDiscount, decimal saleDiscountShare,
        decimal soldQuantity, decimal quantity, decimal refund, decimal cashRoundingShare = 0m)
    {
        if (quantity <= 0m || soldQuantity <= 0m)
        {
            // A zero or negative quantity, or no units sold, yields an all-zero breakdown.
            return new RefundBreakdown(0m, 0m, 0m, 0m, 0m);
        }

        var discounted = lineDiscount > 0m || saleDiscountShare > 0m;

        if (!discounted && cashRoundingShare == 0m)
        {
            // Nothing to break down: before and refund are the same figure.
            return new RefundBreakdown(refund, 0m, 0m, refund, 0m);
        }

        // Rejoining both discounts and removing the cash rounding share rebuilds what the line
        // stood at before its discounts, e.g. 90.00 total, 0.05 rounding, 10.00 line and 5.00 sale
        // discount gives 104.95.
        var kept = lineTotal - cashRoundingShare + lineDiscount + saleDiscountShare;
        var gross = quantity >= soldQuantity
            ? kept
            : SalePricing.RoundMoney(kept * quantity / soldQuantity);

        // Rounding alone is present here, so no discount step is needed.
        if (!discounted)
        {
            // Without discounts the whole gap between the refund and the spread gross is cash
            // rounding handed back, which may be negative.
            return new RefundBreakdown(gross, 0m, 0m, refund, refund - gross);
        }

        // The cash rounding's share of the returned units.
        var cashShare = quantity >= soldQuantity
            ? cashRoundingShare
            : SalePricing.RoundMoney(cashRoundingShare * quantity / soldQuantity);
        // Gross is raised to at least the refund less its rounding share, so the discount taken
        // off below is never negative even when rounding makes the refund exceed the spread gross.
        gross = Math.Max(gross, refund - cashShare);

        // Everything between the gross plus the rounding handed back and the actual refund counts
        // as discount, so Before minus both discounts always lands on Refund.
        var off = gross + cashShare - refund;
        // With no sale discount the whole gap is the line discount; with no line discount it is
        // all sale discount; otherwise the line discount takes its spread share, capped at the
        // gap, and the sale discount takes the rest.
        var lineOff = saleDiscountShare <= 0m
            ? off
            : lineDiscount <= 0m
                ? 0m
                : Math.Min(off, SalePricing.RoundMoney(lineDiscount * Math.Min(quantity, soldQuantity) / soldQuantity));
        var saleOff = off - lineOff;

        return new RefundBreakdown(gross, lineOff, saleOff, refund, cashShare);
    }

    /// <summary>
    /// Why a return's quantity cannot stand, or null when it can. Bulk lines are the only ones
    /// returned fractionally, so they are not checked here.
    /// </summary>
    public static string? DescribeQuantityProblem(bool isBulk, decimal? quantity, decimal remaining, IFormatProvider provider)
    {
        if (isBulk)
        {
            return null;
        }

        // A missing, zero or negative quantity is reported the same way.
        if (quantity is not { } amount || amount <= 0m)
        {
            return "Escribe cuántos devuelve";
        }

        // Only non-bulk lines reach here, and they return whole units only.
        if (amount != decimal.Truncate(amount))
        {
            return "Se devuelven unidades enteras";
        }

        if (amount > remaining)
        {
            var left = QuantityInput.Render(remaining, 0, provider);
            // Singular wording for exactly one unit left, plural otherwise.
            return remaining == 1m ? "Queda " + left + " por devolver" : "Quedan " + left + " por devolver";
        }

        return null;
    }

    /// <summary>
    /// Whether giving back <paramref name="lines"/> returns every unit the sale had.
    /// </summary>
    public static bool Completes(IEnumerable<(decimal Sold, decimal Returned)> lines) =>
        lines.All(line => line.Returned >= line.Sold);

    /// <summary>
    /// Whether a customer who owes money can take a refund as a debt payment — only one
    /// that owes anything.
    /// </summary>
    public static bool OffersDebt(bool hasCustomer, decimal customerBalance) => hasCustomer && customerBalance > 0m;

    /// <summary>
    /// Which way a refund pays by default: debt when the sale was partly charged to the
    /// customer's debt and debt is offered; otherwise <see cref="DefaultMoneyOption"/>.
    /// </summary>
    public static RefundOption DefaultOption(IReadOnlyList<SalePaymentPart> payments, bool offersDebt) =>
        payments.Any(part => part.Method == "Crédito" && part.Amount > 0m) && offersDebt
            ? RefundOption.Debt
            : DefaultMoneyOption(payments);

    /// <summary>
    /// The method a refund gives the money back as: the method of the sale's largest money part,
    /// counting only parts with money, cash when there is none.
    /// </summary>
    public static RefundOption DefaultMoneyOption(IReadOnlyList<SalePaymentPart> payments)
    {
        // Debt parts and empty parts never choose the method; ties between equal amounts keep the
        // first part listed.
        var method = payments.Where(part => part.Method != "Crédito" && part.Amount > 0m)
            .OrderByDescending(part => part.Amount)
            .Select(part => part.Method)
            .FirstOrDefault();

        // Any method not named here, including none at all, refunds as cash.
        return method switch
        {
            "Tarjeta" => RefundOption.Card,
            "Transferencia" => RefundOption.Transfer,
            _ => RefundOption.Cash,
        };
    }

    /// <summary>
    /// The stored method name a refund option stands for, null for debt (a reversal, not a method).
    /// </summary>
    public static string? MethodOf(RefundOption option) => option switch
    {
        RefundOption.Cash => "Efectivo",
        RefundOption.Card => "Tarjeta",
        RefundOption.Transfer => "Transferencia",
        _ => null,
    };

    /// <summary>
    /// The split between the customer's debt and money, given the return's total: the debt
    /// comes off first, at most what the customer owes and only when the refund goes to debt;
    /// the rest leaves in the method the cashier picked. The two amounts add up to the total.
    /// </summary>
    public static RefundSplit Split(decimal total, decimal customerBalance, bool fromDebt)
    {
        // A refund not sent to debt, or a customer owing nothing, gives back the whole total as
        // money.
        if (!fromDebt || customerBalance <= 0m)
        {
            return new RefundSplit(0m, total);
        }

        // Debt takes at most what the customer owes, so the money part is never negative while the
        // total is not.
        var debt = Math.Min(total, customerBalance);
        return new RefundSplit(debt, total - debt);
    }

    /// <summary>
    /// Plain wording of a refund's split for the totals box, empty when no money goes back and
    /// no debt is paid off.
    /// </summary>
    public static string Describe(RefundSplit split, decimal customerBalance, RefundOption moneyOption, IFormatProvider provider)
    {
        string Money(decimal amount) => amount.ToString("N2", provider);

        var lines = new List<string>();
        if (split.DebtAmount > 0m)
        {
            var remaining = customerBalance - split.DebtAmount;
            // Wording differs when the debt is paid off completely, so it never reads as falling
            // to zero twice.
            lines.Add(remaining > 0m ? $"Su deuda pasa de {Money(customerBalance)} a {Money(remaining)}." : $"Su deuda baja {Money(split.DebtAmount)} y queda en 0.");
        }

        if (split.MoneyAmount > 0m)
        {
            lines.Add($"Le devuelves {Money(split.MoneyAmount)} {MannerOf(moneyOption)}.");
        }
        else if (split.DebtAmount > 0m)
        {
            // Spelled out only when debt absorbed the whole refund; with neither part the result
            // stays empty.
            lines.Add("No sale dinero.");
        }

        return string.Join(" ", lines);
    }

    /// <summary>Wording of how a refund gives the money back; anything but card or transfer
    /// reads as cash.</summary>
    public static string MannerOf(RefundOption option) => option switch
    {
        RefundOption.Card => "con tarjeta",
        RefundOption.Transfer => "por transferencia",
        _ => "en efectivo",
    };

    /// <summary>
    /// Wording of how a refund gives back money that came in by a sale's method; anything
    /// unnamed reads as cash, the default.
    /// </summary>
    public static string MannerOf(string method) => MannerOf(OptionOf(method));

    /// <summary>
    /// The option a sale part's method names as a manner to give the money back in, the
    /// mapping <see cref="MannerOf(string)"/> reads through. Anything unnamed pays out as cash,
    /// the default.
    /// </summary>
    public static RefundOption OptionOf(string method) => method switch
    {
        "Tarjeta" => RefundOption.Card,
        "Transferencia" => RefundOption.Transfer,
        _ => RefundOption.Cash,
    };

    /// <summary>
    /// The ways a return can give back foreign currency: the sale's foreign money parts, each
    /// method, currency and rate once, ordered by option and then by currency code. Empty when
    /// the sale held no foreign money.
    /// </summary>
    public static IReadOnlyList<ForeignRefundOption> ForeignOptions(IReadOnlyList<SalePaymentPart> payments) =>
        payments.Where(part => part.IsForeign && part.Method != "Crédito" && part.Amount > 0m)
            .Select(part => new ForeignRefundOption(OptionOf(part.Method), part.CurrencyCode!, part.ExchangeRate!.Value))
            .Distinct()
            .OrderBy(option => option.Option)
            .ThenBy(option => option.CurrencyCode, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Which manner a refund opens on: the method of the sale's largest money part, with its
    /// currency when that part was foreign (null for the main currency). Cash in the main
    /// currency when the sale had no money part.
    /// </summary>
    public static (RefundOption Option, string? CurrencyCode) DefaultMoneyChoice(IReadOnlyList<SalePaymentPart> payments)
    {
        var part = payments
            .Where(part => part.Method != "Crédito" && part.Amount > 0m)
            .OrderByDescending(part => part.Amount).Cast<SalePaymentPart?>().FirstOrDefault();
        // The cast to a nullable lets FirstOrDefault yield null when no money part exists, instead
        // of a default part.
        return part is not { } found ? (RefundOption.Cash, null) : (OptionOf(found.Method), found.IsForeign ? found.CurrencyCode : null);
    }

    /// <summary>
    /// The foreign amount a refund hands back. A refund that completes a sale paid wholly in
    /// the option's currency, with no debt now or in the earlier refunds, hands back what the
    /// sale took in that currency less what earlier refunds gave back; any other refund converts
    /// its money at the option's rate.
    /// </summary>
    public static decimal ForeignRefund(
        decimal moneyAmount, decimal debtAmount, ForeignRefundOption option, IReadOnlyList<SalePaymentPart> payments,
        bool completesSale, IReadOnlyList<(string? CurrencyCode, decimal ForeignAmount, decimal DebtAmount)> earlier)
    {
        // Any debt part, or any part in another currency, rules out handing back the exact foreign
        // amount taken; an empty payment list does too.
        var allInCurrency = payments.Count > 0
            && payments.All(part => part.Method != "Crédito" && part.CurrencyCode == option.CurrencyCode);
        // Earlier refunds must also have gone wholly in this currency with no debt, or subtracting
        // their foreign amounts from what was taken would mix units.
        var onlyMoney = debtAmount == 0m
            && earlier.All(refund => refund.DebtAmount == 0m && refund.CurrencyCode == option.CurrencyCode);

        if (completesSale && allInCurrency && onlyMoney)
        {
            var taken = payments.Sum(part => part.ForeignValue);
            // Floored at zero so earlier refunds that gave back more than was taken never produce
            // a negative refund.
            return Math.Max(0m, taken - earlier.Sum(refund => refund.ForeignAmount));
        }

        // Every other case converts the money at the sale's own rate for the option.
        return ForeignMoney.Refund(moneyAmount, option.ExchangeRate);
    }

    /// <summary>
    /// The least foreign amount a split refund can give: the smallest whole foreign cent worth
    /// at least half a cent of the main currency at <paramref name="rate"/>.
    /// </summary>
    public static decimal MinSplitRefund(decimal rate) => Math.Ceiling(0.5m / rate) / 100m;

    /// <summary>The most a split refund's foreign amount can be, so that the main currency is
    /// still left something once the foreign part is rounded to its cent. Zero when the total
    /// is a cent or less, or the rate is not positive.</summary>
    public static decimal MaxSplitRefund(decimal total, decimal rate) =>
        total <= 0.01m || rate <= 0m ? 0m : Math.Max(0m, (Math.Ceiling((total - 0.005m) * 100m / rate) - 1m) / 100m);

    /// <summary>The main-currency part a split refund settles in once the foreign amount
    /// <paramref name="other"/> is converted at <paramref name="rate"/> — or null when
    /// <paramref name="other"/> cannot settle part of the refund: outside
    /// <see cref="MinSplitRefund"/>–<see cref="MaxSplitRefund"/>, or not a cent-rounded
    /// amount.</summary>
    public static decimal? SplitRefundRemainder(decimal total, decimal rate, decimal other)
    {
        // The foreign amount must be whole cents and between the least and most split amounts, so
        // both currencies get a positive part; anything else yields null rather than a remainder.
        if (other <= 0m || other > MaxSplitRefund(total, rate) || other < MinSplitRefund(rate) || other != SalePricing.RoundMoney(other))
        {
            return null;
        }

        // The main part is what the rounded converted foreign amount leaves, e.g. total 100.00,
        // rate 0.55, other 50.00 gives 100.00 minus 27.50, that is 72.50.
        return total - SalePricing.RoundMoney(other * rate);
    }

    /// <summary>"$10,00 y ¢5,00", the split's two amounts as a refund's sentence names them.</summary>
    public static string SplitRefundAmounts(string code, decimal other, string mainSymbol, decimal remainder, IFormatProvider provider) =>
        ForeignMoney.ForeignText(code, other, provider) + " y " + ForeignMoney.MainText(mainSymbol, remainder, provider);

    /// <summary>
    /// One plain sentence for a foreign-money refund, read like
    /// <see cref="Describe(RefundSplit, decimal, RefundOption, IFormatProvider)"/>: an
    /// all-in-foreign return names the foreign amount and the sale's rate; a split one names
    /// both amounts. Debt wording is the same either way.
    /// </summary>
    public static string DescribeForeign(
        RefundSplit split, decimal customerBalance, ForeignRefundOption option, decimal foreignAmount, string mainSymbol,
        IFormatProvider provider, decimal? mainCash = null)
    {
        string Money(decimal amount) => ForeignMoney.MainText(mainSymbol, amount, provider);

        var lines = new List<string>();
        if (split.DebtAmount > 0m)
        {
            var remaining = customerBalance - split.DebtAmount;
            lines.Add(remaining > 0m ? $"Su deuda pasa de {Money(customerBalance)} a {Money(remaining)}." : $"Su deuda baja {Money(split.DebtAmount)} y queda en 0.");
        }

        if (split.MoneyAmount > 0m)
        {
            // A main-currency cash amount marks a split refund, which names both amounts and
            // leaves out the rate sentence.
            var given = mainCash is { } cash
                ? SplitRefundAmounts(option.CurrencyCode, foreignAmount, mainSymbol, cash, provider)
                : ForeignMoney.ForeignText(option.CurrencyCode, foreignAmount, provider);
            var rate = mainCash is null
                ? ", con el tipo de cambio de la venta (" + ForeignMoney.RateLabel(option.CurrencyCode, option.ExchangeRate, mainSymbol, provider) + ")"
                : string.Empty;
            lines.Add($"Le devuelves {given} {MannerOf(option.Option)}{rate}.");
        }

        return string.Join(" ", lines);
    }

    /// <summary>
    /// One plain sentence for a refund's split, read like
    /// <see cref="Describe(RefundSplit, decimal, RefundOption, IFormatProvider)"/> but with the
    /// main currency's symbol on its amounts.
    /// </summary>
    public static string DescribeWithSymbol(RefundSplit split, decimal customerBalance, RefundOption moneyOption, string mainSymbol, IFormatProvider provider)
    {
        string Money(decimal amount) => ForeignMoney.MainText(mainSymbol, amount, provider);

        var lines = new List<string>();
        if (split.DebtAmount > 0m)
        {
            var remaining = customerBalance - split.DebtAmount;
            lines.Add(remaining > 0m ? $"Su deuda pasa de {Money(customerBalance)} a {Money(remaining)}." : $"Su deuda baja {Money(split.DebtAmount)} y queda en 0.");
        }

        if (split.MoneyAmount > 0m)
        {
            lines.Add($"Le devuelves {Money(split.MoneyAmount)} {MannerOf(moneyOption)}.");
        }
        else if (split.DebtAmount > 0m)
        {
            lines.Add("No sale dinero.");
        }

        return string.Join(" ", lines);
    }

    /// <summary>"Tarjeta en USD" for one pick.</summary>
    public static string ForeignOptionLabel(ForeignRefundOption option) => MethodOf(option.Option) + " en " + option.CurrencyCode;

    /// <summary>
    /// The comprobante's foreign refund line: "Efectivo $10.00:" over the main-currency money
    /// it settled.
    /// </summary>
    public static (string Label, string Amount) ForeignTicketLine(
        string method, decimal mainAmount, string code, decimal foreignAmount, decimal rate, string mainSymbol, IFormatProvider provider) =>
        (method + " " + ForeignMoney.ForeignText(code, foreignAmount, provider) + ":", ForeignMoney.MainText(mainSymbol, mainAmount, provider));

    /// <summary>
    /// The export's foreign refund line: the main-currency money with the foreign amount and
    /// the rate beside it; a split names both amounts and the rate.
    /// </summary>
    public static string ForeignExportText(
        string method, decimal mainAmount, string code, decimal foreignAmount, decimal rate, string mainSymbol, IFormatProvider provider, decimal? mainCash = null)
    {
        var fx = ForeignMoney.RateLabel(code, rate, mainSymbol, provider);
        // A split names both amounts beside the rate; otherwise the main amount leads with the
        // foreign amount and the rate in brackets.
        return mainCash is decimal onSale
            ? $"{method} {SplitRefundAmounts(code, foreignAmount, mainSymbol, onSale, provider)} ({fx})"
            : $"{method} {ForeignMoney.MainText(mainSymbol, mainAmount, provider)} " +
              $"({ForeignMoney.ForeignText(code, foreignAmount, provider)}, {fx})";
    }
}

/// <summary>
/// One way a foreign-currency refund can give the money back: its method, the currency and
/// the sale's own rate for it.
/// </summary>
public readonly record struct ForeignRefundOption(RefundOption Option, string CurrencyCode, decimal ExchangeRate);
