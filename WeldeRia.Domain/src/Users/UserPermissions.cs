/*
 * Thirteen permission bits, one power of two each, combined as flags.
 */
namespace WeldeRia.Domain.Users;

[Flags]
public enum UserPermissions
{
    None = 0,
    ApplyDiscounts = 1,
    AnnulAndReturn = 2,
    ViewOthersSales = 4,
    CashRegister = 8,
    ViewExpectedCash = 16,
    OpenDrawer = 32,
    Products = 64,
    ViewCost = 128,
    Customers = 256,
    Settings = 512,
    ViewReports = 1024,
    UpdateExchangeRate = 2048,
    ChangePrices = 4096,
    /// <summary>
    /// 8191 sums all thirteen bits; a new bit must raise it.
    /// </summary>
    All = 8191,
}
