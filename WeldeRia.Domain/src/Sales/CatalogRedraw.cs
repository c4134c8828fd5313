/*
 * Catalog redraw timing: none, now or after a pause, numbered from zero.
 */
namespace WeldeRia.Domain.Sales;

public enum CatalogRedraw
{
    None = 0,
    Now = 1,
    AfterPause = 2,
}
