using System.Collections.Generic;
using SkiaSharp;
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Data a dashboard chart draws.
/// </summary>
/// <param name="Current">Points of the selected period.</param>
/// <param name="Previous">Matching points of the comparison period, when any.</param>
public sealed record ReportChartData(
    ReportMetric Metric,
    ReportChartKind Kind,
    IReadOnlyList<string> AxisLabels,
    IReadOnlyList<ReportChartPoint> Current,
    IReadOnlyList<ReportChartPoint>? Previous)
{
    /// <summary>No data to show.</summary>
    public static ReportChartData Empty { get; } = new(
        ReportMetric.NetSales, ReportChartKind.Bars, [], [], null);
}

/// <summary>
/// Colors the series draw with: the current period in blue over grey
/// neutrals, with the previous-period series muted behind it.
/// </summary>
public sealed record ReportChartColors(
    SKColor Current,
    SKColor Previous,
    SKColor Labels,
    SKColor Separators,
    SKColor ToolTipBackground,
    SKColor ToolTipText)
{
    /// <summary>The light palette.</summary>
    public static ReportChartColors Paper { get; } = new(
        Current: new SKColor(10, 95, 242),
        Previous: new SKColor(189, 189, 189),
        Labels: new SKColor(66, 66, 66),
        Separators: new SKColor(224, 224, 224),
        ToolTipBackground: SKColors.White,
        ToolTipText: SKColors.Black);
}

/// <summary>
/// One chart point: its value and the text its tooltip shows.
/// </summary>
public sealed record ReportChartPoint(double Value, string ToolTip);
