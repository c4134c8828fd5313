/*
 * Builds the settings dialog's seven sections, keeps one of them selected, and saves them all as
 * one. Selecting the users' section calls its EnterAsync. Selecting away from it calls Leave, and
 * its LeaveRequested event sends the selection back to the section shown before. Every section's
 * ErrorsChanged re-queries the save command, which stays disabled while any section has errors.
 * Save copies the store into a fresh Settings, lets each section write over it, saves and reloads
 * the store, then has each section write its own database rows before closing the RootDialog host.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Settings;
using WeldeRia.WPF.ViewModels.Settings.Users;

namespace WeldeRia.WPF.ViewModels;

/// <summary>One entry of the settings dialog's section list.</summary>
public sealed record SettingsSectionItem(string Title, ISettingsSection Section);

/// <summary>
/// The settings dialog: its sections, the one shown, and saving them all together.
/// </summary>
public partial class SettingsDialogViewModel : ObservableObject, IDisposable
{
    private readonly SettingsStore _settingsStore;
    private readonly UsersSettingsViewModel _users;

    /// <summary>The sections in the order the list shows them.</summary>
    public IReadOnlyList<SettingsSectionItem> Sections { get; }

    /// <summary>The section shown.</summary>
    [ObservableProperty]
    private SettingsSectionItem selectedSection;

    /// <summary>The section shown before the current one, to go back to when the users' panel is left.</summary>
    private SettingsSectionItem? _previousSection;

    public SettingsDialogViewModel(
        SettingsStore settingsStore,
        GeneralSettingsViewModel general,
        AppearanceSettingsViewModel appearance,
        PrintingSettingsViewModel printing,
        CurrenciesSettingsViewModel currencies,
        SalesSettingsViewModel sales,
        BackupSettingsViewModel backup,
        UsersSettingsViewModel users)
    {
        _settingsStore = settingsStore;
        _users = users;

        Sections =
        [
            new SettingsSectionItem("General", general),
            new SettingsSectionItem("Apariencia", appearance),
            new SettingsSectionItem("Impresión", printing),
            new SettingsSectionItem("Monedas", currencies),
            new SettingsSectionItem("Ventas", sales),
            new SettingsSectionItem("Copia de seguridad", backup),
            new SettingsSectionItem("Usuarios", users)
        ];
        // Assigning the field rather than the generated property skips the changing and changed
        // hooks, so opening on General runs neither the users' Enter nor Leave.
        selectedSection = Sections[0];

        foreach (var item in Sections)
            item.Section.ErrorsChanged += OnSectionErrorsChanged;
        _users.LeaveRequested += OnUsersLeaveRequested;
    }

    partial void OnSelectedSectionChanging(SettingsSectionItem value)
    {
        // Recorded on every change. For example, going from Ventas to Usuarios leaves Ventas here,
        // which is where OnUsersLeaveRequested returns to.
        _previousSection = SelectedSection;
        // Leaving the users' panel locks it again.
        if (SelectedSection?.Section == _users && value?.Section != _users)
            _users.Leave();
    }

    partial void OnSelectedSectionChanged(SettingsSectionItem value)
    {
        // The change hook can't await, so the task is discarded and EnterUsersAsync logs its own
        // failure instead of letting it escape unobserved.
        if (value?.Section == _users)
            _ = EnterUsersAsync();
    }

    private async Task EnterUsersAsync()
    {
        try
        {
            await _users.EnterAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "The users' panel could not be opened");
        }
    }

    /// <summary>Backing out of the owner's PIN goes back to the section shown before.</summary>
    private void OnUsersLeaveRequested()
    {
        // If the section before was Ventas, back is Ventas. If none was recorded, or it was the
        // users' panel itself, back is General, the first entry.
        var back = _previousSection is { } previous && previous.Section != _users ? previous : Sections[0];
        SelectedSection = back;
    }

    /// <summary>
    /// Any section's error change re-evaluates CanSave, which enables or disables the Save button.
    /// </summary>
    private void OnSectionErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
        => SaveCommand.NotifyCanExecuteChanged();

    /// <summary>Saving waits until no section shows an error.</summary>
    private bool CanSave() => !Sections.Any(item => item.Section.HasErrors);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // A second check, so a call that gets past a disabled button still saves nothing while
        // errors remain.
        if (!CanSave())
            return;

        // Starting from a full copy of the store keeps the fields that no section edits, such as
        // the terms acceptance. The two currency lists are copied with ToList, so sections edit
        // new lists. ApplyTo runs in list order, so a later section's write wins on a shared
        // field.
        var settings = FromStore(_settingsStore);
        foreach (var item in Sections)
            item.Section.ApplyTo(settings);

        try
        {
            // If writing or reloading fails, the error is shown and the dialog stays open. The
            // database step is not attempted.
            _settingsStore.SaveSettings(settings);
            // The store and the display services take the saved values at once, not at the next start.
            _settingsStore.LoadSettings();
            DateTimeDisplayService.Apply(_settingsStore.DateTimeDisplay);
            MoneyDisplayService.Apply(_settingsStore.CurrencySymbol);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "The settings could not be saved");
            MessageBox.Show($"No se pudieron guardar los ajustes.\n\nDetalle: {ex.Message}", "Ajustes",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Each section with rows of its own writes them; an answer with text is a failure to show.
        var problems = new List<string>();
        foreach (var item in Sections)
        {
            // Sections write in list order, each after the previous finishes, and a problem in one
            // does not stop the rest. A null or empty answer counts as success.
            if (await item.Section.SaveToDatabaseAsync() is { Length: > 0 } problem)
                problems.Add(problem);
        }

        // The dialog stays open to show the problems, but the settings file has already been saved
        // and reloaded by this point.
        if (problems.Count > 0)
        {
            MessageBox.Show(string.Join("\n", problems), "Ajustes", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only reached when every step succeeded; the dialog's pending Show completes with null.
        DialogHost.Close("RootDialog");
    }

    /// <summary>A copy of the stored settings, for the sections to write their own fields over.</summary>
    private static Stores.Settings FromStore(SettingsStore store) => new()
    {
        BusinessName = store.BusinessName,
        BusinessAddress = store.BusinessAddress,
        BusinessPhone = store.BusinessPhone,
        ApplyWholesalePrice = store.ApplyWholesalePrice,
        MinQuantityToWholesale = store.MinQuantityToWholesale,
        CurrencyId = store.CurrencyId,
        LogoPath = store.LogoPath,
        Paper = store.Paper,
        PrintCopies = store.PrintCopies,
        ShowTicketCustomerBalance = store.ShowTicketCustomerBalance,
        ShowTicketPreviousBalance = store.ShowTicketPreviousBalance,
        AutoPrintTicket = store.AutoPrintTicket,
        PrinterName = store.PrinterName,
        RequireOpenCashRegister = store.RequireOpenCashRegister,
        CashDrawerEnabled = store.CashDrawerEnabled,
        AllowMiscellaneousProducts = store.AllowMiscellaneousProducts,
        AllowSellingWithoutStock = store.AllowSellingWithoutStock,
        AutoBackupEnabled = store.AutoBackupEnabled,
        AutoBackupIntervalHours = store.AutoBackupIntervalHours,
        AutoBackupFolder = store.AutoBackupFolder,
        SaleCatalogLayout = store.SaleCatalogLayout,
        Theme = store.Theme,
        DateStyle = store.DateStyle,
        TimeStyle = store.TimeStyle,
        WhatsNewSeen = store.WhatsNewSeen,
        PromotionNoticeSeen = store.PromotionNoticeSeen,
        OtherCurrencies = store.OtherCurrencies.ToList(),
        AskExchangeRateDaily = store.AskExchangeRateDaily,
        CashRoundingEnabled = store.CashRoundingEnabled,
        CashRoundingStep = store.CashRoundingStep,
        CashRoundingDirection = store.CashRoundingDirection,
        ChangeCurrencyId = store.ChangeCurrencyId,
        ChangeWithCentsCurrencyIds = store.ChangeWithCentsCurrencyIds.ToList(),
        ExchangeRateAnsweredOn = store.ExchangeRateAnsweredOn,
        TermsAcceptedVersion = store.TermsAcceptedVersion,
        TermsAcceptedAtUtc = store.TermsAcceptedAtUtc
    };

    /// <summary>
    /// Unhooks the users' event and every section's error event, then disposes the sections that
    /// implement IDisposable. The store itself is left alone.
    /// </summary>
    public void Dispose()
    {
        _users.LeaveRequested -= OnUsersLeaveRequested;
        foreach (var item in Sections)
        {
            item.Section.ErrorsChanged -= OnSectionErrorsChanged;
            if (item.Section is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
