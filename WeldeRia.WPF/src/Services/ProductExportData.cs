namespace WeldeRia.WPF.Services;

/// <summary>One flattened product row for the export. Carries no image.</summary>
public class ProductExportData
{
    public string? Barcode { get; set; }
    public required string ProductName { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal? WholesaleMinimum { get; set; }
    public decimal CostPrice { get; set; }
    public decimal Stock { get; set; }
    /// <summary>
    /// Defaults to true, so a row built without setting it counts as tracking stock.
    /// </summary>
    public bool TracksStock { get; set; } = true;

    /// <summary>Whether the export and import files record tracking.</summary>
    public string TracksStockLabel => TracksStock ? "Sí" : "No";

    /// <summary>How the product is sold.</summary>
    public Domain.Models.SoldBy SoldBy { get; set; }
    /// <summary>
    /// Any value other than ByWeight, including one added later, shows as "Unidad".
    /// </summary>
    public string SoldByLabel => SoldBy == Domain.Models.SoldBy.Bulk ? "A granel" : "Unidad";
    public string? CategoryName { get; set; }
    public bool Status { get; set; }
}
