namespace WeldeRia.WPF.ViewModels.Products;

using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

/// <summary>Wholesale pricing rules shared by the create and edit forms.</summary>
public static class ProductForm
{
    /// <summary>The price field's hint — per unit when the product is not bulk.</summary>
    public static string PriceHint(bool isBulk)
        => isBulk ? "Precio" : "Precio unitario";

    /// <summary>The reason the tier cannot be saved; <c>null</c> when it can.</summary>
    public static string? WholesaleMinimumProblem(decimal? wholesalePrice, decimal? minimum, bool isBulk)
    {
        // With no wholesale price there is no tier to check, so any minimum, even a missing one,
        // passes.
        if (wholesalePrice is null or <= 0m)
        {
            return null;
        }
        if (minimum is null or <= 0m)
        {
            return "Requerido";
        }
        // Bulk products accept fractional minimums; per-unit products must give a whole quantity.
        if (!isBulk && !QuantityInput.HasAllowedDecimals(minimum.Value, SoldBy.Unit))
        {
            return "Sin decimales";
        }
        return null;
    }

    /// <summary>
    /// What the edit form writes back: a stale tier never survives into a product
    /// that has no wholesale price. Figures are not discarded while the operator
    /// is still typing — only the save keeps them out.
    /// </summary>
    public static decimal? WholesaleMinimumToStore(decimal wholesalePrice, decimal? minimum)
        => wholesalePrice > 0m ? minimum : null;
}
