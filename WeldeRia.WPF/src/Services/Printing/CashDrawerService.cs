using Microsoft.EntityFrameworkCore;
using Serilog;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.Services.Printing;

/// <summary>
/// Opens the cash drawer through the roll printer it hangs from, by sending it the kick signal
/// (<see cref="CashDrawer.Kick"/>). A drawer that does not open never undoes what was saved: the
/// notice says why it stayed shut and, when given, that the operation was saved.
/// </summary>
public class CashDrawerService
{
    private readonly SettingsStore _settings;
    private readonly ThermalPrinterService _printers;
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly CashRegisterStore _cashRegister;
    private readonly UserSessionStore _session;
    private readonly AlertNotifications _alerts;

    public CashDrawerService(
        SettingsStore settings,
        ThermalPrinterService printers,
        IDbContextFactory<ZenravanDbContext> contextFactory,
        CashRegisterStore cashRegister,
        UserSessionStore session,
        AlertNotifications alerts)
    {
        _settings = settings;
        _printers = printers;
        _contextFactory = contextFactory;
        _cashRegister = cashRegister;
        _session = session;
        _alerts = alerts;
    }

    /// <summary>
    /// Whether the drawer is switched on in settings and hangs from a printer that can drive it
    /// (a roll printer with a name).
    /// </summary>
    public bool IsOn =>
        _settings.CashDrawerEnabled
        && CashDrawer.CanTurnOn(_settings.PrinterName ?? string.Empty, !TicketPapers.IsSheet(_settings.Paper));

    /// <summary>
    /// Opens the drawer after an operation that moved cash, when the drawer is on.
    /// </summary>
    /// <param name="saved">What was saved, added to a failure notice (such as <see cref="CashDrawer.SaleSaved"/>).</param>
    public async Task OpenAfterAsync(string saved = "")
    {
        if (!IsOn)
        {
            return;
        }

        await KickAsync(_settings.PrinterName!, saved);
    }

    /// <summary>
    /// Opens the drawer with no sale behind it, once approved, and records the opening in the
    /// current shift.
    /// </summary>
    public async Task OpenWithoutSaleAsync(Authorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        if (!IsOn)
        {
            return;
        }

        if (await KickAsync(_settings.PrinterName!, string.Empty))
        {
            await RecordAsync(authorization, isTest: false);
        }
    }

    /// <summary>
    /// Tries the drawer on the printer picked in settings (not yet saved) and records the test
    /// opening.
    /// </summary>
    public async Task TestAsync(string? printerName, Authorization authorization)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        if (printerName is null || !CashDrawer.CanTurnOn(printerName))
        {
            return;
        }

        if (await KickAsync(printerName, string.Empty))
        {
            await RecordAsync(authorization, isTest: true);
        }
    }

    /// <summary>
    /// Sends the kick signal and waits up to <see cref="CashDrawer.AnswerTimeout"/> for the
    /// spooler; on failure shows why the drawer stayed shut.
    /// </summary>
    /// <returns>True when the printer took the signal.</returns>
    private async Task<bool> KickAsync(string printerName, string saved)
    {
        var installed = _printers.GetInstalledPrinters();
        // An empty list means the spooler could not be asked; the send below then tells.
        if (installed.Count > 0 && !installed.Contains(printerName, StringComparer.OrdinalIgnoreCase))
        {
            _alerts.Show(CashDrawer.NotFound(printerName, saved));
            return false;
        }

        try
        {
            var kick = CashDrawer.Kick.ToArray();
            await Task.Run(() => RawPrinterHelper.SendBytesToPrinter(printerName, kick, "Apertura del cajón"))
                .WaitAsync(CashDrawer.AnswerTimeout);
            return true;
        }
        catch (TimeoutException)
        {
            Log.Warning("The cash drawer printer {Printer} did not answer in time", printerName);
            _alerts.Show(CashDrawer.NoAnswer(printerName, saved));
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The cash drawer could not be opened through {Printer}", printerName);
            _alerts.Show(CashDrawer.Failed(printerName, saved));
            return false;
        }
    }

    /// <summary>One <see cref="CashDrawerOpening"/> row in the shift that is open, if any.</summary>
    private async Task RecordAsync(Authorization authorization, bool isTest)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.CashDrawerOpenings.Add(new CashDrawerOpening
        {
            OpenedAtUtc = DateTime.UtcNow,
            CashSessionId = _cashRegister.CurrentSession?.Id,
            UserId = _session.ActingUserId,
            AuthorizedById = authorization.AuthorizedBy?.Id,
            IsTest = isTest,
        });
        await context.SaveChangesAsync();
    }
}
