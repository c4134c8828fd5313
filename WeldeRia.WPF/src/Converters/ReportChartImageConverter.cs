using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.Converters;

/// <summary>
/// Shows the sales report's chart in an Image: the same PNG <see cref="SalesReportChart.RenderPng"/>
/// draws for the PDF, since no chart control is served here.
/// </summary>
[ValueConversion(typeof(ReportChartData), typeof(BitmapImage))]
public sealed class ReportChartImageConverter : IValueConverter
{
    /// <summary>The image's size in pixels and its resolution; the Image stretches it to its place.</summary>
    private const int ImageWidth = 1200;
    private const int ImageHeight = 450;
    private const int Dpi = 96;

    /// <summary>The chart as a frozen image; null while there are no points to draw.</summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ReportChartData { Current.Count: > 0 } data)
            return null;

        // OnLoad reads the whole stream at EndInit, so the stream can go right after.
        using var png = new MemoryStream(SalesReportChart.RenderPng(data, ImageWidth, ImageHeight, Dpi));
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = png;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>An image cannot be turned back into the chart's data.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
