using WeldeRia.Domain.Models;
using WeldeRia.Domain.Sales;

namespace WeldeRia.Tests.Domain.Sales;

public class MiscellaneousLineTests
{
    [Theory]
    [InlineData("  Bolsa \t de\n hielo ", "Bolsa de hielo")]
    [InlineData("   ", MiscellaneousLine.DefaultName)]
    public void A_miscellaneous_line_gets_a_clean_title(string typed, string title)
        => Assert.Equal(title, MiscellaneousLine.NameFor(typed));

    [Theory]
    [InlineData(1.5, 10, true)]
    [InlineData(1.2345, 10, false)]
    [InlineData(1, 0, false)]
    [InlineData(0, 10, false)]
    [InlineData(100000, 10, false)]
    public void A_miscellaneous_line_needs_a_positive_quantity_and_price(double quantity, double price, bool canAdd)
        => Assert.Equal(canAdd, MiscellaneousLine.CanAdd((decimal)quantity, (decimal)price));

    [Fact]
    public void A_miscellaneous_line_sells_untracked_and_by_measurement_when_fractional()
    {
        var product = MiscellaneousLine.AsProduct(MiscellaneousLine.NameFor(null), 5m, MiscellaneousLine.SoldByFor(1.5m));

        Assert.False(product.TracksStock);
        Assert.Equal(SoldBy.Bulk, product.SoldBy);
        Assert.Equal(SoldBy.Unit, MiscellaneousLine.SoldByFor(2m));
    }
}
