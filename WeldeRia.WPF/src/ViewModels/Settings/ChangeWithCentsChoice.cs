using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Currencies;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// One foreign currency whose change may be shown with its cents.
/// </summary>
public sealed partial class ChangeWithCentsChoice(CurrencyInfo currency, bool isChecked) : ObservableObject
{
    /// <summary>The currency.</summary>
    public CurrencyInfo Currency { get; } = currency;

    /// <summary>What the list shows for the currency.</summary>
    public string Label => OtherCurrenciesForm.ChoiceLabel(Currency);

    /// <summary>Whether the change in this currency is shown with its cents.</summary>
    [ObservableProperty]
    private bool isChecked = isChecked;
}
