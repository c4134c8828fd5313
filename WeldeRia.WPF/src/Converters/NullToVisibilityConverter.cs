using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WeldeRia.WPF.Converters;

/// <summary>Collapses an element while the bound value is null or an empty text, and shows it otherwise.</summary>
[ValueConversion(typeof(object), typeof(Visibility))]
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>Null or "" gives Collapsed; any other value gives Visible.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>A visibility cannot be turned back into the value.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
