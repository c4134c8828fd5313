using System.Globalization;

namespace WeldeRia.Domain.Sales;

public readonly record struct CheckoutStockRequest(int ProductId, string ProductName, decimal Quantity);

public readonly record struct CheckoutStockRejection(
    int ProductId,
    string ProductName,
    CheckoutStockProblem Problem,
    decimal Requested,
    decimal Available);

public static class CheckoutStock
{
    /// <summary>
    /// Reviews every stock-managed line against the stock actually on hand, aggregating repeated
    /// lines per product — including a product repeated with different measurement quantities,
    /// which belongs to the same catalog product.
    /// </summary>
    /// <param name="stockRules">
    /// Per product, whether selling below zero is allowed. A product without an entry may not be oversold.
    /// </param>
    public static IReadOnlyList<CheckoutStockRejection> Review(
        IReadOnlyList<CheckoutStockRequest> requests,
        IReadOnlyDictionary<int, decimal> stockOnHand,
        IReadOnlyDictionary<int, StockRule>? stockRules = null)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(stockOnHand);

        var rejections = new List<CheckoutStockRejection>();

        foreach (var group in requests.GroupBy(request => request.ProductId))
        {
            // The first line's name stands for the whole group, so a product whose lines carry
            // different names is reported under the earliest one.
            var productName = group.First().ProductName;

            // A product absent from the stock map is refused outright, before its quantities are
            // checked, and reports zero available.
            if (!stockOnHand.TryGetValue(group.Key, out var onHand))
            {
                rejections.Add(new CheckoutStockRejection(
                    group.Key, productName, CheckoutStockProblem.ProductNoLongerExists,
                    group.Sum(request => request.Quantity), Available: 0m));
                continue;
            }

            // A zero or negative quantity cannot be drawn from stock at all, and would otherwise
            // slip past the comparison below.
            if (group.Any(request => request.Quantity <= 0m))
            {
                rejections.Add(new CheckoutStockRejection(
                    group.Key, productName, CheckoutStockProblem.QuantityNotUsable,
                    group.Sum(request => request.Quantity), Available: onHand));
                continue;
            }

            var requested = group.Sum(request => request.Quantity);
            // Any non-default rule for the product lets it sell past what is on hand; a missing
            // map or entry keeps the stock limit.
            var oversellable = stockRules is not null
                               && stockRules.TryGetValue(group.Key, out var rule)
                               && rule != default;

            // The sum is compared, so two lines of 3 against 5 on hand are refused together as 6
            // requested, though each fits alone.
            if (!oversellable && requested > onHand)
            {
                rejections.Add(new CheckoutStockRejection(
                    group.Key, productName, CheckoutStockProblem.NotEnoughStock, requested, onHand));
            }
        }

        // Empty when every product passes, and also for an empty request list.
        return rejections;
    }

    public static string Describe(IReadOnlyList<CheckoutStockRejection> rejections, IFormatProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(rejections);
        // One message per rejection, in rejection order; an empty list gives an empty string.
        return string.Join("\n", rejections.Select(rejection => Describe(rejection, provider)));
    }

    public static string Describe(CheckoutStockRejection rejection, IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;

        // Stock and measurements are not always whole numbers, so quantities are rendered with the
        // culture's decimal separator.
        var requested = QuantityInput.Render(rejection.Requested, provider);
        var available = QuantityInput.Render(rejection.Available, provider);

        return rejection.Problem switch
        {
            CheckoutStockProblem.ProductNoLongerExists =>
                $"\"{rejection.ProductName}\" ya no está disponible en el catálogo.",

            CheckoutStockProblem.QuantityNotUsable =>
                $"\"{rejection.ProductName}\": la cantidad solicitada no es válida.",

            CheckoutStockProblem.NotEnoughStock when rejection.Available <= 0m =>
                $"\"{rejection.ProductName}\": sin stock disponible, cantidad solicitada {requested}.",

            CheckoutStockProblem.NotEnoughStock =>
                $"\"{rejection.ProductName}\": stock disponible {available}, cantidad solicitada {requested}.",

            _ => $"\"{rejection.ProductName}\": no es posible registrar esta línea.",
        };
    }
}
