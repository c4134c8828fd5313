/*
 * Represents one row of a sales history list and relies on its parent dialog view model for
 * services, settings and the shared selection state. Opening details disables this row's button,
 * re-enables the previously selected row's button, records this sale as selected and asks the
 * dialog to load its lines. Both ticket commands build the same ticket data from several dialog
 * queries. The PDF command writes it to a path the user picks, and the reprint command sends it to
 * the thermal printer. ApplyReturns sets the return status, and the labels derived from that
 * status refresh with it.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Serilog;
using WeldeRia.Domain.Sales;

using WeldeRia.EntityFramework.Queries.Returns;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Sale;

public partial class SalesRecordItem(SalesRecordDialogViewModel salesRecordDialogViewModel) : ObservableObject
{
	/// <summary>
	/// The parent dialog holds the selection state, services and settings that every row reads and
	/// writes.
	/// </summary>
	private readonly SalesRecordDialogViewModel salesRecordDialogViewModel = salesRecordDialogViewModel;

	/// <summary>
	/// Bound to the details button, which is off for the row whose details are currently loaded.
	/// </summary>
	[ObservableProperty]
	private bool detailsButtonIsEnabled = true;

	public int Id { get; set; }
	public int Number { get; set; }
	public DateTime SaleDateTime { get; set; }
	public required string PaymentMethod { get; set; }
	// Stored payment breakdown; null when the list label is used instead.
	public string? StoredPaymentMethod { get; set; }
	public decimal TotalSaleAmount { get; set; }
	public decimal SaleDiscount { get; set; }
	public decimal CashRounding { get; set; }
	public string SaleDiscountLabel { get; set; } = string.Empty;
	public string? CustomerName { get; set; }
	public string? CashierName { get; set; }

	/// <summary>
	/// Setting this raises change notifications for ReturnLabel, HasReturns and IsAnnulled, since
	/// all three are computed from it.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ReturnLabel), nameof(HasReturns), nameof(IsAnnulled))]
	private SaleReturnStatus returnStatus;

	public decimal Refunded { get; private set; }

	public void ApplyReturns(SaleReturnSummary? summary)
	{
		// A null summary means the sale has no returns, so Refunded becomes 0 and the status
		// becomes None.
		Refunded = summary?.Refunded ?? 0;
		ReturnStatus = summary?.Status ?? SaleReturnStatus.None;
	}

	public string ReturnLabel => SaleReturns.Label(this.ReturnStatus);
	public bool HasReturns => this.ReturnStatus != SaleReturnStatus.None;
	public bool IsAnnulled => this.ReturnStatus is SaleReturnStatus.Annulled;
	public IReadOnlyList<TicketFormatChoice> TicketFormats => this.salesRecordDialogViewModel.TicketFormats;

	[RelayCommand]
	private async Task ShowSaleDetails()
	{
		// This must run before SaleIdSelected is overwritten, because it finds the previous row by
		// that id.
		this.EnableLastDetailsButton();
		this.DetailsButtonIsEnabled = false;
		this.salesRecordDialogViewModel.SaleIdSelected = this.Id;
		this.salesRecordDialogViewModel.SelectedSaleNumber = this.Number;
		await this.salesRecordDialogViewModel.LoadSaleDetails(this.Id);
	}

	[RelayCommand]
	private async Task GenerateSaleTicketPDF(TicketPaper paper)
	{
		SaveFileDialog saveDialog = new()
		{
			Title = "Guardar ticket de venta",
			Filter = "Archivo PDF (*.pdf)|*.pdf",
			FileName = $"Ticket_{this.Number}_{DateTimeDisplayService.Current.FileStampToMinute(this.SaleDateTime)}",
		};

		// ShowDialog returns a nullable bool, so both cancel (false) and a null result end the
		// command before any query runs.
		if (saveDialog.ShowDialog() != true)
			return;

		try
		{
			SaleTicketExportData ticketData = await this.BuildTicketDataAsync();
			// The ticket data is built first, and only the export itself runs on a thread-pool
			// thread.
			await Task.Run(() =>
				this.salesRecordDialogViewModel.PdfExportService.ExportSaleTicketToPdf(
					ticketData,
					saveDialog.FileName,
					paper));
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Generating the ticket PDF for sale {SaleId} (N.º {SaleNumber}) failed", this.Id, this.Number);
			_ = MessageBox.Show(
				$"No se pudo generar el ticket.\n\nDetalle: {ex.Message}",
				"Ticket",
				MessageBoxButton.OK,
				MessageBoxImage.Error);
			// On failure, return here so the file is not opened and the success message is
			// skipped.
			return;
		}

		ExportedFile.Open(saveDialog.FileName);

		_ = MessageBox.Show(
			$"Ticket generado correctamente en:\n{saveDialog.FileName}",
			"Ticket generado",
			MessageBoxButton.OK,
			MessageBoxImage.Information);
	}

	[RelayCommand]
	private async Task ReprintTicket()
	{
		// The rest of the body runs as a continuation rather than synchronously inside the command
		// call.
		await Task.Yield();

		// Thermal printing is a Pro capability: otherwise close the RootDialog
		// with the "pro-locked" result.
		if (!this.salesRecordDialogViewModel.IsProVersion)
		{
			_ = DialogHost.Close("RootDialog", "pro-locked");
			return;
		}

		try
		{
			SaleTicketExportData ticketData = await this.BuildTicketDataAsync();
			// Printer name, paper and copy count come from settings, while the PDF command
			// receives its paper size as a command parameter.
			Stores.SettingsStore settings = this.salesRecordDialogViewModel.SettingsStore;

			await this.salesRecordDialogViewModel.ThermalPrinterService.PrintTicketAsync(
				ticketData,
				settings.PrinterName,
				settings.Paper,
				settings.PrintCopies);

			_ = MessageBox.Show(
				$"El ticket de la venta N.º {this.Number} fue enviado a la impresora.",
				"Reimpresión",
				MessageBoxButton.OK,
				MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			_ = MessageBox.Show(
				$"No se pudo reimprimir el ticket:\n\n{ex.Message}",
				"Reimpresión",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}
	}

	private async Task<SaleTicketExportData> BuildTicketDataAsync()
	{
		// Four queries keyed by this sale's Id run one after another, and each is awaited before
		// the next starts.
		EntityFramework.Queries.Sale.TicketSheetDetails sheet = await this.salesRecordDialogViewModel.GetTicketSheetDetailsAsync(this.Id);

		List<SaleTicketLineData>          lines    = await this.salesRecordDialogViewModel.GetSaleDetailsForExport(this.Id);
		List<SalePaymentPart>             payments = await this.salesRecordDialogViewModel.GetSalePaymentsAsync(this.Id);
		Domain.Customers.SaleTicketBalance balance  = await this.salesRecordDialogViewModel.GetTicketBalanceAsync(this.Id);

		Stores.SettingsStore settings = this.salesRecordDialogViewModel.SettingsStore;
		string currency = settings.CurrencySymbol;

		// The payment method shows the stored breakdown when one exists and otherwise falls back
		// to the list label.
		return new SaleTicketExportData
		{
			SaleNumber = this.Number,
			SaleDateTime = this.SaleDateTime,
			PaymentMethod = this.StoredPaymentMethod ?? this.PaymentMethod,
			Payments = payments,
			Total = this.TotalSaleAmount,
			SaleDiscount = this.SaleDiscount,
			CashRounding = this.CashRounding,
			SaleDiscountLabel = this.SaleDiscountLabel,
			CustomerName = this.CustomerName,
			CustomerBalance = balance,
			CustomerAddress = sheet.CustomerAddress,
			CustomerPhone = sheet.CustomerPhone,
			CashierName = this.CashierName,
			BusinessName = settings.BusinessName,
			CurrencySymbol = currency,
			Lines = lines,
			// Issuer details printed in the ticket header and the ticket logo.
			BusinessAddress = settings.BusinessAddress,
			BusinessPhone = settings.BusinessPhone,
			LogoPath = ProductImageService.GetAbsolutePath(settings.LogoPath),
			Profile = TicketPaperProfile.ForRoll(settings.Paper),
		};
	}

	private void EnableLastDetailsButton()
	{
		// A SaleIdSelected of 0 means no row has been selected yet, so the first click has nothing
		// to re-enable.
		if (this.salesRecordDialogViewModel.SaleIdSelected == 0)
			return;

		// This returns null when the selected sale is no longer in the list, so nothing is
		// re-enabled, and it throws if two rows share the id.
		SalesRecordItem? foundSale = this.salesRecordDialogViewModel.SalesRecords
			.SingleOrDefault(s => s.Id == this.salesRecordDialogViewModel.SaleIdSelected);

		if (foundSale != null)
			foundSale.DetailsButtonIsEnabled = true;
	}
}
