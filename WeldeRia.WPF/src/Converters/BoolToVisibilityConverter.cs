using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WeldeRia.WPF.Converters;

/// <summary>Shows an element while the bound value is true and collapses it otherwise.</summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>True gives Visible; false or no value gives Collapsed.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visible gives true.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Visibility.Visible;
}
