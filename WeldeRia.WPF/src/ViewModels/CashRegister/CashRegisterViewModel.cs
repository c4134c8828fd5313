/*
 * Drives the cash register screen. On each refresh it asks the cash register service for the
 * current session, then loads that session's operations and totals through the query and publishes
 * them as observable properties for the view. The open, cash-in, cash-out and close commands
 * return early while a RootDialog is already shown. The movement and close flows then request the
 * CashRegister permission, show a dialog and save its result through the query before calling
 * RefreshAsync to reload everything. The constructor subscribes to license and user-session events
 * and Dispose removes both handlers, so each instance must be disposed to detach it from those
 * stores.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Collections.ObjectModel;
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Users;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Converters;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views.CashRegister;

namespace WeldeRia.WPF.ViewModels.CashRegister;

public partial class CashRegisterViewModel : ObservableObject, IDisposable
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly CashSessionQuery _query;
    private readonly CashRegisterService _cashRegisterService;
    private readonly CashRegisterStore _cashRegisterStore;
    private readonly DialogService _dialogService;
    private readonly LicenseStore _licenseStore;
    private readonly AuthorizationService _authorization;
    private readonly UserSessionStore _session;
    private readonly CashDrawerService _drawer;
    private readonly SettingsStore _settings;

    public string Currency { get; }

    public ObservableCollection<ShiftOperationItem> Operations { get; } = [];

    /// <summary>
    /// Unfiltered operations of the current session; Operations is rebuilt from this list whenever
    /// the filter changes, and RefreshAsync resets it to empty before loading a new session.
    /// </summary>
    private List<ShiftOperation> _allOperations = [];

    /// <summary>
    /// Copied from the built input in LoadTotalsAsync; any nonzero value, positive or negative,
    /// makes HasForeignPaymentChange true.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasForeignPaymentChange))] private decimal foreignPaymentChange;

    /// <summary>Las líneas de monedas fuertes con las que se pagó distinto a la moneda del comercio.</summary>
    public IReadOnlyList<CurrencyCashLine> ForeignCashLines { get; private set; } = Array.Empty<CurrencyCashLine>();

    /// <summary>
    /// Built anew on every read, one card per foreign line, with the currency code passed for both
    /// of the first two arguments and counted, difference and closing rate left null; being
    /// computed, it only updates because LoadTotalsAsync raises its change notification by name.
    /// </summary>
    public IReadOnlyList<CashCurrencyReport> ForeignCashCards =>
        ForeignCashLines
            .Select(c => new CashCurrencyReport(c.CurrencyCode, c.CurrencyCode, c.Input, c.ExpectedAmount,
                CountedAmount: null, DifferenceAmount: null, ClosingExchangeRate: null, Currency))
            .ToList();
    /// <summary>
    /// Set in the constructor and again on every session change from the ViewExpectedCash
    /// permission; each change re-notifies ShowsCashSummary.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsCashSummary))] private bool canViewExpectedCash;

    /// <summary>
    /// The summary is hidden from staff without ViewExpectedCash only when foreign currency is configured
    /// or present in the operations; with no foreign currency at all it is always shown.
    /// </summary>
    public bool ShowsCashSummary => CanViewExpectedCash || (_settings.ForeignCurrencies.Count is 0 && !ShowsOperationCurrencies);

    /// <summary>
    /// True when the totals have any foreign line or any loaded operation carries a currency code;
    /// it reads plain fields, so RebuildOperations raises its notification by hand.
    /// </summary>
    public bool ShowsOperationCurrencies => ForeignCashLines.Count > 0 || _allOperations.Any(o => o.CurrencyCode is not null);

    public bool HasForeignPaymentChange => ForeignPaymentChange != 0m;

    /// <summary>
    /// Removes exactly the two handlers added in the constructor; without this the stores keep this
    /// instance alive and keep calling into it.
    /// </summary>
    public void Dispose()
    {
        _licenseStore.LicenseChanged -= OnLicenseChanged;
        _session.Changed -= OnSessionChanged;
    }

    /// <summary>El resumen aparece o se ajusta apenas el cajero entra o sale, aunque la caja siga abierta.</summary>
    private void OnSessionChanged()
    {
        CanViewExpectedCash = _session.Allows(UserPermissions.ViewExpectedCash);
    }
    /// <summary>
    /// Only a positive total shows refunds; zero or a negative value leaves HasCashRefunds false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCashRefunds))] private decimal cashRefunds;
    /// <summary>
    /// Taken straight from the totals in LoadTotalsAsync rather than from the built input; each
    /// change re-notifies both the flag and the formatted text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCashRounding)), NotifyPropertyChangedFor(nameof(CashRoundingText))] private decimal cashRounding;

    public bool HasCashRefunds => CashRefunds > 0m;

    public bool HasCashRounding => CashRounding != 0m;

    /// <summary>
    /// Each read returns a new CultureText whose function formats the signed rounding for whatever
    /// culture it is given, using the captured Currency symbol.
    /// </summary>
    public CultureText CashRoundingText =>
        new(culture => Domain.Sales.CashRounding.Signed(CashRounding, culture, Currency));

    /// <summary>
    /// Both flags are false while loading; once loading ends exactly one is true, e.g.
    /// HasOpenSession true gives content and false gives the empty state.
    /// </summary>
    public bool ShowContent => !IsLoading && HasOpenSession;

    public bool ShowEmptyState => !IsLoading && !HasOpenSession;

    [ObservableProperty] private decimal expectedAmount;
    [ObservableProperty] private bool isProVersion;

    /// <summary>
    /// Starts true so the four CanInteract commands stay disabled until the first refresh finishes;
    /// every change re-evaluates their CanExecute. Load and history commands are not gated by it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowContent))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    [NotifyCanExecuteChangedFor(nameof(OpenSessionCommand))]
    [NotifyCanExecuteChangedFor(nameof(RegisterCashInCommand))]
    [NotifyCanExecuteChangedFor(nameof(RegisterCashOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseSessionCommand))]
    private bool isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowContent))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool hasOpenSession;

    [ObservableProperty] private DateTime openedAtLocal;
    [ObservableProperty] private string? openingNote;
    [ObservableProperty] private decimal openingAmount;
    [ObservableProperty] private decimal cashSales;
    [ObservableProperty] private decimal customerPayments;
    [ObservableProperty] private decimal cashIn;
    [ObservableProperty] private decimal cashOut;
    [ObservableProperty] private bool showOnlyCash = true;

    /// <summary>
    /// Permission and license state are read once here and then kept current through the two event
    /// subscriptions; Currency is captured once from settings and never reassigned.
    /// </summary>
    public CashRegisterViewModel(
        IDbContextFactory<ZenravanDbContext> contextFactory,
        CashSessionQuery query,
        CashRegisterService cashRegisterService,
        CashRegisterStore cashRegisterStore,
        SettingsStore settingsStore,
        DialogService dialogService,
        LicenseStore licenseStore,
        AuthorizationService authorization,
        UserSessionStore session,
        CashDrawerService drawer)
    {
        _settings = settingsStore;
        _authorization = authorization;
        _session = session;
        _drawer = drawer;
        CanViewExpectedCash = session.Allows(UserPermissions.ViewExpectedCash);
        _session.Changed += OnSessionChanged;
        _contextFactory = contextFactory;
        _query = query;
        _cashRegisterService = cashRegisterService;
        _cashRegisterStore = cashRegisterStore;
        _dialogService = dialogService;
        _licenseStore = licenseStore;
        IsProVersion = _licenseStore.IsProVersion;
        _licenseStore.LicenseChanged += OnLicenseChanged;
        Currency = settingsStore.CurrencySymbol;
    }

    /// <summary>
    /// Event handler, hence async void; the catch logs a failed refresh instead of letting the
    /// exception escape a method no caller awaits.
    /// </summary>
    private async void OnLicenseChanged()
    {
        IsProVersion = _licenseStore.IsProVersion;

        try
        {
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Refreshing the cash register after a licence change failed");
        }
    }

    /// <summary>
    /// Generates LoadCommand, which has no CanExecute and so can start a refresh even while another
    /// is running.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Clears both operation lists before the null check so a missing session leaves no stale rows;
    /// the finally resets IsLoading on every path, including the early return and the error message
    /// box.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsLoading = true;

        try
        {
            CashSession? session = await _cashRegisterService.RefreshCurrentSessionAsync();
            _allOperations = [];
            Operations.Clear();

            if (session is null)
            {
                HasOpenSession = false;
                return;
            }

            HasOpenSession = true;
            // The stored time is treated as UTC whatever Kind it carries, then converted; e.g.
            // 15:00 UTC shows as 10:00 on a machine at UTC-5.
            OpenedAtLocal = DateTime.SpecifyKind(session.OpenedAtUtc, DateTimeKind.Utc).ToLocalTime();
            OpeningNote = session.OpeningNote;
            OpeningAmount = session.OpeningAmount;
            // Operations load before totals because LoadTotalsAsync rebuilds the list again after
            // setting ForeignCashLines, so the currency-dependent flags see both.
            await LoadOperationsAsync(session.Id);
            await LoadTotalsAsync(session.Id, session.OpeningAmount);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al cargar la caja: " + ex.Message, "Caja",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadOperationsAsync(int sessionId)
    {
        List<CashSessionOperationData> rows = await _query.GetSessionOperationsAsync(sessionId);
        // Each query row becomes a domain ShiftOperation; the displayed items are derived from
        // these in RebuildOperations.
        _allOperations = rows.Select(row => row.ToOperation()).ToList();
        RebuildOperations();
    }

    /// <summary>
    /// Receives both the unfiltered and the displayed count; HasNoOperations is simply whether a
    /// message came back.
    /// </summary>
    public string? EmptyOperationsMessage =>
        ShiftOperationPresentation.EmptyMessage(_allOperations.Count, Operations.Count);

    public bool HasNoOperations => EmptyOperationsMessage is not null;

    /// <summary>
    /// Refills Operations from _allOperations through the ShowOnlyCash filter, then raises
    /// notifications for the computed properties that read these lists, since none of them are
    /// generated observable properties.
    /// </summary>
    private void RebuildOperations()
    {
        Operations.Clear();

        foreach (ShiftOperation operation in ShiftOperations.ForDisplay(_allOperations, ShowOnlyCash))
            Operations.Add(ShiftOperationPresentation.ToItem(operation, null, Currency));

        OnPropertyChanged(nameof(EmptyOperationsMessage));
        OnPropertyChanged(nameof(HasNoOperations));
        OnPropertyChanged(nameof(ShowsOperationCurrencies));
        OnPropertyChanged(nameof(ShowsCashSummary));
    }

    /// <summary>
    /// Generated hook for ShowOnlyCash; the new filter applies at once from memory without another
    /// database read.
    /// </summary>
    partial void OnShowOnlyCashChanged(bool value) => RebuildOperations();

    /// <summary>
    /// Reads the session totals, combines them with the opening amount into an input, and derives
    /// every displayed total and the expected amount from that input.
    /// </summary>
    private async Task LoadTotalsAsync(int sessionId, decimal openingAmount)
    {
        CashSessionTotalsData totals = await _query.GetSessionTotalsAsync(sessionId);
        CashSessionInput input = CashRegisterService.BuildInput(totals, openingAmount);
        // Currency lines without a code are left out, so every kept line has a non-null code.
        ForeignCashLines = totals.CurrencyInputs.Where(c => c.CurrencyCode is not null).ToList();
        OnPropertyChanged(nameof(ForeignCashLines));
        OnPropertyChanged(nameof(ForeignCashCards));
        RebuildOperations();

        ForeignPaymentChange = input.ForeignPaymentChange;
        CashSales = input.CashSales;
        CustomerPayments = input.CustomerPayments;
        CashIn = input.CashIn;
        CashOut = input.CashOut;
        CashRefunds = input.CashRefunds;
        // Unlike the other totals, rounding comes from the raw totals, not the built input.
        CashRounding = totals.CashRounding;
        ExpectedAmount = CashSessionTotals.ResolveExpectedAmount(input);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task OpenSessionAsync()
    {
        // Any dialog already shown on RootDialog makes the command do nothing.
        if (DialogHost.IsDialogOpen("RootDialog"))
        {
            return;
        }

        if (!await EnsureProAsync())
        {
            return;
        }

        // The service shows its own dialog; the screen reloads only when it reports that a session
        // was opened.
        bool opened = await _cashRegisterService.ShowOpenSessionDialogAsync();

        if (opened)
        {
            await RefreshAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task RegisterCashInAsync()
    {
        await ShowMovementDialogAsync(CashMovementType.CashIn);
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task RegisterCashOutAsync()
    {
        await ShowMovementDialogAsync(CashMovementType.CashOut);
    }

    private async Task<bool> EnsureProAsync()
    {
        // Checks the store directly, not the cached IsProVersion property, so the latest license
        // state decides.
        if (_licenseStore.IsProVersion)
        {
            return true;
        }

        await _dialogService.ShowFunctionProLockedDialog();
        return false;
    }


    private async Task ShowMovementDialogAsync(CashMovementType movementType)
    {
        if (DialogHost.IsDialogOpen("RootDialog"))
        {
            return;
        }

        // Proteger antes de mostrar la ventana para no exponer solo una opción de navegación.
        if (!await EnsureProAsync())
        {
            return;
        }

        // Uses the store's session, not HasOpenSession; with no session the command returns
        // silently.
        CashSession? currentSession = _cashRegisterStore.CurrentSession;
        if (currentSession is null)
        {
            return;
        }

        string action = movementType == CashMovementType.CashIn ? "Registrar un ingreso" : "Registrar un retiro";
        // A null authorization ends the flow before any dialog is built.
        Authorization? authorization = await _authorization.RequestAsync(UserPermissions.CashRegister, action);
        if (authorization is null)
            return;

        CashMovementDialog dialog = new();
        // The dialog's limits come from the last refresh: ExpectedAmount as local cash and each
        // foreign line's expected amount by code.
        CashMovementDialogViewModel viewModel = App.AppHost!.Services.GetRequiredService<CashMovementDialogViewModel>();
        viewModel.MovementType = movementType;
        viewModel.AvailableCash = ExpectedAmount;
        // The null-forgiving operator rests on LoadTotalsAsync having filtered out null codes; a
        // repeated code would make ToDictionary throw.
        viewModel.ForeignAvailable = ForeignCashLines.ToDictionary(c => c.CurrencyCode!, c => c.ExpectedAmount);
        dialog.DataContext = viewModel;

        // The as cast yields null for any other dialog result, in which case nothing is saved.
        CashMovementResult? result = await DialogHost.Show(dialog, "RootDialog") as CashMovementResult;

        if (result is not null)
        {
            await PersistMovementAsync(currentSession.Id, result, authorization);
        }
    }

    /// <summary>
    /// Saves the movement with a UTC timestamp, a blank reason stored as null, the acting user and
    /// the authorizer's id if any; the drawer opens only after the save succeeds, and the screen
    /// reloads whether or not it did.
    /// </summary>
    private async Task PersistMovementAsync(int sessionId, CashMovementResult movement, Authorization authorization)
    {
        try
        {
            await _query.RegisterMovementAsync(new CashMovement
            {
                CashSessionId = sessionId,
                MovementType = movement.MovementType,
                Amount = movement.Amount,
                CurrencyCode = movement.CurrencyCode,
                MovementDateTime = DateTime.UtcNow,
                Reason = string.IsNullOrWhiteSpace(movement.Reason) ? null : movement.Reason,
                UserId = _session.ActingUserId,
                AuthorizedById = authorization.AuthorizedBy?.Id
            });

            await _drawer.OpenAfterAsync(movement.MovementType == CashMovementType.CashIn ? "El ingreso se guardó." : "El retiro se guardó.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo registrar el movimiento:\n\n" + ex.Message, "Caja",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task CloseSessionAsync()
    {
        if (DialogHost.IsDialogOpen("RootDialog"))
        {
            return;
        }

        CashSession? currentSession = _cashRegisterStore.CurrentSession;
        if (currentSession is null)
        {
            return;
        }

        // The close flow asks for the same CashRegister permission as movements but does not call
        // EnsureProAsync.
        Authorization? authorization = await _authorization.RequestAsync(UserPermissions.CashRegister, "Cerrar caja");
        if (authorization is null)
            return;

        CashSessionTotalsData totals;

        try
        {
            // Totals are read fresh from the database rather than reusing the displayed values; on
            // failure the user sees the error and no dialog opens.
            totals = await _query.GetSessionTotalsAsync(currentSession.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo calcular el corte de caja:\n\n" + ex.Message, "Caja",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        CashSessionInput input = CashRegisterService.BuildInput(totals, currentSession.OpeningAmount);

        CloseCashSessionDialog dialog = new();
        CloseCashSessionDialogViewModel viewModel = App.AppHost!.Services.GetRequiredService<CloseCashSessionDialogViewModel>();
        // The permission is read again here so the dialog reflects the user acting at this moment.
        viewModel.CanViewExpectedCash = _session.Allows(UserPermissions.ViewExpectedCash);
        viewModel.OpeningAmount = input.OpeningAmount;
        viewModel.CashSales = input.CashSales;
        viewModel.CustomerPayments = input.CustomerPayments;
        viewModel.CashIn = input.CashIn;
        viewModel.CashOut = input.CashOut;
        viewModel.CashRefunds = input.CashRefunds;
        viewModel.ExpectedAmount = CashSessionTotals.ResolveExpectedAmount(input);
        viewModel.ForeignPaymentChange = input.ForeignPaymentChange;
        // Unlike ForeignCashLines, the dialog receives all currency inputs, including lines
        // without a code, together with the settings.
        viewModel.SetCurrencyInputs(totals.CurrencyInputs, _settings);

        dialog.DataContext = viewModel;

        // Abrimos el cajón mientras se cuentan billetes.
        Task drawerOpening = _drawer.OpenAfterAsync();
        // The drawer task was started without awaiting it so the dialog appears at once; it is
        // awaited only after the dialog returns.
        object result = await DialogHost.Show(dialog, "RootDialog");
        await drawerOpening;

        // Only a closing result triggers the save; any other result leaves the session open.
        if (result is CashSessionClosingResult closing)
        {
            await PersistClosingAsync(currentSession.Id, closing, authorization);
        }
    }

    private async Task PersistClosingAsync(int sessionId, CashSessionClosingResult closing, Authorization authorization)
    {
        try
        {
            // A null currency list is sent as empty, and each configured foreign currency's
            // current rate is passed keyed by its code alongside the counted amount, note, UTC
            // time, acting user and authorizer.
            await _query.CloseAsync(sessionId, closing.CountedAmount, closing.Note, closing.Currencies ?? [], _settings.ForeignCurrencies.ToDictionary(c => c.Currency.Code, c => (decimal?)c.Rate.Rate), DateTime.UtcNow, _session.ActingUserId, authorization.AuthorizedBy?.Id);
            MessageBox.Show("Caja cerrada correctamente. Puedes consultar el corte en el historial de cajas.", "Caja",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo cerrar la caja:\n\n" + ex.Message, "Caja",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Runs after both success and failure so the screen shows whatever state the database now
        // holds.
        await RefreshAsync();
    }

    /// <summary>
    /// Not gated by CanInteract, so history can be opened while the screen is loading.
    /// </summary>
    [RelayCommand]
    private async Task OpenHistoryAsync()
    {
        if (DialogHost.IsDialogOpen("RootDialog"))
        {
            return;
        }

        CashSessionHistoryDialog dialog = new();

        CashSessionHistoryDialogViewModel dialogViewModel
            = App.AppHost!.Services.GetRequiredService<CashSessionHistoryDialogViewModel>();

        dialog.DataContext = dialogViewModel;

        object result;

        try
        {
            result = await DialogHost.Show(dialog, "RootDialog");
        }
        finally
        {
            // The history view model is disposed in the finally, so it is released even if showing
            // the dialog throws.
            dialogViewModel.Dispose();
        }

        // A "pro-locked" string result from the history dialog shows the locked-feature dialog
        // after the history dialog has closed.
        if (result as string == "pro-locked")
        {
            await _dialogService.ShowFunctionProLockedDialog();
        }
    }

    /// <summary>
    /// Shared CanExecute for the open, cash-in, cash-out and close commands.
    /// </summary>
    private bool CanInteract() => !IsLoading;
}
