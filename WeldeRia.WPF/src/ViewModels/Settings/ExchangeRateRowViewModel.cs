/*
 * Holds one editable currency row: its identity, the rate being typed (seeded from the stored
 * rate) and a line describing who last changed the stored rate and when. Every Rate change
 * refreshes RateError and HasError and raises Changed so the dialog can recheck Save. ShowUsers
 * rebuilds the last-change line, adding a user's name only when asked to and when a directory is
 * supplied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// Lets the Owner put a value on a currency.
/// </summary>
public partial class ExchangeRateRowViewModel : ObservableObject
{
    public ExchangeRateRowViewModel(CurrencyInfo currency, OtherCurrencyRate? original, string mainSymbol)
    {
        CurrencyId = currency.Id;

        Code = currency.Code;
        Name = currency.Name;

        Original = original;
        this.mainSymbol = mainSymbol;
        // Writing the backing field directly skips OnRateChanged, so construction raises no
        // Changed.
        rate = original?.Rate;

        // Starts without names; ExchangeRateUsers can fill them in later by calling ShowUsers
        // again.
        ShowUsers(null, false);
    }

    public int CurrencyId { get; }
    public string Code { get; }
    public string Name { get; }

    /// <summary>
    /// For Code "USD" this gives "1 USD =".
    /// </summary>
    public string Prefix => $"1 {Code} =";

    public OtherCurrencyRate? Original { get; }

    public event Action? Changed;

    [ObservableProperty]
    private string mainSymbol;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RateError), nameof(HasError))]
    private decimal? rate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastChange))]
    private string lastChange = string.Empty;

    public bool NeedsFocus { get; set; }

    public string RateError => OtherCurrenciesForm.RateError(Rate) ?? string.Empty;

    public bool HasError => OtherCurrenciesForm.RateError(Rate) is not null;

    public bool HasLastChange => LastChange.Length > 0;

    public void ShowUsers(UserDirectory? users, bool showNames)
    {
        // With no stored rate the text is empty and HasLastChange is false; the name is null if
        // showNames is false or users is null.
        LastChange = Original is null
            ? string.Empty
            : OtherCurrenciesForm.LastChangeText(
                Original,
                DateTimeDisplayService.Current,
                showNames ? users?.NameOf(Original.ChangedByUserId) : null);
    }

    partial void OnRateChanged(decimal? value)
    {
        Changed?.Invoke();
    }
}
