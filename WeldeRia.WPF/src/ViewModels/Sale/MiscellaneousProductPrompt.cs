using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Views.Sale;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// What the operator has typed about a miscellaneous item: what it is, how many, and what each one costs.
/// </summary>
public sealed record MiscellaneousLineResult(
    string Name,
    decimal Quantity,
    decimal Price);

/// <summary>
/// The question the scanner asks when a code that is not in the back turns out to be somebody's item.
/// </summary>
/// <remarks>
/// Both values are asked at once because neither of them is much use without the other.
/// An empty result means the operator changed their mind, and rings nothing.
/// </remarks>
public partial class MiscellaneousProductDialogViewModel : ObservableObject
{
    private readonly string _dialogIdentifier;

    /// <remarks>
    /// Set once the item has been accepted, so a second press changes nothing.
    /// </remarks>
    private bool _acceptPressed;

    /// <summary>
    /// The currency symbol is fixed for the dialog's lifetime and feeds both the price hint and the
    /// total.
    /// </summary>
    public MiscellaneousProductDialogViewModel(string dialogIdentifier, string currencySymbol)
    {
        _dialogIdentifier = dialogIdentifier;
        CurrencySymbol = currencySymbol;
    }

    /// <summary>The store's own currency, handed in.</summary>
    public string CurrencySymbol { get; }

    /// <summary>
    /// The name of the field, with the currency already in it, so the box does not have to know what
    /// currency the store runs.
    /// </summary>
    public string PriceHint => "Precio (" + CurrencySymbol + ")";

    /// <summary>The longest name the box accepts.</summary>
    public int NameMaxLength => 100;

    /// <summary>How many decimal places the quantity takes.</summary>
    public int QuantityDecimalPlaces => 3;

    /// <summary>
    /// The name takes no part in CanAccept, so it does not refresh the total or the button.
    /// </summary>
    [ObservableProperty] private string productName = string.Empty;

    // The total is a function of the quantity, and otherwise nothing would say so until the price box was touched too.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(CanAccept))]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private decimal? quantity;

    // Same reason, for the other box.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(CanAccept))]
    [NotifyCanExecuteChangedFor(nameof(AcceptCommand))]
    private decimal price;

    /// <summary>What the two boxes come to, rounded the way sale money is.</summary>
    /// <remarks>
    /// Empty rather than a number until both boxes would say something.
    /// </remarks>
    public string TotalText =>
        MiscellaneousLine.CanAdd(Quantity, Price)
            ? "Total: " + CurrencySymbol + " " +
              SalePricing.RoundMoney(Quantity!.Value * Price).ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
            : string.Empty;

    /// <summary>Named rather than inlined so the button and <see cref="Accept"/> cannot come to disagree about what counts as an answer.</summary>
    public bool CanAccept => !_acceptPressed && MiscellaneousLine.CanAdd(Quantity, Price);

    /// <summary>
    /// Closing also disables the command, so a double press cannot close the dialog a second time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAccept))]
    private void Accept()
    {
        // The flag is set before closing so that CanAccept turns false at once and the button
        // greys out.
        _acceptPressed = true;
        AcceptCommand.NotifyCanExecuteChanged();

        // The name goes through MiscellaneousLine.NameFor rather than as typed, and Quantity is
        // known to have a value because CanAccept checked it.
        DialogHost.Close(_dialogIdentifier, new MiscellaneousLineResult(
            MiscellaneousLine.NameFor(ProductName),
            Quantity!.Value,
            Price));
    }
}

/// <summary>
/// The small dialog behind the scanner's "this code is not a product" answer.
/// </summary>
public static class MiscellaneousProductPrompt
{
    /// <summary>
    /// Each call builds a fresh view model, so an earlier accept never carries over into the next
    /// dialog.
    /// </summary>
    public static async Task<MiscellaneousLineResult?> AskAsync(
        string dialogIdentifier,
        string currencySymbol)
    {
        var dialog = new MiscellaneousProductDialog
        {
            DataContext = new MiscellaneousProductDialogViewModel(dialogIdentifier, currencySymbol)
        };

        // Any close without a MiscellaneousLineResult, such as cancelling, comes back as null and
        // rings nothing.
        var result = await DialogHost.Show(dialog, dialogIdentifier);

        return result as MiscellaneousLineResult;
    }
}
