using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>One cell of the sale catalog (<c>SaleView_final</c>): a product card with the stock shown
/// (<c>—</c> for a manufactured product). A card with nothing to sell shows a footer instead of placing
/// — it still shows, so the cashier doesn't wonder where it went.</summary>
public partial class SaleCatalogItem : ObservableObject
{
    private readonly Product _product;

    public required Product Product
    {
        get => _product;
        init
        {
            _product = value;
            // Stock is seeded from the product only at init; afterwards it is the observable
            // field, so the card can follow live stock changes without replacing the Product.
            Stock = value.Stock;
        }
    }

    public int Id => Product.Id;
    public string ProductName => Product.ProductName;
    public string? Barcode => Product.Barcode;
    public int? CategoryId => Product.CategoryId;
    public decimal UnitPrice => Product.UnitPrice;
    public string? ImagePath => Product.ImagePath;

    /// <summary>The card's picture; null for a product with none or whose file is missing.</summary>
    public System.Windows.Media.Imaging.BitmapSource? Picture =>
        ProductImageService.GetAbsolutePath(ImagePath) is { } path ? Pictures.Get(path) : null;

    // Shared by every card, so a refilter or a reload does not read each file again.
    private static readonly ProductPictureCache Pictures = new(100, Products.EditProductViewModel.LoadPreviewImage);

    /// <summary>The owner let this product be sold without stock, so a product with nothing recorded may
    /// still be taken.</summary>
    public bool AllowsSellingWithoutStock { get; init; }

    /// <summary>How this product's stock limits its sale, from whether it tracks stock and whether it may
    /// be sold without it.</summary>
    public StockRule StockRule => StockRules.For(Product.TracksStock, AllowsSellingWithoutStock);

    /// <summary>How much of it is in stock — what the card's own counter displays. <c>—</c>
    /// for a manufactured product, whose stock isn't kept.</summary>
    public string StockText => StockRule == StockRule.Untracked
        ? "—"
        : QuantityInput.Render(Stock, System.Globalization.CultureInfo.CurrentCulture);

    public bool IsActive => Product.Status;
    public SoldBy SoldBy => Product.SoldBy;

    /// <summary>The product's stock as the card shows it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBeSold), nameof(UnavailableLabel),
        nameof(IsUnavailable), nameof(ShowsOutOfStockTag), nameof(StockText))]
    private decimal stock;

    /// <summary>The product's amount in the current operation's cart — 0 out of it; what the
    /// grid view shows on the card (<c>SaleView_final</c>'s in-cart mark).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInCart), nameof(CartBadge))]
    private decimal quantityInCart;

    /// <summary>Whether it's in the cart at all.</summary>
    public bool IsInCart => QuantityInCart > 0m;

    /// <summary>The amount as shown on the card's badge: plain for a weighed product; preceded by
    /// <c>×</c> otherwise.</summary>
    public string CartBadge =>
        (SoldBy != SoldBy.Bulk ? "×" : "") +
        QuantityInput.Render(QuantityInCart, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// An inactive product is never sellable. Under any rule other than Enforced, stock is
    /// ignored, so a product sold without stock or made from ingredients stays sellable at zero or
    /// below.
    /// </summary>
    public bool CanBeSold => IsActive && (StockRule != StockRule.Enforced || CartAddition.HasStockToSell(Stock, SoldBy));

    /// <summary>The label a card with nothing to sell shows, or an empty string — an inactive product and an
    /// out-of-stock one are told apart, and the rest show their stock at the corner.</summary>
    public string UnavailableLabel => !IsActive ? "Inactivo"
        : StockRule == StockRule.Enforced && !CartAddition.HasStockToSell(Stock, SoldBy) ? "Sin stock"
        : string.Empty;

    /// <summary>Whether the <c>AGOTADO</c> tag should show — an active product that may be sold without
    /// stock and has run out of it; it stays sellable, so the tag is its only warning.</summary>
    public bool ShowsOutOfStockTag =>
        IsActive && StockRule == StockRule.MayGoNegative && !CartAddition.HasStockToSell(Stock, SoldBy);

    /// <summary>No amount to add right now: the <c>SaleView_final</c> footer shows
    /// <see cref="UnavailableLabel"/>.</summary>
    public bool IsUnavailable => UnavailableLabel.Length > 0;
}

/// <summary>One pill of the catalog's category banner: a category, or "all of them" when
/// <see cref="CategoryId"/> is <see langword="null"/>.</summary>
public sealed class SaleCategoryChip
{
    public int? CategoryId { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// A null CategoryId is the "all" chip and holds every item, including items whose own
    /// CategoryId is null; a specific chip never holds an uncategorised item.
    /// </summary>
    public bool Holds(SaleCatalogItem item) => CategoryId is null || item.CategoryId == CategoryId;
}

/// <summary>A read-only row of the sale-detail table (<c>SalesRecordDialogView</c>).</summary>
public class SaleDetailItem
{
    public required string ProductName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal SubTotal { get; set; }
    /// <summary>
    /// The discount actually given on this line, as a readable remark; <c>string.Empty</c> when
    /// there's none. Shown under the product name.
    /// </summary>
    public string DiscountText { get; set; } = string.Empty;
    /// <summary>
    /// The <see cref="ListPriceText">listed price</see> the cashier changed, as readable text;
    /// <c>string.Empty</c> when there's none. Shown under the product name like the discount's, in its
    /// own caption.
    /// </summary>
    public string ListPriceText { get; set; } = string.Empty;
    /// <summary>
    /// Who authorized the changed price, as readable text; <c>string.Empty</c> when there's none.
    /// Shown under the listed price's caption.
    /// </summary>
    public string PriceChangeAuthorizedText { get; set; } = string.Empty;

    /// <summary>
    /// What's come back of this line, as readable text (e.g. "6 devueltos"); <c>string.Empty</c> when
    /// nothing has. Shown under the product name in its own caption — kin to the discount's and the
    /// listed price's.
    /// </summary>
    public string ReturnedText { get; set; } = string.Empty;

    /// <summary>Whether the discount caption should show — so the XAML doesn't
    /// bind to an <see cref="string.IsNullOrEmpty(string)"/> value converter.</summary>
    public bool HasDiscount => DiscountText.Length > 0;

    /// <summary>Whether the listed-price caption should show — see <see cref="HasDiscount"/>.</summary>
    public bool HasChangedPrice => ListPriceText.Length > 0;

    /// <summary>Whether the authorizer caption should show — see <see cref="HasDiscount"/>.</summary>
    public bool HasPriceChangeAuthorizer => PriceChangeAuthorizedText.Length > 0;

    /// <summary>Whether the returned caption should show — see <see cref="HasDiscount"/>.</summary>
    public bool HasReturned => ReturnedText.Length > 0;
}

/// <summary>
/// One confirmed return, as one line of the sale record (<c>SalesRecordDialogView</c>): what it
/// covered, who handled it, when, how much came back, and the commands reissuing its
/// comprobante as a PDF or on the printer.
/// </summary>
public partial class SaleReturnItem : ObservableObject
{
    private readonly SalesRecordDialogViewModel _owner;
    private readonly WeldeRia.EntityFramework.Queries.Returns.SaleReturnView _return;
    private readonly int _saleId;
    private readonly int _saleNumber;
    private readonly string? _cashierName;
    /// <summary>The selected sale's moment and customer — so the reissued comprobante isn't a copy
    /// missing what the sale's own had.</summary>
    private readonly DateTime _saleDateTimeLocal;
    private readonly string _customerName;
    private static System.IFormatProvider Culture => System.Globalization.CultureInfo.CurrentCulture;

    /// <param name="who">The heading's last part — <c>null</c> when there is none to name.</param>
    public SaleReturnItem(SalesRecordDialogViewModel owner, WeldeRia.EntityFramework.Queries.Returns.SaleReturnView saleReturn,
        int saleId, int saleNumber, DateTime saleDateTimeLocal, string customerName, bool isTheOnlyOne,
        string? who = null, string? cashierName = null)
    {
        _cashierName = cashierName;
        _owner = owner;
        _return = saleReturn;
        _saleId = saleId;
        _saleNumber = saleNumber;
        _saleDateTimeLocal = saleDateTimeLocal;
        _customerName = customerName;
        // The stored time is marked as UTC before converting, because a value read back with an
        // unspecified kind would otherwise be taken as already local and not shifted.
        ReturnDateTimeLocal = DateTime.SpecifyKind(saleReturn.ReturnDateTimeUtc, DateTimeKind.Utc).ToLocalTime();
        var when = DateTimeDisplayService.Current.DateAndTime(ReturnDateTimeLocal);
        // "Anulación" is used only when this return completes the sale and is the sale's only
        // return; a completing return that follows earlier ones still reads "Devolución".
        Heading = (saleReturn.CompletesSale && isTheOnlyOne ? "Anulación" : "Devolución") + " · " + when +
                  (who is null ? string.Empty : " · " + who);
    }

    /// <summary>
    /// When this return was made, local — what the ticket's header shows, and the basis of the PDF's
    /// filename `Devolucion_{n}_{FileStampToMinute(this)}.pdf`. Unlike
    /// <see cref="Heading"/> this stays a real value for the ticket to format once, not text baked at
    /// list-build time.
    /// </summary>
    public DateTime ReturnDateTimeLocal { get; }   // The picker's own options.
    public IReadOnlyList<TicketFormatChoice> TicketFormats => _owner.TicketFormats;

    /// <summary>"Devolución · 13/10/2025 15:50" (+ " · " and who handled it, when known).</summary>
    public string Heading { get; }

    /// <summary>What this return handed back — the refund, the foreign one carrying its currency and
    /// rate, and what was taken off the customer's debt.</summary>
    public string AmountText
    {
        get
        {
            // Every amount is formatted with two decimals in the current culture and preceded by
            // the configured currency symbol, e.g. 1500 becomes "$ 1,500.00" under en-US.
            string Money(decimal amount) => _owner.SettingsStore.CurrencySymbol + " " + amount.ToString("N2", Culture);
            var parts = new List<string>();
            // A zero refund adds no part, so a return that only reduced debt shows just the debt
            // part, and one with neither shows an empty string.
            if (_return.RefundAmount > 0m)
            {
                // The foreign wording is used only when currency, rate and foreign amount are all
                // present; if any of them is missing, the refund falls back to the local amount
                // with its manner.
                parts.Add(_return.RefundCurrencyCode is { } currency && _return.RefundExchangeRate is { } rate &&
                          _return.RefundForeignAmount is { } foreign
                    ? WeldeRia.Domain.Sales.SaleReturns.ForeignExportText(_return.RefundMethod ?? "Efectivo", _return.RefundAmount,
                        currency, foreign, rate, _owner.SettingsStore.CurrencySymbol, Culture, _return.RefundMainCashAmount)
                    : Money(_return.RefundAmount) + " " + WeldeRia.Domain.Sales.SaleReturns.MannerOf(_return.RefundMethod)
                );
            }
            if (_return.DebtAmount > 0m)
            {
                parts.Add(Money(_return.DebtAmount) + " de su deuda");
            }
            // Both parts present join as "$ 10.00 en efectivo y $ 5.00 de su deuda"-style text.
            return string.Join(" y ", parts);
        }
    }

    /// <summary>"2 × Coca Cola" per line — lines that didn't go back to stock marked so.</summary>
    public string LinesText => string.Join("\n",
        _return.Lines.Select(line => QuantityInput.Render(line.Quantity, Culture) + " × " + line.ProductName +
                                     (line.Restocked ? string.Empty : " (no volvió al stock)")));

    /// <summary>"Motivo: …", or empty when no reason was given.</summary>
    public string ReasonText => string.IsNullOrWhiteSpace(_return.Reason) ? string.Empty : "Motivo: " + _return.Reason;

    public bool HasReason => ReasonText.Length > 0;

    [RelayCommand]
    private async Task GenerateReturnTicketPdf(TicketPaper paper)
    {
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar comprobante de devolución",
            Filter = "Archivo PDF (*.pdf)|*.pdf",
            FileName = $"Devolucion_{_saleNumber}_{DateTimeDisplayService.Current.FileStampToMinute(ReturnDateTimeLocal)}"
        };
        // Nothing is built or exported when the save dialog is cancelled or closed.
        if (saveDialog.ShowDialog() != true) return;

        SaleReturnTicketData ticket;
        // Building the ticket data and exporting it are caught separately but reported the same
        // way, so the user gets one message and the method stops before opening any file.
        try { ticket = await BuildTicketDataAsync(); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Generating the return comprobante of sale N.º {SaleNumber} failed", _saleNumber);
            System.Windows.MessageBox.Show("No se pudo generar el comprobante.\n\nDetalle: " + ex.Message, "Comprobante",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The export runs on a worker thread so the UI stays responsive; it receives the path
        // chosen above and the paper picked for this command.
        try { await Task.Run(() => _owner.PdfExportService.ExportSaleReturnTicketToPdf(ticket, saveDialog.FileName, paper)); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Generating the return comprobante of sale N.º {SaleNumber} failed", _saleNumber);
            System.Windows.MessageBox.Show("No se pudo generar el comprobante.\n\nDetalle: " + ex.Message, "Comprobante",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        // This is reached only after a successful export, so the file it opens exists.
        ExportedFile.Open(saveDialog.FileName);
    }

    /// <summary>
    /// Reprints this very return's comprobante on the configured ticket printer.
    /// </summary>
    [RelayCommand]
    private async Task PrintReturnTicket()
    {
        // Yielding first lets the command return to the dispatcher before any dialog closes or
        // message box opens.
        await Task.Yield();
        if (!_owner.IsProVersion)
        {
            // Without the pro version, the root dialog is closed with the "pro-locked" result and
            // nothing is printed.
            MaterialDesignThemes.Wpf.DialogHost.Close("RootDialog", "pro-locked");
            return;
        }
        try
        {
            var settings = _owner.SettingsStore;
            var printer = _owner.ThermalPrinterService;
            var ticket = await BuildTicketDataAsync();
            // Printing uses the stored printer, paper and copy count, unlike the PDF command,
            // which takes its paper as a parameter.
            await printer.PrintReturnTicketAsync(ticket, settings.PrinterName, settings.Paper, settings.PrintCopies);
            System.Windows.MessageBox.Show($"El comprobante de la devolución de la venta N.º {_saleNumber} fue enviado a la impresora.",
                "Comprobante", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Print failures show a warning but are not logged, unlike the PDF path.
            System.Windows.MessageBox.Show("No se pudo imprimir el comprobante:\n\n" + ex.Message, "Comprobante",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// This return's own data — its own lines, amount and timestamp, not the parent sale's.
    /// </summary>
    private async Task<SaleReturnTicketData> BuildTicketDataAsync()
    {
        var settings = _owner.SettingsStore;
        // The customer's address and phone are fetched fresh for the sale, while the name and sale
        // time come from what was captured when this item was built.
        var sheet = await _owner.GetTicketSheetDetailsAsync(_saleId);
        return new SaleReturnTicketData {
            SaleNumber = _saleNumber, SaleDateTime = _saleDateTimeLocal, ReturnDateTime = ReturnDateTimeLocal,
            CustomerName = _customerName, CustomerAddress = sheet.CustomerAddress, CustomerPhone = sheet.CustomerPhone,
            CashierName = _cashierName,
            Lines = _return.Lines.Select(line => new SaleReturnTicketLine(line.ProductName, line.Quantity, line.Amount)).ToList(),
            DebtAmount = _return.DebtAmount, RefundMethod = _return.RefundMethod, RefundAmount = _return.RefundAmount,
            RefundCurrencyCode = _return.RefundCurrencyCode, RefundExchangeRate = _return.RefundExchangeRate,
            RefundForeignAmount = _return.RefundForeignAmount, RefundMainCashAmount = _return.RefundMainCashAmount, Reason = _return.Reason,
            BusinessName = settings.BusinessName, BusinessAddress = settings.BusinessAddress, BusinessPhone = settings.BusinessPhone,
            CurrencySymbol = settings.CurrencySymbol, LogoPath = ProductImageService.GetAbsolutePath(settings.LogoPath),
            Profile = TicketPaperProfile.ForRoll(settings.Paper),
        };
    }
}
