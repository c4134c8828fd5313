namespace WeldeRia.WPF.Services;

/// <summary>How the sales report's chart draws its series.</summary>
public enum ReportChartKind
{
    /// <summary>Bars; the chart's default.</summary>
    Bars = 0,

    /// <summary>Lines.</summary>
    Lines = 1,
}
