using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.ViewModels.Reports;

/// <summary>
/// One figure card. Value, change and direction stay as separate properties so
/// the template can paint the arrow as well as the change's own colour.
/// </summary>
public partial class ReportCard : ObservableObject
{
	/// <summary>
	/// The dash shows until a figure is set, so an empty card never reads as zero.
	/// </summary>
	[ObservableProperty]
	private string value = "—";

	/// <summary>
	/// Empty until a comparison is set, so the card shows no change text.
	/// </summary>
	[ObservableProperty]
	private string change = string.Empty;

	/// <summary>Optional description shown as an info tooltip beside the title.</summary>
	[ObservableProperty]
	private string? titleHelp;

	/// <summary>
	/// Kept apart from Change so the template colours and points the arrow from this value, not
	/// from the text.
	/// </summary>
	[ObservableProperty]
	private ReportChangeDirection direction;
	[ObservableProperty]
	private string? changeToolTip;
	[ObservableProperty]
	private IReadOnlyList<ReportBreakdownRow>? breakdown;
	/// <summary>The breakdown rendered as a single tooltip string.</summary>
	[ObservableProperty]
	private string? breakdownText;

	/// <summary>Optional line shown under the headline.</summary>
	[ObservableProperty]
	private string? note;

	/// <summary>Full wording of <see cref="Note"/>.</summary>
	[ObservableProperty]
	private string? noteToolTip;

	/// <summary>Whether <see cref="NoteToolTip"/> says something its line does not.</summary>
	[ObservableProperty]
	private bool noteHasHelp;

	/// <summary>True when the hovered period falls outside what the signed-in tier may see.</summary>
	[ObservableProperty]
	private bool isLocked;

	/// <summary>False when the card is to be left out of the panel.</summary>
	[ObservableProperty]
	private bool isVisible = true;

	[ObservableProperty]
	private bool isSelected;

	/// <summary>
	/// The label is fixed at construction from the metric; only the figures change after that.
	/// </summary>
	public ReportCard(ReportMetric metric)
	{
		Metric = metric;
		Label = SalesReportText.Label(metric);
	}

	public ReportMetric Metric { get; }
	public string Label { get; }

	public override string ToString() => Label;
}
