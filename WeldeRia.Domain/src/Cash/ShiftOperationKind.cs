/*
 * Shift operation kinds; their numeric order breaks same-time ties when ShiftOperations.ForDisplay
 * sorts.
 */
namespace WeldeRia.Domain.Cash;

public enum ShiftOperationKind
{
    Sale = 0,
    CustomerPayment = 1,
    CashIn = 2,
    CashOut = 3,
    Refund = 4,
    DrawerOpened = 5,
    ChangeForForeignPayment = 6,
}
