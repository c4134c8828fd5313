using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.Domain.Cash;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings
{
    /// <summary>
    /// Ticket printing settings: paper size, copies, the customer-balance toggle,
    /// auto-print, and the cash drawer.
    /// </summary>
    public partial class PrintingSettingsViewModel : ObservableValidator, ISettingsSection, IDisposable
    {
        private readonly LicenseStore _licenseStore;
        private readonly CashDrawerService _drawer;
        private readonly AuthorizationService _authorization;

        /// <summary>
        /// Whether the drawer options could apply: only when a printer can drive it and the
        /// paper isn't a sheet.
        /// </summary>
        public bool CanTurnOnDrawer => CashDrawer.CanTurnOn(SelectedPrinter, !IsSheet);

        /// <summary>
        /// True when the paper isn't a sheet but no printer that can drive the drawer is picked.
        /// </summary>
        public bool NeedsTicketPrinter => !IsSheet && !CashDrawer.CanTurnOn(SelectedPrinter);

        #region Observable Properties

        /// <summary>
        /// True when the chosen paper is a sheet. The drawer can't be turned on then.
        /// </summary>
        public bool IsSheet => SelectedPaper is not null && TicketPapers.IsSheet(SelectedPaper.Value);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSheet))]
        [NotifyPropertyChangedFor(nameof(CanTurnOnDrawer))]
        [NotifyPropertyChangedFor(nameof(NeedsTicketPrinter))]
        [NotifyCanExecuteChangedFor(nameof(TestDrawerCommand))]
        private PaperOption selectedPaper;

        [ObservableProperty]
        private bool showTicketCustomerBalance;

        [ObservableProperty]
        private bool showTicketPreviousBalance;

        [ObservableProperty]
        private bool isProVersion;

        [ObservableProperty]
        private bool autoPrintTicket;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanTurnOnDrawer))]
        [NotifyPropertyChangedFor(nameof(NeedsTicketPrinter))]
        [NotifyCanExecuteChangedFor(nameof(TestDrawerCommand))]
        private string selectedPrinter;

        /// <summary>
        /// Whether the cash drawer should open when a ticket is printed.
        /// </summary>
        [ObservableProperty]
        private bool isDrawerOn;

        /// <summary>Whether the drawer test has run since a new printer was picked.</summary>
        [ObservableProperty]
        private bool isDrawerTested;

        #endregion

        /// <summary>
        /// The installed printers, so the user picks one for the drawer instead of typing its
        /// name. Includes the saved printer even when it isn't found.
        /// </summary>
        public List<string> AvailablePrinters { get; }

        public List<PaperOption> PaperOptions { get; } = TicketPapers.All
            .Select(paper => new PaperOption(paper, TicketPapers.SettingsLabel(paper)))
            .ToList();

        /// <summary>
        /// Offers 1 to 3 copies.
        /// </summary>
        public List<int> CopyOptions { get; } = Enumerable.Range(1, 3).ToList();

        [ObservableProperty]
        private int selectedCopies = 1;

        public PrintingSettingsViewModel(
            SettingsStore settingsStore,
            LicenseStore licenseStore,
            ThermalPrinterService thermalPrinterService,
            CashDrawerService drawer,
            AuthorizationService authorization)
        {
            _drawer = drawer;
            _authorization = authorization;

            // Falls back to the first option when the saved paper isn't in the list, so
            // SelectedPaper is never null after construction.
            SelectedPaper = PaperOptions.Find(o => o.Value == settingsStore.Paper)
                ?? PaperOptions[0];

            // The stored count is passed through TicketPapers.Copies both here and in ApplyTo
            // before use.
            SelectedCopies = TicketPapers.Copies(settingsStore.PrintCopies);

            _licenseStore = licenseStore;
            IsProVersion = _licenseStore.IsProVersion;

            // Unsubscribed in Dispose; without it the store keeps this view model alive.
            _licenseStore.LicenseChanged += OnLicenseChanged;

            AutoPrintTicket = settingsStore.AutoPrintTicket;
            ShowTicketCustomerBalance = settingsStore.ShowTicketCustomerBalance;
            ShowTicketPreviousBalance = settingsStore.ShowTicketPreviousBalance;

            AvailablePrinters = thermalPrinterService.GetInstalledPrinters().ToList();
            // Keeps the saved printer selectable when it isn't installed now, so the picker still
            // shows it and ApplyTo writes it back unchanged.
            if (!string.IsNullOrWhiteSpace(settingsStore.PrinterName) && !AvailablePrinters.Contains(settingsStore.PrinterName))
            {
                AvailablePrinters.Add(settingsStore.PrinterName);
            }

            SelectedPrinter = settingsStore.PrinterName;
            // Set after SelectedPrinter and SelectedPaper, because CanTurnOnDrawer reads both; a
            // saved "on" is dropped when the printer or paper can't drive the drawer.
            IsDrawerOn = settingsStore.CashDrawerEnabled && CanTurnOnDrawer;
        }

        partial void OnSelectedPaperChanged(PaperOption value)
        {
            if (IsSheet)
            {
                // A sheet paper can't drive the drawer, so picking one switches the drawer off.
                IsDrawerOn = false;
            }
        }

        partial void OnSelectedPrinterChanged(string value)
        {
            // Uses the new value directly; the drawer flag only survives a switch to a printer
            // that can drive it.
            if (!CashDrawer.CanTurnOn(value))
            {
                IsDrawerOn = false;
            }
            // Any printer change, even to one that can drive the drawer, means the earlier test no
            // longer counts.
            IsDrawerTested = false;
        }

        private void OnLicenseChanged()
        {
            IsProVersion = _licenseStore.IsProVersion;
        }

        private bool _testing;

        /// <summary>
        /// The test is only enabled while CanTurnOnDrawer holds; paper and printer changes refresh
        /// it.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanTurnOnDrawer))]
        private async Task TestDrawerAsync()
        {
            // Re-entry guard: a second click while the permission prompt or the test is still
            // awaited returns at once instead of firing the drawer twice.
            if (_testing) { return; }
            _testing = true;
            try
            {
                // Opening the drawer needs its permission — ask before testing it.
                var auth = await _authorization.RequestAsync(UserPermissions.OpenDrawer, "Abrir el cajón");
                // A null result means permission was not granted, so the drawer is not touched and
                // IsDrawerTested keeps its value.
                if (auth is null) { return; }

                await _drawer.TestAsync(SelectedPrinter, auth);
                IsDrawerTested = true;
            }
            finally
            {
                // Reset in finally so a throwing request or test doesn't leave the command
                // ignoring every later click.
                _testing = false;
            }
        }

        public void ApplyTo(Stores.Settings settings)
        {
            settings.Paper = SelectedPaper.Value;
            settings.PrintCopies = TicketPapers.Copies(SelectedCopies);
            settings.ShowTicketCustomerBalance = ShowTicketCustomerBalance;
            settings.ShowTicketPreviousBalance = ShowTicketPreviousBalance;
            settings.AutoPrintTicket = AutoPrintTicket;
            settings.PrinterName = SelectedPrinter;
            // Rechecked on save so a stale IsDrawerOn never stores an enabled drawer for a sheet
            // or a printer that can't drive it.
            settings.CashDrawerEnabled = IsDrawerOn && CanTurnOnDrawer;
        }

        public void Dispose()
        {
            _licenseStore.LicenseChanged -= OnLicenseChanged;
        }
    }
}
