using System.Collections;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.EntityFramework;
using WeldeRia.EntityFramework.Queries.Sale;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

/// <summary>
/// The sales section: wholesale pricing, the cash register and stock rules, the catalog layout, the
/// change currency and the next sale number.
/// </summary>
public partial class SalesSettingsViewModel : ObservableObject, ISettingsSection, INotifyDataErrorInfo
{
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;

    /// <summary>The last issued sale number and the next one, once read from the database.</summary>
    private SaleNumberState? _numbers;

    [ObservableProperty]
    private bool applyWholesalePrice;

    [ObservableProperty]
    private int minQuantityToWholesale;

    [ObservableProperty]
    private bool requireOpenCashRegister;

    [ObservableProperty]
    private bool allowSellingWithoutStock;

    [ObservableProperty]
    private bool allowMiscellaneousProducts;

    /// <summary>The ways the sale screen can show its catalog.</summary>
    public IReadOnlyList<SaleCatalogLayoutOption> CatalogLayouts { get; } =
    [
        new SaleCatalogLayoutOption(SaleCatalogLayout.Gallery, "Galería"),
        new SaleCatalogLayoutOption(SaleCatalogLayout.List, "Lista")
    ];

    [ObservableProperty]
    private SaleCatalogLayoutOption selectedCatalogLayout;

    /// <summary>The currencies change can be given in; the empty first entry is the main currency.</summary>
    public IReadOnlyList<CurrencyChoice?> ChangeCurrencies { get; }

    /// <summary>The currency change is given in; null gives it in the main currency.</summary>
    [ObservableProperty]
    private CurrencyChoice? selectedChangeCurrency;

    /// <summary>The foreign currencies whose change may be shown with its cents.</summary>
    public IReadOnlyList<ChangeWithCentsChoice> ChangeWithCents { get; }

    /// <summary>The next sale number as typed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextSaleNumberError))]
    [NotifyPropertyChangedFor(nameof(HasErrors))]
    private string nextSaleNumber = string.Empty;

    /// <summary>Why the typed next sale number cannot stand; empty when it can.</summary>
    public string NextSaleNumberError => DescribeNextNumber() ?? string.Empty;

    public SalesSettingsViewModel(SettingsStore settingsStore, IDbContextFactory<ZenravanDbContext> contextFactory)
    {
        _contextFactory = contextFactory;

        applyWholesalePrice = settingsStore.ApplyWholesalePrice;
        minQuantityToWholesale = settingsStore.MinQuantityToWholesale;
        requireOpenCashRegister = settingsStore.RequireOpenCashRegister;
        allowSellingWithoutStock = settingsStore.AllowSellingWithoutStock;
        allowMiscellaneousProducts = settingsStore.AllowMiscellaneousProducts;
        selectedCatalogLayout = CatalogLayouts.FirstOrDefault(option => option.Value == settingsStore.SaleCatalogLayout)
            ?? CatalogLayouts[0];

        ChangeCurrencies = [null, .. settingsStore.ForeignCurrencies.Select(pair => new CurrencyChoice(pair.Currency))];
        selectedChangeCurrency = ChangeCurrencies.FirstOrDefault(choice => choice?.Currency.Id == settingsStore.ChangeCurrencyId);
        ChangeWithCents = settingsStore.ForeignCurrencies
            .Select(pair => new ChangeWithCentsChoice(pair.Currency, settingsStore.ChangeWithCentsCurrencyIds.Contains(pair.Currency.Id)))
            .ToList();

        // Not awaited: the number shows once the database has answered.
        _ = LoadNextSaleNumberAsync();
    }

    private async Task LoadNextSaleNumberAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            _numbers = await ReadNumbersAsync(context);
            NextSaleNumber = _numbers.NextNumber.ToString();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "The next sale number could not be read");
        }
    }

    private static async Task<SaleNumberState> ReadNumbersAsync(ZenravanDbContext context)
    {
        var last = await context.Sales.MaxAsync(sale => (int?)sale.Number);
        var minimum = await context.DocumentNumberings
            .Where(numbering => numbering.Document == DocumentNumbering.Sale)
            .Select(numbering => (int?)numbering.MinimumNext)
            .FirstOrDefaultAsync();
        // Counted as checkout counts (SaleNumberQuery): without a numbering row, from a new database's first number.
        return new SaleNumberState(last, SaleNumbering.Next(last, minimum ?? SaleNumbering.FirstNumberOfANewDatabase));
    }

    /// <summary>The typed number, or null when it is not a number.</summary>
    private int? TypedNumber => int.TryParse(NextSaleNumber, out var number) ? number : null;

    private string? DescribeNextNumber()
    {
        // Nothing to check until the current numbers are known.
        if (_numbers is null)
            return null;
        if (TypedNumber is not { } requested)
            return "Escribe un número";
        return SaleNumbering.DescribeInvalidNext(requested, _numbers.LastNumber);
    }

    public void ApplyTo(Stores.Settings settings)
    {
        settings.ApplyWholesalePrice = ApplyWholesalePrice;
        settings.MinQuantityToWholesale = MinQuantityToWholesale;
        settings.RequireOpenCashRegister = RequireOpenCashRegister;
        settings.AllowSellingWithoutStock = AllowSellingWithoutStock;
        settings.AllowMiscellaneousProducts = AllowMiscellaneousProducts;
        settings.SaleCatalogLayout = SelectedCatalogLayout.Value;
        settings.ChangeCurrencyId = SelectedChangeCurrency?.Currency.Id;
        settings.ChangeWithCentsCurrencyIds = ChangeWithCents
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Currency.Id)
            .ToList();
    }

    /// <summary>
    /// Writes a changed next sale number as the lowest number the next sale may take. Null when it
    /// did not change, empty when it was saved, else why it was not.
    /// </summary>
    public async Task<string?> SaveToDatabaseAsync()
    {
        if (_numbers is null || TypedNumber is not { } requested || requested == _numbers.NextNumber)
            return null;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Checked again against the numbers as they are now: a sale may have been made since
            // the section opened.
            var now = await ReadNumbersAsync(context);
            if (SaleNumbering.DescribeInvalidNext(requested, now.LastNumber) is { } problem)
                return problem;

            var numbering = await context.DocumentNumberings.FindAsync(DocumentNumbering.Sale);
            if (numbering is null)
                context.DocumentNumberings.Add(new DocumentNumbering { Document = DocumentNumbering.Sale, MinimumNext = requested });
            else
                numbering.MinimumNext = requested;
            await context.SaveChangesAsync();

            _numbers = new SaleNumberState(now.LastNumber, requested);
            return string.Empty;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "The next sale number could not be saved");
            return "No se pudo guardar el número de la próxima venta: " + ex.Message;
        }
    }

    public bool HasErrors => DescribeNextNumber() is not null;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName) =>
        (string.IsNullOrEmpty(propertyName) || propertyName == nameof(NextSaleNumber)) && DescribeNextNumber() is { } problem
            ? new[] { problem }
            : Array.Empty<string>();

    partial void OnNextSaleNumberChanged(string value) =>
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(NextSaleNumber)));
}
