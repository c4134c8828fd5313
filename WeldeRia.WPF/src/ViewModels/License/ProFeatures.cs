/*
 * Defines a fixed list of Pro features, each pairing a Material Design pack icon with a Spanish
 * description, for dialogs to bind to.
 */
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.ViewModels.License;

// The Pro features, in one place so the dialogs that list them stay consistent.
public static class ProFeatures
{
    /// <summary>
    /// Built once, on first use of the class. Its eight entries keep this order, which is the order
    /// readers of All see them in.
    /// </summary>
    public static IReadOnlyList<ProFeature> All { get; } =
    [
        new(PackIconKind.ChartBoxOutline,
            "Reporte de ventas y ganancias de cualquier período"),
        new(PackIconKind.MicrosoftExcel,
            "Exportar a Excel y PDF, e importar productos desde Excel"),
        new(PackIconKind.WarehouseOutline,
            "Kardex para gestionar el inventario de tus productos"),
        new(PackIconKind.AccountGroupOutline,
            "Kardex de clientes y seguimiento de sus deudas"),
        new(PackIconKind.PrinterCheckOutline,
            "Impresión automática y reimpresión de tickets"),
        new(PackIconKind.CashRegister,
            "Control de caja: apertura, ingresos y retiros"),
        new(PackIconKind.TagOutline,
            "Descuentos guardados, que se aplican con un clic"),
        new(PackIconKind.AccountKeyOutline,
            "Cajeros con su propio PIN y sus permisos"),
    ];
}

/// <summary>
/// An immutable icon-and-text pair; being a record, two entries with the same icon and text compare
/// equal.
/// </summary>
public sealed record ProFeature(PackIconKind Icon, string Text);
