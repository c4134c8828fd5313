using System.Globalization;
using System.Windows.Data;

namespace WeldeRia.WPF.Converters;

/// <summary>Shows a time stored in UTC as this machine's local time.</summary>
[ValueConversion(typeof(DateTime), typeof(DateTime))]
public sealed class UtcToLocalConverter : IValueConverter
{
    /// <summary>The stored value is marked as UTC first, so one read back unspecified still shifts.</summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime utc ? DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime() : value;

    /// <summary>The grids that use it are read-only.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
