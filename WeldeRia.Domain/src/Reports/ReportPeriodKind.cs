/*
 * Report period choices with fixed numbers; Custom comes last, at six.
 */
namespace WeldeRia.Domain.Reports;

public enum ReportPeriodKind
{
    Today = 0,
    Yesterday = 1,
    ThisWeek = 2,
    ThisMonth = 3,
    LastMonth = 4,
    ThisYear = 5,
    Custom = 6,
}
