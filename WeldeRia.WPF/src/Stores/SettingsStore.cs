using System.Text.Json;
using WeldeRia.Domain;
using WeldeRia.Domain.Backups;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Pricing;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Text;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.Stores;

/// <summary>
/// Holds every setting in memory for the running program and writes changes back to one per-user
/// JSON file; each Save method updates the property first and then the file.
/// </summary>
public class SettingsStore
{
    /// <summary>
    /// Built once from the currency catalog in the constructor; the id lookups in CurrencySymbol
    /// run against this list.
    /// </summary>
    public List<Currency> Currencies;
    /// <summary>
    /// Used only by CurrencySymbol when the selected id matches no currency in the list.
    /// </summary>
    private const int FallbackCurrencyId = 10;

    /// <summary>Business name printed on receipts; used when no logo image is set.</summary>
    public string BusinessName { get; set; } = string.Empty;
    /// <summary>Business address printed on receipts.</summary>
    public string BusinessAddress { get; set; } = string.Empty;
    /// <summary>Business phone printed on receipts.</summary>
    public string BusinessPhone { get; set; } = string.Empty;
    /// <summary>Whether the per-product wholesale price applies.</summary>
    public bool ApplyWholesalePrice { get; set; }
    /// <summary>Quantity threshold that triggers the wholesale price.</summary>
    public int MinQuantityToWholesale { get; set; }
    /// <summary>Selected <see cref="Currency"/> by id.</summary>
    public int CurrencyId { get; set; }
    /// <summary>Wholesale pricing rules built from the wholesale settings.</summary>
    public WholesalePricingPolicy WholesalePolicy => new(ApplyWholesalePrice, MinQuantityToWholesale);

    /// <summary>Receipt header logo.</summary>
    public string? LogoPath { get; set; }
    /// <summary>The ticket paper the ticket is designed for.</summary>
    public TicketPaper Paper { get; set; }
    /// <summary>Whether receipts print the customer's balance.</summary>
    public bool ShowTicketCustomerBalance { get; private set; }
    /// <summary>Whether receipts print the customer's previous balance.</summary>
    public bool ShowTicketPreviousBalance { get; private set; }
    /// <summary>Print the ticket automatically right after each sale.</summary>
    public bool AutoPrintTicket { get; set; }
    /// <summary>Windows name of the ticket printer.</summary>
    public string? PrinterName { get; set; }
    /// <summary>Whether the receipt printer's cash-drawer pulse is available at all.</summary>
    public bool CashDrawerEnabled { get; set; }
    /// <summary>Whether sales refuse to run while no till session is open.</summary>
    public bool RequireOpenCashRegister { get; set; }
    /// <summary>Whether products can be sold without stock.</summary>
    public bool AllowSellingWithoutStock { get; set; }
    /// <summary>
    /// Whether products exist that are not held in stock at all.
    /// </summary>
    public bool AllowMiscellaneousProducts { get; set; }
    /// <summary>Whether the application takes periodic backups while it is running.</summary>
    public bool AutoBackupEnabled { get; set; }
    /// <summary>Hours between automatic backups.</summary>
    public int AutoBackupIntervalHours { get; set; }
    /// <summary>Where automatic backups are written; null when none is set.</summary>
    public string AutoBackupFolder { get; set; }
    /// <summary>How the sale screen lays out the product catalog.</summary>
    public SaleCatalogLayout SaleCatalogLayout { get; set; }
    /// <summary>The colour theme of the interface.</summary>
    public AppTheme Theme { get; private set; }
    /// <summary>How every date in the application is written.</summary>
    public DateStyle DateStyle { get; set; }
    /// <summary>How times are written.</summary>
    public TimeStyle TimeStyle { get; set; }
    /// <summary>Combines the date and time preferences into one display preference.</summary>
    public DateTimeDisplay DateTimeDisplay => new(DateStyle, TimeStyle);
    /// <summary>Number of ticket copies to print per sale.</summary>
    public int PrintCopies { get; set; } = 1;
    /// <summary>Edition of the last release the owner saw the "What's new" notice for.</summary>
    public string? WhatsNewSeen { get; private set; }
    /// <summary>
    /// Key of the last promotion notice shown; SaveSettings carries it over when the copy being
    /// written has none.
    /// </summary>
    public string? PromotionNoticeSeen { get; private set; }
    /// <summary>Terms version the owner last accepted.</summary>
    public int TermsAcceptedVersion { get; private set; }
    /// <summary>
    /// Set together with TermsAcceptedVersion, and copied over with it in SaveSettings when the
    /// file holds an older version.
    /// </summary>
    public DateTime? TermsAcceptedAtUtc { get; private set; }
    /// <summary>
    /// Symbol of the currency used day-to-day. Falls back to the fallback currency when the selected
    /// id is unknown, and to an empty string when neither is found.
    /// </summary>
    public string CurrencySymbol
    {
        get
        {
            // Two lookups in order: the selected id first, and the fallback id only when the
            // selected one is unknown.
            Currency? currency = Currencies.Find(c => c.Id == CurrencyId)
                                 ?? Currencies.Find(c => c.Id == FallbackCurrencyId);
            return currency?.Symbol ?? string.Empty;
        }
    }

    /// <summary>
    /// The currencies other than the default one, with the rate set for each.
    /// Read from the settings file and changed through <see cref="SaveExchangeRates"/>.
    /// </summary>
    public IReadOnlyList<OtherCurrencyRate> OtherCurrencies { get; private set; } = Array.Empty<OtherCurrencyRate>();
    /// <summary>The currencies marked as changeable with cents, as currency ids.</summary>
    public IReadOnlyList<int> ChangeWithCentsCurrencyIds { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Currencies must be filled before LoadSettings, since the property getters read the list.
    /// </summary>
    public SettingsStore()
    {
        Currencies = CurrencyCatalog.All
            .Select(c => new Currency { Id = c.Id, Name = c.Name, Symbol = c.Symbol, Code = c.Code })
            .ToList();
        // On first run this writes the default settings file as a side effect of reading it.
        LoadSettings();
        settingsLoaded = true;
    }

    /// <summary>Whether the owner is asked for the current exchange rates once a day.</summary>
    public bool AskExchangeRateDaily { get; set; }

    /// <summary>
    /// Whether cash sales are rounded.
    /// </summary>
    public bool CashRoundingEnabled { get; set; }

    /// <summary>The rounding step in the default currency.</summary>
    public decimal? CashRoundingStep { get; set; }

    /// <summary>The direction sales are rounded in.</summary>
    public CashRoundingDirection CashRoundingDirection { get; set; }

    /// <summary>
    /// Cash rounding in force — the step and direction — or null when it is off or the stored
    /// step is not a valid one.
    /// </summary>
    public CashRounding? CashRounding
    {
        // A stored step that fails IsValidStep turns rounding off rather than throwing, so a
        // hand-edited file cannot break checkout.
        get => CashRoundingEnabled && CashRoundingStep is { } step && Domain.Sales.CashRounding.IsValidStep(step)
            ? new CashRounding(step, CashRoundingDirection)
            : null;
    }

    /// <summary>
    /// The currency id whose notes are used to give change on a cash sale, or null when not set.
    /// </summary>
    public int? ChangeCurrencyId { get; set; }

    /// <summary>
    /// The code of the currency that gives change on a cash sale, or null when no change currency is
    /// set or it is not among the foreign currencies.
    /// </summary>
    public string? ChangeCurrencyCode
    {
        get
        {
            // With no change currency chosen there is no code to give.
            if (ChangeCurrencyId is not { } id) return null;
            (CurrencyInfo Currency, OtherCurrencyRate Rate) pair = ForeignCurrencies
                .FirstOrDefault(pair => pair.Currency.Id == id);
            // FirstOrDefault on a tuple list yields a tuple of nulls on no match, so the null
            // check is on the currency inside it.
            return pair.Currency is null ? null : pair.Currency.Code;
        }
    }

    /// <summary>Whether the code is a currency that is marked as changeable with cents, whatever its rate.</summary>
    public bool ChangeWithCents(string code) => ForeignCurrencies.Any(pair =>
        pair.Currency.Code == code && ChangeWithCentsCurrencyIds.Contains(pair.Currency.Id));

    /// <summary>Last day the owner was asked about the exchange rates — one answer per day.</summary>
    public DateOnly? ExchangeRateAnsweredOn { get; private set; }

    /// <summary>The currencies other than the default one, paired with the catalog entry that matches each rate.</summary>
    public IReadOnlyList<(CurrencyInfo Currency, OtherCurrencyRate Rate)> ForeignCurrencies => OtherCurrencies
        .Where(rate => rate.CurrencyId != CurrencyId)
        .Select(rate => (Currency: CurrencyCatalog.Find(rate.CurrencyId), Rate: rate))
        // A rate whose currency is no longer in the catalog cannot be shown; it is ignored.
        .Where(pair => pair.Currency is not null)
        .Select(pair => (pair.Currency!, pair.Rate))
        .ToList();

    /// <summary>The rate set for the given currency code; null when none is set.</summary>
    public ForeignCurrency? ForeignCurrencyFor(string code)
    {
        // ForeignCurrencies leaves out the default currency, so asking for the default currency's
        // code returns null.
        foreach ((CurrencyInfo currency, OtherCurrencyRate rate) in ForeignCurrencies)
        {
            if (currency.Code == code) return new ForeignCurrency(currency.Code, rate.Rate);
        }
        return null;
    }

    /// <summary>
    /// Saves the currencies the owner uses and their exchange rates, in one operation.
    /// </summary>
    public void SaveExchangeRates(IReadOnlyList<OtherCurrencyRate> rates)
    {
        // Re-reads the file so that only the currency list changes and other fields saved on disk
        // are kept.
        Settings settings = ReadSettingsOrDefault();
        // A second copy, so the stored list and the property do not share one list instance.
        settings.OtherCurrencies = rates.ToList();
        SaveSettings(settings);

        // The rates change in memory only once the write has succeeded.
        OtherCurrencies = rates.ToList();
    }

    /// <summary>Marks the owner as answered for this day, without touching the currencies or rates.</summary>
    public void SaveExchangeRateAnswered(DateOnly day)
    {
        // Only the answer day changes; the currencies and rates keep their values.
        ExchangeRateAnsweredOn = day;

        // Reading the file again keeps fields that other saves wrote since this store loaded.
        Settings settings = ReadSettingsOrDefault();
        settings.ExchangeRateAnsweredOn = day;
        SaveSettings(settings);
    }

    /// <summary>
    /// The stored rates, keeping the first rate saved for each currency and dropping any with an
    /// invalid rate or a currency the catalog does not have.
    /// </summary>
    private static List<OtherCurrencyRate> ValidRates(IEnumerable<OtherCurrencyRate>? stored) =>
        (stored ?? Array.Empty<OtherCurrencyRate>())
            .Where(rate => rate is not null && CurrencyCatalog.Find(rate.CurrencyId) is not null && ForeignMoney.IsValidRate(rate.Rate))
            .GroupBy(rate => rate.CurrencyId)
            .Select(group => group.First())
            .ToList();

    /// <summary>
    /// Copies the file into the properties, replacing out-of-range or invalid values with defaults
    /// so the rest of the program only sees values it can use.
    /// </summary>
    public void LoadSettings()
    {
        Settings settings = ReadSettingsOrDefault();

        BusinessName = settings.BusinessName;
        ApplyWholesalePrice = settings.ApplyWholesalePrice;
        MinQuantityToWholesale = settings.MinQuantityToWholesale;
        CurrencyId = settings.CurrencyId;
        BusinessAddress = settings.BusinessAddress;
        BusinessPhone = settings.BusinessPhone;
        // The stored logo path goes through the image service, which may return a different path
        // than the one saved.
        LogoPath = ProductImageService.ReconcileBusinessLogoPath(settings.LogoPath);
        // The settings file on disk is user-editable: an out-of-range paper id would otherwise reach the receipt job.
        Paper = Enum.IsDefined(settings.Paper) ? settings.Paper : TicketPaper.Roll80;
        // The stored copy count goes through TicketPapers.Copies rather than being used as it is.
        PrintCopies = TicketPapers.Copies(settings.PrintCopies);
        ShowTicketCustomerBalance = settings.ShowTicketCustomerBalance;
        ShowTicketPreviousBalance = settings.ShowTicketPreviousBalance;
        AutoPrintTicket = settings.AutoPrintTicket;
        PrinterName = settings.PrinterName;
        CashDrawerEnabled = settings.CashDrawerEnabled;
        RequireOpenCashRegister = settings.RequireOpenCashRegister;
        AllowSellingWithoutStock = settings.AllowSellingWithoutStock;
        AllowMiscellaneousProducts = settings.AllowMiscellaneousProducts;
        // A hand-edited interval could schedule a backup every few seconds; the rule owns the range.
        AutoBackupEnabled = settings.AutoBackupEnabled;
        AutoBackupIntervalHours = AutoBackupRules.NormalizeInterval(settings.AutoBackupIntervalHours);
        // Blank or whitespace-only folders become null, so callers test for null only.
        AutoBackupFolder = string.IsNullOrWhiteSpace(settings.AutoBackupFolder) ? null : settings.AutoBackupFolder;
        // The settings file is user-editable, so an out-of-range id falls back to the default layout.
        SaleCatalogLayout = Enum.IsDefined(settings.SaleCatalogLayout)
            ? settings.SaleCatalogLayout
            : SaleCatalogLayout.Gallery;
        // An unknown theme id falls back to the light theme.
        Theme = Enum.IsDefined(settings.Theme) ? settings.Theme : AppTheme.Light;
        // The settings file is user-editable, so an out-of-range id falls back to the defaults.
        DateStyle = Enum.IsDefined(settings.DateStyle) ? settings.DateStyle : DateStyle.DayMonthYear;
        TimeStyle = Enum.IsDefined(settings.TimeStyle) ? settings.TimeStyle : TimeStyle.Hours24;
        WhatsNewSeen = settings.WhatsNewSeen;
        PromotionNoticeSeen = settings.PromotionNoticeSeen;
        TermsAcceptedVersion = settings.TermsAcceptedVersion;
        TermsAcceptedAtUtc = settings.TermsAcceptedAtUtc;
        // Duplicates, unknown currencies and invalid rates are dropped here, so OtherCurrencies
        // holds at most one rate per currency.
        OtherCurrencies = ValidRates(settings.OtherCurrencies);
        AskExchangeRateDaily = settings.AskExchangeRateDaily;
        ExchangeRateAnsweredOn = settings.ExchangeRateAnsweredOn;
        CashRoundingEnabled = settings.CashRoundingEnabled;
        CashRoundingStep = settings.CashRoundingStep;
        // The settings file is user-editable, so an out-of-range direction falls back to the default.
        CashRoundingDirection = Enum.IsDefined(settings.CashRoundingDirection)
            ? settings.CashRoundingDirection
            : CashRoundingDirection.Nearest;
        // Not checked against the catalog; ChangeCurrencyCode returns null when the id is not
        // among the foreign currencies.
        ChangeCurrencyId = settings.ChangeCurrencyId;
        // Duplicate ids are dropped.
        ChangeWithCentsCurrencyIds = (settings.ChangeWithCentsCurrencyIds ?? new List<int>()).Distinct().ToList();
    }

    /// <summary>
    /// Persists the chosen theme. Re-reads the settings from disk first so a concurrent save of
    /// another field is not overwritten with stale values.
    /// </summary>
    public void SaveTheme(AppTheme theme)
    {
        // The in-memory theme changes even when the write below fails.
        Theme = theme;

        Settings settings = ReadSettingsOrDefault();
        settings.Theme = theme;
        SaveSettings(settings);
    }

    /// <summary>Marks the current release edition as seen so the notice is not shown again.</summary>
    public void SaveWhatsNewSeen(string edition)
    {
        // Set before the write so that SaveSettings, which fills a null edition from this
        // property, sees the new value.
        WhatsNewSeen = edition;

        Settings settings = ReadSettingsOrDefault();
        settings.WhatsNewSeen = edition;
        SaveSettings(settings);
    }

    /// <summary>Marks a promotion notice as shown so the same message is not repeated.</summary>
    public void SavePromotionNoticeSeen(string key)
    {
        // Set before the write, just as SaveWhatsNewSeen does.
        PromotionNoticeSeen = key;

        Settings settings = ReadSettingsOrDefault();
        settings.PromotionNoticeSeen = key;
        SaveSettings(settings);
    }

    /// <summary>Records that the owner accepted a terms version.</summary>
    public void SaveTermsAccepted(int version, DateTime acceptedAtUtc)
    {
        // Both fields are set before the write, so SaveSettings does not overwrite them with the
        // older values.
        TermsAcceptedVersion = version;
        TermsAcceptedAtUtc = acceptedAtUtc;

        Settings settings = ReadSettingsOrDefault();
        settings.TermsAcceptedVersion = version;
        settings.TermsAcceptedAtUtc = acceptedAtUtc;
        SaveSettings(settings);
    }

    /// <summary>
    /// Reads the settings file. When it is missing, defaults are used and written out; when it is
    /// unreadable, the failure is logged and the file is left as it is.
    /// </summary>
    private Settings ReadSettingsOrDefault()
    {
        // Only IO, JSON and access errors are caught here; any other exception reaches the caller.
        try
        {
            if (File.Exists(FileName))
            {
                Settings? loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FileName));
                // A file holding the JSON literal null deserializes to null and is handled as a
                // missing file.
                if (loaded != null)
                {
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The unreadable file is left untouched; a save rethrows rather than writing defaults over it.
            Serilog.Log.Warning(ex, "Could not read {File}; falling back to default settings", FileName);
            if (settingsLoaded) throw;
            return Settings.CreateDefault();
        }

        // Every path that reaches this point replaces the file on disk with defaults.
        Settings defaults = Settings.CreateDefault();
        try
        {
            // A failed write is logged but not rethrown, so the program keeps running on defaults
            // held only in memory.
            SaveSettings(defaults);
            Serilog.Log.Information("Created {File} with default settings", FileName);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Running with default settings but could not write {File}", FileName);
        }
        return defaults;
    }

    /// <summary>
    /// Writes the whole object, but first fills fields left empty in it with values this store
    /// already holds, so a copy built from defaults does not erase them.
    /// </summary>
    public void SaveSettings(Settings settings)
    {
        // Only null fields are filled; a non-null value in the given copy takes precedence over
        // the store's value.
        settings.WhatsNewSeen ??= WhatsNewSeen;
        settings.PromotionNoticeSeen ??= PromotionNoticeSeen;
        // Values the store already holds are kept when the given copy lacks them.
        settings.ExchangeRateAnsweredOn ??= ExchangeRateAnsweredOn;

        // The terms version never goes backwards; for example, a copy with version 0 written while
        // version 2 is held stores 2 and its accept time.
        if (settings.TermsAcceptedVersion < TermsAcceptedVersion)
        {
            settings.TermsAcceptedVersion = TermsAcceptedVersion;
            settings.TermsAcceptedAtUtc = TermsAcceptedAtUtc;
        }

        // %APPDATA% is created by Windows for normal users, but a redirected or freshly imaged
        // profile can lack it; the first settings write must not be the thing that notices.
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        // Default serializer options are used, so property names are written as they appear in
        // Settings.
        string json = JsonSerializer.Serialize(settings);
        // The whole file is replaced in one write, so the last save wins for every field.
        File.WriteAllText(FileName, json);
    }

    /// <summary>
    /// One file per user profile, stored under the application's data root.
    /// </summary>
    private string FileName = Path.Combine(AppIdentity.AppDataRoot, "usersettings.json");

    /// <summary>Set once the constructor has loaded the settings.</summary>
    private bool settingsLoaded;
}
