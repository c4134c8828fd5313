/*
 * Pairs a report granularity with the label shown for it.
 */
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.ViewModels.Reports;

public sealed record ReportGroupingOption(ReportGranularity Granularity, string Label)
{
	/// <summary>
	/// Renders as its label wherever the option is turned into text.
	/// </summary>
	public override string ToString() => Label;
}
