using System.Globalization;

using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One saved discount as the cashier sees it, carrying just what choosing
/// it has to act on.
/// </summary>
/// <param name="Name">The discount's name.</param>
/// <param name="Kind">Percentage or amount.</param>
/// <param name="Value">The percentage or the amount itself.</param>
/// <remarks>
/// These are mapped off <see cref="SavedDiscount"/> rather than handed
/// over directly: the dialog needs only what choosing one applies.
/// </remarks>
public sealed record SavedDiscountChoice(
    string Name, SavedDiscountKind Kind, decimal Value)
{
    /// <summary>
    /// The saved entity mapped to what choosing one applies, for the
    /// dialog's list to be built from the repository's answer.
    /// </summary>
    /// <param name="saved">The saved discount.</param>
    /// <returns>Its choice, carrying just what applying one needs.
    /// </returns>
    public static SavedDiscountChoice From(SavedDiscount saved) =>
        new(saved.Name, saved.Kind, saved.Value);

    /// <summary>
    /// What the cashier reads in the list: the name and what it amounts
    /// to, for it to be recognised rather than guessed at from a figure.
    /// </summary>
    public string Label =>
        Kind is not SavedDiscountKind.Percentage
            ? $"{Name} {MoneyDisplayService.Text(Value, CultureInfo.CurrentCulture)}"
            : $"{Name} {Discounts.RenderPercentage(Value, CultureInfo.CurrentCulture)}";
}
