// Stand-in for the MaterialDesign library: the icon names WeldeRia uses.
namespace MaterialDesignThemes.Wpf;

/// <summary>The icons a <see cref="PackIcon"/> can show: those the app uses. Outline kinds are the outlined variants.</summary>
public enum PackIconKind
{
    /// <summary>Shopping cart.</summary>
    ShoppingCart,
    /// <summary>Shopping cart, outlined.</summary>
    ShoppingCartOutline,
    /// <summary>Person with cash.</summary>
    AccountCashOutline,
    /// <summary>Price tag.</summary>
    Tag,
    /// <summary>Price tag, outlined.</summary>
    TagOutline,
    /// <summary>People.</summary>
    AccountMultiple,
    /// <summary>People, outlined.</summary>
    AccountMultipleOutline,
    /// <summary>Cumulative chart.</summary>
    ChartBellCurveCumulative,
    /// <summary>Bell-curve chart.</summary>
    ChartBellCurve,
    /// <summary>Chart in a box.</summary>
    ChartBoxOutline,
    /// <summary>Spreadsheet.</summary>
    MicrosoftExcel,
    /// <summary>Warehouse.</summary>
    WarehouseOutline,
    /// <summary>Group of people.</summary>
    AccountGroupOutline,
    /// <summary>Printer with a check mark.</summary>
    PrinterCheckOutline,
    /// <summary>Cash register.</summary>
    CashRegister,
    /// <summary>Person with a key.</summary>
    AccountKeyOutline,
}
