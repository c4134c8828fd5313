/*
 * Pairs a sale catalog layout value with the text displayed for it.
 */
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings
{
    public record SaleCatalogLayoutOption(SaleCatalogLayout Value, string Display);
}
