/*
 * Acts as the main window's view model. It decides which section view model is shown, disposing
 * the previous one, and asks for authorization before a restricted section opens. It copies
 * license state into bindable trial and Pro properties and runs one dispatcher timer that
 * refreshes the license and retries notices that are still waiting. After the window renders and
 * while neither the sign-in nor the terms screen covers it, it shows startup dialogs on
 * "RootDialog" one after another. The tour of what is new is decided first; trial notices, the
 * exchange rate prompt and the promotion notice follow. It also shows a banner and a dialog for
 * updates reported by the update check service.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Licensing;
using WeldeRia.Domain.Users;
using WeldeRia.Domain.Legal;
using WeldeRia.Domain.Text;
using WeldeRia.Domain.Currencies;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using WeldeRia.Domain.Updates;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.CashRegister;
using WeldeRia.WPF.ViewModels.Customers;
using WeldeRia.WPF.ViewModels.Users;
using WeldeRia.WPF.ViewModels.Legal;
using WeldeRia.WPF.ViewModels.License;
using WeldeRia.WPF.ViewModels.Products;
using WeldeRia.WPF.ViewModels.Reports;
using WeldeRia.WPF.ViewModels.Sale;
using WeldeRia.WPF.ViewModels.Settings;
using WeldeRia.WPF.ViewModels.Update;
using WeldeRia.WPF.Views;
using MaterialDesignThemes.Wpf;
using WeldeRia.WPF.Views.License;
using WeldeRia.WPF.Views.Settings;
using WeldeRia.WPF.Views.Update;
using WeldeRia.WPF.Views.WhatsNew;
using WeldeRia.WPF.ViewModels.WhatsNew;
using Velopack;

namespace WeldeRia.WPF.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The section view model used as the window's content; each path that replaces it disposes
        /// the previous value first when it is IDisposable.
        /// </summary>
        [ObservableProperty]
        private object currentViewModel;

        /// <summary>
        /// NavigateAsync reads this as its target and puts it back to the last shown item when
        /// authorization is refused.
        /// </summary>
        [ObservableProperty]
        private NavigationBarItem selectedNavigationBarItem;

        [ObservableProperty]
        private bool isProVersion;

        [ObservableProperty]
        private bool canBuyPro;

        [ObservableProperty]
        private bool isTrialActive;

        /// <summary>
        /// Computed from the remaining days alone: with 15 days left it is true, with 16 it is
        /// false.
        /// </summary>
        [ObservableProperty]
        private bool isTrialEndingSoon;

        /// <summary>
        /// A full screen that covers the window (terms, sign-in) owns the screen,
        /// so the alerts stay hidden behind it.
        /// </summary>
        public bool IsWindowCovered => IsSignInVisible || IsTermsVisible;

        [ObservableProperty]
        private string trialChipText = string.Empty;

        /// <summary>
        /// Set by OnUpdateFound and cleared by DismissUpdateNotice or by opening the update dialog.
        /// </summary>
        [ObservableProperty]
        private bool isUpdateNoticeVisible;

        [ObservableProperty]
        private string updateNoticeText = string.Empty;

        /// <summary>
        /// Built once in the constructor with five items; their titles are also the keys matched in
        /// NavigateAsync and SectionPermission, so a renamed title must change there too.
        /// </summary>
        public List<NavigationBarItem> NavigationBarItems { get; }

        public WeldeRia.WPF.ViewModels.Legal.TermsAcceptanceViewModel Terms { get; }

        private readonly NavigationStore _navigationStore;
        private readonly LicenseStore _licenseStore;
        private readonly SettingsStore _settingsStore;
        /// <summary>
        /// Serves both the periodic license refresh and the retry of pending notices; its
        /// Dispatcher is also used to yield before the entry notices.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _licenseTimer;
        private readonly UpdateCheckService _updateCheckService;
        private readonly UserSessionStore _session;
        private readonly AuthorizationService _authorization;
        private readonly AlertNotifications _alerts;
        private readonly SaleCartStore _cart;

        public SignInViewModel SignIn { get; }

        /// <summary>
        /// Mirrors the session's sign-in requirement through SyncSession; each change also updates
        /// IsWindowCovered and the alerts' covered flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWindowCovered))]
        private bool isSignInVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWindowCovered))]
        private bool isTermsVisible;

        [ObservableProperty]
        private bool isUserShown;

        [ObservableProperty]
        private string currentUserName = string.Empty;
        /// <summary>
        /// Used while nothing is waiting to be shown; the tick handler switches between this and
        /// the short retry interval.
        /// </summary>
        private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan NoticeRetryInterval = TimeSpan.FromSeconds(5);
        private const int TrialEndingSoonDays = 15;

        /// <summary>Toasts: shown to everyone, so they live here rather than per area.</summary>
        public SnackbarMessageQueue Notifications { get; }

        /// <summary>Warnings that wait for the cashier; owned by <see cref="AlertNotifications"/>.</summary>
        public SnackbarMessageQueue Alerts { get; }

        public AutoBackupViewModel AutoBackup { get; }

        /// <summary>
        /// The item navigation last completed for; a refused request reverts to it, and it is
        /// checked again when the signed-in user changes.
        /// </summary>
        private NavigationBarItem _shownItem;
        /// <summary>
        /// Set only while a refused navigation restores the selection, so NavigateAsync ignores the
        /// selection change it causes.
        /// </summary>
        private bool _revertingNavigation;

        /// <summary>
        /// This flag and _expiryShown keep each undelivered trial notice to one showing for the
        /// life of this instance.
        /// </summary>
        private bool _welcomeShown;
        private bool _expiryShown;
        /// <summary>
        /// True while one of this class's notice dialogs is awaited; the other notices check it so
        /// that only one opens at a time.
        /// </summary>
        private bool _showingNotice;
        /// <summary>
        /// Set the first time the promotion check gets past its gates, so the decision is made at
        /// most once per start.
        /// </summary>
        private bool _promotionNoticeDecided;
        /// <summary>
        /// Set when the tour or a trial notice is shown, and passed to PromotionNotice.Next.
        /// </summary>
        private bool _promotionShownThisStart;
        /// <summary>
        /// Set by the exchange rate prompt, and also passed to PromotionNotice.Next.
        /// </summary>
        private bool _otherNoticeShownThisStart;
        private bool _windowRendered;
        /// <summary>
        /// Gate for every later notice: ShowPendingNoticesAsync does nothing until the tour has
        /// been decided.
        /// </summary>
        private bool _whatsNewOffered;
        /// <summary>
        /// Once true, later update reports do not bring the banner back during this run.
        /// </summary>
        private bool _updateNoticeDismissed;

        /// <summary>
        /// IsWindowCovered is read after the new value is stored, so the alerts receive the state
        /// as it now stands.
        /// </summary>
        partial void OnIsSignInVisibleChanged(bool value) => _alerts.IsWindowCovered = IsWindowCovered;

        partial void OnIsTermsVisibleChanged(bool value) => _alerts.IsWindowCovered = IsWindowCovered;

        /// <summary>
        /// The order matters: _alerts is assigned before any change to IsSignInVisible or
        /// IsTermsVisible, because their change hooks write to it.
        /// </summary>
        public MainViewModel(
            NavigationStore navigationStore,
            LicenseStore licenseStore,
            SettingsStore settingsStore,
            UpdateCheckService updateCheckService,
            SnackbarMessageQueue notifications,
            AlertNotifications alerts,
            AutoBackupViewModel autoBackup,
            UserSessionStore session,
            SignInViewModel signIn,
            AuthorizationService authorization,
            TermsAcceptanceViewModel terms,
            SaleCartStore cart)
        {
            _cart = cart;
            Terms = terms;
            _session = session;
            _authorization = authorization;
            SignIn = signIn;
            AutoBackup = autoBackup;
            _navigationStore = navigationStore;
            _settingsStore = settingsStore;
            Notifications = notifications;
            _alerts = alerts;
            Alerts = alerts.Queue;
            NavigationBarItems = new List<NavigationBarItem>
{
    new NavigationBarItem
    {
        Title = "Ventas",
        SelectedIcon = PackIconKind.ShoppingCart,
        UnselectedIcon = PackIconKind.ShoppingCartOutline
    },
    new NavigationBarItem
    {
        Title = "Caja",
        SelectedIcon = PackIconKind.AccountCashOutline,
        UnselectedIcon = PackIconKind.AccountCashOutline
    },
    new NavigationBarItem
    {
        Title = "Productos",
        SelectedIcon = PackIconKind.Tag,
        UnselectedIcon = PackIconKind.TagOutline
    },
    new NavigationBarItem
    {
        Title = "Clientes",
        SelectedIcon = PackIconKind.AccountMultiple,
        UnselectedIcon = PackIconKind.AccountMultipleOutline
    },
    new NavigationBarItem
    {
        Title = "Reportes",
        SelectedIcon = PackIconKind.ChartBellCurveCumulative,
        UnselectedIcon = PackIconKind.ChartBellCurve
    }
};

            // Selects the first item, "Ventas", as the starting section.
            SelectedNavigationBarItem = this.NavigationBarItems[0];
            _navigationStore.ViewChanged += OnViewChanged;

            _licenseStore = licenseStore;
            SyncLicense();
            _licenseStore.LicenseChanged += _licenseStore_LicenseChanged;
            // The first tick comes after the short retry interval, and each tick then chooses its
            // own next interval.
            _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = NoticeRetryInterval };
            _licenseTimer.Tick += OnLicenseTimerTick;
            _licenseTimer.Start();

            _updateCheckService = updateCheckService;
            // Subscribed before Start so that an update reported as soon as checking begins still
            // reaches OnUpdateFound.
            _updateCheckService.UpdateFound += OnUpdateFound;
            _updateCheckService.Start();

            _session.Changed += OnSessionChanged;
            // Sets the initial sign-in cover and user name, and prepares the sign-in form if a
            // sign-in is required.
            SyncSession();

            // The terms screen is prepared only when the stored accepted version makes acceptance
            // due.
            IsTermsVisible = TermsOfUse.IsAcceptanceDue(_settingsStore.TermsAcceptedVersion);
            if (IsTermsVisible)
            {
                Terms.Prepare();
            }
            Terms.Accepted += OnTermsAccepted;
        }

        /// <summary>
        /// Dismisses the consent screen and carries on. If a cashier still has to sign in the
        /// sign-in screen covers the window next, and what should have run after it runs when
        /// that one goes.
        /// </summary>
        private void OnTermsAccepted()
        {
            IsTermsVisible = false;

            // If the sign-in screen still covers the window, OnSessionChanged runs the focus and
            // entry notices when it goes.
            if (IsSignInVisible) return;

            if (CurrentViewModel is SaleViewModel sale)
                sale.FocusSearchCommand.Execute(null);

            // Fire and forget: ShowEntryNoticesAsync returns at once if the window has not
            // rendered yet.
            _ = ShowEntryNoticesAsync();
        }

        private void OnSessionChanged()
        {
            // Captured before syncing so that only the change from covered to uncovered triggers
            // the steps below.
            var wasCovered = IsSignInVisible;

            SyncSession();

            if (wasCovered && !IsSignInVisible)
            {
                // The new user may lack the permission for the section on screen. For example,
                // Reportes is shown and the user lacks ViewReports, so the selection goes back to
                // the first item.
                if (_shownItem is not null && SectionPermission(_shownItem.Title) is { } section
                    && !_session.Allows(section))
                    SelectedNavigationBarItem = this.NavigationBarItems[0];

                // Notices held back during the cover get another try within seconds rather than
                // after half an hour.
                _licenseTimer.Interval = NoticeRetryInterval;
                if (CurrentViewModel is SaleViewModel sale)
                    sale.FocusSearchCommand.Execute(null);
                _ = ShowEntryNoticesAsync();
            }
        }

        private void SyncSession()
        {
            var covered = _session.IsSignInRequired;

            // Prepare runs only when the screen first appears, so a form that is already showing
            // is not reset.
            if (covered && !IsSignInVisible)
                SignIn.Prepare();

            IsSignInVisible = covered;
            // The user chip shows only when users are turned on and someone is signed in.
            IsUserShown = _session.AreUsersOn && _session.Current is not null;
            CurrentUserName = _session.Current?.Name ?? string.Empty;
        }

        [RelayCommand]
        private void SwitchUser() => _session.SwitchUser();

        private void _licenseStore_LicenseChanged()
        {
            SyncLicense();
        }

        private void SyncLicense()
        {
            IsProVersion = _licenseStore.IsProVersion;
            CanBuyPro = _licenseStore.CanBuyPro;
            IsTrialActive = _licenseStore.IsTrialActive;

            var days = _licenseStore.TrialDaysRemaining;
            IsTrialEndingSoon = days <= TrialEndingSoonDays;
            TrialChipText = "Prueba Pro · " + Plural.Count(days, "día", "días");
        }

        /// <summary>
        /// Any exception is caught here, because one escaping an async void handler would reach the
        /// dispatcher unhandled.
        /// </summary>
        private async void OnLicenseTimerTick(object sender, EventArgs e)
        {
            try
            {
                _licenseStore.Refresh();
                await ShowPendingNoticesAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Licence check failed");
            }
            finally
            {
                // Runs even after a failure. For example, an unseen welcome notice keeps ticks at
                // 5 seconds; when nothing is waiting, the next check is 30 minutes away.
                _licenseTimer.Interval = HasUndeliveredNotice || IsExchangeRatePromptDue || IsPromotionNoticePending
                    ? NoticeRetryInterval
                    : LicenseCheckInterval;
            }
        }

        /// <summary>
        /// Run on Loaded — after the window is on screen — rather than in the constructor,
        /// which runs while the window is still being built, so a dialog shown there appears
        /// centred over nothing and then jumps to the window once it exists.
        /// </summary>
        public Task OnWindowRenderedAsync()
        {
            // Set before the call so the rendered gate in ShowEntryNoticesAsync lets it through.
            _windowRendered = true;
            return ShowEntryNoticesAsync();
        }

        private async Task ShowEntryNoticesAsync()
        {
            // Still covered by the sign-in or terms screen: the notices wait until it goes.
            if (!_windowRendered || IsWindowCovered) return;

            // Let the window finish painting so the first dialog blurs over it instead of freezing
            // it. Queued as a callback so it still runs when the display is off and no frames come.
            await _licenseTimer.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            // Runs outside the try below because the tour catches and logs its own failures.
            await ShowWhatsNewIfDueAsync();

            try
            {
                // Needed because ShowPendingLicenseNoticeAsync has no catch of its own, so its
                // failures surface here.
                await ShowPendingNoticesAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Entry notices could not be shown");
            }
        }

        private async Task ShowPendingNoticesAsync()
        {
            // Keeps every notice behind the tour's decision and off a covered window.
            if (!_whatsNewOffered || IsWindowCovered)
                return;

            // Each step awaits its dialog before the next one starts. The later two also return
            // while a trial notice is still undelivered, so the trial notices go first.
            await ShowPendingLicenseNoticeAsync();
            await ShowExchangeRatePromptIfDueAsync();
            await ShowPromotionNoticeIfDueAsync();
        }

        /// <summary>
        /// Whether this start has yet to decide on the promotion's notice while a promotion
        /// runs and Pro can still be bought.
        /// </summary>
        private bool IsPromotionNoticePending
            => !_promotionNoticeDecided
               && _licenseStore.CanBuyPro
               && PromotionNotice.Key(ProOffer.At(DateTime.Now)) is not null;

        /// <summary>
        /// Decides once per start whether the customer is owed the Pro promotion's notice,
        /// records it as seen and shows it.
        /// </summary>
        private async Task ShowPromotionNoticeIfDueAsync()
        {
            // A return here leaves the decision open, so a later tick or entry can try again.
            if (_promotionNoticeDecided || !_whatsNewOffered || _showingNotice || IsWindowCovered || HasUndeliveredNotice || IsExchangeRatePromptDue)
                return;

            // Marked before any outcome; even the early returns below end the check for this
            // start.
            _promotionNoticeDecided = true;

            var active = ProOffer.At(DateTime.Now);
            // The result is one of Nothing, Show or RecordAsSeen, and each is handled below.
            var step = PromotionNotice.Next(
                active, _licenseStore.CanBuyPro, _settingsStore.PromotionNoticeSeen,
                _promotionShownThisStart, _otherNoticeShownThisStart);

            if (step == PromotionNoticeStep.Nothing)
                return;

            // Returning here leaves nothing recorded as seen, and the decision is already spent
            // for this start.
            if (step == PromotionNoticeStep.Show && DialogHost.IsDialogOpen("RootDialog"))
                return;

            // Recorded before the dialog shows. A failed save is logged and does not stop the
            // notice.
            try { _settingsStore.SavePromotionNoticeSeen(PromotionNotice.Key(active)); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Could not record the promotion's notice as seen"); }

            if (step == PromotionNoticeStep.RecordAsSeen)
                return;

            _showingNotice = true;
            try
            {
                await DialogHost.Show(
                    new FunctionProLockedDialog { DataContext = new FunctionProLockedDialogViewModel() },
                    "RootDialog");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "The promotion's notice could not be shown");
            }
            finally
            {
                _showingNotice = false;

                if (CurrentViewModel is SaleViewModel sale)
                    sale.FocusSearchCommand.Execute(null);
            }
        }

        /// <summary>
        /// Whether any notice of the trial is waiting to be shown for the first time, rather than
        /// the trial simply being in a state that allows reminders. The other notices check it
        /// so the trial's notices, which come earlier in the order, go first.
        /// </summary>
        private bool HasUndeliveredNotice
            => (_licenseStore.TrialJustStarted && !_welcomeShown) || (_licenseStore.IsTrialExpired && !_expiryShown);

        /// <summary>
        /// Whether today's exchange rate prompt is still owed to a cashier who may sell.
        /// </summary>
        private bool IsExchangeRatePromptDue
        {
            get
            {
                // Passes the daily setting, the number of foreign currencies, the day last
                // answered, today's date and whether the current session allows updating the rate.
                return ExchangeRates.PromptIsDue(_settingsStore.AskExchangeRateDaily, _settingsStore.ForeignCurrencies.Count, _settingsStore.ExchangeRateAnsweredOn, DateOnly.FromDateTime(DateTime.Now), _session.Allows(UserPermissions.UpdateExchangeRate));
            }
        }

        private async Task ShowExchangeRatePromptIfDueAsync()
        {
            if (!_whatsNewOffered || _showingNotice || IsWindowCovered || HasUndeliveredNotice
                || !IsExchangeRatePromptDue)
                return;

            // The prompt waits while a sale is loading, while one is being made or while a dialog is open.
            if (CurrentViewModel is SaleViewModel { IsLoading: true } || !_cart.IsEmpty || DialogHost.IsDialogOpen("RootDialog"))
                return;

            _showingNotice = true;
            // Feeds the promotion decision, which runs later in the same chain.
            _otherNoticeShownThisStart = true;
            try
            {
                await DialogHost.Show(
                    new ExchangeRatePromptDialog
                    {
                        DataContext = App.AppHost.Services.GetRequiredService<ExchangeRatePromptViewModel>()
                    },
                    "RootDialog");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "The exchange rate notice could not be shown");
            }
            finally
            {
                // This block runs even when the dialog fails to show, so today is still recorded
                // as answered and the prompt is not retried until tomorrow.
                _showingNotice = false;

                // Once answered, the question is not asked again until tomorrow.
                try { _settingsStore.SaveExchangeRateAnswered(DateOnly.FromDateTime(DateTime.Now)); }
                catch (Exception ex) { Serilog.Log.Error(ex, "Could not record the exchange rate notice as answered"); }

                if (CurrentViewModel is SaleViewModel sale)
                    sale.FocusSearchCommand.Execute(null);
            }
        }

        private async Task ShowPendingLicenseNoticeAsync()
        {
            // Returns when any dialog is open, so a reminder waits for a later tick.
            if (_showingNotice || DialogHost.IsDialogOpen("RootDialog"))
                return;

            // Read before the notice kind is chosen and passed to the dialog, together with the
            // auto-print and cashier settings.
            var daysLeft = _licenseStore.TrialDaysRemaining;
            TrialNoticeKind kind;

            // Priority is welcome, then expiry, then a due reminder. Each flag is set before
            // showing so that a tick during the dialog cannot repeat the notice.
            if (_licenseStore.TrialJustStarted && !_welcomeShown)
            {
                _welcomeShown = true;
                kind = TrialNoticeKind.Welcome;
            }
            else if (_licenseStore.IsTrialExpired && !_expiryShown)
            {
                _expiryShown = true;
                kind = TrialNoticeKind.Expired;
            }
            else if (_licenseStore.ConsumeDueReminder() is not null)
            {
                kind = TrialNoticeKind.Reminder;
            }
            else
            {
                return;
            }

            _showingNotice = true;
            // Trial notices also count as this start's promotion for PromotionNotice.Next.
            _promotionShownThisStart = true;
            // There is no catch here: failures propagate to ShowEntryNoticesAsync or the timer
            // handler, which log them.
            try
            {
                var view = new TrialNoticeDialog();
                var viewModel = App.AppHost.Services.GetRequiredService<TrialNoticeDialogViewModel>();
                viewModel.Initialize(kind, daysLeft, _settingsStore.AutoPrintTicket, _session.HasCashiers);
                view.DataContext = viewModel;
                await DialogHost.Show(view, "RootDialog");
            }
            finally
            {
                _showingNotice = false;
            }
        }

        /// <summary>
        /// Decides whether this start owes the customer the tour of what is new.
        /// <see cref="_whatsNewOffered"/> is what holds the other notices back until this one
        /// has been decided, which keeps them in a predictable order.
        /// </summary>
        private async Task ShowWhatsNewIfDueAsync()
        {
            // A covered window returns without marking the tour as offered, so the decision waits
            // until the cover goes.
            if (_whatsNewOffered || IsWindowCovered)
                return;

            // Marked before the dialog check, so an open dialog means the tour is skipped this
            // start while the other notices are released.
            _whatsNewOffered = true;

            if (_showingNotice || DialogHost.IsDialogOpen("RootDialog"))
                return;

            WhatsNewDialogViewModel? dialogViewModel = null;

            _showingNotice = true;
            try
            {
                var audience = WhatsNewAudienceForThisStart();
                // A null audience means the tour is not due; the finally still clears
                // _showingNotice.
                if (audience is null) return;

                _promotionShownThisStart = true;

                var view = new WhatsNewDialog();
                dialogViewModel = App.AppHost.Services.GetRequiredService<WhatsNewDialogViewModel>();
                dialogViewModel.Initialize(audience.Value, _settingsStore.CurrencySymbol);
                view.DataContext = dialogViewModel;
                await DialogHost.Show(view, "RootDialog");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "The tour of what is new could not be shown");
            }
            finally
            {
                _showingNotice = false;

                // Once the tour has been shown, the focus goes back to the sale's search.
                if (dialogViewModel is not null && CurrentViewModel is SaleViewModel sale)
                    sale.FocusSearchCommand.Execute(null);
            }
        }

        private WhatsNewAudience? WhatsNewAudienceForThisStart()
        {
            // The tour is due when the running version and the last edition seen call for it.
            if (!WhatsNewTour.IsDue(CurrentAppVersion.Version, _settingsStore.WhatsNewSeen))
                return null;

            // Recorded before the dialog shows, as with the other notices, so a force quit while
            // it is open does not show the tour again.
            try { _settingsStore.SaveWhatsNewSeen(WhatsNewTour.Edition); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Could not record the tour of {Edition} as seen", WhatsNewTour.Edition); }

            // A trial that has just started counts as a new install; otherwise the user is treated
            // as upgrading.
            return _licenseStore.TrialJustStarted ? WhatsNewAudience.NewInstall : WhatsNewAudience.Upgrade;
        }

        private void OnViewChanged(object viewModel)
        {
            // The outgoing section is disposed before the store's new view model replaces it.
            if (CurrentViewModel is IDisposable disposableViewModel)
                disposableViewModel.Dispose();
            
            CurrentViewModel = viewModel;
        }

        /// <summary>
        /// Maps a section title to the permission it needs. For example, "Productos" needs
        /// Products, and any title not listed returns null and opens without a request.
        /// </summary>
        private static UserPermissions? SectionPermission(string title) => title switch
        {
            "Productos" => UserPermissions.Products,
            "Clientes" => UserPermissions.Customers,
            "Reportes" => UserPermissions.ViewReports,
            // Ventas and Caja are the cashier's own work and have no gate.
            _ => null
        };

        public async Task NavigateAsync()
        {
            // Returns for the selection change made by the revert below.
            if (_revertingNavigation)
                return;

            // Captured before the await so the target stays fixed while authorization is
            // requested.
            var target = SelectedNavigationBarItem;
            Authorization? authorization = null;
            if (SectionPermission(target.Title) is { } needed)
            {
                // A null result means access was refused, and the selection goes back to the last
                // shown item or the first.
                authorization = await _authorization.RequestAsync(needed, "Entrar a " + target.Title, target.Title);

                if (authorization is null)
                {
                    _revertingNavigation = true;
                    SelectedNavigationBarItem = _shownItem ?? this.NavigationBarItems[0];
                    _revertingNavigation = false;
                    return;
                }
            }

            // Called for every completed navigation; for ungated sections the authorization passed
            // is null.
            _authorization.EnterSection(authorization);
            // Recorded before the switch so that later permission checks and reverts refer to this
            // section.
            _shownItem = target;

            switch (SelectedNavigationBarItem.Title)
            {
                case "Ventas":
                    await NavigateToSale();
                    break;
                case "Caja":
                    NavigateToCashRegister();
                    break;
                case "Productos":
                    NavigateToProducts();
                    break;
                case "Clientes":
                    NavigateToCustomers();
                    break;
                case "Reportes":
                    SetCurrentViewModel<SalesReportViewModel>();
                    break;

            }
        }

        private async Task NavigateToSale()
        {
            if (CurrentViewModel is IDisposable disposableViewModel)
                disposableViewModel.Dispose();
            
            var saleViewModel = App.AppHost.Services.GetRequiredService<SaleViewModel>();
            CurrentViewModel = saleViewModel;

            // The sale loads after it becomes current, and the exchange rate prompt returns while
            // IsLoading is true.
            await saleViewModel.ScaffoldViewModel();

            // The prompt is held back until the sale has finished loading so it opens on a settled screen.
            if (CurrentViewModel == saleViewModel && _whatsNewOffered && IsExchangeRatePromptDue)
            {
                await ShowEntryNoticesAsync();
            }
        }

        private void NavigateToCashRegister()
        {
            SetCurrentViewModel<CashRegisterViewModel>();
        }
        private void NavigateToProducts()
        {
            SetCurrentViewModel<ProductsViewModel>();
        }

        private void NavigateToCustomers()
        {
            SetCurrentViewModel<CustomersViewModel>();
        }

        [RelayCommand]
        private async Task OpenSettingsModal()
        {
            // A second request while one is already open must not open another one.
            if (DialogHost.IsDialogOpen("RootDialog")) return;

            // A refused or cancelled authorization leaves the settings closed.
            if (await _authorization.RequestAsync(UserPermissions.Settings, "Entrar a Ajustes", "Ajustes") is null)
                return;

            var view = new SettingsDialog();
            var dialogViewModel = App.AppHost.Services.GetRequiredService<SettingsDialogViewModel>();
            view.DataContext = dialogViewModel;

            try
            {
                await DialogHost.Show(view, "RootDialog");
            }
            finally
            {
                // The dialog's view model is disposed even when showing the dialog throws.
                dialogViewModel.Dispose();
            }
        }

        private void OnUpdateFound()
        {
            if (_updateNoticeDismissed || _updateCheckService.AvailableUpdate is null)
                return;

            // Built from the found release's version, and shown only while the banner has not been
            // dismissed.
            UpdateNoticeText =
                $"Versión {_updateCheckService.AvailableUpdate.TargetFullRelease.Version} de WeldeRia " +
                "disponible, ¿Te gustaría actualizar el sistema?";
            IsUpdateNoticeVisible = true;
        }
        [RelayCommand]
        private void DismissUpdateNotice()
        {
            _updateNoticeDismissed = true;
            IsUpdateNoticeVisible = false;
        }

        [RelayCommand]
        private async Task OpenUpdateNotice()
        {
            await ShowUpdateDialogAsync(_updateCheckService.AvailableUpdate);
        }

        [RelayCommand]
        private void OpenReleaseNotes()
        {
            // Passes null when no update is known.
            ReleaseNotesLink.Open(_updateCheckService.AvailableUpdate?.TargetFullRelease.Version.ToString());
        }

        private async Task ShowUpdateDialogAsync(UpdateInfo? known)
        {
            // Opening the dialog also counts as dismissing the banner, so it does not reappear
            // this run.
            _updateNoticeDismissed = true;
            IsUpdateNoticeVisible = false;

            var view = new UpdateDialog();
            var viewModel = App.AppHost.Services.GetRequiredService<UpdateDialogViewModel>();
            viewModel.Initialize(known);
            view.DataContext = viewModel;
            await DialogHost.Show(view, "RootDialog");
        }

        [RelayCommand]
        private async Task OpenInformationDialog()
        {
            var view = new InformationDialog();
            InformationDialogViewModel viewModel = App.AppHost.Services.GetRequiredService<InformationDialogViewModel>();
            view.DataContext = viewModel;

            // A result of "Update" opens the update dialog after the information dialog has
            // closed.
            var result = await DialogHost.Show(view, "RootDialog");
            if (result is string action && action == "Update")
                await ShowUpdateDialogAsync(_updateCheckService.AvailableUpdate);
        }

        [RelayCommand]
        private async Task OpenActivateProDialog()
        {
            var view = new ActivateProDialog();
            var viewModel = App.AppHost.Services.GetRequiredService<ActivateProDialogViewModel>();
            view.DataContext = viewModel;

            await DialogHost.Show(view, "RootDialog");
        }

        /// <summary>
        /// Shared by the simpler sections: it disposes the current view model, then resolves the
        /// new one from the app's service container.
        /// </summary>
        private void SetCurrentViewModel<TNewViewModel>() where TNewViewModel : class
        {
            if (CurrentViewModel is IDisposable d)
                d.Dispose();

            CurrentViewModel = App.AppHost.Services.GetRequiredService<TNewViewModel>();
        }
    }
}
