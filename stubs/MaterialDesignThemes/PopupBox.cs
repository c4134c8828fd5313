// Stand-in for the MaterialDesign library: a button that opens its content in a popup.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>A small toggle button that shows the control's Content in a popup below it until a click elsewhere.</summary>
public class PopupBox : ContentControl
{
    static PopupBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));
}
