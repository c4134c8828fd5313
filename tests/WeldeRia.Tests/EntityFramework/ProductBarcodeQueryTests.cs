/*
 * Checks ProductBarcodeQuery: finding a barcode's owner ignores case and surrounding spaces and
 * can skip the product being edited. A unique-index failure on the barcode is told apart from
 * another unique failure.
 */
using Microsoft.EntityFrameworkCore;
using WeldeRia.Domain.Models;
using WeldeRia.EntityFramework.Queries.Products;

namespace WeldeRia.Tests.EntityFramework;

public class ProductBarcodeQueryTests
{
    [Theory]
    [InlineData(" abc123 ", false, "Pan")] // case and spaces aside, the code is taken
    [InlineData("ABC123", true, null)] // by the product being edited itself
    [InlineData("ABC1234", false, null)]
    [InlineData("  ", false, null)]
    public async Task The_owner_of_a_barcode_is_found_in_any_case(string barcode, bool excludingOwner, string? owner)
    {
        using var db = new TestDb();
        var pan = db.Add(new Product { ProductName = "Pan", Barcode = "ABC123" });

        // Passing Pan's own id keeps its barcode from counting against it.
        Assert.Equal(owner, await new ProductBarcodeQuery(db).FindOwnerNameAsync(barcode, excludingOwner ? pan.Id : null));
    }

    [Fact]
    public void A_second_product_with_the_same_barcode_is_refused_as_a_barcode_conflict()
    {
        using var db = new TestDb();
        // Products without a barcode never clash with each other.
        db.Add(new Product { ProductName = "Pan", Barcode = "ABC123" }, new Product { ProductName = "Corte" });
        db.Add(new Product { ProductName = "Leche" }, new SavedDiscount { Name = "Socios" });

        // The database refuses "abc123" next to "ABC123", so barcode uniqueness ignores case.
        var barcode = Assert.Throws<DbUpdateException>(() => db.Add(new Product { ProductName = "Bollo", Barcode = "abc123" }));
        // A case-only clash on the discount name fails on a different index, which
        // IsBarcodeConflict must not report as a barcode.
        var otherIndex = Assert.Throws<DbUpdateException>(() => db.Add(new SavedDiscount { Name = "socios" }));

        Assert.Equal((true, false), (ProductBarcodeQuery.IsBarcodeConflict(barcode), ProductBarcodeQuery.IsBarcodeConflict(otherIndex)));
    }
}
