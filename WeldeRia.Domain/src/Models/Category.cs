/*
 * A named product category, and the products assigned to it.
 */
namespace WeldeRia.Domain.Models;

public class Category
{
    public int Id { get; set; }
    public required string CategoryName { get; set; }

    public ICollection<Product> Products { get; } = new List<Product>();
}
