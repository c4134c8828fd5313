/*
 * Four customer balance movement types with explicit numbers from zero.
 */
namespace WeldeRia.Domain.Models;

public enum CustomerBalanceMovementType
{
    CreditSale = 0,
    Payment = 1,
    InitialBalance = 2,
    Return = 3,
}
