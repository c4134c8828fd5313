// Stand-in for the MaterialDesign library: an icon drawn as a Unicode symbol rather than a vector path.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>Shows the icon named by <see cref="Kind"/> as a symbol glyph in the control's Foreground.</summary>
public class PackIcon : Control
{
    /// <summary>Identifies <see cref="Kind"/>.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind),
        typeof(PackIcon), new PropertyMetadata(default(PackIconKind), (d, e) => d.SetValue(GlyphKey, GlyphOf((PackIconKind)e.NewValue))));

    private static readonly DependencyPropertyKey GlyphKey = DependencyProperty.RegisterReadOnly(
        nameof(Glyph), typeof(string), typeof(PackIcon), new PropertyMetadata(GlyphOf(default)));

    /// <summary>Identifies <see cref="Glyph"/>.</summary>
    public static readonly DependencyProperty GlyphProperty = GlyphKey.DependencyProperty;

    static PackIcon() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));

    /// <summary>Which icon to show.</summary>
    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>The text drawn for <see cref="Kind"/>; outlined kinds share the plain kind's symbol.</summary>
    public string Glyph => (string)GetValue(GlyphProperty);

    private static string GlyphOf(PackIconKind kind) => kind switch
    {
        PackIconKind.ShoppingCart or PackIconKind.ShoppingCartOutline => "\U0001F6D2",
        PackIconKind.AccountCashOutline => "\U0001F4B5",
        PackIconKind.Tag or PackIconKind.TagOutline => "\U0001F3F7",
        PackIconKind.AccountMultiple or PackIconKind.AccountMultipleOutline or PackIconKind.AccountGroupOutline => "\U0001F465",
        PackIconKind.ChartBellCurve or PackIconKind.ChartBellCurveCumulative => "\U0001F4C8",
        PackIconKind.ChartBoxOutline => "\U0001F4CA",
        PackIconKind.MicrosoftExcel => "\U0001F4D7",
        PackIconKind.WarehouseOutline => "\U0001F3ED",
        PackIconKind.PrinterCheckOutline => "\U0001F5A8",
        PackIconKind.CashRegister => "\U0001F4B0",
        PackIconKind.AccountKeyOutline => "\U0001F511",
        _ => kind.ToString(),
    };
}
