namespace WeldeRia.WPF.Stores;

/// <summary>
/// UI state for the sale screen that has to outlive any one instance of it, currently just the
/// catalogue layout, taken from the settings when this store is created.
/// </summary>
public class SaleScreenStore
{
    /// <summary>
    /// The layout is copied once; later settings changes do not reach this store, and changes here
    /// are not written back.
    /// </summary>
    public SaleScreenStore(SettingsStore settingsStore)
    {
        CatalogLayout = settingsStore.SaleCatalogLayout;
    }

    public SaleCatalogLayout CatalogLayout { get; set; }
}
