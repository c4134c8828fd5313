using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Sales;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Views.Sale;
using static WeldeRia.Domain.Sales.StockConfirmation;

namespace WeldeRia.WPF.ViewModels.Sale;

/// <summary>
/// One line of the stock dialog's shortfall table: an item charged past what
/// the stock actually holds, and the stock once the sale is done.
/// </summary>
public sealed record StockShortfallRow(string ProductName, string StockAfter);

/// <summary>
/// The stock dialogs: the two questions asked before an item is added or a
/// cart is charged past what the stock holds. The wording names that dialog's
/// own numbers.
/// </summary>
public partial class StockConfirmationDialogViewModel : ObservableObject
{
	public string Lead { get; }
	public string ProductName { get; }
	/// <summary>
	/// Only the adding dialog has a product name; the charging dialog passes an empty string and
	/// names its products in the shortfall rows instead.
	/// </summary>
	public bool HasProductName => ProductName.Length > 0;
	public string Consequence { get; }
	public IReadOnlyList<StockShortfallRow> Shortfalls { get; }
	/// <summary>
	/// Empty for the adding dialog, which passes no rows, so the table is hidden there.
	/// </summary>
	public bool HasShortfalls => Shortfalls.Count > 0;
	public string DeclineLabel { get; }
	public string AcceptLabel { get; }

	private readonly string _dialogIdentifier;
	private readonly AlertNotifications _alerts;
	private bool _answered;

	/// <summary>
	/// True while a scanned code is still being typed behind the dialog.
	/// Answering the dialog then throws that code away, and the clerk is told so.
	/// </summary>
	public bool HasPendingTyping { get; set; }

	/// <summary>
	/// Private so that only ForAdding and ForCharging, with their fixed wording and labels, can
	/// build a dialog.
	/// </summary>
	private StockConfirmationDialogViewModel(
		string dialogIdentifier, AlertNotifications alerts,
		string lead, string productName, string consequence,
		IReadOnlyList<StockShortfallRow> shortfalls, string declineLabel, string acceptLabel)
	{
		_dialogIdentifier = dialogIdentifier;
		_alerts = alerts;
		Lead = lead;
		ProductName = productName;
		Consequence = consequence;
		Shortfalls = shortfalls;
		DeclineLabel = declineLabel;
		AcceptLabel = acceptLabel;
	}

	/// <summary>The dialog for adding one product past what the stock holds.</summary>
	public static StockConfirmationDialogViewModel ForAdding(
		string dialogIdentifier, AlertNotifications alerts,
		string productName, decimal stock, decimal stockAfter) =>
		new(dialogIdentifier, alerts,
			AddingLead(stock), productName,
			AddingConsequence(stockAfter, CultureInfo.CurrentCulture),
			[], "No agregar", "Agregar de todas formas");

	/// <summary>The dialog for charging a cart the stock cannot cover.</summary>
	public static StockConfirmationDialogViewModel ForCharging(
		string dialogIdentifier, AlertNotifications alerts,
		IReadOnlyList<StockShortfall> shortfalls) =>
		new(dialogIdentifier, alerts,
			CheckoutLead(shortfalls.Count), string.Empty, "Si cobras, su stock quedará así:",
			shortfalls.Select(shortfall => new StockShortfallRow(
				shortfall.ProductName, RenderStock(shortfall.StockAfter, CultureInfo.CurrentCulture))).ToList(),
			"Volver al carrito", "Cobrar de todas formas");

	/// <summary>
	/// Reports that typing still in flight behind the answer was thrown away,
	/// and that the code has to be scanned again once a choice is made.
	/// </summary>
	public void ReportDiscardedCode()
	{
		// Cleared first so a later answer does not report the same code a second time.
		HasPendingTyping = false;
		AlertSound.PlayRefusal();
		_alerts.Show("No se agregó el código escaneado. Elige una opción y vuelve a escanearlo.");
	}

	[RelayCommand]
	private void Accept() => Answer(true);

	[RelayCommand]
	private void Decline() => Answer(false);

	private void Answer(bool sellAnyway)
	{
		// A second click, or both commands firing before the dialog closes, must not close the
		// host twice or report the discarded code again.
		if (_answered)
		{
			return;
		}

		// Checked before closing so the refusal sound and alert come while the clerk still faces
		// the dialog; the flag is cleared there so it is reported once.
		if (HasPendingTyping)
		{
			ReportDiscardedCode();
		}

		// Set before closing, so any command that runs again during the close sees it and returns.
		_answered = true;
		// The bool passed here is what AskAsync receives; true means sell past the stock.
		DialogHost.Close(_dialogIdentifier, sellAnyway);
	}
}

/// <summary>
/// Asks the clerk whether to sell past the stock, through the given dialog
/// host, and reports their choice.
/// </summary>
public static class StockConfirmationPrompt
{
	/// <summary>Asks before one item is added past what the stock holds.</summary>
	public static Task<bool> AskToAddAsync(
		string dialogIdentifier, AlertNotifications alerts,
		string productName, decimal stock, decimal stockAfter) =>
		AskAsync(dialogIdentifier,
			StockConfirmationDialogViewModel.ForAdding(dialogIdentifier, alerts, productName, stock, stockAfter));

	/// <summary>Asks before a cart whose lines run past the stock is charged.</summary>
	public static Task<bool> AskToChargeAsync(
		string dialogIdentifier, AlertNotifications alerts, IReadOnlyList<StockShortfall> shortfalls) =>
		AskAsync(dialogIdentifier, StockConfirmationDialogViewModel.ForCharging(dialogIdentifier, alerts, shortfalls));

	private static async Task<bool> AskAsync(string dialogIdentifier, StockConfirmationDialogViewModel viewModel)
	{
		var dialog = new StockConfirmationDialog { DataContext = viewModel };
		// The refusal sound plays when the question opens, so the clerk notices a dialog that may
		// have just taken over a scan.
		AlertSound.PlayRefusal();

		// Anything but an explicit true, including a dismissed dialog, declines.
		return await DialogHost.Show(dialog, dialogIdentifier) is true;
	}
}
