/*
 * Report granularities numbered from Hour at zero up to Year at four.
 */
namespace WeldeRia.Domain.Reports;

public enum ReportGranularity
{
    Hour = 0,
    Day = 1,
    Week = 2,
    Month = 3,
    Year = 4,
}
