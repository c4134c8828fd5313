/*
 * Checks ProductBarcode. Normalize trims a typed code and turns a blank one into null. AreEqual
 * matches codes regardless of case and surrounding spaces, but leading zeros still count and two
 * nulls do not match; CodeComparer agrees with it on trimmed codes.
 */
using WeldeRia.Domain.Products;

namespace WeldeRia.Tests.Domain.Products;

public class ProductBarcodeTests
{
    [Theory]
    [InlineData("  0750 1234 ", "0750 1234")]
    [InlineData("   ", null)]
    public void A_code_is_stored_trimmed_and_blank_is_none(string? typed, string? stored)
        => Assert.Equal(stored, ProductBarcode.Normalize(typed));

    [Theory]
    [InlineData("Abc-12", " abc-12", true)]
    [InlineData("0750", "750", false)]
    [InlineData(null, null, false)]
    public void Two_codes_are_the_same_barcode_ignoring_case(string? first, string? second, bool same)
    {
        Assert.Equal(same, ProductBarcode.AreEqual(first, second));
        if (same) Assert.Single(new HashSet<string>([first!.Trim(), second!.Trim()], ProductBarcode.CodeComparer));
    }
}
