namespace WeldeRia.Domain.Pricing;

/// <summary>A discount on one sale line.</summary>
/// <param name="Kind">How <paramref name="Value"/> is read.</param>
/// <param name="Value">A percentage for the percentage kind, money for the amount kind.</param>
/// <param name="Name">What the customer sees the discount as. Without one it reads as "Descuento".</param>
public sealed record LineDiscount(LineDiscountKind Kind, decimal Value, string? Name = null);

/// <summary>A cut out of the whole sale's subtotal, after the lines' own discounts.</summary>
public sealed record SaleDiscount(SaleDiscountKind Kind, decimal Value, string? Name = null);

/// <summary>The one place that knows what a discount is worth, and what to call it on the ticket.</summary>
public static class Discounts
{
    /// <summary>
    /// The lowest percentage a discount may ask for; anything below it is rejected with a message
    /// rather than taken as 0.
    /// </summary>
    public const decimal MinimumPercentage = 0.01m;

    public const decimal MaximumPercentage = 100m;

    /// <summary>The unit price after the discount. Never below 0.</summary>
    public static decimal DiscountedUnitPrice(decimal unitPrice, LineDiscount? discount)
    {
        if (discount is null)
        {
            return unitPrice;
        }

        // A percentage is rounded on the unit price: 20 % off 12.35 is 12.35 × 80 / 100 = 9.88.
        // For the amount kind, Value is the new unit price itself, not money taken off. It is held
        // between 0 and the unit price, so 15 on a 12 price stays 12.
        return discount.Kind == LineDiscountKind.Percentage
            ? SalePricing.RoundMoney(unitPrice * (100 - ClampPercentage(discount.Value)) / 100)
            : Math.Min(Math.Max(0m, discount.Value), unitPrice);
    }

    /// <summary>
    /// Rounded again after multiplying by the quantity, because a bulk quantity such as 1.5 can
    /// leave fractions of a cent.
    /// </summary>
    public static decimal DiscountedLineTotal(decimal quantity, decimal unitPrice, LineDiscount? discount) =>
        SalePricing.RoundMoney(quantity * DiscountedUnitPrice(unitPrice, discount));

    /// <param name="kind">How <paramref name="value"/> is read.</param>
    /// <param name="value">What the cashier wrote; <c>null</c> is rejected.</param>
    /// <param name="unitPrice">The product's own, undiscounted price.</param>
    /// <param name="provider">The culture the discount is written in.</param>
    /// <param name="mainSymbol">Optional main-currency symbol for the amount kind.</param>
    /// <returns>What is wrong with it, or <c>null</c> when it is good.</returns>
    public static string? DescribeLineProblem(LineDiscountKind kind, decimal? value, decimal unitPrice, IFormatProvider? provider = null, string? mainSymbol = null)
    {
        provider ??= System.Globalization.CultureInfo.CurrentCulture;

        if (kind == LineDiscountKind.Percentage)
        {
            return DescribePercentageProblem(value, MaximumPercentage, provider);
        }

        if (!value.HasValue) return "Escribe el precio nuevo";

        // The new price must be strictly below the unit price; the same price discounts nothing
        // and is rejected.
        return value.Value >= 0 && value.Value < unitPrice
            ? null
            : "El precio nuevo tiene que ser menor a " + Domain.Currencies.ForeignMoney.MainText(mainSymbol, unitPrice, provider);
    }

    /// <summary>
    /// The amount a sale discount takes off a subtotal — never more than the subtotal itself, so
    /// the total stays at 0 or above it.
    /// </summary>
    public static decimal SaleDiscountAmount(decimal subtotal, SaleDiscount? discount)
    {
        // A subtotal at or below 0 never takes a discount.
        if (discount is null || subtotal <= 0)
        {
            return 0m;
        }

        // Any other kind reads Value as the total to charge, so the discount is what lies above
        // it: subtotal 100 and total 80 give 20 off. A total at or above the subtotal gives 0.
        var amount = discount.Kind switch
        {
            SaleDiscountKind.Percentage => SalePricing.RoundMoney(subtotal * ClampPercentage(discount.Value) / 100),
            SaleDiscountKind.Amount => Math.Max(0m, discount.Value),
            _ => discount.Value >= subtotal ? 0m : subtotal - Math.Max(0m, discount.Value),
        };

        // The cap keeps the sale total from going below 0.
        return Math.Min(amount, subtotal);
    }

    /// <summary>
    /// What is wrong with asking a sale discount of this kind for this value — 0 is not a discount,
    /// and neither is anything that would leave the sale with nothing to charge.
    /// </summary>
    public static string? DescribeSaleProblem(SaleDiscountKind kind, decimal? value, decimal subtotal, IFormatProvider? provider = null, string? mainSymbol = null)
    {
        provider ??= System.Globalization.CultureInfo.CurrentCulture;
        var atText = Domain.Currencies.ForeignMoney.MainText(mainSymbol, subtotal, provider);

        switch (kind)
        {
            case SaleDiscountKind.Percentage:
                // A sale percentage stops at 99.99 so it cannot take the whole sale.
                var problem = DescribePercentageProblem(value, new decimal(99.99), provider);
                if (problem is not null)
                {
                    return problem;
                }

                // Rounding can still take everything: 99.99 % of 0.01 is 0.009999, which rounds to
                // 0.01. Value is not null here because the percentage check passed.
                return SaleDiscountAmount(subtotal, new SaleDiscount(kind, value!.Value)) >= subtotal
                    ? "El total no puede quedar en 0"
                    : null;

            case SaleDiscountKind.Amount:
                if (!value.HasValue || value.Value <= 0) return "Escribe el monto a descontar";
                // An amount equal to the subtotal is rejected, as it would leave nothing to
                // charge.
                return value.Value >= subtotal ? "El descuento tiene que ser menor a " + atText : null;

            default:
                if (!value.HasValue || value.Value <= 0) return "Escribe el total a cobrar";
                return value.Value >= subtotal ? "El total a cobrar tiene que ser menor a " + atText : null;
        }
    }

    /// <summary>
    /// Splits a discount's money across <paramref name="lineTotals"/> so the parts add up to the
    /// whole and land on whole cents — largest remainder.
    /// </summary>
    public static IReadOnlyList<decimal> Allocate(decimal discount, IReadOnlyList<decimal> lineTotals)
    {
        ArgumentNullException.ThrowIfNull(lineTotals);

        var shares = new decimal[lineTotals.Count];
        // Negative line totals count as 0 and get no share.
        var sum = lineTotals.Sum(total => Math.Max(0m, total));
        if (discount <= 0 || sum <= 0)
        {
            return shares;
        }

        // Capped at the sum, so the shares never add up to more than the lines.
        discount = Math.Min(discount, sum);
        var remainders = new decimal[lineTotals.Count];
        decimal allocated = 0;
        for (var index = 0; index < lineTotals.Count; index++)
        {
            var exact = discount * Math.Max(0m, lineTotals[index]) / sum;
            // Each share is floored to whole cents; the cut fraction is kept as its remainder.
            shares[index] = Math.Floor(exact * 100) / 100;
            remainders[index] = exact - shares[index];
            allocated += shares[index];
        }

        // Example: 1.00 over three equal lines floors to 0.33 each, leaving 1 cent missing. That
        // cent goes to the largest remainder, then the larger total, then the lower index, so here
        // it goes to the first line.
        var missingCents = (int)decimal.Round((discount - allocated) * 100);
        // Each remainder is under a cent, so fewer cents are missing than there are positive
        // lines, and no line gets more than one extra cent.
        foreach (var index in Enumerable.Range(0, lineTotals.Count)
            .Where(i => lineTotals[i] > 0)
            .OrderByDescending(i => remainders[i])
            .ThenByDescending(i => lineTotals[i])
            .ThenBy(i => i)
            .Take(missingCents))
        {
            shares[index] += 0.01m;
        }

        return shares;
    }

    /// <summary>
    /// A price written with two decimals, after the main-currency symbol when there is one, and
    /// per unit ("c/u") unless the product is sold in bulk.
    /// </summary>
    public static string EachPrice(decimal price, bool isBulk, IFormatProvider? provider = null, string? mainSymbol = null)
    {
        var text = price.ToString("N2", provider ?? System.Globalization.CultureInfo.CurrentCulture);
        if (!string.IsNullOrEmpty(mainSymbol))
        {
            text = mainSymbol + " " + text;
        }

        return isBulk ? text : text + " c/u";
    }

    /// <summary>
    /// The label of a per-line discount on the ticket: its name, or "Descuento", with its
    /// percentage, per unit unless the product is sold in bulk. "Precio rebajado" when there is no
    /// percentage.
    /// </summary>
    public static string LineLabel(decimal? percentage, string? name, bool isBulk, IFormatProvider? provider = null)
    {
        // No percentage means the price was set directly rather than cut by a percentage.
        if (percentage is not { } percentage_)
        {
            return "Precio rebajado";
        }

        var title = string.IsNullOrWhiteSpace(name) ? "Descuento" : name.Trim();
        var text = RenderPercentage(percentage_, provider);
        return isBulk ? $"{title} {text}" : $"{title} {text} c/u";
    }

    /// <summary>
    /// The same discount across a whole sale's lines — "Descuento general", with the percentage
    /// when there is one, and its name when it has one.
    /// </summary>
    public static string? SaleLabel(decimal? percentage, string? name, IFormatProvider? provider = null)
    {
        var text = percentage is { } percentage_ ? RenderPercentage(percentage_, provider) : null;

        if (!string.IsNullOrWhiteSpace(name))
        {
            return text is null
                ? $"Descuento general ({name.Trim()})"
                : $"Descuento general ({name.Trim()} {text})";
        }

        return text is null ? "Descuento general" : $"Descuento general {text}";
    }

    /// <summary>"40 %", the way the live sale writes a percentage back out.</summary>
    public static string RenderPercentage(decimal value, IFormatProvider? provider = null) =>
        $"{value.ToString("0.##", provider ?? System.Globalization.CultureInfo.CurrentCulture)} %";

    private static string? DescribePercentageProblem(decimal? value, decimal maximum, IFormatProvider provider) =>
        value is null
            ? "Escribe el porcentaje"
            : value.Value < MinimumPercentage || value.Value > maximum
                ? $"El porcentaje va de {MinimumPercentage.ToString("0.##", provider)} a {maximum.ToString("0.##", provider)}"
                : null;

    /// <summary>
    /// A negative value counts as 0 and anything above 100 as 100, so a discounted price never goes
    /// below 0.
    /// </summary>
    private static decimal ClampPercentage(decimal value) => Math.Min(MaximumPercentage, Math.Max(0m, value));
}
