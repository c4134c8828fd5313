/*
 * A line discount is a percentage (zero) or a new price.
 */
namespace WeldeRia.Domain.Pricing;

public enum LineDiscountKind
{
    Percentage = 0,
    NewPrice = 1,
}
