/*
 * A saved discount is a percentage (the zero default) or an amount.
 */
namespace WeldeRia.Domain.Models;

public enum SavedDiscountKind
{
    Percentage = 0,
    Amount = 1,
}
