/*
 * Debt payment problems with fixed numbers; None is the zero default.
 */
namespace WeldeRia.Domain.Customers;

public enum DebtPaymentProblem
{
    None = 0,
    Zero = 1,
    OverDebt = 2,
    ChangeOverLimit = 3,
}
