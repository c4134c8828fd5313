using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WeldeRia.WPF.Controls;

/// <summary>
/// One row of the dashboard's insight cards — a "#1"-style rank badge, a
/// primary label, and an emphasized value, e.g. "#1 [Item] ... 123.45".
/// XAML-defined as a <see cref="UserControl"/> so every feature that needs the
/// same ranked-row presentation can reuse it instead of re-declaring the
/// badge/name/value markup inline.
/// </summary>
public partial class InsightRow : UserControl
{
    /// <summary>
    /// Rank, Text and Value are plain strings with no default, so the row shows exactly what the
    /// caller formats and leaves a part blank when it is unset.
    /// </summary>
    public static readonly DependencyProperty RankProperty =
        DependencyProperty.Register(nameof(Rank), typeof(string), typeof(InsightRow));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(InsightRow));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(InsightRow));

    /// <summary>
    /// Accent colours both the rank text and the value, so one brush keeps the badge and the figure
    /// visually tied together.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(InsightRow));

    /// <summary>
    /// With no background set, the badge border draws transparent and the rank reads as bare text.
    /// </summary>
    public static readonly DependencyProperty BadgeBackgroundProperty =
        DependencyProperty.Register(nameof(BadgeBackground), typeof(Brush), typeof(InsightRow));

    public string Rank { get => (string)GetValue(RankProperty); set => SetValue(RankProperty, value); }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public Brush? Accent { get => (Brush?)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    /// <summary>
    /// Both brushes are nullable because an unset brush falls back to the inherited foreground or
    /// no fill.
    /// </summary>
    public Brush? BadgeBackground
    {
        get => (Brush?)GetValue(BadgeBackgroundProperty);
        set => SetValue(BadgeBackgroundProperty, value);
    }

    public InsightRow()
    {
        InitializeComponent();
    }
}
