/*
 * Holds one customer account movement as an export row: its type, detail, amount, and the balance
 * before and after it.
 */
namespace WeldeRia.WPF.Services;

public class CustomerKardexExportData
{
    public DateTime MovementDateTimeLocal { get; set; }
    public required string MovementTypeLabel { get; set; }
    public required string CustomerNameSnapshot { get; set; }
    public required string Detail { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
}
