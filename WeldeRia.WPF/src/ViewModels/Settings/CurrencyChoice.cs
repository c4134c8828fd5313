using WeldeRia.Domain.Currencies;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>One currency offered in a currency dropdown.</summary>
public sealed record CurrencyChoice(CurrencyInfo Currency)
{
    /// <summary>What the dropdown shows for the currency, worded by
    /// <see cref="WeldeRia.Domain.Currencies.OtherCurrenciesForm.ChoiceLabel"/>.</summary>
    public string Label => OtherCurrenciesForm.ChoiceLabel(Currency);
}
