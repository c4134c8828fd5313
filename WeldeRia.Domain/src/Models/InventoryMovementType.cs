/*
 * Three inventory movement types with explicit numbers, InitialStock being zero.
 */
namespace WeldeRia.Domain.Models;

public enum InventoryMovementType
{
    InitialStock = 0,
    StockIncrease = 1,
    StockDecrease = 2,
}
