namespace WeldeRia.WPF.Stores;

/// <summary>How the sale screen shows the product catalogue.</summary>
public enum SaleCatalogLayout
{
    /// <summary>Cards with pictures; the default for new and older settings files.</summary>
    Gallery = 0,

    /// <summary>A plain list of rows.</summary>
    List = 1,
}
