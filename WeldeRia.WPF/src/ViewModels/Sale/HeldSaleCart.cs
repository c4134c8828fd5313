using WeldeRia.Domain.Models;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// Turns the cart the view model carries between screens into a held sale.
/// </summary>
internal static class HeldSaleCart
{
    /// <summary>
    /// What is on the cart right now, as something that can wait to be looked at again.
    ///
    /// The money is the cart's, because that is what the register added up and showed the operator.
    /// </summary>
    public static HeldSale FromCart(SaleCartStore cart, int ticketId, DateTime utcNow)
    {
        // A general customer is held with no customer id or name even when one is still selected
        // on the cart.
        var sale = new HeldSale
        {
            Id = ticketId,
            Name = cart.TicketName ?? string.Empty,
            HeldAtUtc = utcNow,

            CustomerId = cart.IsGeneralCustomer ? null : cart.SelectedCustomerId,
            CustomerNameSnapshot = cart.IsGeneralCustomer ? null : cart.SelectedCustomer?.CustomerName,

            SaleDiscountKind = cart.Discount?.Kind,
            SaleDiscountValue = cart.Discount?.Value,
            SaleDiscountName = cart.Discount?.Name,
            DiscountAuthorizedById = cart.DiscountAuthorizedById,

            Subtotal = cart.Subtotal,
            Total = cart.TotalSalePrice
        };

        // Lines are copied after the sale is built, in cart order, so the held sale keeps the
        // ticket's sequence.
        foreach (var line in Lines(cart))
        {
            sale.Lines.Add(line);
        }

        return sale;
    }

    /// <summary>
    /// Position is the order the lines were put on the ticket in.
    /// </summary>
    private static IEnumerable<HeldSaleLine> Lines(SaleCartStore cart)
    {
        // Positions start at zero and rise by one per line, so three lines become 0, 1 and 2.
        var position = 0;

        foreach (var item in cart.Lines)
        {
            // A miscellaneous line keeps its name but no product id, and a missing quantity is
            // stored as zero.
            yield return new()
            {
                Position = position++,

                ProductId = item.IsMiscellaneous ? null : item.ProductId,
                ProductName = item.ProductName,

                UnitPrice = item.Product.UnitPrice,
                ChangedUnitPrice = item.ChangedPrice,
                PriceChangeAuthorizedById = item.PriceChangeAuthorizedById,

                Quantity = item.Quantity ?? 0,

                AmountAsked = item.AmountAsked,

                DiscountKind = item.Discount?.Kind,
                DiscountValue = item.Discount?.Value,
                DiscountName = item.Discount?.Name
            };
        }
    }
}
