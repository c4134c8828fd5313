/*
 * Builds the dialog that asks for one exchange rate per foreign currency, with each row starting
 * from its stored rate. Save stays enabled only while no row reports an error and no save attempt
 * is under way. On Save, the entered rates are merged into the stored currency settings along with
 * the current UTC time and the acting user, then persisted. A successful save closes the root
 * dialog with true. A failed save re-enables Save and shows the error, and Cancel closes the
 * dialog with false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Serilog;
using WeldeRia.Domain.Currencies;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

public partial class ExchangeRatePromptViewModel : ObservableObject
{
    private readonly SettingsStore _settingsStore;
    private readonly UserSessionStore _session;
    private bool _savePressed;

    public ExchangeRatePromptViewModel(SettingsStore settingsStore, UserSessionStore session)
    {
        _settingsStore = settingsStore;
        _session = session;

        // One row for each currency the business uses, starting from its stored rate; editing a
        // row re-checks whether Save can run.
        foreach (var (currency, rate) in settingsStore.ForeignCurrencies)
        {
            var row = new ExchangeRateRowViewModel(currency, rate, settingsStore.CurrencySymbol);
            row.Changed += SaveCommand.NotifyCanExecuteChanged;
            Rows.Add(row);
        }
    }

    public ObservableCollection<ExchangeRateRowViewModel> Rows { get; } = [];

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Setting this first disables Save for the rest of the attempt, so a repeated click cannot
        // save twice.
        _savePressed = true;
        SaveCommand.NotifyCanExecuteChanged();

        // Rate!.Value relies on Save being reachable only after CanSave found no row in error;
        // ToDictionary throws if two rows share a CurrencyId.
        var rates = Rows.ToDictionary(r => r.CurrencyId, r => r.Rate!.Value);
        var updated = OtherCurrenciesForm.ApplyDailyAnswer(
            _settingsStore.OtherCurrencies,
            rates,
            DateTime.UtcNow,
            _session.ActingUserId);

        try
        {
            _settingsStore.SaveExchangeRates(updated);
        }
        catch (Exception ex)
        {
            // Clearing the flag re-enables Save so the user can retry; the dialog stays open and
            // nothing was applied.
            _savePressed = false;
            SaveCommand.NotifyCanExecuteChanged();
            Log.Error(ex, "Saving the exchange rates failed");
            MessageBox.Show(
                $"No se pudo guardar la configuración. Los cambios no se aplicaron.\n\nDetalle: {ex.Message}",
                "Ajustes",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // Reached only after SaveExchangeRates returns without throwing.
        DialogHost.Close("RootDialog", true);
    }

    private bool CanSave()
    {
        return !_savePressed && Rows.All(r => !r.HasError);
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogHost.Close("RootDialog", false);
    }
}
