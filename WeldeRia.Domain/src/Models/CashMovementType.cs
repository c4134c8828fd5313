/*
 * Two cash movement types, numbered from zero with CashIn first.
 */
namespace WeldeRia.Domain.Models;

public enum CashMovementType
{
    CashIn = 0,
    CashOut = 1,
}
