using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Figura una cobranza: arma sus partes y calcula vuelto, faltante y
/// redondeo antes de guardar la venta. No toca estado.
/// </summary>
public static class CheckoutPayment
{
    /// <summary>Largo maximo del codigo de autorizacion.</summary>
    public const int ReferenceMaxLength = 30;

    /// <summary>
    /// Cobranza con una sola forma de pago en la moneda principal. El
    /// efectivo pide su recibido y reparte el vuelto; las demas formas van
    /// por el total.
    /// </summary>
    public static CheckoutPaymentResult Single(
        string method,
        decimal total,
        decimal cashReceived,
        string? reference,
        CashRounding? rounding = null,
        ChangeInOther? change = null)
    {
        // El efectivo pide su recibido: con faltante no hay venta; con
        // sobrante se reparte el vuelto entre la principal y otra moneda.
        if (PaymentMethods.IsCash(method))
        {
            var due = CashDue(total, cashReceived, rounding);
            // Short cash keeps the line at the full total and reports the missing amount against
            // the rounded due, together with the rounding itself.
            if (cashReceived < due)
                return new CheckoutPaymentResult([new SalePaymentPart(
                    method, total, AmountReceived: cashReceived)],
                    decimal.Zero, due - cashReceived, CheckoutPaymentProblem.Short,
                    decimal.Zero, null, decimal.Zero, due - total,
                    decimal.Zero, decimal.Zero, null, null);

            // The excess is measured from the rounded due, not from the total.
            var outcome = GiveChange(cashReceived - due, change, rounding);
            if (outcome.TooMuch)
                return new CheckoutPaymentResult([new SalePaymentPart(
                    method, due, AmountReceived: cashReceived)],
                    decimal.Zero, decimal.Zero, CheckoutPaymentProblem.ChangeOverLimit,
                    decimal.Zero, null, decimal.Zero, due - total,
                    outcome.Splittable, outcome.Max, outcome.MaxCode, cashReceived);

            // The amount charged is the rounded due plus the adjust from rounding the change. The
            // rounding reported is that sum minus the total.
            var main = MainCashPart(method, due + outcome.Adjust, cashReceived, outcome);
            return Result([main], outcome, due - total + outcome.Adjust, decimal.Zero, cashReceived);
        }

        // Only card and transfer keep a reference. Other forms drop it.
        var result = TakesReference(method) ? CleanReference(reference) : null;
        return new CheckoutPaymentResult([new SalePaymentPart(method, total, Reference: result)],
            decimal.Zero, decimal.Zero, CheckoutPaymentProblem.None, decimal.Zero, null,
            decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, null, null);
    }

    /// <summary>
    /// Cobranza en otra moneda. Las formas no efectivo van por el total
    /// convertido a esa moneda; el efectivo pide al menos ese monto y da el
    /// sobrante como vuelto, igual que el efectivo en la principal.
    /// </summary>
    public static CheckoutPaymentResult SingleForeign(
        string method,
        decimal total,
        ForeignCurrency currency,
        decimal foreignReceived,
        ChangeInOther? change,
        string? reference,
        CashRounding? rounding = null)
    {
        // El credito se cobra siempre en la moneda principal.
        if (method == "Crédito")
            return Single(method, total, default, default, default, default);

        var rate = currency.Rate;
        // El total expresado en la otra moneda.
        var asked = ForeignMoney.Asked(total, rate);

        if (!PaymentMethods.IsCash(method))
        {
            var reference2 = TakesReference(method) ? CleanReference(reference) : null;
            return new CheckoutPaymentResult([new SalePaymentPart(method, total, Reference: reference2,
                CurrencyCode: currency.Code, ExchangeRate: rate, ForeignAmount: asked)],
                decimal.Zero, decimal.Zero, CheckoutPaymentProblem.None, decimal.Zero, null,
                decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero, null, null);
        }

        // Negative input is read as nothing received.
        var received = Math.Max(0m, foreignReceived);
        // The amount missing is given twice: in the main currency through Worth, and in the
        // foreign currency as asked minus received.
        if (received < asked)
        {
            // Faltante: se indica en la principal y en la otra moneda.
            return new CheckoutPaymentResult(
                [new SalePaymentPart("Efectivo", total, null, null, currency.Code,
                    rate, received, decimal.Zero, decimal.Zero, null, null)],
                decimal.Zero, total - ForeignMoney.Worth(received, rate), CheckoutPaymentProblem.Short,
                decimal.Zero, null, asked - received, decimal.Zero, decimal.Zero, decimal.Zero, null, null);
        }

        // El sobrante del recibido, llevado a la principal, es el vuelto.
        var excess = ForeignExcess(received, rate, total);
        // Rounding applies here only to the main-currency share of the change. The adjust is
        // therefore the whole rounding of this sale.
        var outcome = GiveChange(excess, change, rounding);
        if (outcome.TooMuch)
            return new CheckoutPaymentResult(
                [new SalePaymentPart("Efectivo", total, null, null, currency.Code,
                    rate, received, decimal.Zero, decimal.Zero, null, null)],
                decimal.Zero, decimal.Zero, CheckoutPaymentProblem.ChangeOverLimit,
                decimal.Zero, null, decimal.Zero, decimal.Zero,
                outcome.Splittable, outcome.Max, outcome.MaxCode, decimal.Zero);

        // mainHanded stays zero because no main cash was handed over.
        var main = ForeignCashPart(currency, total + outcome.Adjust, received, outcome);
        return Result([main], outcome, outcome.Adjust, decimal.Zero, decimal.Zero);
    }

    /// <summary>
    /// Variante con el vuelto entero en la moneda recibida o en la principal.
    /// </summary>
    public static CheckoutPaymentResult SingleForeign(
        string method,
        decimal total,
        ForeignCurrency currency,
        decimal foreignReceived,
        bool changeInForeign,
        string? reference) => SingleForeign(method, total, currency, foreignReceived,
            changeInForeign ? new ChangeInOther(currency,
                ForeignMoney.ForeignChange(Math.Max(0m, foreignReceived), currency.Rate, total), false, false) : null,
            reference);

    /// <summary>
    /// Figura una cobranza mixta: tarjeta, transferencia y credito, efectivo
    /// en otras monedas y efectivo principal, con el vuelto repartido.
    /// </summary>
    public static CheckoutPaymentResult Mixed(MixedPaymentInput input)
    {
        var rounding = input.Rounding;
        var card = Math.Max(0m, input.Card);
        var transfer = Math.Max(0m, input.Transfer);
        var credit = Math.Max(0m, input.Credit);
        var cash = Math.Max(0m, input.CashReceived);
        var foreign = (input.ForeignCash ?? [])
            .Where(row => row.Received > 0m)
            .ToList();

        // Non-cash forms must not cover more than the total. Main-currency card and transfer are
        // checked here, and foreign ones inside NonCashPart.
        var over = false;
        // Credit comes off first and in full, whatever the other forms are.
        var left = input.Total - credit;

        // Lo cobrado en la principal descuenta de inmediato; lo cobrado en
        // otra moneda se convierte en NonCashPart.
        if (input.CardCurrency == null)
            left -= card;
        if (input.TransferCurrency == null)
            left -= transfer;
        if (left < 0m)
            over = true;

        SalePaymentPart? cardPart = card > 0m
            ? NonCashPart("Tarjeta", card, input.CardCurrency, input.CardReference, ref left, ref over)
            : null;

        SalePaymentPart? transferPart = transfer > 0m
            ? NonCashPart("Transferencia", transfer, input.TransferCurrency, input.TransferReference,
                ref left, ref over)
            : null;

        var nonCash = new List<SalePaymentPart>();
        if (cardPart.HasValue) nonCash.Add(cardPart.Value);
        if (transferPart.HasValue) nonCash.Add(transferPart.Value);

        // El credito va en su totalidad y en la moneda principal.
        if (credit > 0m)
            nonCash.Add(new SalePaymentPart("Crédito", credit));

        // Las formas no efectivo no pueden pasar del total.
        if (over)
            return new CheckoutPaymentResult(nonCash,
                decimal.Zero, decimal.Zero, CheckoutPaymentProblem.NonCashOverTotal,
                decimal.Zero, null, decimal.Zero, decimal.Zero,
                decimal.Zero, decimal.Zero, null, null);

        // El efectivo en otra moneda cubre lo que falta; ya cubierto el
        // total, lo recibido en otra moneda vuelve entero en la principal.
        var foreignCash = new List<SalePaymentPart>();
        var foreignNet = 0m;
        var lastIndex = -1;
        var lastBack = 0m;

        foreach (var inputRow in foreign)
        {
            var rate = inputRow.Currency.Rate;
            decimal worth;
            // Once the total is covered, any further foreign cash is not applied to the sale. Its
            // whole worth returns as change in the main currency and is added to foreignNet.
            if (left <= 0m)
            {
                var changeMain = ForeignMoney.MainChange(inputRow.Received, rate, decimal.Zero);
                foreignCash.Add(new SalePaymentPart("Efectivo", decimal.Zero, null, null,
                    inputRow.Currency.Code, rate, inputRow.Received,
                    decimal.Zero, changeMain, null, null));
                foreignNet += changeMain;
                continue;
            }

            // Covered caps the row's worth at what is still owed. A row that reaches or passes
            // left is the one that finished the payment, and its leftover becomes the change to
            // split.
            worth = ForeignMoney.Covered(inputRow.Received, rate, left);
            if (worth >= left)
            {
                // Taken before Add, so it is the index this row will get.
                lastIndex = foreignCash.Count;
                lastBack = ForeignExcess(inputRow.Received, rate, worth);
            }

            // If a later row sees left at zero or below, it falls into the full-return branch
            // above.
            left -= worth;
            foreignCash.Add(new SalePaymentPart("Efectivo", worth, null, null,
                inputRow.Currency.Code, rate, inputRow.Received,
                decimal.Zero, decimal.Zero, null, null));
        }

        // Lo que aun falta se cobra en efectivo principal; el sobrante es
        // vuelto. Sin nada que cobrar en la principal, el efectivo principal
        // entregado vuelve entero.
        var mainRounding = decimal.Zero;
        var mainDue = decimal.Zero;
        var cashBack = decimal.Zero;
        var lastMain = false;

        // Main cash is only charged when foreign rows left something owed. A main-cash payment
        // that closes the sale replaces any foreign row as the source of change.
        if (left > 0m)
        {
            mainDue = CashDue(left, cash, rounding);
            mainRounding = mainDue - left;
            // Short returns all parts built so far plus the main cash line, with the amount
            // missing measured against the rounded due.
            if (cash < mainDue)
            {
                var part = new SalePaymentPart("Efectivo", left, AmountReceived: cash);
                var all = Combine(foreignCash, part, nonCash);
                return new CheckoutPaymentResult(all,
                    decimal.Zero, mainDue - cash, CheckoutPaymentProblem.Short,
                    decimal.Zero, null, decimal.Zero, mainRounding,
                    decimal.Zero, decimal.Zero, null, null);
            }

            lastMain = true;
            // This overwrites the foreign leftover, which is safe because a foreign row can only
            // close the sale when left ends at zero or below.
            lastBack = cash - mainDue;
        }
        else
            cashBack = cash;

        // Read before the row is replaced below, because the replacement is built from this
        // currency and rate.
        ForeignCurrency? lastCurrency = !lastMain && lastIndex >= 0
            ? new ForeignCurrency(foreignCash[lastIndex].CurrencyCode!, foreignCash[lastIndex].ExchangeRate!.Value)
            : null;

        // With no row closing the sale, there is no excess to split. GiveChange still runs so the
        // limit fields come back filled.
        var outcome = lastMain || lastIndex >= 0
            ? GiveChange(lastBack, input.Change, rounding)
            : GiveChange(decimal.Zero, input.Change, rounding);
        if (outcome.TooMuch)
        {
            // Con el vuelto sobre el tope no se cierra la venta.
            SalePaymentPart? over2 = lastMain
                ? new SalePaymentPart("Efectivo", mainDue, AmountReceived: cash)
                : null;
            return new CheckoutPaymentResult(Combine(foreignCash, over2, nonCash),
                decimal.Zero, decimal.Zero, CheckoutPaymentProblem.ChangeOverLimit,
                decimal.Zero, null, decimal.Zero, mainRounding,
                outcome.Splittable, outcome.Max, outcome.MaxCode, cash);
        }

        SalePaymentPart? main = null;
        if (lastMain)
        {
            main = MainCashPart("Efectivo", mainDue + outcome.Adjust, cash, outcome);
        }
        else if (lastIndex >= 0)
        {
            var handed = foreignCash[lastIndex];
            // The rounding adjust is added to the amount of the closing foreign row, keeping its
            // amount consistent with the rounded change.
            foreignCash[lastIndex] = ForeignCashPart(
                lastCurrency!.Value, handed.Amount + outcome.Adjust, handed.ForeignAmount!.Value, outcome);
        }

        // The extra change from foreign rows after coverage and the unused main cash are added to
        // the main change reported by the outcome.
        return Result(Combine(foreignCash, main, nonCash), outcome, mainRounding + outcome.Adjust,
            foreignNet + cashBack, cash);
    }

    // Con redondeo de efectivo se cobra el monto redondeado, salvo que se
    // entregue justo el monto sin redondear.
    private static decimal CashDue(decimal amount, decimal received, CashRounding? rounding)
    {
        // Rounding is skipped when the customer hands over exactly the unrounded amount. In that
        // case nothing is rounded and no change is due, so an exact payment is never charged more
        // or less than the total.
        if (rounding is { } r && received != amount) return r.Due(amount);
        return amount;
    }

    // Sobrante del recibido en otra moneda frente a lo cubierto, llevado a
    // la principal.
    private static decimal ForeignExcess(decimal received, decimal rate, decimal covered)
        => received <= ForeignMoney.Asked(covered, rate)
            ? decimal.Zero
            : Math.Max(0m, received * rate - covered);

    // Reparte el vuelto entre la principal y la otra moneda elegida; el
    // redondeo aplica a la parte en la principal.
    private static ChangeOutcome GiveChange(
        decimal excess,
        ChangeInOther? change,
        CashRounding? rounding)
    {
        var other = decimal.Zero;
        var max = decimal.Zero;
        ForeignCurrency? currency = null;

        if (change is { } split)
        {
            currency = split.Currency;
            max = ChangeSplit.MaxOther(excess, split.Currency.Rate);
            other = split.All ? max : split.Amount ?? ChangeSplit.Suggest(
                excess, split.Currency.Rate, split.WithCents);
            // A negative requested amount is treated as no change in the other currency.
            if (other < 0m) other = decimal.Zero;
            // Asking for more change in the other currency than the excess allows stops the split.
            // TooMuch carries the excess and the limit so the till can show how far it may go.
            if (other > max)
                return new ChangeOutcome(default, default, default, default, excess,
                    max, split.Currency.Code, TooMuch: true);
        }

        // With no change in another currency, the whole excess goes back in the main currency, cut
        // down to cents (3.456 becomes 3.45). When the other currency takes its full maximum,
        // nothing is left for the main currency.
        var mainRaw = other <= 0m
            ? Math.Floor(excess * 100m) / 100m
            : other == max
                ? decimal.Zero
                : ChangeSplit.MainPart(excess, currency!.Value.Rate, other);
        // Only the main-currency change is rounded. Adjust keeps the difference between the raw
        // and rounded change, so callers can add it to the amount charged and the books still
        // balance.
        var mainRounded = rounding?.Change(mainRaw) ?? mainRaw;

        return new ChangeOutcome(mainRounded, other,
            other > decimal.Zero ? currency : null,
            Adjust: mainRaw - mainRounded, excess, max,
            MaxCode: currency?.Code, TooMuch: false);
    }

    // Efectivo en la principal; con vuelto en otra moneda guarda ambos
    // vueltos y la moneda con su tasa.
    private static SalePaymentPart MainCashPart(
        string method,
        decimal amount,
        decimal received,
        ChangeOutcome outcome)
        => outcome.Currency is { } currency
            ? new SalePaymentPart(method, amount, received, null, null, null, null,
                outcome.Other, outcome.Main, currency.Code, currency.Rate)
            : new SalePaymentPart(method, amount, AmountReceived: received);

    // Efectivo en otra moneda; con vuelto en otra moneda anota la moneda
    // del vuelto con su tasa, sea o no la recibida.
    private static SalePaymentPart ForeignCashPart(
        ForeignCurrency paid,
        decimal amount,
        decimal received,
        ChangeOutcome outcome)
    {
        // The change currency is always recorded, so its own drawer pays the change
        // (ChangeFromAnotherDrawer), the received currency's included.
        return new SalePaymentPart("Efectivo", amount, null, null, paid.Code,
            paid.Rate, received, outcome.Other, outcome.Main,
            outcome.Currency?.Code, outcome.Currency?.Rate);
    }

    // Cobranza sin problema con el vuelto ya repartido; mainHanded es el
    // efectivo entregado en la principal.
    private static CheckoutPaymentResult Result(
        List<SalePaymentPart> parts,
        ChangeOutcome outcome,
        decimal rounding,
        decimal alsoBackInMain,
        decimal mainHanded)
        => new(parts, outcome.Main + alsoBackInMain, decimal.Zero, CheckoutPaymentProblem.None, outcome.Other,
            outcome.Other > decimal.Zero ? outcome.Currency!.Value.Code : null,
            decimal.Zero, rounding, outcome.Splittable, outcome.Max, outcome.MaxCode, mainHanded);

    // Parte no efectivo del mixto; una en otra moneda se convierte a la
    // principal y, si pasa de lo que falta, marca over.
    private static SalePaymentPart NonCashPart(
        string method,
        decimal amount,
        ForeignCurrency? currency,
        string? reference,
        ref decimal left,
        ref bool over)
    {
        if (currency is not { } kept)
            return new SalePaymentPart(
                method, amount, Reference: CleanReference(reference));

        // When the foreign amount pays for more than what is still owed (or nothing is owed), the
        // tuple sets over and keeps the full converted worth. Otherwise only the part that covers
        // what is left is counted.
        var worth = left <= 0m || amount > ForeignMoney.Asked(left, kept.Rate)
            ? (over = true, ForeignMoney.Worth(amount, kept.Rate)).Item2
            : ForeignMoney.Covered(amount, kept.Rate, left);
        // left can go negative here. Mixed reads over, not left, to reject the sale.
        left -= worth;
        return new SalePaymentPart(method, worth, Reference: CleanReference(reference),
            CurrencyCode: kept.Code, ExchangeRate: kept.Rate, ForeignAmount: amount);
    }

    // Orden final de las partes: efectivo en otra moneda, efectivo
    // principal y formas no efectivo.
    private static List<SalePaymentPart> Combine(
        List<SalePaymentPart> foreignCash,
        SalePaymentPart? mainCash,
        List<SalePaymentPart> nonCash)
    {
        // The order is fixed as foreign cash, then main cash, then non-cash forms, and it drives
        // ticket and summary order.
        var all = new List<SalePaymentPart>(foreignCash);
        if (mainCash is { } part) all.Add(part);
        all.AddRange(nonCash);
        return all;
    }

    /// <summary>Formas de pago que llevan codigo de autorizacion.</summary>
    public static bool TakesReference(string method)
        => method == "Tarjeta" || method == "Transferencia";

    /// <summary>Suma del vuelto en la principal; null si ninguna parte lo lleva.</summary>
    public static decimal? ChangeOf(IEnumerable<SalePaymentPart> parts)
    {
        decimal? total = null;
        foreach (var part in parts)
        {
            // Parts without main change are skipped. The result stays null, not zero, when none
            // carries it.
            switch (part.MainChangeGiven)
            {
                case { } amount:
                    total = (total ?? decimal.Zero) + amount;
                    continue;
            }
        }

        return total;
    }

    /// <summary>
    /// Vuelto en otra moneda: el codigo de la primera parte en efectivo que
    /// lo lleva y la suma de todas ellas.
    /// </summary>
    public static (string Code, decimal Amount)? ForeignChangeOf(
        IEnumerable<SalePaymentPart> parts)
    {
        var foreign = parts
            .Where(p => PaymentMethods.IsCash(p.Method) && p.OtherChangeCode != null)
            .ToArray();
        // Only the first code is reported, even if parts carry change in different currencies.
        // Amounts are summed across all of them.
        return foreign.Length == 0
            ? null
            : (foreign[0].OtherChangeCode!, foreign.Sum(p => p.ForeignChange!.Value));
    }

    /// <summary>Alguna forma de pago va en otra moneda.</summary>
    public static bool TouchesOtherCurrency(IEnumerable<SalePaymentPart> parts)
        => parts.Any(p => p.IsForeign || p.ChangeCurrencyCode != null);

    /// <summary>
    /// Una forma de pago tal como la lista el dialogo y el ticket.
    /// <paramref name="mainSymbol"/> es el simbolo de la moneda principal del
    /// negocio (C$, $, USD): si se indica, los montos en esa moneda se
    /// muestran con su simbolo; si no, con formato numerico simple. Las otras
    /// monedas llevan su propio codigo y tasa.
    /// </summary>
    public static string DescribePart(SalePaymentPart part, IFormatProvider culture, string? mainSymbol = null)
    {
        string Money(decimal value) => mainSymbol == null
            ? value.ToString("N2", culture)
            : ForeignMoney.MainText(mainSymbol, value, culture);

        string ChangeText(decimal mainChange)
        {
            // With change in another currency, the foreign amount comes first and main change is
            // added only when above zero.
            if (part.OtherChangeCode is not { } code) return Money(mainChange);
            var other = ForeignMoney.ForeignText(code, part.ForeignChange!.Value, culture);
            return mainChange > decimal.Zero ? other + " + " + Money(mainChange) : other;
        }

        var main = Money(part.Amount);
        if (part.IsForeign)
        {
            var rate = ForeignMoney.RateLabel(part.CurrencyCode!, part.ExchangeRate!.Value, mainSymbol, culture);
            var foreign = ForeignMoney.ForeignText(part.CurrencyCode!, part.ForeignAmount.GetValueOrDefault(), culture);
            // Foreign cash shows what was received, its main-currency worth, the rate and the
            // change split. Foreign non-cash shows the amount and rate only.
            if (part.IsForeignCash)
                return $"{part.Method} {main} (recibió {foreign} = {
                    Money(part.ReceivedWorth)}, {rate}, vuelto {
                    ChangeText(part.MainChange.GetValueOrDefault())})";
            return string.IsNullOrEmpty(part.Reference)
                ? $"{part.Method} {main} ({foreign}, {rate})"
                : $"{part.Method} {main} ({foreign}, {rate}, ref. {part.Reference})";
        }

        if (PaymentMethods.IsCash(part.Method)
            && part.AmountReceived is { } received)
            return $"{part.Method} {main} (recibió {Money(received)}, vuelto {
                ChangeText(part.MainChangeGiven.GetValueOrDefault())})";

        return string.IsNullOrEmpty(part.Reference)
            ? part.Method + " " + main
            : $"{part.Method} {main} (ref. {part.Reference})";
    }

    /// <summary>
    /// Describe cada parte de un cobro como en el ticket.
    /// </summary>
    public static IReadOnlyList<string> DescribeParts(
        IReadOnlyCollection<SalePaymentPart> parts,
        IFormatProvider culture,
        string mainSymbol)
        => parts.Select(part => DescribePart(part, culture, mainSymbol)).ToList();

    /// <summary>
    /// Resumen de la cobranza para el campo metodo de pago. Sin otra moneda
    /// conserva el nombre de siempre (el mixto lista sus partes); con otra
    /// moneda indica en cual se cobro cada parte.
    /// </summary>
    public static string Summarize(
        string saleMethod,
        IReadOnlyCollection<SalePaymentPart> parts,
        IFormatProvider culture,
        string? mainSymbol = null)
    {
        // With no parts, the sale's own method name stands as the summary.
        if (parts.Count == 0) return saleMethod;

        if (!TouchesOtherCurrency(parts))
        {
            return saleMethod == "Mixto"
                ? "Mixto (" + string.Join(" + ", parts.Select(
                    p => p.Method + " " + ForeignMoney.MainText(mainSymbol, p.Amount, culture))) + ")"
                : saleMethod;
        }

        // A single foreign part names its method and currency. A single main-currency part keeps
        // the sale name.
        if (saleMethod != "Mixto" && parts.Count == 1)
        {
            var part = parts.First();
            return part.IsForeign
                ? part.Method + " en " + part.CurrencyCode
                : saleMethod;
        }

        return "Mixto (" + string.Join(" + ", parts.Select(p => p.IsForeign
            ? p.Method + " " + ForeignMoney.ForeignText(p.CurrencyCode!, p.ForeignValue, culture)
            : p.Method + " " + ForeignMoney.MainText(mainSymbol, p.Amount, culture))) + ")";
    }

    /// <summary>
    /// Códigos de autorización de las formas con referencia, para el
    /// auto-rellenado del campo de referencia. Vacío sin ninguna.
    /// </summary>
    public static string DescribeReferences(string saleMethod, IReadOnlyCollection<SalePaymentPart> parts)
    {
        var refs = parts.Where(p => !string.IsNullOrEmpty(p.Reference)).ToList();
        if (refs.Count == 0) return string.Empty;
        // A single reference on a non-mixed sale is given bare. Otherwise each is prefixed by its
        // method.
        return saleMethod != "Mixto" && refs.Count == 1
            ? refs[0].Reference!
            : string.Join(" · ", refs.Select(p => p.Method + ": " + p.Reference));
    }

    // Recorta espacios y limita el largo del codigo.
    private static string? CleanReference(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;

        var trimmed = reference.Trim();
        // Codes longer than the limit are cut to the first 30 characters after trimming.
        return trimmed.Length <= ReferenceMaxLength
            ? trimmed
            : trimmed[..ReferenceMaxLength];
    }

    // El vuelto ya fijado con su redondeo y el tope en la otra moneda.
    private readonly record struct ChangeOutcome(
        decimal Main,
        decimal Other,
        ForeignCurrency? Currency,
        decimal Adjust,
        decimal Splittable,
        decimal Max,
        string? MaxCode,
        bool TooMuch);
}
