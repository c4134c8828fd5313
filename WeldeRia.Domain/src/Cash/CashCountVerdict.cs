/*
 * Four cash-count verdicts with fixed numbers, NotCounted being the zero default.
 */
namespace WeldeRia.Domain.Cash;

public enum CashCountVerdict
{
    NotCounted = 0,
    Balanced = 1,
    Surplus = 2,
    Shortfall = 3,
}
