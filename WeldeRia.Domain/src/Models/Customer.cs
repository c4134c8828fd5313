/*
 * A customer record with contact details, a note, the debt carried in Balance, and the sales
 * linked to this customer.
 */
namespace WeldeRia.Domain.Models;

public class Customer
{
    public int Id { get; set; }
    public required string CustomerName { get; set; }

    /// <summary>Outstanding debt.</summary>
    public decimal Balance { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? Note { get; set; }

    public ICollection<Sale> Sales { get; } = new List<Sale>();
}
