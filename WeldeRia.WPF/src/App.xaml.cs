/*
 * Starts the WPF point-of-sale program and keeps it to one running copy. Main runs Velopack's
 * hooks, sets up the file log, takes a named mutex and then runs the App, and its finally releases
 * the mutex and flushes the log on every path out. OnStartup shows a splash, applies any staged
 * restore, builds the static AppHost and asks the update protection service to prepare the
 * database. If the data is not ready it opens a recovery window; otherwise it applies the
 * settings, loads the session and opens the main window. OnExit disposes the host before Main's
 * finally runs.
 */
using System.Windows;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Velopack;
using WeldeRia.Domain;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.CashRegister;
using WeldeRia.EntityFramework.Queries.Categories;
using WeldeRia.EntityFramework.Queries.CustomerKardex;
using WeldeRia.EntityFramework.Queries.Customers;
using WeldeRia.EntityFramework.Queries.Discounts;
using WeldeRia.EntityFramework.Queries.ProductKardex;
using WeldeRia.EntityFramework.Queries.Products;
using WeldeRia.EntityFramework.Queries.Reports;
using WeldeRia.EntityFramework.Queries.Returns;
using WeldeRia.EntityFramework.Queries.Sale;
using WeldeRia.EntityFramework.Queries.SalesRecord;
using WeldeRia.EntityFramework.Queries.Users;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Licensing;
using WeldeRia.WPF.Services.Printing;
using WeldeRia.WPF.Services.Storage;
using WeldeRia.WPF.Services.UpdateProtection;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels;
using WeldeRia.WPF.ViewModels.CashRegister;
using WeldeRia.WPF.ViewModels.Categories;
using WeldeRia.WPF.ViewModels.Customers;
using WeldeRia.WPF.ViewModels.Legal;
using WeldeRia.WPF.ViewModels.License;
using WeldeRia.WPF.ViewModels.Products;
using WeldeRia.WPF.ViewModels.Reports;
using WeldeRia.WPF.ViewModels.Sale;
using WeldeRia.WPF.ViewModels.SavedDiscounts;
using WeldeRia.WPF.ViewModels.Settings;
using WeldeRia.WPF.ViewModels.Settings.Users;
using WeldeRia.WPF.ViewModels.Update;
using WeldeRia.WPF.ViewModels.Users;
using WeldeRia.WPF.ViewModels.WhatsNew;
using WeldeRia.WPF.Views;
using WeldeRia.WPF.Views.Update;

namespace WeldeRia.WPF;

/// <summary>The program's start: builds the host every screen takes its services from.</summary>
public partial class App : Application
{
    /// <summary>Kept while this instance runs, so a second start finds it taken and ends.</summary>
    private static Mutex? _singleInstance;

    /// <summary>The host whose container every store, service and view model comes from.</summary>
    public static IHost AppHost { get; private set; } = null!;

    /// <summary>True once Windows has said the user is logging off or shutting down.</summary>
    public static bool IsSessionEnding { get; private set; }

    /// <summary>The program's entry point.</summary>
    [STAThread]
    public static void Main()
    {
        // Velopack's install, update and uninstall hooks run before anything else, and may end
        // the process here.
        VelopackApp.Build().Run();

        // The log is set up before the lock is tried, so the "already running" start is written to
        // the file as well.
        ConfigureLog();
        // The finally also runs on the early return below, when no mutex was stored, and when Run
        // throws.
        try
        {
            if (!TakeSingleInstanceLock())
            {
                Log.Information("WeldeRia is already running; this start ends");
                MessageBox.Show("WeldeRia ya está abierto.", "WeldeRia",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // InitializeComponent loads App.xaml's resources. Run blocks until the program shuts
            // down, and OnStartup runs inside it.
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            // This does nothing on the "already running" path, because the failed attempt never
            // set _singleInstance.
            ReleaseSingleInstanceLock();
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Lets another instance start: called on exit, and before a restart or an update launches
    /// the new process.
    /// </summary>
    public static void ReleaseSingleInstanceLock()
    {
        // Setting the field to null after the release makes a second call do nothing. This covers
        // a restart or update that already released the lock before Main's finally runs.
        if (_singleInstance is null)
            return;

        // A Mutex is owned by a thread, and ReleaseMutex throws if the calling thread does not own
        // it. The lock is taken on Main's STA thread, which is also the UI thread, so callers must
        // be on that thread.
        _singleInstance.ReleaseMutex();
        _singleInstance.Dispose();
        _singleInstance = null;
    }

    /// <summary>Prepares the data, the settings and the session, then opens the first window.</summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The flag is static and never reset, so once set it stays true for the rest of the run.
        SessionEnding += (_, _) => IsSessionEnding = true;
        // args.Handled is left false, so WPF still ends the program after the exception is logged.
        // Because OnStartup is async void, exceptions thrown after its awaits also arrive here.
        DispatcherUnhandledException += (_, args) =>
            Log.Fatal(args.Exception, "Unhandled exception on the UI thread");

        // The splash is shown before the restore and the host build, so it stays on screen through
        // the slow steps and any restore message box.
        var splash = new SplashScreenPOS();
        splash.Show();

        // Before the host: the restore swaps the database and the settings file, and the
        // settings store reads that file when it is built.
        ApplyPendingRestore();

        // AppHost is unset until this line; no service can be resolved from it during the restore
        // above.
        AppHost = BuildHost();

        // A null CurrentVersion is stored as null and logged as "uninstalled". The same value is
        // passed to the database preparation below.
        var installedVersion = AppHost.Services.GetRequiredService<ZenravanUpdateManager>().CurrentVersion?.ToString();
        CurrentAppVersion.Version = installedVersion;
        Log.Information("Starting WeldeRia {Version}", installedVersion ?? "uninstalled");

        // Progress is created on the UI thread and captures its context, so each report is posted
        // back to that thread before the splash is touched. A step with no text in Describe clears
        // the status.
        var progress = new Progress<StartupStep>(step => splash.ShowStatus(Describe(step)));
        var problem = await AppHost.Services.GetRequiredService<UpdateProtectionService>()
            .PrepareDatabaseAsync(installedVersion, progress);
        // A non-null problem means the database is not ready for use. The recovery window becomes
        // the program's window, and the settings, session and main window are skipped.
        if (problem is not null)
        {
            Log.Warning("The data is not ready ({Context}, {Kind}); the recovery window opens", problem.Context, problem.Kind);
            var recovery = AppHost.Services.GetRequiredService<UpdateRecoveryViewModel>();
            recovery.Load(problem);
            ShowFirstWindow(new UpdateRecoveryWindow(recovery), splash);
            return;
        }

        // The theme, date and money display are applied only after the database has been prepared.
        var settings = AppHost.Services.GetRequiredService<SettingsStore>();
        ThemeService.Apply(settings.Theme);
        DateTimeDisplayService.Apply(settings.DateTimeDisplay);
        MoneyDisplayService.Apply(settings.CurrencySymbol);
        // The session load is awaited first, so it has finished before the main window and its
        // view model are created.
        await AppHost.Services.GetRequiredService<UserSessionStore>().LoadAsync();

        OpenMainWindow(splash);
    }

    /// <summary>Disposes the host; the log and the single-instance lock follow in <see cref="Main"/>.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // AppHost starts as null! and stays null if startup failed before BuildHost, so the null
        // check is needed here.
        AppHost?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Where the main window opens, once the data, the settings and the session are ready.</summary>
    private void OpenMainWindow(Window splash)
    {
        // MainViewModel is a singleton, so this first resolution builds it and the singletons it
        // depends on.
        ShowFirstWindow(new MainWindow(AppHost.Services.GetRequiredService<MainViewModel>()), splash);
    }

    /// <summary>Shows the window the run belongs to; closing it ends the program.</summary>
    private void ShowFirstWindow(Window window, Window splash)
    {
        // MainWindow is reassigned before the splash closes. WPF's default MainWindow is the first
        // window created, the splash, and under OnMainWindowClose closing the splash would
        // otherwise end the program.
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        splash.Close();
    }

    /// <summary>
    /// Writes the log to daily files in the data folder's <c>Logs</c>, and keeps the library
    /// chatter (EF's SQL, HTTP) to warnings.
    /// </summary>
    private static void ConfigureLog()
    {
        // Microsoft.* and System.* sources log only warnings and above; everything else logs from
        // Information up. With daily rolling, the date is inserted after the hyphen of the file
        // name, and the newest 30 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .WriteTo.File(Path.Combine(DataLayout.Current.Root, "Logs", "WeldeRia-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
            .CreateLogger();

        // This handler sees exceptions on threads other than the UI thread. ExceptionObject need
        // not be an Exception, in which case the cast gives null and only the message is logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception");
    }

    /// <summary>Takes the machine-wide name of a running WeldeRia; false when another instance holds it.</summary>
    private static bool TakeSingleInstanceLock()
    {
        // With initiallyOwned, the thread owns the mutex only when the name was newly created.
        // When createdNew is false this thread owns nothing, so the handle is disposed without a
        // release.
        var mutex = new Mutex(initiallyOwned: true, AppIdentity.SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }

        _singleInstance = mutex;
        return true;
    }

    /// <summary>Puts a staged backup in place and tells the user how it went.</summary>
    private static void ApplyPendingRestore()
    {
        // Only InvalidOperationException is shown to the user. Any other exception leaves
        // OnStartup and reaches the dispatcher handler.
        try
        {
            // Any outcome other than the two listed gives null, and then no message is shown.
            var message = RestoreService.ApplyPendingRestore() switch
            {
                RestoreOutcome.Applied => "Se restauró la copia de seguridad.",
                RestoreOutcome.AppliedWithoutSettings =>
                    "Se restauró la copia de seguridad, pero no se pudo aplicar su configuración. " +
                    "Se mantiene la configuración de este equipo.",
                _ => null,
            };

            if (message is not null)
                MessageBox.Show(message, "Restaurar copia de seguridad", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Restaurar copia de seguridad", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>What the splash says while a step of the data's preparation runs.</summary>
    private static string Describe(StartupStep step) => step switch
    {
        StartupStep.TakingInternalBackup => "Guardando una copia de tus datos antes de actualizar…",
        _ => string.Empty,
    };

    /// <summary>The container: stores and services live for the whole run; pages, rows and dialogs are made fresh.</summary>
    private static IHost BuildHost() => new HostBuilder()
        .ConfigureLogging(logging => logging.AddSerilog())
        .ConfigureServices(services =>
        {
            // Data
            services.AddSingleton(DataLayout.Current);
            // The tracker is a singleton. Every context's interceptor is built with that same
            // instance, so changes saved through any context from the factory reach one tracker.
            services.AddSingleton<DataChangeTracker>();
            // SplitQuery makes EF load each included collection with its own SQL query rather than
            // one joined query, so included lists do not multiply rows.
            services.AddDbContextFactory<ZenravanDbContext>((provider, options) => options
                .UseSqlite($"Data Source={DataLayout.Current.DatabasePath}",
                    sqlite => sqlite.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
                .AddInterceptors(new DataChangeInterceptor(provider.GetRequiredService<DataChangeTracker>())));

            // Queries
            services.AddSingleton<CrudService>();
            // The queries are singletons, one per run.
            services.AddSingleton<CartStockQuery>();
            services.AddSingleton<CashSessionQuery>();
            services.AddSingleton<CategoryListQuery>();
            services.AddSingleton<CustomerDeletionQuery>();
            services.AddSingleton<CustomerInsightsQuery>();
            services.AddSingleton<CustomerKardexPaginationQuery>();
            services.AddSingleton<CustomerLookupQuery>();
            services.AddSingleton<CustomerNameQuery>();
            services.AddSingleton<HeldSaleQuery>();
            services.AddSingleton<ProductBarcodeQuery>();
            services.AddSingleton<ProductEditQuery>();
            services.AddSingleton<ProductImportQuery>();
            services.AddSingleton<ProductInsightsQuery>();
            services.AddSingleton<ProductKardexPaginationQuery>();
            services.AddSingleton<ProductSelectionQuery>();
            services.AddSingleton<SaleReturnQuery>();
            services.AddSingleton<SalesReportQuery>();
            services.AddSingleton<SavedDiscountQuery>();
            services.AddSingleton<UserQuery>();

            // Stores
            services.AddSingleton<SettingsStore>();
            services.AddSingleton<NavigationStore>();
            services.AddSingleton<SaleScreenStore>();
            services.AddSingleton<CashRegisterStore>();
            services.AddSingleton<RescueRequestStore>();
            services.AddSingleton<LicenseAnchorStore>();
            services.AddSingleton<LicenseStore>();
            services.AddSingleton<UserSessionStore>();

            // Services
            services.AddSingleton(_ => new SnackbarMessageQueue());
            services.AddSingleton<AlertNotifications>();
            services.AddSingleton<ProductImageService>();
            services.AddSingleton<BackupService>();
            services.AddSingleton<RestoreService>();
            services.AddSingleton<AutoBackupService>();
            services.AddSingleton<UpdateProtectionService>();
            services.AddSingleton<UpdateCheckService>();
            // This registers a named HttpClient configuration with IHttpClientFactory under
            // LicenseActivationService.HttpClientName.
            services.AddHttpClient(LicenseActivationService.HttpClientName);
            services.AddSingleton<LicenseActivationService>();

            // Updates: one manager, seen as itself, as Velopack's and as the way back.
            services.AddSingleton(_ => new ZenravanUpdateManager(AppIdentity.UpdateFeedUrl));
            // UpdateManager and IPreviousVersionInstaller are forwarded to the registered
            // ZenravanUpdateManager, so all three resolve one instance built with the feed URL. A
            // plain type mapping would build a second manager.
            services.AddSingleton<UpdateManager>(provider => provider.GetRequiredService<ZenravanUpdateManager>());
            services.AddSingleton<IPreviousVersionInstaller>(provider => provider.GetRequiredService<ZenravanUpdateManager>());

            // These services are singletons too, although they are listed after the update
            // registrations.
            services.AddSingleton<SalesRecordPaginationQuery>();
            services.AddSingleton<SaleCartStore>();
            services.AddSingleton<TicketAutosave>();
            services.AddSingleton<AuthorizationService>();
            services.AddSingleton<DialogService>();
            services.AddSingleton<CashRegisterService>();
            services.AddSingleton<ThermalPrinterService>();
            services.AddSingleton<CashDrawerService>();
            services.AddSingleton<PdfExportService>();
            services.AddSingleton<ExcelExportService>();

            // The main window's own parts: one of each for the window.
            services.AddSingleton<MainViewModel>();
            // These three and MainViewModel are built once; every resolution returns the same
            // instance.
            services.AddSingleton<SignInViewModel>();
            services.AddSingleton<TermsAcceptanceViewModel>();
            services.AddSingleton<AutoBackupViewModel>();

            // Pages, rows and dialogs: a new one each time it is shown.
            services.AddTransient<SaleViewModel>();
            services.AddTransient<ConfirmCheckoutDialogViewModel>();
            services.AddTransient<SalesRecordDialogViewModel>();
            services.AddTransient<CashRegisterViewModel>();
            services.AddTransient<OpenCashSessionDialogViewModel>();
            services.AddTransient<CashMovementDialogViewModel>();
            services.AddTransient<CloseCashSessionDialogViewModel>();
            services.AddTransient<CashSessionHistoryDialogViewModel>();
            services.AddTransient<CustomersViewModel>();
            services.AddTransient<AddCustomerViewModel>();
            services.AddTransient<CustomerItemViewModel>();
            services.AddTransient<EditCustomerViewModel>();
            services.AddTransient<DeleteCustomerViewModel>();
            services.AddTransient<ApplyPaymentDialogViewModel>();
            services.AddTransient<CustomerKardexDialogViewModel>();
            services.AddTransient<ProductsViewModel>();
            services.AddTransient<ProductItemViewModel>();
            services.AddTransient<AddProductViewModel>();
            services.AddTransient<EditProductViewModel>();
            services.AddTransient<DeleteProductViewModel>();
            services.AddTransient<AddProductStockDialogViewModel>();
            services.AddTransient<RemoveProductStockDialogViewModel>();
            services.AddTransient<ImportProductsDialogViewModel>();
            services.AddTransient<ProductsKardexDialogViewModel>();
            services.AddTransient<CategoriesDialogViewModel>();
            services.AddTransient<SavedDiscountsDialogViewModel>();
            services.AddTransient<SalesReportViewModel>();
            services.AddTransient<SettingsDialogViewModel>();
            services.AddTransient<GeneralSettingsViewModel>();
            services.AddTransient<AppearanceSettingsViewModel>();
            services.AddTransient<PrintingSettingsViewModel>();
            services.AddTransient<CurrenciesSettingsViewModel>();
            services.AddTransient<SalesSettingsViewModel>();
            services.AddTransient<BackupSettingsViewModel>();
            services.AddTransient<UsersSettingsViewModel>();
            services.AddTransient<ExchangeRatePromptViewModel>();
            services.AddTransient<InformationDialogViewModel>();
            services.AddTransient<ActivateProDialogViewModel>();
            services.AddTransient<FunctionProLockedDialogViewModel>();
            services.AddTransient<TrialNoticeDialogViewModel>();
            services.AddTransient<WhatsNewDialogViewModel>();
            services.AddTransient<UpdateDialogViewModel>();
            services.AddTransient<CheckInternetViewModel>();

            // Windows
            services.AddTransient<UpdateRecoveryViewModel>();
        })
        .Build();
}
