/*
 * Cash rounding directions with fixed numbers; Nearest is the zero default.
 */
namespace WeldeRia.Domain.Sales;

public enum CashRoundingDirection
{
    Nearest = 0,
    Down = 1,
    Up = 2,
}
