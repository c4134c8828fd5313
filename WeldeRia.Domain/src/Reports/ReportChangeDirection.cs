namespace WeldeRia.Domain.Reports;

/// <summary>
/// Which way a figure moved against the previous period; None is zero, so an unset card shows no arrow.
/// </summary>
public enum ReportChangeDirection
{
    None = 0,
    Up = 1,
    Down = 2,
}
