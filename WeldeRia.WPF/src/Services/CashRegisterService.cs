/*
 * Keeps the shared cash register store in step with the cash session that is open in the database,
 * and opens new sessions through a dialog. RefreshCurrentSessionAsync reads the open session and
 * may close it automatically when CashRegisterGate says it was left open past its day. It then
 * publishes the result to the store. ShowOpenSessionDialogAsync needs a pro licence, a granted
 * CashRegister permission and a dialog result before it saves a session, then opens the drawer and
 * refreshes. BuildInput is a static helper that turns session totals into the input for cash
 * calculations.
 */
using System.Windows;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
 using WeldeRia.Domain.Cash;
 using WeldeRia.Domain.Models;
 using WeldeRia.Domain.Sales;
 using WeldeRia.Domain.Users;
 using WeldeRia.EntityFramework;
 using WeldeRia.EntityFramework.Queries.CashRegister;
 using WeldeRia.WPF.Services.Printing;
 using WeldeRia.WPF.Stores;
 using WeldeRia.WPF.Views.CashRegister;
using WeldeRia.WPF.ViewModels.CashRegister;

namespace WeldeRia.WPF.Services;

public class CashRegisterService
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly CashSessionQuery _query;
    private readonly CashRegisterStore _cashRegisterStore;
    private readonly LicenseStore _licenseStore;
    private readonly AuthorizationService _authorization;
    private readonly UserSessionStore _session;
    private readonly CashDrawerService _drawer;
    private readonly SettingsStore _settings;

    public CashRegisterService(
        IDbContextFactory<ZenravanDbContext> contextFactory,
        CashSessionQuery query,
        CashRegisterStore cashRegisterStore,
        LicenseStore licenseStore,
        AuthorizationService authorization,
        UserSessionStore session,
        CashDrawerService drawer,
        SettingsStore settings)
    {
        _settings = settings;
        _authorization = authorization;
        _session = session;
        _drawer = drawer;
        _contextFactory = contextFactory;
        _query = query;
        _cashRegisterStore = cashRegisterStore;
        _licenseStore = licenseStore;
    }

    /// <summary>
    /// Returns null both when no session is open and when the open session was just auto-closed, so
    /// the caller and the store see the same state.
    /// </summary>
    public async Task<CashSession?> RefreshCurrentSessionAsync()
    {
        var session = await _query.GetOpenSessionAsync();
        if (session is not null)
            session = await AutoCloseIfStrandedAsync(session);
        // The store is set even when the value is null, so a session from an earlier refresh is
        // cleared once it is no longer open.
        _cashRegisterStore.SetSession(session);
        return session;
    }

    public async Task<bool> ShowOpenSessionDialogAsync()
    {
        // Returns false without prompting when another dialog already occupies the RootDialog
        // host.
        if (DialogHost.IsDialogOpen("RootDialog"))
            return false;

        if (!_licenseStore.IsProVersion)
            return false;

        var authorization = await _authorization.RequestAsync(UserPermissions.CashRegister, "Abrir caja");
        // A null authorization means the request was not granted, and the opening stops here. Its
        // AuthorizedBy is optional and feeds OpenedAuthorizedById below.
        if (authorization is null) return false;

        var dialog = new OpenCashSessionDialog();
        var viewModel = App.AppHost.Services.GetRequiredService<OpenCashSessionDialogViewModel>();
        dialog.DataContext = viewModel;
        var result = await DialogHost.Show(dialog, "RootDialog");

        // Any result other than a CashSessionOpeningResult, such as a dismissed dialog, cancels
        // the opening.
        if (result is not CashSessionOpeningResult openResult) return false;

        try
        {
            // The open session is read again after the dialog closes, because another session may
            // have been opened while it was shown. On a duplicate, the refresh makes the store
            // show the existing session.
            var existing = await _query.GetOpenSessionAsync();
            if (existing is not null)
            {
                MessageBox.Show(
                    "Ya hay una caja abierta. Ciérrala antes de abrir una nueva.",
                    "Caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                await RefreshCurrentSessionAsync();
                return false;
            }

            // A blank or whitespace note is stored as null. The acting user is recorded as the
            // opener, and the authorizer is kept separately.
            var session = new CashSession
            {
                OpenedAtUtc = DateTime.UtcNow,
                OpeningAmount = openResult.OpeningAmount,
                OpeningNote = string.IsNullOrWhiteSpace(openResult.Note) ? null : openResult.Note,
                OpenedByUserId = _session.ActingUserId,
                OpenedAuthorizedById = authorization.AuthorizedBy?.Id
            };

            // A null currency list is passed on as an empty one.
            await _query.OpenAsync(session, openResult.Currencies ?? Array.Empty<CurrencyOpening>());
        }
        catch (Exception ex)
        {
            // A failure in the re-check or the save is shown to the user. The drawer is not opened
            // and the store is not refreshed.
            MessageBox.Show(
                "No se pudo abrir la caja:\n\n" + ex.Message,
                "Caja",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        // The drawer is opened and the store refreshed only after the save succeeded.
        await _drawer.OpenAfterAsync("La apertura de caja se guardó.");
        await RefreshCurrentSessionAsync();
        return true;
    }

    /// <summary>
    /// Returns null when the session ends up closed, whether by this call or earlier. Returns the
    /// given session when it should stay open or closing fails, so the caller's store matches the
    /// database.
    /// </summary>
    private async Task<CashSession?> AutoCloseIfStrandedAsync(CashSession session)
    {
        // The stored value is marked as UTC so the conversion to local time does not depend on the
        // kind it was read with.
        var openedLocal = DateTime.SpecifyKind(session.OpenedAtUtc, DateTimeKind.Utc).ToLocalTime();
        var today = DateTime.Now;
        if (!CashRegisterGate.ShouldAutoClose(_licenseStore.IsProVersion, openedLocal, today))
            return session;

        try
        {
            // The session is reloaded by id so that a session closed in the meantime is not closed
            // twice.
            var fresh = await _query.GetSessionByIdAsync(session.Id);
            if (fresh is null || fresh.ClosedAtUtc is not null) return null;

            var lastLocal = await ResolveLastOperationLocalAsync(fresh.Id);
            // The closing time comes from the opening time, the last operation time (null when
            // there are none) and the current time.
            var closingLocal = CashRegisterGate.ResolveClosingLocal(openedLocal, lastLocal, today);
            // The local closing time is converted back to UTC to match how the other session times
            // are stored.
            var closingUtc = DateTime.SpecifyKind(closingLocal, DateTimeKind.Local).ToUniversalTime();

            // No counted amount and no currency counts are saved. The configured foreign currency
            // rates are saved keyed by code; a duplicate code makes ToDictionary throw, and the
            // catch then leaves the session open.
            await _query.CloseAsync(
                fresh.Id,
                null,
                "Cierre automático: la caja quedó abierta al terminar la jornada y no se registró conteo de efectivo.",
                Array.Empty<CurrencyCount>(),
                _settings.ForeignCurrencies.ToDictionary(c => c.Item1.Code, c => (decimal?)c.Item2.Rate),
                closingUtc);

            // The copy in memory takes the saved close time for the log line.
            fresh.ClosedAtUtc = closingUtc;
            Log.Information("Auto-closed stranded cash session {SessionId} at {ClosedAtUtc:o}", fresh.Id, fresh.ClosedAtUtc);
            return null;
        }
        catch (Exception ex)
        {
            // The failure is only logged, so a refresh still completes and the session stays open.
            Log.Error(ex, "Auto-closing cash session {SessionId} failed", session.Id);
            return session;
        }
    }

    // Local time of the most recent recorded operation, or null when there are none.
    private async Task<DateTime?> ResolveLastOperationLocalAsync(int sessionId)
    {
        var operations = await _query.GetSessionOperationsAsync(sessionId);
        if (operations.Count == 0) return null;
        // The empty case returns early above because Max throws on an empty sequence.
        var lastUtc = operations.Max(o => o.OccurredAtUtc);
        return DateTime.SpecifyKind(lastUtc, DateTimeKind.Utc).ToLocalTime();
    }

    /// <summary>
    /// Builds the cash input of a single session from its totals and opening amount.
    /// When the totals were grouped per currency, the first currency row is used;
    /// otherwise only cash rows without a currency code are summed.
    /// </summary>
    public static CashSessionInput BuildInput(CashSessionTotalsData totals, decimal openingAmount)
    {
        // The first currency row is returned as it is, with only its opening amount replaced.
        if (totals.CurrencyInputs.Count > 0)
        {
            return totals.CurrencyInputs[0].Input with { OpeningAmount = openingAmount };
        }

        // Only rows with no currency code and a cash payment method count. For example, cash sales
        // of 100 and 50 plus a card sale of 30 give salesCash 150.
        var salesCash = totals.SalesByPaymentMethod
            .Where(m => m.CurrencyCode is null && PaymentMethods.IsCash(m.PaymentMethod))
            .Sum(m => m.Total);
        var customerPaymentsCash = totals.CustomerPaymentsByMethod
            .Where(p => p.CurrencyCode is null && PaymentMethods.IsCash(p.PaymentMethod))
            .Sum(p => p.Total);
        var refundsCash = totals.RefundsByMethod
            .Where(r => r.CurrencyCode is null && PaymentMethods.IsCash(r.PaymentMethod))
            .Sum(r => r.Total);

        // CashIn, CashOut and ForeignPaymentChange are taken from the totals without filtering.
        return new CashSessionInput(
            openingAmount,
            salesCash,
            customerPaymentsCash,
            totals.CashIn,
            totals.CashOut,
            refundsCash,
            totals.ForeignPaymentChange);
    }
}
