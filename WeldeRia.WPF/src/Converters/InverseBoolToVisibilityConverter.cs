using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WeldeRia.WPF.Converters;

/// <summary>Shows an element while the bound value is false and collapses it while it is true.</summary>
[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>True gives Collapsed; false or no value gives Visible.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Visible gives false.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not Visibility.Visible;
}
