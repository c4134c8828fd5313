using WeldeRia.Domain.Reports;
using WeldeRia.WPF.ViewModels.Reports;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Everything ReportDocument needs to render any period, already loaded and formatted.
/// </summary>
public sealed record SalesReportExportData(string Period, DateTime GeneratedAt, string Currency, bool ShowsProfit, bool ShowsUsers, SalesReportResult Report, IReadOnlyList<ReportUserRowView> Users, ReportGranularity Granularity, IReadOnlyList<ReportBucketRowView> Rows, ReportChartData Chart, string ChartTitle, (string RevenueLabel, string ProfitLabel)? Legends);
