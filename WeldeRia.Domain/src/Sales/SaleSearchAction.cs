/*
 * Sale search actions with fixed numbers; Nothing is the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum SaleSearchAction
{
    Nothing = 0,
    AddByCode = 1,
    AddOnlyMatch = 2,
    GoToResults = 3,
    ReportNotFound = 4,
}
