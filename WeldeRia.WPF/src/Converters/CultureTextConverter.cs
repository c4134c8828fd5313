using System.Globalization;
using System.Windows.Data;

namespace WeldeRia.WPF.Converters;

/// <summary>Shows a <see cref="CultureText"/> written in the binding's culture.</summary>
[ValueConversion(typeof(CultureText), typeof(string))]
public sealed class CultureTextConverter : IValueConverter
{
    /// <summary>Writes the text; any other value shows as its own text, and no value as empty.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is CultureText text ? text.Write(culture) : value?.ToString() ?? string.Empty;

    /// <summary>A written text cannot be turned back.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
