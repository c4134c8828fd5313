using System.Text.Json.Serialization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Sales;
using WeldeRia.Domain.Text;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.Stores;

/// <summary>Holds only this device's own settings.</summary>
public class Settings
{
    public Settings()
    {
    }

    /// <summary>
    /// These defaults apply only to a new device; the parameterless constructor leaves wholesale
    /// pricing and selling without stock off, and the currency set to 0.
    /// </summary>
    public static Settings CreateDefault() => new()
    {
        BusinessName = "Mi Negocio",
        ApplyWholesalePrice = true,
        MinQuantityToWholesale = 3,
        CurrencyId = 10,
        AllowSellingWithoutStock = true
    };

    public string BusinessName { get; set; } = string.Empty;
    public string BusinessAddress { get; set; } = string.Empty;
    public string BusinessPhone { get; set; } = string.Empty;

    public bool ApplyWholesalePrice { get; set; }
    /// <summary>
    /// Only has an effect while ApplyWholesalePrice is true.
    /// </summary>
    public int MinQuantityToWholesale { get; set; }

    public int CurrencyId { get; set; }
    public string? LogoPath { get; set; }

    /// <summary>
    /// Paper width (see <see cref="TicketPaper"/>). Kept under its own name on disk so a value
    /// already written, by a build of the app before the paper choice existed, still loads.
    /// </summary>
    [JsonPropertyName("PaperWidth")]
    public TicketPaper Paper { get; set; }

    /// <summary>
    /// Property initialisers give defaults to keys missing from an older settings file when it is
    /// deserialised.
    /// </summary>
    public int PrintCopies { get; set; } = 1;
    public bool ShowTicketCustomerBalance { get; set; }
    public bool ShowTicketPreviousBalance { get; set; }
    public bool AutoPrintTicket { get; set; }

    /// <summary>The printer name chosen by this device, null falls back to the system default.</summary>
    public string? PrinterName { get; set; }

    public bool RequireOpenCashRegister { get; set; } = true;
    public bool CashDrawerEnabled { get; set; }
    public bool AllowMiscellaneousProducts { get; set; } = true;
    public bool AllowSellingWithoutStock { get; set; }
    public bool AutoBackupEnabled { get; set; } = true;
    /// <summary>
    /// A value in hours, 2 by default.
    /// </summary>
    public int AutoBackupIntervalHours { get; set; } = 2;
    public string? AutoBackupFolder { get; set; }

    public SaleCatalogLayout SaleCatalogLayout { get; set; }

    /// <summary>The device-wide color scheme.</summary>
    public AppTheme Theme { get; set; }

    /// <summary>Device-level date and time display format.</summary>
    public DateStyle DateStyle { get; set; }
    public TimeStyle TimeStyle { get; set; }

    /// <summary>The release whose changelog this device has already shown.</summary>
    public string? WhatsNewSeen { get; set; }

    public string? PromotionNoticeSeen { get; set; }

    /// <summary>Currencies other than the main one, with their rates.</summary>
    public List<OtherCurrencyRate> OtherCurrencies { get; set; } = [];

    /// <summary>Whether to ask once a day if the seller has updated the exchange rates.</summary>
    public bool AskExchangeRateDaily { get; set; }

    /// <summary>Whether cash amounts are rounded to <see cref="CashRoundingStep"/>.</summary>
    public bool CashRoundingEnabled { get; set; }

    /// <summary>The cash denomination amounts are rounded to, null when none is chosen.</summary>
    public decimal? CashRoundingStep { get; set; }

    public CashRoundingDirection CashRoundingDirection { get; set; }

    /// <summary>The currency change is paid out in, null until the seller picks one.</summary>
    public int? ChangeCurrencyId { get; set; }

    /// <summary>Currencies whose change is shown as a whole number with the remainder beneath.</summary>
    public List<int> ChangeWithCentsCurrencyIds { get; set; } = [];

    /// <summary>The date the exchange-rate question was last answered.</summary>
    public DateOnly? ExchangeRateAnsweredOn { get; set; }

    /// <summary>The terms version this device has agreed to.</summary>
    public int TermsAcceptedVersion { get; set; }

    /// <summary>
    /// Recorded in UTC, so it does not depend on the device's time zone.
    /// </summary>
    public DateTime? TermsAcceptedAtUtc { get; set; }
}
