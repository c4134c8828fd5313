using CommunityToolkit.Mvvm.ComponentModel;
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.ViewModels.Reports;

/// <summary>
/// One comparable period in the period panel. It is an observable view-model,
/// not the raw <see cref="ReportPeriodKind"/>, because it carries the first,
/// last, selected and locked flags the view binds to.
/// </summary>
public partial class ReportPeriodOption : ObservableObject
{
	/// <summary>
	/// Only the view reads these flags, so it can style the ends of the panel; nothing here keeps
	/// just one option first or last.
	/// </summary>
	[ObservableProperty]
	private bool isFirst;
	[ObservableProperty]
	private bool isLast;
	[ObservableProperty]
	private bool isSelected;
	/// <summary>True when this period falls outside what the signed-in tier may see.</summary>
	[ObservableProperty]
	private bool isLocked;

	/// <summary>
	/// The label is read once here; a change in ReportPeriods text shows only in options built
	/// after it.
	/// </summary>
	public ReportPeriodOption(ReportPeriodKind kind)
	{
		Kind = kind;
		Label = ReportPeriods.Label(kind);
	}

	public ReportPeriodKind Kind { get; }
	public string Label { get; }

	public override string ToString() => Label;
}
