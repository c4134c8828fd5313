/*
 * Holds one customer's contact details and balance as a flat export row; only the name is
 * required.
 */
namespace WeldeRia.WPF.Services;

public class CustomerExportData
{
    public required string CustomerName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }
    public decimal Balance { get; set; }
}
