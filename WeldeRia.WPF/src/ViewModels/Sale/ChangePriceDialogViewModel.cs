using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// The answer to changing a cart price: the new unit price, or null — not
/// "no answer" — to take the price off and go back to the product's own.
/// </summary>
public sealed record ChangePriceDialogResult(decimal? Price);

/// <summary>
/// The dialog for changing the price on one cart line.
///
/// Removing the change takes it back off, which is why the dialog carries
/// what the line costs at the product's own price, because that is where
/// removing leaves the line.
///
/// The preview is empty while the price typed is not one that can be kept,
/// and Apply is held back until it is.
/// </summary>
public partial class ChangePriceDialogViewModel : ObservableObject
{
    /// <summary>
    /// The sale's quantity for the product, sent by the sale screen, which
    /// owns it. The dialog changes the price of one line and can have
    /// nothing to multiply by on its own.
    /// </summary>
    private readonly decimal _quantity;

    /// <summary>
    /// What the calculation would be without changing the price, for the
    /// line that sits above it.
    /// </summary>
    private readonly decimal _unchangedPrice;
    /// <summary>
    /// Guards against closing the dialog twice when Apply and Remove, or a repeated press, arrive
    /// together.
    /// </summary>
    private bool _answered;

    public ChangePriceDialogViewModel(string productName, decimal quantity, decimal currentPrice, decimal unchangedPrice, SoldBy soldBy, bool hasCurrent)
    {
        ProductName = productName;
        _quantity = quantity;
        _unchangedPrice = unchangedPrice;
        HasCurrent = hasCurrent;
        PriceHint = soldBy == SoldBy.Bulk ? "Precio" : "Precio por unidad";
        // Writes the field, not the property, so the change handler does not run during
        // construction; the getters compute from it when first read.
        _price = currentPrice;
    }

    public string ProductName { get; }

    /// <summary>Whether a change is already on the line — Remove has nothing to do without one.</summary>
    public bool HasCurrent { get; }

    public string PriceHint { get; }

    public string Problem => ChangedPriceRule.DescribeProblem(Price) ?? string.Empty;

    public bool HasProblem => Problem.Length > 0;

    /// <summary>
    /// The calculation with the changed price, empty while the price is not
    /// one that can be kept. Never empty otherwise: there is always a price
    /// behind the line.
    /// </summary>
    public string Preview => HasProblem ? string.Empty : Calculation(SalePricing.RoundMoney(Price));

    /// <summary>What the calculation says without the change — where Remove leaves the line.</summary>
    public string BeforeText => "Sin cambiar el precio: " + Calculation(_unchangedPrice);

    private string Calculation(decimal unitPrice)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // For example 1.5 × 2.00 = 3.00; the total is rounded again after multiplying.
        return $"{QuantityInput.Render(_quantity, culture)} × {unitPrice.ToString("N2", culture)}" +
               $" = {SalePricing.RoundMoney(_quantity * unitPrice).ToString("N2", culture)}";
    }

    [ObservableProperty]
    private decimal _price;

    partial void OnPriceChanged(decimal value)
    {
        // Problem, Preview and CanApply all derive from Price, so each is raised here along with
        // the command.
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(Preview));
        ApplyCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply() => Answer(ChangedPriceRule.Normalize(Price, _unchangedPrice));

    private bool CanApply() => !HasProblem;

    [RelayCommand]
    private void Remove() => Answer(null);

    private void Answer(decimal? price)
    {
        if (_answered)
        {
            return;
        }
        _answered = true;

        // Closes the fixed root dialog host, so this dialog has to be shown there.
        DialogHost.Close("RootDialog", new ChangePriceDialogResult(price));
    }
}
