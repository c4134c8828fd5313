/*
 * Selling by unit (the zero default) or in bulk, with fixed numbers.
 */
namespace WeldeRia.Domain.Models;

public enum SoldBy
{
    Unit = 0,
    Bulk = 1,
}
