/*
 * Turns one saved discount into a list row: its fields are copied once at construction, and its
 * Edit and Delete buttons hand the row back to the owning dialog's view model.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.SavedDiscounts;

/// <summary>
/// One row of the saved-discounts list — the discount and its buttons.
/// </summary>
public sealed class SavedDiscountRow
{
    public SavedDiscountRow(SavedDiscount saved, SavedDiscountsDialogViewModel owner)
    {
        Id = saved.Id;
        Name = saved.Name;
        Kind = saved.Kind;
        Value = saved.Value;
        // Both commands pass this row itself, so the dialog knows which discount to act on.
        EditCommand = new RelayCommand(() => owner.StartEdit(this));
        DeleteCommand = new RelayCommand(() => owner.StartDelete(this));
    }

    public int Id { get; }
    public string Name { get; }
    public SavedDiscountKind Kind { get; }
    public decimal Value { get; }

    /// <summary>
    /// Percentage kinds render as a percentage; every other kind renders as money, both in the
    /// current culture.
    /// </summary>
    public string ValueText => Kind == SavedDiscountKind.Percentage
        ? Discounts.RenderPercentage(Value, CultureInfo.CurrentCulture)
        : MoneyDisplayService.Text(Value, CultureInfo.CurrentCulture);

    public string UseText => Kind != SavedDiscountKind.Percentage
        ? "Para toda la venta"
        : "Para un producto o toda la venta";

    public IRelayCommand EditCommand { get; }
    public IRelayCommand DeleteCommand { get; }
}
