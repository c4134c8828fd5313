/*
 * Sale return statuses (none, partial or annulled) numbered from zero.
 */
namespace WeldeRia.Domain.Sales;

public enum SaleReturnStatus
{
    None = 0,
    Partial = 1,
    Annulled = 2,
}
