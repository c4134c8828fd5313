using System.Collections.Generic;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;
using WeldeRia.Domain.Reports;

namespace WeldeRia.WPF.Services
{
    // One chart that can be put on the screen and on paper. The live screen and
    // the PDF's image are both drawn from here and so cannot disagree.
    public static class SalesReportChart
    {
        private const float ScreenTextSize = 12f;
        /// <summary>
        /// Smaller than the screen size because the paper chart is laid out at point size and then
        /// scaled up by dpi.
        /// </summary>
        private const float PaperTextSize = 9.5f;

        public static ISeries[] Series(ReportChartData data, ReportChartColors colors)
        {
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(colors);

            var series = new List<ISeries>();
            // The comparison series is added first so it is drawn underneath the current one.
            if (data.Previous is { } previous)
            {
                // The earlier period is cut to the length of the current one, so a longer
                // comparison period never stretches the x axis past the current labels.
                series.Add(Make(data, previous.Take(data.Current.Count).ToList(), colors.Previous));
            }
            series.Add(Make(data, data.Current, colors.Current));
            return series.ToArray();
        }

        public static LiveChartsCore.SkiaSharpView.Axis[] XAxes(
            ReportChartData data, ReportChartColors colors, float textSize = ScreenTextSize)
        {
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(colors);

            var labels = data.AxisLabels;
            return new[]
            {
                new LiveChartsCore.SkiaSharpView.Axis
                {
                    // A step of one keeps one tick per point, so ticks never fall between them.
                    MinStep = 1,
                    Labeler = value =>
                    {
                        // Only whole-number positions get a label; a fractional tick would
                        // otherwise round onto a neighbouring bar and repeat its label.
                        int index = (int)System.Math.Round(value);
                        // Ticks outside the label list, such as axis padding, are left blank
                        // rather than throwing.
                        return System.Math.Abs(value - index) < 0.001 && index >= 0 && index < labels.Count
                            ? labels[index]
                            : string.Empty;
                    },
                    LabelsPaint = new SolidColorPaint(colors.Labels),
                    TextSize = textSize,
                    // No vertical line at every bar: it reads as ruling the chart into bays.
                    SeparatorsPaint = null,
                },
            };
        }

        public static LiveChartsCore.SkiaSharpView.Axis[] YAxes(
            ReportChartData data, ReportChartColors colors, float textSize = ScreenTextSize)
        {
            System.ArgumentNullException.ThrowIfNull(data);
            System.ArgumentNullException.ThrowIfNull(colors);

            var metric = data.Metric;
            // Zero is the floor of the axis unless some figure is negative.
            bool allowsNegative = data.Current.Any(point => point.Value < 0)
                                  || data.Previous?.Any(point => point.Value < 0) is true;
            return
            [
                new LiveChartsCore.SkiaSharpView.Axis
                {
                    Labeler = value => SalesReportText.ScaleValue(metric, value),
                    MinStep = metric == ReportMetric.SalesCount ? 1 : 0,
                    MinLimit = allowsNegative ? null : 0,
                    LabelsPaint = new SolidColorPaint(colors.Labels),
                    TextSize = textSize,
                    SeparatorsPaint = new SolidColorPaint(colors.Separators, 1),
                },
            ];
        }

        public static LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint ToolTipBackground(ReportChartColors colors) =>
            new(colors.ToolTipBackground);

        public static LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint ToolTipText(ReportChartColors colors) =>
            new(colors.ToolTipText);

        /// <summary>
        /// Tooltip text is kept a little larger than the 12-point screen axis text.
        /// </summary>
        public static double ToolTipTextSize => 13;

        // Renders the chart in the paper colours as a PNG for the printed report.
        public static byte[] RenderPng(ReportChartData data, int width, int height, int dpi)
        {
            System.ArgumentNullException.ThrowIfNull(data);

            // DPI is measured against 72 points per inch, so at 144 dpi the scale is 2 and a
            // 1200×800 image lays the chart out at 600×400, keeping text and strokes the same size
            // relative to the chart at any resolution.
            float scale = dpi / 72f;
            var colors = ReportChartColors.Paper;
            var chart = new SKCartesianChart
            {
                Width = (int)System.Math.Round(width / scale),
                Height = (int)System.Math.Round(height / scale),
                Series = Series(data, colors),
                XAxes = XAxes(data, colors, PaperTextSize),
                YAxes = YAxes(data, colors, PaperTextSize),
                Background = SKColors.White,
            };

            // The chart is laid out at the unscaled size and drawn onto a canvas
            // scaled up to the full pixel size of the image.
            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            // The cleared white background also covers any edge the scaled chart does not reach
            // after rounding.
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            // Scale is applied before drawing, so it acts on everything the chart draws.
            chart.DrawOnCanvas(surface.Canvas);
            using var image = surface.Snapshot();
            // PNG is lossless, so the quality figure has no visible effect here.
            using var data2 = image.Encode(SKEncodedImageFormat.Png, 100);
            return data2.ToArray();
        }

        /// <summary>
        /// The same point list is captured for the tooltips, so for the comparison series they read
        /// from the truncated list and match the shown values by index.
        /// </summary>
        private static ISeries Make(ReportChartData data, IReadOnlyList<ReportChartPoint> points, SKColor color)
        {
            double[] values = points.Select(point => point.Value).ToArray();
            if (data.Kind == ReportChartKind.Lines)
            {
                return new LineSeries<double>
                {
                    Name = LiveChartsCore.LiveCharts.IgnoreSeriesName,
                    Values = values,
                    Fill = null, // nothing beneath the line.
                    Stroke = new SolidColorPaint(color, 2.5f),
                    GeometryFill = new SolidColorPaint(color),
                    GeometryStroke = new SolidColorPaint(color, 2.5f),
                    GeometrySize = 7,
                    LineSmoothness = 0, // a straight one between the points.

                    // Each tooltip carries its own line from the point's own
                    // caption, so the library's row of them is left blank.
                    XToolTipLabelFormatter = _ => LiveChartsCore.LiveCharts.IgnoreToolTipLabel,
                    YToolTipLabelFormatter = point => IndexText(points, point.Index),
                };
            }
            else
            {
                return new ColumnSeries<double>
                {
                    Name = LiveChartsCore.LiveCharts.IgnoreSeriesName,
                    Values = values,
                    Fill = new SolidColorPaint(color),
                    Stroke = null, // no outline.
                    MaxBarWidth = 48,
                    Rx = 3, Ry = 3, // just enough to soften the corners a little.
                    XToolTipLabelFormatter = _ => LiveChartsCore.LiveCharts.IgnoreToolTipLabel,
                    YToolTipLabelFormatter = point => IndexText(points, point.Index),
                };
            }
        }

        private static string IndexText(IReadOnlyList<ReportChartPoint> points, int index)
        {
            // Indices outside the list give an empty tooltip rather than an exception.
            if (index < 0 || index >= points.Count)
            {
                return string.Empty;
            }
            return points[index].ToolTip;
        }
    }
}
