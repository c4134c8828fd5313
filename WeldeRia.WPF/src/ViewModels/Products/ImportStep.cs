namespace WeldeRia.WPF.ViewModels.Products;

/// <summary>
/// Where the product import dialog stands.
/// </summary>
public enum ImportStep
{
    /// <summary>Choosing the file to import.</summary>
    Choose,

    /// <summary>Looking over what the file would change.</summary>
    Preview,

    /// <summary>The import has been applied.</summary>
    Done,
}
