/*
 * Report figure kinds (money, count, percent) numbered from zero in that order.
 */
namespace WeldeRia.Domain.Reports;

public enum ReportFigureKind
{
    Money = 0,
    Count = 1,
    Percent = 2,
}
